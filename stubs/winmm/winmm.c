/* Stand-in for Windows' winmm.dll microphone (the waveIn calls MicRecorder in
 * 001_BingBongAI/src/Voice/Voice.cs declares). There is no sound card here: the one
 * "microphone" plays a WAV file (16 kHz mono 16-bit PCM) into the queued buffers at
 * real-time pace, then silence; silence throughout when no file is set. The file is
 * named by bingbong_mic_set_wav(path) and read at waveInOpen. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u
#define RATE 16000

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
} WAVEINCAPSW;

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    int running;
    WAVEHDR *queue;          /* buffers added and not yet done, oldest first */
    int16_t *wav;            /* the file's samples, or NULL for silence */
    size_t wavSamples, played;
    double started;          /* when waveInStart was called, in seconds */
    size_t due;              /* samples handed out since then */
} Mic;

static const char DeviceName[] = "BingBong WAV microphone";
static char s_wav[4096];

/* The WAV file the next recording plays; NULL or "" for silence. */
void bingbong_mic_set_wav(const char *path)
{
    snprintf(s_wav, sizeof s_wav, "%s", path ? path : "");
}

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Reads a 16 kHz mono 16-bit PCM WAV; 0 when it is, -1 (with a note on stderr) when not. */
static int load_wav(const char *path, int16_t **samples, size_t *count)
{
    FILE *f = fopen(path, "rb");
    if (!f) { fprintf(stderr, "winmm stand-in: cannot open %s\n", path); return -1; }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = malloc(size > 0 ? size : 1);
    int ok = b && fread(b, 1, size, f) == (size_t)size && size >= 12 && !memcmp(b, "RIFF", 4) && !memcmp(b + 8, "WAVE", 4);
    fclose(f);
    int format = 0;
    for (long pos = 12; ok && pos + 8 <= size;)
    {
        uint32_t len = le32(b + pos + 4);
        if (!memcmp(b + pos, "fmt ", 4) && len >= 16 && pos + 8 + 16 <= size)
            format = le16(b + pos + 8) == 1 && le16(b + pos + 10) == 1 && le32(b + pos + 12) == RATE && le16(b + pos + 22) == 16;
        else if (!memcmp(b + pos, "data", 4) && format)
        {
            size_t bytes = len > (uint64_t)(size - pos - 8) ? (size_t)(size - pos - 8) : len;
            *count = bytes / 2;
            *samples = malloc(*count * 2 + 2);
            for (size_t i = 0; i < *count; i++) (*samples)[i] = (int16_t)le16(b + pos + 8 + 2 * i);
            free(b);
            return 0;
        }
        pos += 8 + len + (len & 1);
    }
    free(b);
    fprintf(stderr, "winmm stand-in: %s is not a 16 kHz mono 16-bit PCM WAV\n", path);
    return -1;
}

/* Fills the queued buffers with what the microphone heard up to now. Holds the lock. */
static void fill(Mic *m)
{
    size_t target = (size_t)((now() - m->started) * RATE);
    while (m->due < target)
    {
        WAVEHDR *h = m->queue;
        size_t n = target - m->due;
        if (!h) { m->due = target; m->played += n; break; }   /* nothing queued: the sound is lost */
        size_t room = (h->dwBufferLength - h->dwBytesRecorded) / 2;
        if (n > room) n = room;
        int16_t *out = (int16_t *)(h->lpData + h->dwBytesRecorded);
        for (size_t i = 0; i < n; i++, m->played++)
            out[i] = m->wav && m->played < m->wavSamples ? m->wav[m->played] : 0;
        h->dwBytesRecorded += (uint32_t)(n * 2);
        m->due += n;
        if ((h->dwBufferLength - h->dwBytesRecorded) / 2 == 0)
        {
            m->queue = h->lpNext;
            h->lpNext = NULL;
            h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        }
    }
}

static void *record(void *arg)
{
    Mic *m = arg;
    for (;;)
    {
        pthread_mutex_lock(&m->lock);
        if (!m->running) { pthread_mutex_unlock(&m->lock); return NULL; }
        fill(m);
        pthread_mutex_unlock(&m->lock);
        usleep(10000);
    }
}

uint32_t waveInGetNumDevs(void) { return 1; }

uint32_t waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, uint32_t size)
{
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    for (size_t i = 0; DeviceName[i]; i++) caps->szPname[i] = (uint16_t)DeviceName[i];
    caps->wChannels = 1;
    return MMSYSERR_NOERROR;
}

uint32_t waveInOpen(void **handle, uint32_t id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance; (void)flags;
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!handle || !format) return MMSYSERR_INVALPARAM;
    if (format->wFormatTag != 1 || format->nChannels != 1 || format->nSamplesPerSec != RATE || format->wBitsPerSample != 16)
        return WAVERR_BADFORMAT;
    Mic *m = calloc(1, sizeof *m);
    if (!m) return MMSYSERR_NOMEM;
    if (s_wav[0] && load_wav(s_wav, &m->wav, &m->wavSamples) != 0) { free(m); return WAVERR_BADFORMAT; }
    pthread_mutex_init(&m->lock, NULL);
    *handle = m;
    return MMSYSERR_NOERROR;
}

uint32_t waveInPrepareHeader(void *handle, WAVEHDR *h, uint32_t size)
{
    if (!handle) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h || !h->lpData) return MMSYSERR_INVALPARAM;
    h->dwFlags = WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInAddBuffer(void *handle, WAVEHDR *h, uint32_t size)
{
    Mic *m = handle;
    if (!m) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&m->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    WAVEHDR **end = &m->queue;
    while (*end) end = &(*end)->lpNext;
    *end = h;
    pthread_mutex_unlock(&m->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveInStart(void *handle)
{
    Mic *m = handle;
    if (!m) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&m->lock);
    int start = !m->running;
    if (start) { m->running = 1; m->started = now(); m->due = 0; }
    pthread_mutex_unlock(&m->lock);
    if (start && pthread_create(&m->thread, NULL, record, m) != 0) { m->running = 0; return MMSYSERR_NOMEM; }
    return MMSYSERR_NOERROR;
}

/* Stops recording and hands every queued buffer back, done, with what it holds so far. */
uint32_t waveInReset(void *handle)
{
    Mic *m = handle;
    if (!m) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&m->lock);
    int was = m->running;
    if (was) fill(m);
    m->running = 0;
    for (WAVEHDR *h = m->queue, *next; h; h = next)
    {
        next = h->lpNext;
        h->lpNext = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    m->queue = NULL;
    m->played = 0;
    pthread_mutex_unlock(&m->lock);
    if (was) pthread_join(m->thread, NULL);
    return MMSYSERR_NOERROR;
}

uint32_t waveInUnprepareHeader(void *handle, WAVEHDR *h, uint32_t size)
{
    if (!handle) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInClose(void *handle)
{
    Mic *m = handle;
    if (!m) return MMSYSERR_INVALHANDLE;
    if (m->queue) return WAVERR_STILLPLAYING;
    if (m->running) waveInReset(m);
    pthread_mutex_destroy(&m->lock);
    free(m->wav);
    free(m);
    return MMSYSERR_NOERROR;
}
