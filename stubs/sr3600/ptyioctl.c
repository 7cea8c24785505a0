/*
 * Stand-in for the SR3600's serial line: an LD_PRELOAD library, not the device.
 * A pseudo-terminal refuses the modem-line ioctls that opening a serial port makes
 * (DTR, RTS). Here TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed where the real
 * call says ENOTTY or EINVAL, with the bits kept in memory for each descriptor;
 * every other call is passed through. The pair of ptys comes from socat.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemBits[4096];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*realIoctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!realIoctl)
		realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = realIoctl(fd, request, arg);
	if (result == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= 4096)
		return result;

	switch (request)
	{
	case TIOCMGET:
		*(int *)arg = modemBits[fd];
		return 0;
	case TIOCMSET:
		modemBits[fd] = *(int *)arg;
		return 0;
	case TIOCMBIS:
		modemBits[fd] |= *(int *)arg;
		return 0;
	case TIOCMBIC:
		modemBits[fd] &= ~*(int *)arg;
		return 0;
	}
	return result;
}
