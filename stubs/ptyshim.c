/*
 * ptyshim: stands in for the modem-line support of a USB serial driver, so Mono's
 * SerialPort.Open works on a pseudo-terminal (e.g. the COM16 link made by socat for
 * stubs/wattmeter.py). A pty answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC (DTR, RTS, ...)
 * with "Inappropriate ioctl for device"; this LD_PRELOAD library makes those requests
 * succeed when the real ioctl fails with ENOTTY or EINVAL, and passes everything else
 * through unchanged to the real ioctl.
 *
 * Build:  cc -shared -fPIC -o ptyshim.so stubs/ptyshim.c -ldl
 * Use:    LD_PRELOAD=$PWD/ptyshim.so mono program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (!real_ioctl) {
        errno = ENOSYS;
        return -1;
    }

    result = real_ioctl(fd, request, arg);
    if (result != -1 || (errno != ENOTTY && errno != EINVAL))
        return result;

    saved = errno;
    switch (request) {
    case TIOCMGET:
        if (!arg)
            break;
        *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
        return 0;
    }
    errno = saved;
    return -1;
}
