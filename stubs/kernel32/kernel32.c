/* Stand-in for the one Windows API call that the updater makes, kernel32.dll's CreateDirectory,
 * under Mono on Linux. Mono's config sends kernel32.dll to __Internal, so this library, built with
 * `gcc -shared -fPIC -o libkernel32.so kernel32.c` and loaded with LD_PRELOAD, is what the call
 * reaches. The path comes as UTF-8 in Windows form: "\\?\" first and backslashes between folders. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int CreateDirectory(const char *path, void *security)
{
    (void)security;
    if (strncmp(path, "\\\\?\\", 4) == 0)
        path += 4;
    char *unixPath = strdup(path);
    if (unixPath == NULL)
        return 0;
    for (char *c = unixPath; *c; c++)
        if (*c == '\\')
            *c = '/';
    int ok = mkdir(unixPath, 0777) == 0;
    int err = errno;
    free(unixPath);
    errno = err;  /* read back by Marshal.GetLastWin32Error */
    return ok;
}
