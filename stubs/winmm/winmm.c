/* Stand-in for the Windows audio device (winmm.dll) under Mono: a real-time output device in software.
 * It has only the functions GrooveMetronom's Engine imports. A clock starts at waveOutOpen; written buffers
 * play one after another at the opened rate; a background thread marks a buffer WHDR_DONE once its time has
 * passed; waveOutGetPosition reports the samples played. With WAVEOUT_FILE set, the played PCM is appended
 * to that file. Built with gcc into libwinmm.so, next to GrooveMetronom.exe, where Mono finds "winmm.dll". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define TIME_SAMPLES 2
#define MAXQ 64

typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } __attribute__((packed)) WAVEFORMATEX;
typedef struct WAVEHDR { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; void *dwUser;
                 uint32_t dwFlags, dwLoops; struct WAVEHDR *lpNext; void *reserved; } WAVEHDR;
typedef struct { uint32_t wType; uint32_t u; uint32_t u2; } __attribute__((packed)) MMTIME;

typedef struct {
    pthread_mutex_t lock; pthread_t thread; int alive;
    uint32_t rate, align;
    WAVEHDR *queue[MAXQ]; int head, count;
    uint32_t headDone;          /* samples of the head buffer already played */
    uint64_t played;            /* samples played since open (or reset) */
    double last;                /* clock time of the last advance, seconds */
    FILE *out;
} Device;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* Plays the time passed since the last call: the head buffers finish in order; an empty queue plays nothing. */
static void advance(Device *d)
{
    double t = now();
    uint64_t avail = (uint64_t)((t - d->last) * d->rate);
    if (avail == 0) return;
    d->last += (double)avail / d->rate;
    while (avail > 0 && d->count > 0) {
        WAVEHDR *h = d->queue[d->head];
        uint32_t len = h->dwBufferLength / d->align, take = len - d->headDone;
        if (take > avail) take = (uint32_t)avail;
        d->headDone += take; d->played += take; avail -= take;
        if (d->headDone >= len) {
            if (d->out) { fwrite(h->lpData, 1, h->dwBufferLength, d->out); fflush(d->out); }
            h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            d->head = (d->head + 1) % MAXQ; d->count--; d->headDone = 0;
        }
    }
}

static void *run(void *arg)
{
    Device *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (!d->alive) { pthread_mutex_unlock(&d->lock); break; }
        advance(d);
        pthread_mutex_unlock(&d->lock);
        usleep(1000);
    }
    return NULL;
}

int waveOutOpen(Device **hwo, intptr_t dev, WAVEFORMATEX *fmt, intptr_t cb, intptr_t inst, int flags)
{
    Device *d = calloc(1, sizeof(Device));
    if (!d) return 7; /* MMSYSERR_NOMEM */
    (void)dev; (void)cb; (void)inst; (void)flags;
    pthread_mutex_init(&d->lock, NULL);
    d->rate = fmt->nSamplesPerSec; d->align = fmt->nBlockAlign ? fmt->nBlockAlign : 2;
    const char *file = getenv("WAVEOUT_FILE");
    if (file && *file) d->out = fopen(file, "ab");
    d->last = now(); d->alive = 1;
    pthread_create(&d->thread, NULL, run, d);
    *hwo = d;
    return 0;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size) { (void)d; (void)size; h->dwFlags |= WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size) { (void)d; (void)size; h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveOutWrite(Device *d, WAVEHDR *h, int size)
{
    (void)size;
    pthread_mutex_lock(&d->lock);
    if (d->count == 0) { d->last = now(); d->headDone = 0; }   /* an idle device starts playing now */
    if (d->count >= MAXQ) { pthread_mutex_unlock(&d->lock); return 11; } /* MMSYSERR_INVALPARAM */
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[(d->head + d->count) % MAXQ] = h; d->count++;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutReset(Device *d)
{
    pthread_mutex_lock(&d->lock);
    while (d->count > 0) {
        WAVEHDR *h = d->queue[d->head];
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        d->head = (d->head + 1) % MAXQ; d->count--;
    }
    d->headDone = 0; d->played = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutClose(Device *d)
{
    pthread_mutex_lock(&d->lock); d->alive = 0; pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}

int waveOutGetPosition(Device *d, MMTIME *t, int size)
{
    (void)size;
    pthread_mutex_lock(&d->lock);
    advance(d);
    t->wType = TIME_SAMPLES; t->u = (uint32_t)d->played;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int timeBeginPeriod(int p) { (void)p; return 0; }
int timeEndPeriod(int p) { (void)p; return 0; }
