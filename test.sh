#!/usr/bin/env bash
# Builds everything and runs all the tests, under Xvfb (the Forms tests need a display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PyxisRotator.sln
export MONO_IOMAP=all
xvfb-run -a dotnet test PyxisRotator.sln --no-build --logger "console;verbosity=normal"
