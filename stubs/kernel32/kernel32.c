/*
 * Stand-in for kernel32's GetSystemFirmwareTable, which Mono does not have.
 * Loaded with LD_PRELOAD; Mono's kernel32.dll map then finds it. Only the raw SMBIOS
 * provider ('RSMB') is served: the 8-byte header, then the table read from the file
 * named by SMBIOS_TABLE, else /sys/firmware/dmi/tables/DMI. As on Windows, a call
 * with a null or too small buffer returns the size needed, and 0 means no table.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RSMB 0x52534D42u

static long read_file(const char *path, unsigned char *buffer, long size)
{
    FILE *f = fopen(path, "rb");
    long count = 0;
    if (f == NULL)
        return -1;
    if (buffer == NULL)
    {
        while (fgetc(f) != EOF)
            count++;
    }
    else
    {
        count = (long)fread(buffer, 1, (size_t)size, f);
    }
    fclose(f);
    return count;
}

unsigned int GetSystemFirmwareTable(unsigned int provider, unsigned int id, void *buffer, unsigned int size)
{
    const char *path = getenv("SMBIOS_TABLE");
    unsigned char entry[32] = { 0 };
    unsigned char *out = buffer;
    long length;
    (void)id;
    if (provider != RSMB)
        return 0;
    if (path == NULL || *path == '\0')
        path = "/sys/firmware/dmi/tables/DMI";
    length = read_file(path, NULL, 0);
    if (length <= 0)
        return 0;
    if (out == NULL || size < 8 + (unsigned long)length)
        return 8 + (unsigned int)length;

    memset(out, 0, 8);
    read_file("/sys/firmware/dmi/tables/smbios_entry_point", entry, sizeof entry);
    if (memcmp(entry, "_SM3_", 5) == 0)
        memcpy(out + 1, entry + 7, 3);
    else if (memcmp(entry, "_SM_", 4) == 0)
        memcpy(out + 1, entry + 6, 2);
    out[4] = (unsigned char)length;
    out[5] = (unsigned char)(length >> 8);
    out[6] = (unsigned char)(length >> 16);
    out[7] = (unsigned char)(length >> 24);
    length = read_file(path, out + 8, length);
    return length < 0 ? 0 : 8 + (unsigned int)length;
}
