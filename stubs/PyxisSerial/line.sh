#!/usr/bin/env bash
# Starts the serial line of the Pyxis 2/3 stand-in: the device program (firmware version $1,
# "none" for an old low-res device) behind a pseudo-terminal linked at $2 (default /dev/ttyUSB9,
# where SerialPort.GetPortNames lists it), and prints the port name. "line.sh stop PORT" ends it.
# Mono's SerialPort opens the pty only with LD_PRELOAD=stubs/PyxisSerial/shim.so, built here.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${2:-/dev/ttyUSB9}
[ -f "$here/shim.so" ] || gcc -shared -fPIC -o "$here/shim.so" "$here/shim.c" -ldl
pkill -f "link=$port," || true
[ "$1" = stop ] && exit 0
device="$here/bin/Debug/net48/PyxisSerialDevice.exe"
[ -f "$device" ] || dotnet build -v q "$here/PyxisSerialDevice.csproj" >&2
setsid socat "pty,raw,echo=0,link=$port," "EXEC:mono $device $1" </dev/null >/dev/null 2>&1 &
while [ ! -e "$port" ]; do sleep 0.1; done
echo "$port"
