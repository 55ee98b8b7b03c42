/* Stand-in for the Windows wave device (winmm.dll), not a sound driver. It holds the 14 wave calls
 * that WinMmApi imports and behaves as they do, in real time: each open device has a thread that
 * finishes its oldest queued buffer every 20 ms (960 samples of 48 kHz 16-bit mono). Capture reads
 * raw samples from the file named by WINMM_CAPTURE (from its start again at its end), playback
 * appends each finished buffer to the file named by WINMM_PLAYBACK; where a variable is unset that
 * device does not exist.
 * Build: gcc -shared -fPIC -pthread -o libwinmm.so winmm.c */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define WAVERR_BADFORMAT 32
#define WAVERR_UNPREPARED 34
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define FRAME_BYTES 1920
#define MAX_QUEUED 64

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } Format;
#pragma pack(pop)

typedef struct Header {
    char *data; uint32_t length, recorded; void *user; uint32_t flags, loops; struct Header *next; void *reserved;
} Header;

typedef struct {
    int input, started, closing, count;
    FILE *file;
    Header *queue[MAX_QUEUED];
    pthread_mutex_t gate;
    pthread_t thread;
} Device;

static void finish(Device *d, Header *h) {
    if (d->input) {
        uint32_t want = h->length < FRAME_BYTES ? h->length : FRAME_BYTES, got = 0;
        int rewound = 0;
        while (got < want) {
            size_t n = fread(h->data + got, 1, want - got, d->file);
            if (n > 0) { got += (uint32_t)n; rewound = 0; continue; }
            if (rewound) break;
            rewind(d->file); rewound = 1;
        }
        h->recorded = got;
    } else {
        fwrite(h->data, 1, h->length, d->file);
        fflush(d->file);
    }
    h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
}

static void *run(void *arg) {
    Device *d = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        next.tv_nsec += 20000000;
        if (next.tv_nsec >= 1000000000) { next.tv_nsec -= 1000000000; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&d->gate);
        if (d->closing) { pthread_mutex_unlock(&d->gate); return NULL; }
        if (d->count > 0 && (d->started || !d->input)) {
            finish(d, d->queue[0]);
            memmove(d->queue, d->queue + 1, --d->count * sizeof(Header *));
        }
        pthread_mutex_unlock(&d->gate);
    }
}

static uint32_t open_device(Device **h, const Format *f, int input) {
    const char *path = getenv(input ? "WINMM_CAPTURE" : "WINMM_PLAYBACK");
    *h = NULL;
    if (path == NULL) return MMSYSERR_BADDEVICEID;
    if (f->tag != 1 || f->channels != 1 || f->rate != 48000 || f->bits != 16) return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof(Device));
    d->input = input;
    d->file = fopen(path, input ? "rb" : "ab");
    if (d->file == NULL) { free(d); return MMSYSERR_ERROR; }
    pthread_mutex_init(&d->gate, NULL);
    pthread_create(&d->thread, NULL, run, d);
    *h = d;
    return 0;
}

static uint32_t prepare(Device *d, Header *h, int prepared) {
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->gate);
    h->flags = prepared ? h->flags | WHDR_PREPARED : h->flags & ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->gate);
    return 0;
}

static uint32_t queue(Device *d, Header *h) {
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->gate);
    uint32_t result = d->count < MAX_QUEUED ? 0 : MMSYSERR_ERROR;
    if (result == 0) { h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE; d->queue[d->count++] = h; }
    pthread_mutex_unlock(&d->gate);
    return result;
}

static uint32_t set_started(Device *d, int started) {
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->gate);
    d->started = started;
    pthread_mutex_unlock(&d->gate);
    return 0;
}

static uint32_t reset(Device *d) {
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->gate);
    d->started = 0;
    for (int i = 0; i < d->count; i++) d->queue[i]->flags = (d->queue[i]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->count = 0;
    pthread_mutex_unlock(&d->gate);
    return 0;
}

static uint32_t close_device(Device *d) {
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->gate);
    d->closing = 1;
    pthread_mutex_unlock(&d->gate);
    pthread_join(d->thread, NULL);
    fclose(d->file);
    pthread_mutex_destroy(&d->gate);
    free(d);
    return 0;
}

uint32_t waveInOpen(Device **h, uint32_t id, const Format *f, void *callback, void *instance, uint32_t flags) { return open_device(h, f, 1); }
uint32_t waveOutOpen(Device **h, uint32_t id, const Format *f, void *callback, void *instance, uint32_t flags) { return open_device(h, f, 0); }
uint32_t waveInPrepareHeader(Device *d, Header *h, uint32_t size) { return prepare(d, h, 1); }
uint32_t waveOutPrepareHeader(Device *d, Header *h, uint32_t size) { return prepare(d, h, 1); }
uint32_t waveInUnprepareHeader(Device *d, Header *h, uint32_t size) { return prepare(d, h, 0); }
uint32_t waveOutUnprepareHeader(Device *d, Header *h, uint32_t size) { return prepare(d, h, 0); }
uint32_t waveInAddBuffer(Device *d, Header *h, uint32_t size) { return queue(d, h); }
uint32_t waveOutWrite(Device *d, Header *h, uint32_t size) { return queue(d, h); }
uint32_t waveInStart(Device *d) { return set_started(d, 1); }
uint32_t waveInStop(Device *d) { return set_started(d, 0); }
uint32_t waveInReset(Device *d) { return reset(d); }
uint32_t waveOutReset(Device *d) { return reset(d); }
uint32_t waveInClose(Device *d) { return close_device(d); }
uint32_t waveOutClose(Device *d) { return close_device(d); }
