/* Stands in for the modem-control lines of a USB serial port on a pseudo-terminal.
 * System.IO.Ports raises DTR (and RTS) when it opens a port; a pseudo-terminal refuses those
 * ioctls ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, this lets TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC succeed where the kernel refuses them and changes nothing else. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
