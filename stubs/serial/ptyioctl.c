/*
 * Stand-in for the modem-control lines of a serial cable, loaded with LD_PRELOAD.
 *
 * Mono's SerialPort.Open sets DTR and RTS through the modem-control ioctls (TIOCMBIS, TIOCMBIC,
 * TIOCMSET, TIOCMGET), which a pty refuses with ENOTTY. This library answers only those ioctls,
 * and only when the real call failed with ENOTTY, as a cable with no modem lines would: setting
 * lines succeeds and reading them gives none. Every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCMSET:
            return 0;
        }
    }
    return result;
}
