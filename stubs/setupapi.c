/*
 * Stand-in for the Windows SetupDi calls (setupapi.dll) that GpuDetector makes, built into
 * libsetupapi.so for Mono. Instead of Device Manager's display adapters it answers from the plain
 * text file named by SETUPAPI_ADAPTERS: one adapter a line, "friendly name|hardware id" (either
 * may be empty; blank lines and lines starting with '#' are skipped).
 * Build: gcc -shared -fPIC -o libsetupapi.so setupapi.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SPDRP_DEVICEDESC 0x0
#define SPDRP_HARDWAREID 0x1
#define SPDRP_FRIENDLYNAME 0xC
#define REG_SZ 1
#define REG_MULTI_SZ 7

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { char name[256]; char hwid[256]; } Adapter;
typedef struct { int count; Adapter adapters[64]; } DeviceInfoSet;

void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
    const char *path = getenv("SETUPAPI_ADAPTERS");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return (void *)-1; /* INVALID_HANDLE_VALUE */
    DeviceInfoSet *set = calloc(1, sizeof *set);
    char line[600];
    while (set->count < 64 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *bar = strchr(line, '|');
        if (line[0] == '#' || !bar)
            continue;
        *bar = 0;
        Adapter *a = &set->adapters[set->count++];
        snprintf(a->name, sizeof a->name, "%s", line);
        snprintf(a->hwid, sizeof a->hwid, "%s", bar + 1);
    }
    fclose(f);
    return set;
}

int SetupDiEnumDeviceInfo(void *handle, uint32_t index, SP_DEVINFO_DATA *data)
{
    DeviceInfoSet *set = handle;
    if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA) || index >= (uint32_t)set->count)
        return 0; /* ERROR_INVALID_USER_BUFFER or ERROR_NO_MORE_ITEMS */
    data->DevInst = index;
    return 1;
}

/* UTF-8 to UTF-16 (BMP); returns the number of UTF-16 units written, terminator excluded. */
static uint32_t to_utf16(const char *s, uint16_t *out)
{
    uint32_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint16_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        out[n++] = c;
    }
    out[n] = 0;
    return n;
}

int SetupDiGetDeviceRegistryPropertyW(void *handle, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *regType,
                                      uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    DeviceInfoSet *set = handle;
    if (requiredSize)
        *requiredSize = 0;
    if (!data || data->DevInst >= (uint32_t)set->count)
        return 0;
    Adapter *a = &set->adapters[data->DevInst];
    const char *value = property == SPDRP_HARDWAREID ? a->hwid
                      : property == SPDRP_DEVICEDESC || property == SPDRP_FRIENDLYNAME ? a->name : "";
    if (!*value)
        return 0; /* ERROR_INVALID_DATA: the device has no such property */
    uint16_t text[260];
    uint32_t units = to_utf16(value, text) + 1;
    if (property == SPDRP_HARDWAREID)
        text[units++] = 0; /* REG_MULTI_SZ ends with an empty string */
    uint32_t bytes = units * sizeof(uint16_t);
    if (requiredSize)
        *requiredSize = bytes;
    if (!buffer || bufferSize < bytes)
        return 0; /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(buffer, text, bytes);
    if (regType)
        *regType = property == SPDRP_HARDWAREID ? REG_MULTI_SZ : REG_SZ;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *handle)
{
    free(handle);
    return 1;
}
