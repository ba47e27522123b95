/*
 * Stand-in for a UART driver's modem-control lines, for the CO2 sensor's virtual serial port.
 * Mono's SerialPort.Open sets DTR and RTS with the TIOCMGET/TIOCMSET ioctls, which a pseudo-terminal
 * (socat's pty) refuses with ENOTTY, so Mono cannot open it at all. Loaded with LD_PRELOAD, this answers
 * those two requests for a terminal that refuses them, as a UART driver does: it keeps the bits that were
 * set for each descriptor, and prints each change of DTR or RTS to stderr.
 * Built by stubs/sensor/run-program.sh and tests/run.sh into stubs/sensor/build/ (ignored by git).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 1024

static int line_bits[MAX_FDS];

typedef int (*ioctl_function)(int, unsigned long, void *);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_function real_ioctl;
    va_list args;
    void *argument;
    int result;
    int *bits;
    int changed;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
    {
        real_ioctl = (ioctl_function)dlsym(RTLD_NEXT, "ioctl");
    }

    result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || (request != TIOCMGET && request != TIOCMSET)
        || fd < 0 || fd >= MAX_FDS || !isatty(fd))
    {
        return result;
    }

    bits = (int *)argument;
    if (request == TIOCMGET)
    {
        *bits = line_bits[fd];
        return 0;
    }

    changed = (line_bits[fd] ^ *bits) & (TIOCM_DTR | TIOCM_RTS);
    line_bits[fd] = *bits;
    if (changed != 0)
    {
        fprintf(stderr, "serial fd %d: DTR %s, RTS %s\n", fd,
                (*bits & TIOCM_DTR) ? "on" : "off", (*bits & TIOCM_RTS) ? "on" : "off");
    }
    return 0;
}
