/*
 * Stand-in for a real serial adapter: an LD_PRELOAD library that lets Mono's SerialPort open a
 * pseudo-terminal (one end of a socat pty pair). Mono sets the modem lines, the break state and,
 * for rates such as DMX's 250000 baud, a custom divisor; a pseudo-terminal answers ENOTTY to those
 * requests. When the real ioctl fails with ENOTTY for one of them, this answers success; every
 * other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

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

    switch (request)
    {
    case TIOCMGET:
        if (argument)
            *(int *)argument = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
        return 0;
    case TIOCGSERIAL:
        if (argument)
            memset(argument, 0, sizeof(struct serial_struct));
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
    case TIOCSBRK:
    case TIOCCBRK:
    case TIOCSSERIAL:
        return 0;
    default:
        errno = ENOTTY;
        return result;
    }
}
