#!/usr/bin/env bash
# Runs the example client as an astronomy program runs the driver (see ../shared/HOST.md beside
# the checkout): builds, puts the native PyxisServer.exe bundle in the driver's folder, starts the
# Pyxis 2/3 serial stand-in (firmware PYXIS_FIRMWARE, default 3.5, on PYXIS_PORT, default
# /dev/ttyUSB9), lists the simulated LE rotators (PYXISLE_SERIALS, default LE-1), starts the
# server, and runs the example under a Mono copy named RotatorClient, on $DISPLAY or else on
# Xvfb, until the server has ended. Commands come on standard input.
set -euo pipefail
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
bin="$here/bin/Debug/net48"
server="$root/PyxisServer/bin/Debug/net48"
dotnet build -v q -nologo "$here/RotatorClient.csproj" >&2
dotnet build -v q -nologo "$root/PyxisServer/PyxisServer.csproj" >&2
# The forms' resources need System.Resources.Extensions, which no assembly references by name.
if [ ! "$bin/PyxisServer.exe" -nt "$server/PyxisServer.exe" ]; then
  mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config \
    -L /usr/lib/mono/4.5 -L "$server" -o "$bin/PyxisServer.exe" "$server/PyxisServer.exe" \
    "$server/System.Resources.Extensions.dll" >&2
  cp "$server/PyxisServer.exe.config" "$bin/"
fi
cp /usr/bin/mono-sgen "$bin/RotatorClient"
port=${PYXIS_PORT:-/dev/ttyUSB9}
bash "$root/stubs/PyxisSerial/line.sh" "${PYXIS_FIRMWARE:-3.5}" "$port" >&2
trap 'bash "$root/stubs/PyxisSerial/line.sh" stop "$port"' EXIT
# The bundled server finds its PyxisServer.exe.config in the working folder, so run from there.
cd "$bin"
export MONO_IOMAP=all LD_PRELOAD="$root/stubs/PyxisSerial/shim.so" PYXISLE_SERIALS="${PYXISLE_SERIALS:-LE-1}"
# The driver starts PyxisServer.exe and connects about 0.3 s later; under Mono the server needs
# about as long before it listens, so it is started first here (the driver's own start then finds
# the port taken and ends).
./PyxisServer.exe &
until (exec 3<>/dev/tcp/127.0.0.123/7000) 2>/dev/null; do sleep 0.1; done
./RotatorClient RotatorClient.exe
# The server ends by itself a few seconds after its last client has gone: wait for it.
while pgrep -x PyxisServer.exe >/dev/null; do sleep 1; done
