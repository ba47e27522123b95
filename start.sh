#!/usr/bin/env bash
# Builds what is missing, starts the sensor stand-in on a virtual serial port ($1, /dev/ttyACM0 unless given;
# making it under /dev needs root) at $2 breaths a minute (15 unless given), then the program under Mono
# with the preload library that lets Mono open the port. The sensor stops when the program exits.
set -eu
cd "$(dirname "$0")"
dotnet build src -v q -nologo
mkdir -p stubs/sensor/build
gcc -shared -fPIC -o stubs/sensor/build/tiocm_preload.so stubs/sensor/tiocm_preload.c -ldl
python3 stubs/sensor/sensor.py "${1:-/dev/ttyACM0}" "${2:-15}" &
sensor_pid=$!
trap 'kill $sensor_pid' EXIT
LD_PRELOAD="$PWD/stubs/sensor/build/tiocm_preload.so" mono src/bin/Debug/net48/SerialStudioLike.exe
