/* Stand-in for kernel32.dll's CreateDirectory (not the product's code), for Mono off Windows:
 * epdlp-collect's App.config maps kernel32.dll here. The folder is created exactly as named;
 * a backslash is an ordinary character in a Linux file name. */
#include <sys/stat.h>

int CreateDirectory(const char *path, void *security)
{
	(void)security;
	return mkdir(path, 0700) == 0;
}
