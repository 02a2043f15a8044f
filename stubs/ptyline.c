/* Заглушка линий модема для псевдотерминала, подгружается через LD_PRELOAD в процесс с WorkPort.
 * Mono при открытии SerialPort выставляет RTS через TIOCMGET/TIOCMBIS, а у pty линий нет (ENOTTY).
 * Здесь pty отвечает на TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC как порт без поднятых линий;
 * все остальные вызовы уходят настоящему ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    {
        struct stat st;
        /* ведомая сторона pty: старшие номера 136..143 */
        if (fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143)
        {
            if (request == TIOCMGET)
                *(int *)arg = 0;
            return 0;
        }
    }
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}
