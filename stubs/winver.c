/*
 * Stand-in for the Windows version: loaded with LD_PRELOAD, it makes uname() report the version
 * in the WINDOWS_VERSION setting (Windows 11, 10.0.22631, by default) as the kernel release, which
 * Mono reads as Environment.OSVersion. Build: gcc -shared -fPIC -o winver.so winver.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *name)
{
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    const char *version = getenv("WINDOWS_VERSION");
    int result = real(name);
    if (result == 0)
    {
        strncpy(name->release, version && *version ? version : "10.0.22631", sizeof name->release - 1);
        name->release[sizeof name->release - 1] = '\0';
    }
    return result;
}
