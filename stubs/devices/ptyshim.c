/* Stand-in for a serial port's modem lines on a pseudo-terminal (LD_PRELOAD). Mono's SerialPort
   sets DTR/RTS when it opens a port (TIOCMGET/TIOCMSET); a pty answers those with ENOTTY, so Open
   fails. Here the modem-line ioctls that a pty refuses keep the lines in memory per descriptor;
   every other ioctl goes to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long rq, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, rq);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, rq, arg);
	if (r != -1 || errno != ENOTTY || fd < 0 || fd >= 1024 || !isatty(fd)) return r;
	int *v = (int *)arg, *l = &lines[fd];
	switch (rq) {
	case TIOCMGET: *v = *l; return 0;
	case TIOCMSET: *l = *v; return 0;
	case TIOCMBIS: *l |= *v; return 0;
	case TIOCMBIC: *l &= ~*v; return 0;
	}
	return r;
}
