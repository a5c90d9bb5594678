/*
 * Stand-in for a serial port's modem lines (DTR, RTS, CTS...) on a pseudo-terminal. Mono's SerialPort
 * sets DTR on open with the modem-line ioctls, which a pty refuses with ENOTTY. Loaded with LD_PRELOAD,
 * this library answers those ioctls for a terminal that refuses them, keeping the lines as a UART
 * would, and passes every other call through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result == 0 || errno != ENOTTY || !modem || fd < 0 || fd >= 1024 || !isatty(fd))
        return result;
    int *value = arg;
    if (request == TIOCMGET)
        *value = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    else if (request == TIOCMSET)
        lines[fd] = *value;
    else if (request == TIOCMBIS)
        lines[fd] |= *value;
    else
        lines[fd] &= ~*value;
    return 0;
}
