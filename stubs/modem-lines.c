/*
 * Stand-in modem lines for the reader stand-in's serial line (not part of the program).
 *
 * A pseudo-terminal has no modem lines: the ioctls that read and set DTR/RTS (TIOCMGET,
 * TIOCMSET, TIOCMBIS, TIOCMBIC) fail there with ENOTTY, and Mono's SerialPort.Open fails with
 * them. Loaded with LD_PRELOAD, this answers those four requests, and only where the real ioctl
 * failed with ENOTTY, from line bits kept in memory. A real serial port is left untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int line_bits;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY)
        return result;

    int *bits = argument;
    switch (request) {
    case TIOCMGET: *bits = line_bits; break;
    case TIOCMSET: line_bits = *bits; break;
    case TIOCMBIS: line_bits |= *bits; break;
    case TIOCMBIC: line_bits &= ~*bits; break;
    default: return result;
    }
    errno = 0;
    return 0;
}
