#!/usr/bin/env python3
# Stand-in for the device: the fast-response CO2 sensor on its serial line.
# With socat it makes a virtual serial port (/dev/ttyACM0 unless a path is given) and writes the sensor's
# raw-reading line " z NNNNN\r\n" 20 times a second: a breathing curve between a baseline near 400 and an
# exhaled plateau near 4000, at a rate that can be set (15 breaths a minute unless given), each rise and
# fall a first-order response with a time constant of 0.2 s. It prints everything the program sends it.
# Usage: python3 sensor.py [port] [breaths_per_minute]
import math
import os
import random
import select
import signal
import subprocess
import sys
import tempfile
import time

SAMPLE_SECONDS = 0.05
TIME_CONSTANT_SECONDS = 0.2
BASELINE = 400.0
PLATEAU = 4000.0


def main():
    port = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyACM0"
    breaths_per_minute = float(sys.argv[2]) if len(sys.argv) > 2 else 15.0
    sensor_side = os.path.join(tempfile.mkdtemp(), "sensor")
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
    socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + port, "pty,raw,echo=0,link=" + sensor_side])
    try:
        while not os.path.exists(sensor_side):
            time.sleep(0.05)
        line = os.open(sensor_side, os.O_RDWR | os.O_NOCTTY)
        print("sensor: %s, %g breaths a minute" % (port, breaths_per_minute), flush=True)
        run(line, breaths_per_minute)
    except KeyboardInterrupt:
        pass
    finally:
        socat.terminate()


def run(line, breaths_per_minute):
    period = 60.0 / breaths_per_minute
    step = 1.0 - math.exp(-SAMPLE_SECONDS / TIME_CONSTANT_SECONDS)
    value = BASELINE
    start = time.monotonic()
    next_sample = start
    while True:
        elapsed = next_sample - start
        target = PLATEAU if (elapsed % period) >= period / 2 else BASELINE
        value += (target - value) * step
        reading = int(round(value + random.uniform(-8, 8)))
        os.write(line, (" z %05d\r\n" % reading).encode("ascii"))

        next_sample += SAMPLE_SECONDS
        while True:
            wait = next_sample - time.monotonic()
            if wait <= 0:
                break
            ready, _, _ = select.select([line], [], [], wait)
            if ready:
                text = os.read(line, 4096).decode("ascii", "replace")
                print("received: " + text.replace("\r", "\\r").replace("\n", "\\n"), flush=True)


if __name__ == "__main__":
    main()
