#!/usr/bin/env bash
# Starts the program with the device stand-in (stubs/device.py) on the other end of its serial line.
# Run as root: inside a private mount namespace the stand-in's pseudo-terminal is bind-mounted on
# /dev/ttyS0 and a tmpfs over /sys/class/tty lists it, so SerialPort.GetPortNames offers it.
set -eu
cd "$(dirname "$0")/.."
coproc DEVICE { exec python3 -u stubs/device.py; }
trap 'kill "$DEVICE_PID" 2>/dev/null' EXIT
read -r pty <&"${DEVICE[0]}"
made=
[ -e /dev/ttyS0 ] || { touch /dev/ttyS0; made=1; }
status=0
unshare -m --propagation private sh -c '
  mount -t tmpfs none /sys/class/tty &&
  mkdir -p /sys/class/tty/ttyS0/device/of_node &&
  mount --bind "$1" /dev/ttyS0 &&
  dotnet run --project src' sh "$pty" || status=$?
[ -z "$made" ] || rm -f /dev/ttyS0
exit "$status"
