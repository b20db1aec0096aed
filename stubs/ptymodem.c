/*
 * Stand-in for the modem lines of a serial port, for tests only. Mono's SerialPort asks a port
 * for its modem lines (TIOCMGET, TIOCMSET) when it opens it; a pseudo-terminal has none and the
 * kernel answers ENOTTY, so the open fails. Preloaded with LD_PRELOAD, this answers those two
 * requests as "no lines set" when the kernel refuses them, so a pseudo-terminal linked by socat
 * can play a board's serial port. Every other request goes to the real ioctl unchanged.
 *
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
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
    void *argp;
    int result;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argp);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET && argp)
            *(int *)argp = 0;
        errno = 0;
        return 0;
    }
    return result;
}
