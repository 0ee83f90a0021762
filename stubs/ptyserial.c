/*
 * Stand-in for a serial line's modem lines (DTR, RTS, ...), preloaded into mono by stubs/run.
 * The lamp controller's port is a pseudo-terminal here, which has no modem lines: ioctl
 * TIOCMGET and TIOCMSET fail on it, and so does Mono's SerialPort.Open. Where a pty refuses
 * them, they succeed here instead, TIOCMGET giving back what TIOCMSET set last.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = realIoctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET) && isatty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = modemLines;
        else
            modemLines = *(int *)arg;
        return 0;
    }
    return result;
}
