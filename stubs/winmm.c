/*
 * Stand-in for Windows' winmm.dll (waveOut and waveIn), for running Maker Friends under Mono
 * with no sound device. Each open device has a thread that takes the queued buffers in order at
 * the real rate of the format it was opened with and marks them done (WHDR_DONE).
 * Out: when MAKERFRIENDS_WAVE_OUT names a file, what is played is also written to it as a WAV
 * (started anew by the first open of each run, added to by later ones).
 * In: when MAKERFRIENDS_WAVE_IN names a 16-bit PCM WAV file, the buffers are filled from it
 * (channels mixed, resampled to the opened rate), once through, then with silence; silence
 * when it is unset.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u
#define MAX_QUEUE 64

typedef struct {
    uint16_t tag, channels; uint32_t rate, bytes_per_sec; uint16_t align, bits, extra;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct WAVEHDR {
    char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops;
    struct WAVEHDR *next; uintptr_t reserved;
} WAVEHDR;

typedef struct {
    int input, running, started;
    WAVEFORMATEX fmt;
    WAVEHDR *queue[MAX_QUEUE]; int head, count;
    pthread_t thread; pthread_mutex_t lock; pthread_cond_t wake;
    FILE *out;                     /* waveOut: the WAV file written to, if any */
    int16_t *in; size_t in_len;    /* waveIn: the recording, mono at the opened rate */
    size_t in_pos;
} DEVICE;

static int out_started;

static double now(void)
{
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void sleep_until(double t)
{
    double d = t - now();
    if (d <= 0) return;
    struct timespec s = { (time_t)d, (long)((d - (time_t)d) * 1e9) };
    nanosleep(&s, NULL);
}

static void put32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }
static void put16(FILE *f, uint16_t v) { fwrite(&v, 2, 1, f); }

static void write_header(FILE *f, const WAVEFORMATEX *fmt, uint32_t data_bytes)
{
    fseek(f, 0, SEEK_SET);
    fwrite("RIFF", 1, 4, f); put32(f, 36 + data_bytes); fwrite("WAVEfmt ", 1, 8, f);
    put32(f, 16); put16(f, 1); put16(f, fmt->channels); put32(f, fmt->rate);
    put32(f, fmt->bytes_per_sec); put16(f, fmt->align); put16(f, fmt->bits);
    fwrite("data", 1, 4, f); put32(f, data_bytes);
}

static void record_out(DEVICE *d, const WAVEHDR *h)
{
    fseek(d->out, 0, SEEK_END);
    fwrite(h->data, 1, h->length, d->out);
    long size = ftell(d->out);
    write_header(d->out, &d->fmt, (uint32_t)(size - 44));
    fflush(d->out);
}

/* Reads a 16-bit PCM WAV into mono samples at the given rate. */
static int16_t *load_wav(const char *path, uint32_t rate, size_t *len)
{
    FILE *f = fopen(path, "rb");
    unsigned char id[4]; uint32_t size; uint16_t channels = 0, bits = 0; uint32_t src_rate = 0;
    int16_t *pcm = NULL, *mono = NULL; size_t frames = 0;
    if (!f) return NULL;
    if (fread(id, 1, 4, f) != 4 || memcmp(id, "RIFF", 4) || fseek(f, 12, SEEK_SET)) { fclose(f); return NULL; }
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        long next = ftell(f) + size + (size & 1);
        if (!memcmp(id, "fmt ", 4) && size >= 16) {
            uint16_t tag; uint32_t bps; uint16_t align;
            if (fread(&tag, 2, 1, f) != 1 || fread(&channels, 2, 1, f) != 1 || fread(&src_rate, 4, 1, f) != 1
                || fread(&bps, 4, 1, f) != 1 || fread(&align, 2, 1, f) != 1 || fread(&bits, 2, 1, f) != 1) break;
            if (tag != 1) bits = 0;
        } else if (!memcmp(id, "data", 4) && bits == 16 && channels > 0) {
            frames = size / (2u * channels);
            pcm = malloc(frames * 2 * channels + 2);
            if (!pcm) break;
            frames = fread(pcm, 2u * channels, frames, f);
            break;
        }
        if (fseek(f, next, SEEK_SET)) break;
    }
    fclose(f);
    if (!pcm || !frames || !src_rate) { free(pcm); return NULL; }
    *len = (size_t)((double)frames * rate / src_rate);
    mono = malloc(*len * 2 + 2);
    for (size_t i = 0; mono && i < *len; i++) {
        double at = (double)i * src_rate / rate; size_t a = (size_t)at, b = a + 1 < frames ? a + 1 : a;
        double fa = 0, fb = 0;
        for (int c = 0; c < channels; c++) { fa += pcm[a * channels + c]; fb += pcm[b * channels + c]; }
        mono[i] = (int16_t)((fa + (fb - fa) * (at - a)) / channels);
    }
    free(pcm);
    return mono;
}

static void fill_in(DEVICE *d, WAVEHDR *h)
{
    size_t n = h->length / 2;
    int16_t *dst = (int16_t *)h->data;
    for (size_t i = 0; i < n; i++)
        dst[i] = d->in && d->in_pos < d->in_len ? d->in[d->in_pos++] : 0;
    h->recorded = (uint32_t)(n * 2);
}

static void *run(void *arg)
{
    DEVICE *d = arg;
    double at = now();
    pthread_mutex_lock(&d->lock);
    while (d->running) {
        if (!d->count || (d->input && !d->started)) { pthread_cond_wait(&d->wake, &d->lock); at = now(); continue; }
        WAVEHDR *h = d->queue[d->head];
        pthread_mutex_unlock(&d->lock);
        at += (double)h->length / (d->fmt.bytes_per_sec ? d->fmt.bytes_per_sec : 1);
        sleep_until(at);
        pthread_mutex_lock(&d->lock);
        if (!d->count || d->queue[d->head] != h) continue;   /* reset meanwhile */
        if (d->input) fill_in(d, h);
        else if (d->out) record_out(d, h);
        d->head = (d->head + 1) % MAX_QUEUE; d->count--;
        h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static int open_device(void **handle, const WAVEFORMATEX *fmt, int input)
{
    if (!handle || !fmt || fmt->tag != 1 || !fmt->bytes_per_sec) return 32; /* WAVERR_BADFORMAT */
    DEVICE *d = calloc(1, sizeof(DEVICE));
    if (!d) return 7; /* MMSYSERR_NOMEM */
    d->input = input; d->fmt = *fmt; d->running = 1;
    pthread_mutex_init(&d->lock, NULL); pthread_cond_init(&d->wake, NULL);
    const char *path = getenv(input ? "MAKERFRIENDS_WAVE_IN" : "MAKERFRIENDS_WAVE_OUT");
    if (path && *path && input) d->in = load_wav(path, fmt->rate, &d->in_len);
    if (path && *path && !input) {
        d->out = out_started ? fopen(path, "r+b") : NULL;
        if (!d->out) { d->out = fopen(path, "w+b"); if (d->out) write_header(d->out, fmt, 0); }
        out_started = d->out != NULL;
    }
    pthread_create(&d->thread, NULL, run, d);
    *handle = d;
    return 0;
}

static int queue(void *h, WAVEHDR *hdr)
{
    DEVICE *d = h;
    if (!d || !hdr) return 5; /* MMSYSERR_INVALHANDLE */
    if (!(hdr->flags & WHDR_PREPARED)) return 34; /* WAVERR_UNPREPARED */
    pthread_mutex_lock(&d->lock);
    if (d->count == MAX_QUEUE) { pthread_mutex_unlock(&d->lock); return 7; }
    hdr->flags = (hdr->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[(d->head + d->count++) % MAX_QUEUE] = hdr;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int reset(void *h)
{
    DEVICE *d = h;
    if (!d) return 5;
    pthread_mutex_lock(&d->lock);
    for (; d->count; d->count--, d->head = (d->head + 1) % MAX_QUEUE)
        d->queue[d->head]->flags = (d->queue[d->head]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->started = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int close_device(void *h)
{
    DEVICE *d = h;
    if (!d) return 5;
    reset(d);
    pthread_mutex_lock(&d->lock); d->running = 0; pthread_cond_signal(&d->wake); pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    free(d->in);
    free(d);
    return 0;
}

static int prepare(WAVEHDR *hdr) { if (!hdr) return 11; hdr->flags |= WHDR_PREPARED; return 0; }
static int unprepare(WAVEHDR *hdr)
{
    if (!hdr) return 11;
    if (hdr->flags & WHDR_INQUEUE) return 33; /* WAVERR_STILLPLAYING */
    hdr->flags &= ~WHDR_PREPARED; return 0;
}

int waveOutOpen(void **h, unsigned dev, const WAVEFORMATEX *fmt, void *cb, void *inst, unsigned flags)
{ (void)dev; (void)cb; (void)inst; (void)flags; return open_device(h, fmt, 0); }
int waveOutPrepareHeader(void *h, WAVEHDR *hdr, int size) { (void)h; (void)size; return prepare(hdr); }
int waveOutUnprepareHeader(void *h, WAVEHDR *hdr, int size) { (void)h; (void)size; return unprepare(hdr); }
int waveOutWrite(void *h, WAVEHDR *hdr, int size) { (void)size; return queue(h, hdr); }
int waveOutReset(void *h) { return reset(h); }
int waveOutClose(void *h) { return close_device(h); }

int waveInOpen(void **h, unsigned dev, const WAVEFORMATEX *fmt, void *cb, void *inst, unsigned flags)
{ (void)dev; (void)cb; (void)inst; (void)flags; return open_device(h, fmt, 1); }
int waveInPrepareHeader(void *h, WAVEHDR *hdr, int size) { (void)h; (void)size; return prepare(hdr); }
int waveInUnprepareHeader(void *h, WAVEHDR *hdr, int size) { (void)h; (void)size; return unprepare(hdr); }
int waveInAddBuffer(void *h, WAVEHDR *hdr, int size) { (void)size; return queue(h, hdr); }
int waveInStart(void *h)
{
    DEVICE *d = h;
    if (!d) return 5;
    pthread_mutex_lock(&d->lock); d->started = 1; pthread_cond_signal(&d->wake); pthread_mutex_unlock(&d->lock);
    return 0;
}
int waveInReset(void *h) { return reset(h); }
int waveInClose(void *h) { return close_device(h); }
