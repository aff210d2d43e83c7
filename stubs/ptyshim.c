/*
 * Not part of the program: an LD_PRELOAD shim for trying it against stubs/device.py.
 * Mono's SerialPort.Open sets the modem lines with ioctls that a pseudo-terminal refuses
 * with ENOTTY; this lets those four succeed, so the stand-in's pty opens like a serial port.
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
