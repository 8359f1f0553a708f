/*
 * Stand-in for the Windows driver install library (DIFxAPI.dll), built as an ELF shared object named
 * DIFxAPI.dll: the two functions ePadManage calls. An install records the inf in this process's
 * driver store; a path query finds it there.
 */
#include <stdio.h>
#include <string.h>
#include "winpath.h"

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_DRIVER_PACKAGE_NOT_IN_STORE 0xE0000302

static char store[16][4096];
static int stored;

static int inStore(const char *path)
{
    int i;
    for (i = 0; i < stored; i++)
        if (strcmp(store[i], path) == 0)
            return 1;
    return 0;
}

unsigned int DriverPackageInstall(const char *DriverPackageInfPath, int Flags, void *pInstallerInfo, int *pNeedReboot)
{
    char path[4096];
    FILE *f;
    unixPath(path, DriverPackageInfPath, sizeof path);
    if (!(f = fopen(path, "r")))
        return ERROR_FILE_NOT_FOUND;
    fclose(f);
    if (!inStore(path) && stored < 16)
        strcpy(store[stored++], path);
    if (pNeedReboot)
        *pNeedReboot = 0;
    return ERROR_SUCCESS;
}

unsigned int DriverPackageGetPath(const char *DriverPackageInfPath, char *pDestInfPath, int *pNumOfChars)
{
    char path[4096];
    unixPath(path, DriverPackageInfPath, sizeof path);
    return inStore(path) ? ERROR_SUCCESS : ERROR_DRIVER_PACKAGE_NOT_IN_STORE;
}
