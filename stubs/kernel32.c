/*
 * Stand-in for the one kernel32.dll function the programs call, LoadLibrary. Mono maps kernel32.dll
 * to its own process, so this is built as libkernel32.so and loaded with LD_PRELOAD (stubs/run).
 * The name arrives as UTF-8; backslashes become slashes before dlopen.
 */
#include <dlfcn.h>
#include "winpath.h"

void *LoadLibrary(const char *lpFileName)
{
    char path[4096];
    unixPath(path, lpFileName, sizeof path);
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
