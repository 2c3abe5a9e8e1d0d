/*
 * Stand-in for two things of the Windows host that Mono on Linux lacks, loaded into mono by
 * stubs/host.sh:
 * - serial modem lines: Mono's SerialPort sets DTR and RTS with TIOCMGET/TIOCMSET, which a
 *   pseudo-terminal (the stand-in COM port) refuses with ENOTTY. With LD_PRELOAD, this ioctl
 *   passes every call on and answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with success
 *   (TIOCMGET: no lines) where the real call fails with ENOTTY or EINVAL.
 * - a bounded XIfEvent: Mono's X11 backend waits in XIfEvent for the NoExpose event of a scroll,
 *   which the event loop of a window on another thread may already have taken. Mapped in by the
 *   dllmap that host.sh writes, bounded_XIfEvent polls XCheckIfEvent for about 200 ms, then
 *   answers with a NoExpose event.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>
#include <X11/Xlib.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == -1 && (errno == ENOTTY || errno == EINVAL)
	    && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}

int bounded_XIfEvent(Display *display, XEvent *event, Bool (*predicate)(Display *, XEvent *, XPointer),
		     XPointer arg)
{
	int waited_ms;

	for (waited_ms = 0; waited_ms < 200; waited_ms++) {
		if (XCheckIfEvent(display, event, predicate, arg))
			return 0;
		usleep(1000);
	}
	memset(event, 0, sizeof(*event));
	event->type = NoExpose;
	event->xnoexpose.display = display;
	return 0;
}
