/*
 * Stand-in for the Windows winmm.dll audio device, for running BastionWaveOut off Windows.
 *
 * It exports the six waveOut functions that src/BastionWaveOut.cs imports. Nothing is played:
 * each buffer handed to waveOutWrite is appended to a WAV file named by the environment variable
 * BASTION_WAV (read when the device is opened; no file is written when it is unset or empty).
 * Like a device, it takes PCM at the format's real-time rate: a write waits while more than two
 * buffers are already "playing", then marks the header done so the caller's pump refills it. waveOutClose writes the
 * final RIFF and data sizes and closes the file.
 *
 * Build: gcc -shared -fPIC -O2 -o winmm.dll winmm.c  (an ELF shared object named like the DLL,
 * because .NET probes the literal name given in DllImport("winmm.dll")).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef uint32_t MMRESULT;

#define MMSYSERR_NOERROR 0u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_NOMEM 7u
#define MMSYSERR_INVALPARAM 11u
#define WAVERR_BADFORMAT 32u
#define WAVERR_UNPREPARED 34u

/* dwFlags bits, as in the Windows headers. BastionWaveOut tests (Flags & WHDR_DONE). */
#define WHDR_DONE 0x00000001u
#define WHDR_PREPARED 0x00000002u

#define WAVE_FORMAT_PCM 1u

/* WAVEFORMATEX: BastionWaveOut marshals it with Pack = 2 (18 bytes). */
#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

/* WAVEHDR with natural alignment: 48 bytes with 64-bit pointers, matching the C# Header struct
 * (IntPtr Data; uint Length, BytesRecorded; UIntPtr User; uint Flags, Loops; IntPtr Next;
 * UIntPtr Reserved). */
typedef struct wavehdr_tag {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    pthread_mutex_t lock;
    WAVEFORMATEX format;
    FILE *file;          /* NULL when BASTION_WAV is unset or empty */
    uint64_t dataBytes;  /* PCM bytes written after the 44-byte header */
    double playedUntil;  /* monotonic time at which the audio written so far ends */
} Device;

typedef Device *HWAVEOUT;

static void put16(unsigned char *p, uint32_t v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); }
static void put32(unsigned char *p, uint32_t v) {
    p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8);
    p[2] = (unsigned char)(v >> 16); p[3] = (unsigned char)(v >> 24);
}

/* RIFF sizes are 32-bit; a file past 4 GiB keeps the largest representable sizes. */
static uint32_t data_size(const Device *d) {
    uint64_t limit = 0xFFFFFFFFu - 36u;
    return (uint32_t)(d->dataBytes > limit ? limit : d->dataBytes);
}

/* Writes the 44-byte canonical header for the current data size. */
static void write_header(Device *d) {
    unsigned char h[44];
    uint32_t size = data_size(d);
    memcpy(h, "RIFF", 4); put32(h + 4, 36u + size); memcpy(h + 8, "WAVE", 4);
    memcpy(h + 12, "fmt ", 4); put32(h + 16, 16u);
    put16(h + 20, WAVE_FORMAT_PCM);
    put16(h + 22, d->format.nChannels);
    put32(h + 24, d->format.nSamplesPerSec);
    put32(h + 28, d->format.nAvgBytesPerSec);
    put16(h + 32, d->format.nBlockAlign);
    put16(h + 34, d->format.wBitsPerSample);
    memcpy(h + 36, "data", 4); put32(h + 40, size);
    fseek(d->file, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, d->file);
    fseek(d->file, 0, SEEK_END);
}

EXPORT MMRESULT waveOutOpen(HWAVEOUT *handle, uint32_t device, const WAVEFORMATEX *format,
                            uintptr_t callback, uintptr_t instance, uint32_t flags) {
    /* BastionWaveOut opens with flags 0 and no callback, so every call opens the device. */
    (void)device; (void)callback; (void)instance; (void)flags;
    if (!format) return MMSYSERR_INVALPARAM;
    if (format->wFormatTag != WAVE_FORMAT_PCM || format->nChannels < 1 || format->nChannels > 2 ||
        format->nSamplesPerSec == 0 || (format->wBitsPerSample != 8 && format->wBitsPerSample != 16) ||
        format->nBlockAlign != format->nChannels * format->wBitsPerSample / 8)
        return WAVERR_BADFORMAT;
    if (!handle) return MMSYSERR_INVALPARAM;
    *handle = NULL;
    Device *d = (Device *)calloc(1, sizeof(Device));
    if (!d) return MMSYSERR_NOMEM;
    pthread_mutex_init(&d->lock, NULL);
    d->format = *format;
    const char *path = getenv("BASTION_WAV");
    if (path && *path) {
        d->file = fopen(path, "wb+");
        if (d->file) { write_header(d); fflush(d->file); }
    }
    *handle = d;
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutPrepareHeader(HWAVEOUT d, WAVEHDR *header, uint32_t size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutUnprepareHeader(HWAVEOUT d, WAVEHDR *header, uint32_t size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* "Plays" the buffer: appends it to the WAV file and marks the header done. */
EXPORT MMRESULT waveOutWrite(HWAVEOUT d, WAVEHDR *header, uint32_t size) {
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(header->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    double seconds = (double)header->dwBufferLength / d->format.nAvgBytesPerSec, t = now();
    if (d->playedUntil < t) d->playedUntil = t;
    /* Real-time pace: no more than two buffers ahead of the playback clock. */
    double wait = d->playedUntil - t - 2 * seconds;
    if (wait > 0) { struct timespec w = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) }; nanosleep(&w, NULL); }
    d->playedUntil += seconds;
    pthread_mutex_lock(&d->lock);
    if (d->file && header->lpData && header->dwBufferLength) {
        /* Only whole frames are kept, so the data chunk stays block aligned. */
        uint32_t bytes = header->dwBufferLength - header->dwBufferLength % d->format.nBlockAlign;
        size_t written = fwrite(header->lpData, 1, bytes, d->file);
        d->dataBytes += written - written % d->format.nBlockAlign;
        /* Keep the header current so the file is readable even if the device is never closed. */
        write_header(d);
        fflush(d->file);
    }
    header->dwFlags |= WHDR_DONE;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Every written buffer is already done, so there is nothing pending to cancel. */
EXPORT MMRESULT waveOutReset(HWAVEOUT d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    return MMSYSERR_NOERROR;
}

EXPORT MMRESULT waveOutClose(HWAVEOUT d) {
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->file) {
        write_header(d);
        fclose(d->file);
        d->file = NULL;
    }
    pthread_mutex_unlock(&d->lock);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}
