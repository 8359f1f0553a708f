/*
 * Stand-in for the one kernel32.dll function the programs call, LoadLibrary. Mono maps kernel32.dll
 * to its own process, so this is built as libkernel32.so and loaded with LD_PRELOAD (stubs/run).
 * The name arrives as UTF-8; backslashes become slashes before dlopen.
 */
#include <dlfcn.h>
#include <string.h>

void *LoadLibrary(const char *lpFileName)
{
    char path[4096];
    size_t i;
    for (i = 0; lpFileName[i] && i + 1 < sizeof path; i++)
        path[i] = lpFileName[i] == '\\' ? '/' : lpFileName[i];
    path[i] = 0;
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
