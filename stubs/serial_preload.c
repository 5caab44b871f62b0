/*
 * Stand-in for a real UART's modem lines, for the virtual serial cables (socat pty pairs).
 * Mono's SerialPort sets and reads DTR/RTS with the ioctls TIOCMGET, TIOCMSET, TIOCMBIS and
 * TIOCMBIC, which a pty refuses. Loaded with LD_PRELOAD, this calls the real ioctl and, when one
 * of those four fails, answers success (TIOCMGET with DSR, CTS and CD set).
 * Built by stubs/setup: gcc -shared -fPIC -o serial_preload.so serial_preload.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        result = 0;
    }
    return result;
}
