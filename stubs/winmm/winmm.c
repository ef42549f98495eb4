/* Stand-in for Windows' winmm.dll waveOut API (the sound device of the simulator's computer), as NAudio's
 * WaveOutEvent calls it: the samples it is given are kept, one WAV file for each waveOutOpen..waveOutClose,
 * in $LLEAP_HOST/sound (default /tmp/lleap-host/sound). The device takes each buffer at once: waveOutWrite
 * hands it back done, and the player's own pacing decides how long playing takes.
 * Built beside the exe as libwinmm.so, which Mono finds for DllImport("winmm.dll"). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_INVALHANDLE 5
#define WAVE_FORMAT_QUERY 1
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

#pragma pack(push, 2)
typedef struct
{
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct
{
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    FILE *file;
    uint32_t header_size, data_size;
} device;

static int opened;

static void put32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }

int waveOutOpen(void **handle, intptr_t device_id, const WAVEFORMATEX *format, void *callback, void *instance, uint32_t flags)
{
    if (flags & WAVE_FORMAT_QUERY)
        return MMSYSERR_NOERROR;
    const char *host = getenv("LLEAP_HOST");
    char path[4096];
    struct timeval now;
    gettimeofday(&now, NULL);
    snprintf(path, sizeof path, "%s", host && *host ? host : "/tmp/lleap-host");
    mkdir(path, 0755);
    strncat(path, "/sound", sizeof path - strlen(path) - 1);
    mkdir(path, 0755);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%lld-%d-%d.wav",
             (long long)now.tv_sec * 1000 + now.tv_usec / 1000, (int)getpid(), ++opened);
    device *d = calloc(1, sizeof *d);
    if (!d || !(d->file = fopen(path, "wb")))
    {
        free(d);
        return MMSYSERR_ERROR;
    }
    uint32_t fmt_size = 18 + format->cbSize;
    fwrite("RIFF", 4, 1, d->file); put32(d->file, 0);
    fwrite("WAVEfmt ", 8, 1, d->file); put32(d->file, fmt_size);
    fwrite(format, fmt_size, 1, d->file);
    fwrite("data", 4, 1, d->file); put32(d->file, 0);
    d->header_size = 20 + fmt_size + 8;
    *handle = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(device *d, WAVEHDR *header, uint32_t size)
{
    header->dwFlags = (header->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(device *d, WAVEHDR *header, uint32_t size)
{
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(device *d, WAVEHDR *header, uint32_t size)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    fwrite(header->lpData, 1, header->dwBufferLength, d->file);
    d->data_size += header->dwBufferLength;
    header->dwFlags = (header->dwFlags | WHDR_DONE) & ~WHDR_INQUEUE;
    return MMSYSERR_NOERROR;
}

int waveOutReset(device *d)
{
    return d ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

int waveOutClose(device *d)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    fflush(d->file);
    fseek(d->file, 4, SEEK_SET); put32(d->file, d->header_size - 8 + d->data_size);
    fseek(d->file, d->header_size - 4, SEEK_SET); put32(d->file, d->data_size);
    fclose(d->file);
    free(d);
    return MMSYSERR_NOERROR;
}
