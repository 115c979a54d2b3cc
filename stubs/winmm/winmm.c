/*
 * Stand-in for the Windows audio device (winmm.dll) under Mono: the six waveOut functions that
 * LivePcmReceiver imports. Nothing is heard; a buffer written with waveOutWrite is "played" in
 * real time, 20 ms after the previous one ends, and its samples are then appended to the raw
 * 48 kHz 16-bit stereo file named by CRYORADIO_AUDIO_OUT (when set), so a run can check what was
 * heard. Build: gcc -shared -fPIC -pthread -o libwinmm.so winmm.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 0x1u
#define WHDR_PREPARED 0x2u
#define BYTES_PER_SECOND 192000.0
#define MAX_QUEUED 64

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct device {
    pthread_mutex_t lock;
    pthread_t player;
    int running;
    WAVEHDR *queue[MAX_QUEUED];
    double due[MAX_QUEUED];
    int count;
    double last_due;
    FILE *output;
} DEVICE;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Marks the first queued buffer done once its time has come; the caller holds the lock. */
static void complete_first(DEVICE *device, int write_samples)
{
    WAVEHDR *header = device->queue[0];
    if (write_samples && device->output) {
        fwrite(header->lpData, 1, header->dwBufferLength, device->output);
        fflush(device->output);
    }
    header->dwFlags |= WHDR_DONE;
    for (int i = 1; i < device->count; i++) {
        device->queue[i - 1] = device->queue[i];
        device->due[i - 1] = device->due[i];
    }
    device->count--;
}

static void *play(void *argument)
{
    DEVICE *device = argument;
    pthread_mutex_lock(&device->lock);
    while (device->running) {
        while (device->count > 0 && device->due[0] <= now_seconds())
            complete_first(device, 1);
        pthread_mutex_unlock(&device->lock);
        usleep(1000);
        pthread_mutex_lock(&device->lock);
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

int waveOutOpen(void **handle, int device_id, const void *format, void *callback, void *instance, uint32_t flags)
{
    (void)device_id; (void)format; (void)callback; (void)instance; (void)flags;
    DEVICE *device = calloc(1, sizeof(DEVICE));
    if (!device)
        return 7; /* MMSYSERR_NOMEM */
    pthread_mutex_init(&device->lock, NULL);
    const char *path = getenv("CRYORADIO_AUDIO_OUT");
    if (path && *path)
        device->output = fopen(path, "ab");
    device->running = 1;
    pthread_create(&device->player, NULL, play, device);
    *handle = device;
    return 0;
}

int waveOutPrepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    (void)handle; (void)size;
    header->dwFlags = (header->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    (void)handle; (void)size;
    header->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(void *handle, WAVEHDR *header, uint32_t size)
{
    (void)size;
    DEVICE *device = handle;
    pthread_mutex_lock(&device->lock);
    if (device->count == MAX_QUEUED) {
        pthread_mutex_unlock(&device->lock);
        return 11; /* MMSYSERR_INVALPARAM */
    }
    double start = device->last_due > now_seconds() ? device->last_due : now_seconds();
    device->last_due = start + header->dwBufferLength / BYTES_PER_SECOND;
    device->queue[device->count] = header;
    device->due[device->count] = device->last_due;
    device->count++;
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveOutReset(void *handle)
{
    DEVICE *device = handle;
    pthread_mutex_lock(&device->lock);
    while (device->count > 0)
        complete_first(device, 0);
    device->last_due = 0;
    pthread_mutex_unlock(&device->lock);
    return 0;
}

int waveOutClose(void *handle)
{
    DEVICE *device = handle;
    pthread_mutex_lock(&device->lock);
    device->running = 0;
    pthread_mutex_unlock(&device->lock);
    pthread_join(device->player, NULL);
    if (device->output)
        fclose(device->output);
    pthread_mutex_destroy(&device->lock);
    free(device);
    return 0;
}
