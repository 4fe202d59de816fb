/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, DSR, CD) of a real RS-232 port, so that a
 * pseudo-terminal can play a serial line. Mono's SerialPort.Open sets DTR and RTS through ioctl
 * TIOCMGET/TIOCMSET, which a pty refuses (ENOTTY); preloaded (LD_PRELOAD=libptymodem.so), this
 * library answers those ioctls on a pty slave from lines it keeps per descriptor, as a port whose
 * far end holds CTS, DSR and CD up. Every other ioctl, and these on any other file, go to libc.
 *
 * Build: gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define MAX_FD 4096

static int lines[MAX_FD];
static unsigned char known[MAX_FD];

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
