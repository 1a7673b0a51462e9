/* Stand-in for winmm.dll's waveIn calls on Linux, under Mono, with the two kernel32 calls
 * Win.Microphone declares (CreateEventW, CloseHandle). One capture device; while it is started it
 * fills each buffer in turn, in real time, with the samples of the 16-bit PCM WAV file that
 * ZALVENO_MIC_WAV names (silence when none, or once the file has run out), converted to the rate and
 * channels the device was opened with. A filled buffer gets its bytesRecorded and the done flag, and
 * the caller is told the way it opened the device: its event is set, or its function is called.
 * Written from the program's own declarations (src/Win/Microphone.cs, src/MicProbe.cs), with the
 * struct layouts and flag values those declare. Mono maps kernel32.dll to its own process, so this
 * library is also preloaded (LD_PRELOAD) for the two kernel32 calls to be found. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NAME "Stand-in microphone"
#define MAPPER 0xFFFFFFFFu
#define DONE 0x1u             /* Microphone.HeaderDone */
#define PREPARED 0x2u         /* Microphone.HeaderPrepared */
#define QUEUED 0x10u
#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0

typedef struct { int16_t formatTag, channels; int32_t samplesPerSec, avgBytesPerSec; int16_t blockAlign, bitsPerSample; } Format;
typedef struct Header { void *data; int32_t bufferLength, bytesRecorded, user, flags, loops; struct Header *next; int32_t reserved; } Header;
typedef void (*Function)(int handle, uint32_t message, void *instance, void *header);

/* The three capability layouts the program declares, told apart by the size they pass. */
typedef struct { int32_t size, driverVersion; char productName[32]; int32_t formats, channels, minimumSampleRate, maximumSampleRate; } DeviceInfo;
typedef struct { int32_t size; char productName[32]; int32_t formats, channels, minimumSampleRate, maximumSampleRate; } CapsA;
typedef struct { int32_t size; uint16_t productName[32]; int32_t formats, channels, minimumSampleRate, maximumSampleRate; } CapsW;

typedef struct { pthread_mutex_t lock; pthread_cond_t rung; int set; } Event;

typedef struct {
    int open, running, handle;
    Format format;
    uint32_t flags;
    void *callback, *instance;
    Header *queue[64];
    int queued;
    int16_t *samples;      /* the WAV, already at the device's rate and channels */
    size_t count, at;
    pthread_t thread;
    pthread_mutex_t lock;
} Device;

static Device devices[8];
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER;

void *CreateEventW(void *security, int manualReset, int initialState, void *name) {
    (void)security; (void)manualReset; (void)name;
    Event *e = calloc(1, sizeof(Event));
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->rung, NULL);
    e->set = initialState;
    return e;
}

int CloseHandle(void *h) { free(h); return 1; }

static void set_event(Event *e) {
    pthread_mutex_lock(&e->lock);
    e->set = 1;
    pthread_cond_broadcast(&e->rung);
    pthread_mutex_unlock(&e->lock);
}

uint32_t waveInGetNumDevs(void) { return 1; }

static uint32_t caps(uint32_t device, void *info, uint32_t size, int wide) {
    if (device != 0 && device != MAPPER) return 2;   /* MMSYSERR_BADDEVICEID */
    if (!info) return 11;                             /* MMSYSERR_INVALPARAM */
    if (wide && size == sizeof(CapsW)) {
        CapsW *c = info;
        memset(c->productName, 0, sizeof c->productName);
        for (int i = 0; NAME[i] && i < 31; i++) c->productName[i] = (uint16_t)NAME[i];
        c->formats = 0xFFF; c->channels = 2; c->minimumSampleRate = 8000; c->maximumSampleRate = 48000;
    } else if (!wide && size == sizeof(DeviceInfo)) {
        DeviceInfo *c = info;
        c->driverVersion = 0x0100;
        snprintf(c->productName, sizeof c->productName, "%s", NAME);
        c->formats = 0xFFF; c->channels = 2; c->minimumSampleRate = 8000; c->maximumSampleRate = 48000;
    } else if (!wide && size == sizeof(CapsA)) {
        CapsA *c = info;
        snprintf(c->productName, sizeof c->productName, "%s", NAME);
        c->formats = 0xFFF; c->channels = 2; c->minimumSampleRate = 8000; c->maximumSampleRate = 48000;
    } else return 11;
    return 0;
}

uint32_t waveInGetDevCapsA(uint32_t device, void *info, uint32_t size) { return caps(device, info, size, 0); }
uint32_t waveInGetDevCapsW(uint32_t device, void *info, uint32_t size) { return caps(device, info, size, 1); }

static Device *find(int handle) {
    return handle >= 1 && handle <= 8 && devices[handle - 1].open ? &devices[handle - 1] : NULL;
}

static void tell(Device *d, uint32_t message, Header *h) {
    uint32_t kind = d->flags & 0x70000;
    if (kind == 0x50000 && d->callback) set_event(d->callback);
    else if (kind == 0x30000 && d->callback) ((Function)d->callback)(d->handle, message, d->instance, h);
}

/* The samples of the 16-bit PCM WAV file ZALVENO_MIC_WAV names, with its format and its length in
 * frames; NULL when there is no usable file. The ole32 stand-in takes its endpoint's mix format from
 * here too. */
int16_t *mic_wav(Format *format, size_t *frames) {
    const char *path = getenv("ZALVENO_MIC_WAV");
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    unsigned char head[12], chunk[8];
    int16_t *pcm = NULL;
    memset(format, 0, sizeof *format);
    *frames = 0;
    if (fread(head, 1, 12, f) == 12 && !memcmp(head, "RIFF", 4) && !memcmp(head + 8, "WAVE", 4)) {
        while (fread(chunk, 1, 8, f) == 8) {
            uint32_t len = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
            if (!memcmp(chunk, "fmt ", 4)) {
                /* The chunk's first 16 bytes are the Format, little-endian as this machine is. */
                if (len < 16 || fread(format, 1, 16, f) < 16) break;
                if (len > 16) fseek(f, len - 16, SEEK_CUR);
                if (format->formatTag != 1) break;
            } else if (!memcmp(chunk, "data", 4) && format->bitsPerSample == 16 && format->channels > 0) {
                pcm = malloc(len ? len : 2);
                *frames = fread(pcm, 1, len, f) / (2 * format->channels);
                break;
            } else fseek(f, len + (len & 1), SEEK_CUR);
        }
    }
    fclose(f);
    if (!pcm || !*frames || format->samplesPerSec <= 0) { free(pcm); return NULL; }
    return pcm;
}

/* The WAV's samples, at the rate and channels asked for; none when there is no usable file. */
static void load(Device *d) {
    free(d->samples); d->samples = NULL; d->count = d->at = 0;
    Format wav;
    size_t frames;
    int16_t *pcm = mic_wav(&wav, &frames);
    if (!pcm) return;
    int channels = wav.channels, rate = wav.samplesPerSec;
    int want = d->format.samplesPerSec, out = d->format.channels;
    size_t n = (size_t)((double)frames * want / rate);
    d->samples = malloc(n * out * sizeof(int16_t) + 2);
    for (size_t i = 0; i < n; i++) {
        double at = (double)i * rate / want;
        size_t k = (size_t)at; double part = at - k;
        size_t k2 = k + 1 < frames ? k + 1 : k;
        double mono = 0;
        for (int c = 0; c < channels; c++) mono += pcm[k * channels + c] * (1 - part) + pcm[k2 * channels + c] * part;
        mono /= channels;
        for (int c = 0; c < out; c++) d->samples[i * out + c] = (int16_t)mono;
    }
    d->count = n * out;
    free(pcm);
}

static void *record(void *arg) {
    Device *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); break; }
        Header *h = d->queued ? d->queue[0] : NULL;
        double seconds = 0.05;
        if (h) {
            seconds = (double)h->bufferLength / (d->format.avgBytesPerSec > 0 ? d->format.avgBytesPerSec : 32000);
        }
        pthread_mutex_unlock(&d->lock);
        struct timespec nap = { (time_t)seconds, (long)((seconds - (time_t)seconds) * 1e9) };
        nanosleep(&nap, NULL);
        pthread_mutex_lock(&d->lock);
        if (!d->running || !d->queued || d->queue[0] != h || !h) { pthread_mutex_unlock(&d->lock); continue; }
        size_t room = (size_t)h->bufferLength / 2, k = 0;
        int16_t *to = h->data;
        for (; k < room; k++) to[k] = d->at < d->count ? d->samples[d->at++] : 0;
        h->bytesRecorded = (int32_t)(k * 2);
        h->flags = (h->flags & ~QUEUED) | DONE;
        memmove(d->queue, d->queue + 1, (--d->queued) * sizeof(Header *));
        pthread_mutex_unlock(&d->lock);
        tell(d, WIM_DATA, h);
    }
    return NULL;
}

uint32_t waveInOpen(int *handle, uint32_t device, Format *format, void *callback, void *instance, uint32_t flags) {
    if (device != 0 && device != MAPPER) return 2;
    if (!format || format->formatTag != 1 || format->bitsPerSample != 16 || format->channels < 1 || format->channels > 2
        || format->samplesPerSec < 8000 || format->samplesPerSec > 192000) return 32;   /* WAVERR_BADFORMAT */
    if (flags & 1) return 0;                                                             /* WAVE_FORMAT_QUERY */
    pthread_mutex_lock(&table);
    int slot = -1;
    for (int i = 0; i < 8; i++) if (!devices[i].open) { slot = i; break; }
    if (slot < 0) { pthread_mutex_unlock(&table); return 4; }                           /* MMSYSERR_ALLOCATED */
    Device *d = &devices[slot];
    memset(d, 0, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    d->open = 1; d->handle = slot + 1; d->format = *format; d->flags = flags; d->callback = callback; d->instance = instance;
    pthread_mutex_unlock(&table);
    if (handle) *handle = d->handle;
    tell(d, WIM_OPEN, NULL);
    return 0;
}

uint32_t waveInPrepareHeader(int handle, Header *h, int size) {
    (void)size;
    if (!find(handle)) return 5;                    /* MMSYSERR_INVALHANDLE */
    h->flags |= PREPARED;
    return 0;
}

uint32_t waveInUnprepareHeader(int handle, Header *h, int size) {
    (void)size;
    if (!find(handle)) return 5;
    if (h->flags & QUEUED) return 33;                /* WAVERR_STILLPLAYING */
    h->flags &= ~PREPARED;
    return 0;
}

uint32_t waveInAddBuffer(int handle, Header *h, int size) {
    (void)size;
    Device *d = find(handle);
    if (!d) return 5;
    if (!h || !h->data || h->bufferLength <= 0) return 11;
    if (!(h->flags & PREPARED)) return 34;          /* WAVERR_UNPREPARED */
    pthread_mutex_lock(&d->lock);
    if (d->queued == 64) { pthread_mutex_unlock(&d->lock); return 7; }   /* MMSYSERR_NOMEM */
    h->flags = (h->flags & ~DONE) | QUEUED;
    h->bytesRecorded = 0;
    d->queue[d->queued++] = h;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveInStart(int handle) {
    Device *d = find(handle);
    if (!d) return 5;
    pthread_mutex_lock(&d->lock);
    if (d->running) { pthread_mutex_unlock(&d->lock); return 0; }
    load(d);
    d->running = 1;
    pthread_mutex_unlock(&d->lock);
    pthread_create(&d->thread, NULL, record, d);
    return 0;
}

static void halt(Device *d) {
    pthread_mutex_lock(&d->lock);
    int was = d->running;
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
    if (was) pthread_join(d->thread, NULL);
}

uint32_t waveInStop(int handle) {
    Device *d = find(handle);
    if (!d) return 5;
    halt(d);
    return 0;
}

/* Stops, and hands back every buffer still out, marked done. */
uint32_t waveInReset(int handle) {
    Device *d = find(handle);
    if (!d) return 5;
    halt(d);
    pthread_mutex_lock(&d->lock);
    Header *back[64];
    int n = d->queued;
    memcpy(back, d->queue, n * sizeof(Header *));
    d->queued = 0;
    for (int i = 0; i < n; i++) back[i]->flags = (back[i]->flags & ~QUEUED) | DONE;
    pthread_mutex_unlock(&d->lock);
    for (int i = 0; i < n; i++) tell(d, WIM_DATA, back[i]);
    return 0;
}

uint32_t waveInClose(int handle) {
    Device *d = find(handle);
    if (!d) return 5;
    if (d->queued) return 33;
    halt(d);
    tell(d, WIM_CLOSE, NULL);
    pthread_mutex_lock(&table);
    free(d->samples);
    d->samples = NULL;
    d->open = 0;
    pthread_mutex_unlock(&table);
    return 0;
}
