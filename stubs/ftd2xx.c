/*
 * Stand-in for FTDI's D2XX driver (ftd2xx) and an MPSSE adapter with a BiSS-C encoder on it,
 * for the tests on machines without the driver or the device. Only the functions that
 * src/FTD2XX_NET/Ftdi.cs calls are here.
 *   FTD2XX_STUB_DEVICES  number of adapters (default 1)
 *   FTD2XX_STUB_FRAME    hex bytes the encoder answers to a clock-in command, e.g. "00 00 00 01 02";
 *                        unset or empty: the encoder answers nothing
 *   FTD2XX_STUB_MPSSE    "0": the adapter has no MPSSE and refuses that bit mode
 */
#include <stdlib.h>
#include <string.h>

typedef unsigned int FT_STATUS;
typedef unsigned int DWORD;
typedef void *FT_HANDLE;

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_DEVICE_NOT_OPENED 3
#define FT_INVALID_PARAMETER 6
#define MAX_DEVICES 16
#define QUEUE_SIZE 4096

typedef struct {
    int open;
    unsigned char rx[QUEUE_SIZE];
    DWORD rx_count;
} Device;

static Device devices[MAX_DEVICES];

static int device_count(void)
{
    const char *s = getenv("FTD2XX_STUB_DEVICES");
    int n = s && *s ? atoi(s) : 1;
    return n < 0 ? 0 : n > MAX_DEVICES ? MAX_DEVICES : n;
}

static Device *device(FT_HANDLE h)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (h == &devices[i] && devices[i].open) return &devices[i];
    return NULL;
}

/* The encoder answers with the frame set at this moment. */
static void queue_frame(Device *d)
{
    const char *s = getenv("FTD2XX_STUB_FRAME");
    char *end;
    while (s && *s) {
        long b = strtol(s, &end, 16);
        if (end == s) break;
        if (d->rx_count < QUEUE_SIZE) d->rx[d->rx_count++] = (unsigned char)b;
        s = end;
    }
}

FT_STATUS FT_CreateDeviceInfoList(DWORD *numDevs)
{
    *numDevs = (DWORD)device_count();
    return FT_OK;
}

FT_STATUS FT_Open(int index, FT_HANDLE *handle)
{
    if (index < 0 || index >= device_count()) return FT_DEVICE_NOT_FOUND;
    if (devices[index].open) return FT_DEVICE_NOT_OPENED;
    devices[index].open = 1;
    devices[index].rx_count = 0;
    *handle = &devices[index];
    return FT_OK;
}

FT_STATUS FT_Close(FT_HANDLE h)
{
    Device *d = device(h);
    if (!d) return FT_INVALID_HANDLE;
    d->open = 0;
    return FT_OK;
}

FT_STATUS FT_ResetDevice(FT_HANDLE h) { return device(h) ? FT_OK : FT_INVALID_HANDLE; }

FT_STATUS FT_SetBitMode(FT_HANDLE h, unsigned char mask, unsigned char mode)
{
    const char *mpsse = getenv("FTD2XX_STUB_MPSSE");
    if (!device(h)) return FT_INVALID_HANDLE;
    return mode == 0x02 && mpsse && strcmp(mpsse, "0") == 0 ? FT_INVALID_PARAMETER : FT_OK;
}

FT_STATUS FT_SetTimeouts(FT_HANDLE h, DWORD readTimeout, DWORD writeTimeout) { return device(h) ? FT_OK : FT_INVALID_HANDLE; }

FT_STATUS FT_Purge(FT_HANDLE h, DWORD mask)
{
    Device *d = device(h);
    if (!d) return FT_INVALID_HANDLE;
    if (mask & 1) d->rx_count = 0;
    return FT_OK;
}

/* Walks the MPSSE commands: 0x86, 0x80, 0x82 take two argument bytes, 0x87 none,
   0x20 LL HH clocks LL + HH * 256 + 1 bytes in, which the encoder answers. */
FT_STATUS FT_Write(FT_HANDLE h, void *buffer, DWORD toWrite, DWORD *written)
{
    Device *d = device(h);
    const unsigned char *b = buffer;
    if (!d) return FT_INVALID_HANDLE;
    for (DWORD i = 0; i < toWrite; i++) {
        switch (b[i]) {
        case 0x86: case 0x80: case 0x82: i += 2; break;
        case 0x20: i += 2; queue_frame(d); break;
        }
    }
    *written = toWrite;
    return FT_OK;
}

FT_STATUS FT_GetQueueStatus(FT_HANDLE h, DWORD *rxBytes)
{
    Device *d = device(h);
    if (!d) return FT_INVALID_HANDLE;
    *rxBytes = d->rx_count;
    return FT_OK;
}

FT_STATUS FT_Read(FT_HANDLE h, void *buffer, DWORD toRead, DWORD *returned)
{
    Device *d = device(h);
    if (!d) return FT_INVALID_HANDLE;
    DWORD n = toRead < d->rx_count ? toRead : d->rx_count;
    memcpy(buffer, d->rx, n);
    memmove(d->rx, d->rx + n, d->rx_count - n);
    d->rx_count -= n;
    *returned = n;
    return FT_OK;
}
