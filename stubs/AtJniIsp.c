/*
 * Stand-in for the vendor's ISP programming library (AtJniIsp.dll), built as an ELF shared object
 * named AtJniIsp.dll. It holds only the functions that the two FWUpgrade classes call. The pad is
 * the bus file named by EPAD_USB (one PnP device ID a line); its flash is an image in memory.
 * Every call answers 1 on success.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "winpath.h"
#include <unistd.h>

#define BOOT_ID "USB\\VID_03EB&PID_2FD0\\"
#define APPL_ID "USB\\VID_04DF&PID_0038\\"
#define FLASH_BASE 0x80000000u
#define FLASH_SIZE 0x80000u /* AT32UC3A0512: 512 KB */

enum { ERR_NONE, ERR_NO_DEVICE, ERR_NOT_OPEN, ERR_FILE, ERR_ELF, ERR_RANGE, ERR_VERIFY, ERR_ARG };

static int lastError;
static char lastResult[64];
static volatile int percent;
static int portOpen;
static char serial[256];
static unsigned char *flash;
static unsigned char *buffer;
static unsigned int bufLo, bufHi;

static int fail(int err)
{
    lastError = err;
    return 0;
}

/* Rewrites the bus file with the line "from + serial" turned into "to + serial"; with to NULL only
   looks for the line. Answers 1 when the line was there. */
static int busLine(const char *from, const char *to)
{
    const char *name = getenv("EPAD_USB");
    char lines[64][256], line[256];
    int n = 0, found = 0, i;
    FILE *f;
    if (!name || !(f = fopen(name, "r")))
        return 0;
    while (n < 64 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!found && strncmp(line, from, strlen(from)) == 0 && (!to || strcmp(line + strlen(from), serial) == 0)) {
            found = 1;
            if (!to) {
                snprintf(serial, sizeof serial, "%s", line + strlen(from));
                break;
            }
            snprintf(lines[n++], sizeof lines[0], "%s%s", to, serial);
        } else {
            snprintf(lines[n++], sizeof lines[0], "%s", line);
        }
    }
    fclose(f);
    if (found && to && (f = fopen(name, "w"))) {
        for (i = 0; i < n; i++)
            fprintf(f, "%s\n", lines[i]);
        fclose(f);
    }
    return found;
}

int ispInit(void)
{
    lastError = ERR_NONE;
    portOpen = 0;
    percent = 0;
    return 1;
}

int ispSelectDevice(const char *deviceName)
{
    return deviceName && *deviceName ? 1 : fail(ERR_ARG);
}

int ispSelectCommHardware(int hw)
{
    return hw == 2 /* USB_PORT */ ? 1 : fail(ERR_ARG);
}

int ispOpenUsbPort(void)
{
    if (!busLine(BOOT_ID, NULL))
        return fail(ERR_NO_DEVICE);
    if (!flash) {
        flash = malloc(FLASH_SIZE);
        memset(flash, 0xFF, FLASH_SIZE);
    }
    portOpen = 1;
    return 1;
}

int ispGetLastError(void)
{
    return lastError;
}

const char *ispGetLastResult(void)
{
    return lastResult;
}

int ispSelectMemory(int memory)
{
    if (!portOpen)
        return fail(ERR_NOT_OPEN);
    return memory == 0 /* flash */ ? 1 : fail(ERR_ARG);
}

static unsigned int word(const unsigned char *p, int size, int bigEndian)
{
    unsigned int v = 0;
    int i;
    for (i = 0; i < size; i++)
        v |= (unsigned int)p[bigEndian ? i : size - 1 - i] << (8 * (size - 1 - i));
    return v;
}

/* Loads the PT_LOAD segments of an ELF32 file into the buffer, at their physical addresses. */
int ispParseElfFile(const char *filePathName)
{
    char path[4096];
    unsigned char *elf, *ph;
    long size;
    unsigned int phoff, phentsize, phnum, i, lo = 0xFFFFFFFFu, hi = 0, pass;
    int be;
    FILE *f;
    unixPath(path, filePathName, sizeof path);
    if (!(f = fopen(path, "rb")))
        return fail(ERR_FILE);
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    elf = malloc(size > 0 ? size : 1);
    if (size < 52 || fread(elf, 1, size, f) != (size_t)size || memcmp(elf, "\177ELF", 4) != 0
            || elf[4] != 1 /* ELFCLASS32 */ || (elf[5] != 1 && elf[5] != 2)) {
        fclose(f);
        free(elf);
        return fail(ERR_ELF);
    }
    fclose(f);
    be = elf[5] == 2;
    phoff = word(elf + 28, 4, be);
    phentsize = word(elf + 42, 2, be);
    phnum = word(elf + 44, 2, be);
    if (phentsize < 32 || phoff + (unsigned long)phnum * phentsize > (unsigned long)size) {
        free(elf);
        return fail(ERR_ELF);
    }
    free(buffer);
    buffer = NULL;
    for (pass = 0; pass < 2; pass++) {
        for (i = 0; i < phnum; i++) {
            unsigned int offset, paddr, filesz;
            ph = elf + phoff + i * phentsize;
            offset = word(ph + 4, 4, be);
            paddr = word(ph + 12, 4, be);
            filesz = word(ph + 16, 4, be);
            if (word(ph, 4, be) != 1 /* PT_LOAD */ || filesz == 0)
                continue;
            if ((unsigned long)offset + filesz > (unsigned long)size) {
                free(elf);
                return fail(ERR_ELF);
            }
            if (pass == 0) {
                if (paddr < lo) lo = paddr;
                if (paddr + filesz - 1 > hi) hi = paddr + filesz - 1;
            } else {
                memcpy(buffer + (paddr - lo), elf + offset, filesz);
            }
        }
        if (pass == 0) {
            if (lo > hi) {
                free(elf);
                return fail(ERR_ELF);
            }
            buffer = malloc(hi - lo + 1);
            memset(buffer, 0xFF, hi - lo + 1);
        }
    }
    free(elf);
    bufLo = lo;
    bufHi = hi;
    return 1;
}

int ispGetBufferAddrLo(void)
{
    if (!buffer)
        return fail(ERR_ELF);
    snprintf(lastResult, sizeof lastResult, "%X", bufLo);
    return 1;
}

int ispGetBufferAddrHi(void)
{
    if (!buffer)
        return fail(ERR_ELF);
    snprintf(lastResult, sizeof lastResult, "%X", bufHi);
    return 1;
}

int ispEraseDevice(void)
{
    if (!portOpen)
        return fail(ERR_NOT_OPEN);
    memset(flash, 0xFF, FLASH_SIZE);
    return 1;
}

int ispGetTaskCompletionPercent(void)
{
    return percent;
}

static int inFlash(unsigned int lo, unsigned int hi)
{
    return lo >= FLASH_BASE && hi >= lo && hi - FLASH_BASE < FLASH_SIZE;
}

/* Writes the buffer into flash in a hundred steps of about 10 ms. */
int ispProgramDevice(void)
{
    unsigned int len, step, done;
    if (!portOpen)
        return fail(ERR_NOT_OPEN);
    if (!buffer || !inFlash(bufLo, bufHi))
        return fail(ERR_RANGE);
    len = bufHi - bufLo + 1;
    step = (len + 99) / 100;
    for (done = 0, percent = 0; done < len; done += step) {
        memcpy(flash + (bufLo - FLASH_BASE) + done, buffer + done, len - done < step ? len - done : step);
        percent = (int)((unsigned long)(done + step) * 100 / len);
        usleep(10000);
    }
    percent = 100;
    return 1;
}

/* Compares flash with the buffer over addrLo..addrHi, in a hundred steps of about 10 ms. */
int ispVerifyDevice(unsigned int addrLo, unsigned int addrHi)
{
    unsigned int i;
    if (!portOpen)
        return fail(ERR_NOT_OPEN);
    if (!buffer || !inFlash(addrLo, addrHi) || addrLo < bufLo || addrHi > bufHi)
        return fail(ERR_RANGE);
    for (percent = 0; percent < 100; percent++)
        usleep(10000);
    for (i = addrLo; i <= addrHi && i >= addrLo; i++)
        if (flash[i - FLASH_BASE] != buffer[i - bufLo])
            return fail(ERR_VERIFY);
    percent = 100;
    return 1;
}

/* Leaves the bootloader: the pad's line turns back into its normal-mode line. */
int ispEnterAppliMode(int rstPulse, unsigned int addr)
{
    if (!portOpen)
        return fail(ERR_NOT_OPEN);
    if (!busLine(BOOT_ID, APPL_ID))
        return fail(ERR_NO_DEVICE);
    portOpen = 0;
    return 1;
}

void ispExit(void)
{
    portOpen = 0;
}
