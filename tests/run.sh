#!/usr/bin/env bash
# Builds and runs all the tests under Xvfb, on a socat pseudo-terminal pair: $SERIAL_TEST_PORT, the
# program's side (listed by SerialPort.GetPortNames, so making it needs root), and $SERIAL_TEST_SENSOR, the
# side that the tests write and read as the sensor. The preload library of stubs/sensor lets Mono open them.
set -eu
cd "$(dirname "$0")/.."
export SERIAL_TEST_PORT=/dev/ttyACM9 SERIAL_TEST_SENSOR=/tmp/serialstudio-sensor
mkdir -p stubs/sensor/build
gcc -shared -fPIC -o stubs/sensor/build/tiocm_preload.so stubs/sensor/tiocm_preload.c -ldl
socat pty,raw,echo=0,link="$SERIAL_TEST_PORT" pty,raw,echo=0,link="$SERIAL_TEST_SENSOR" &
socat_pid=$!
trap 'kill $socat_pid' EXIT
while [ ! -e "$SERIAL_TEST_SENSOR" ]; do kill -0 $socat_pid; sleep 0.1; done
LD_PRELOAD="$PWD/stubs/sensor/build/tiocm_preload.so" xvfb-run -a -s "-screen 0 1920x1080x24" \
    dotnet test tests/SerialStudioLike.Tests "$@"
