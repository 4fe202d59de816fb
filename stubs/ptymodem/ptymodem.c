/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, DSR, CD) of a real RS-232 port, so that a
 * pseudo-terminal can play a serial line. Mono's SerialPort.Open sets DTR and RTS through ioctl
 * TIOCMGET/TIOCMSET, which a pty refuses (ENOTTY); preloaded (LD_PRELOAD=libptymodem.so), this
 * library answers those ioctls on a pty slave from lines it keeps per descriptor, as a port whose
 * far end holds CTS, DSR and CD up. Every other ioctl, and these on any other file, go to libc.
 * A port's close also ends a read pending on it, while a pty's close leaves the reader's poll
 * waiting (and a reopen of the line reuses the descriptor number): so close is counted per
 * descriptor, and a poll of one pty slave waits in short slices and answers POLLNVAL, nothing to
 * read, once its descriptor has been closed since the poll began. Every other poll and close goes
 * to libc.
 *
 * Build: gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define MAX_FD 4096

static int lines[MAX_FD];
static unsigned char known[MAX_FD];
static unsigned closes[MAX_FD];

/* Unix98 pty slaves (/dev/pts/N) have the character-device majors 136 to 143. */
static int is_pty_slave(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) &&
           major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL))
        return rc;
    if (request != TIOCMGET && request != TIOCMSET)
        return rc;
    saved = errno;
    if (!is_pty_slave(fd) || !arg) {
        errno = saved;
        return rc;
    }
    if (!known[fd]) {
        lines[fd] = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        known[fd] = 1;
    }
    switch (request) {
    case TIOCMGET: *(int *)arg = lines[fd]; break;
    case TIOCMSET: lines[fd] = *(int *)arg; break;
    }
    return 0;
}

int close(int fd)
{
    static int (*real_close)(int);

    if (!real_close)
        real_close = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (fd >= 0 && fd < MAX_FD)
        __atomic_add_fetch(&closes[fd], 1, __ATOMIC_SEQ_CST);
    return real_close(fd);
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    unsigned start;
    long long end, left;
    int rc;

    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (nfds != 1 || timeout == 0 || !is_pty_slave(fds[0].fd))
        return real_poll(fds, nfds, timeout);
    start = __atomic_load_n(&closes[fds[0].fd], __ATOMIC_SEQ_CST);
    end = now_ms() + timeout;
    for (;;) {
        left = timeout < 0 ? 50 : end - now_ms();
        rc = real_poll(fds, 1, left > 50 ? 50 : left < 0 ? 0 : (int)left);
        if (__atomic_load_n(&closes[fds[0].fd], __ATOMIC_SEQ_CST) != start) {
            fds[0].revents = POLLNVAL;
            return 1;
        }
        if (rc != 0 || (timeout > 0 && left <= 50))
            return rc;
    }
}
