#!/usr/bin/env bash
# Builds everything and runs all the tests, under Xvfb (the Forms tests need a display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PyxisRotator.sln
gcc -shared -fPIC -o stubs/PyxisSerial/shim.so stubs/PyxisSerial/shim.c -ldl
export MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/PyxisSerial/shim.so
xvfb-run -a dotnet test PyxisRotator.sln --no-build --logger "console;verbosity=normal"
