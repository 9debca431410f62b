/*
 * Stand-in for a serial cable's modem lines, for a pseudo-terminal. It is not part of the library.
 * Mono's SerialPort.Open reads and sets the modem lines with ioctl TIOCMGET / TIOCMSET, which a
 * pty refuses with ENOTTY. Preloaded (LD_PRELOAD) into a process that opens a pty as a serial
 * port, this makes those two calls succeed where a pty refuses them, TIOCMGET reporting no line
 * set; every other call goes to the real ioctl unchanged.
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int rc;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
