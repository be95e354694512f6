/*
 * Stand-in for the modem lines of a serial port (LD_PRELOAD library).
 * A pseudo-terminal has no modem lines, so the ioctls TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
 * fail on it and Mono's SerialPort.Open fails with "Inappropriate ioctl for device".
 * This library lets those ioctls succeed on a pseudo-terminal (lines DSR, CTS and CD reported up);
 * every other ioctl, and these on a real serial port, go to the C library as they are.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && argument)
            *(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        return 0;
    }
    return result;
}
