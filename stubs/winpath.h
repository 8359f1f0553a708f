/* Shared by the native stand-ins: Windows paths arrive with backslashes. */
#include <stddef.h>

static void unixPath(char *dst, const char *src, size_t n)
{
    size_t i;
    for (i = 0; src[i] && i + 1 < n; i++)
        dst[i] = src[i] == '\\' ? '/' : src[i];
    dst[i] = 0;
}
