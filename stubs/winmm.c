/* Stand-in for Windows' winmm.dll on Linux (not the real library; no audio device).
 * Mono loads it as libwinmm.dll.so for [DllImport("winmm.dll")].
 * waveIn fills each queued buffer with silence at real-time pace and marks it done;
 * waveOut takes buffers and marks them done. Callers poll WHDR_DONE (CALLBACK_NULL).
 * Build: gcc -shared -fPIC -O2 -o libwinmm.dll.so stubs/winmm.c -lpthread */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_ERROR       1
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALPARAM  11
#define WAVERR_BADFORMAT     32
#define WAVERR_STILLPLAYING  33
#define WAVERR_UNPREPARED    34

#define WHDR_DONE     0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE  0x10

#pragma pack(push, 1)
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

typedef struct wavehdr {
    void *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;
_Static_assert(sizeof(void *) != 8 || sizeof(WAVEHDR) == 48, "WAVEHDR layout");

typedef struct node {
    WAVEHDR *hdr;
    struct node *next;
} node;

typedef struct {
    WAVEFORMATEX fmt;
    pthread_mutex_t mutex;
    pthread_cond_t cond;
    pthread_t thread;
    int running;      /* worker should keep filling */
    int has_thread;   /* thread created and not yet joined */
    node *head, *tail;
} wavein_dev;

typedef struct {
    WAVEFORMATEX fmt;
} waveout_dev;

static uint32_t get_flags(WAVEHDR *h)
{
    return __atomic_load_n(&h->dwFlags, __ATOMIC_ACQUIRE);
}

static void set_flags(WAVEHDR *h, uint32_t v)
{
    __atomic_store_n(&h->dwFlags, v, __ATOMIC_RELEASE);
}

static uint64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000ull + (uint64_t)ts.tv_nsec;
}

static int prepare(WAVEHDR *h, int32_t cbwh)
{
    if (!h || cbwh < (int32_t)sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    set_flags(h, get_flags(h) | WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

static int unprepare(WAVEHDR *h, int32_t cbwh)
{
    if (!h || cbwh < (int32_t)sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    uint32_t f = get_flags(h);
    if (f & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    set_flags(h, f & ~(uint32_t)WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

/* Removes the head of the queue; caller holds the mutex. */
static WAVEHDR *pop_head(wavein_dev *d)
{
    node *n = d->head;
    if (!n)
        return NULL;
    d->head = n->next;
    if (!d->head)
        d->tail = NULL;
    WAVEHDR *h = n->hdr;
    free(n);
    return h;
}

static void *wavein_worker(void *arg)
{
    wavein_dev *d = arg;
    uint64_t base = now_ns(); /* when the next buffer starts being "recorded" */

    pthread_mutex_lock(&d->mutex);
    while (d->running) {
        if (!d->head) {
            pthread_cond_wait(&d->cond, &d->mutex);
            continue;
        }
        /* A real device drops audio while no buffer is queued: restart pacing from now. */
        uint64_t t = now_ns();
        if (base < t)
            base = t;
        WAVEHDR *h = d->head->hdr;
        uint64_t deadline = base + (uint64_t)h->dwBufferLength * 1000000000ull / d->fmt.nAvgBytesPerSec;
        struct timespec ts = { (time_t)(deadline / 1000000000ull), (long)(deadline % 1000000000ull) };
        while (d->running && d->head && d->head->hdr == h && now_ns() < deadline)
            pthread_cond_timedwait(&d->cond, &d->mutex, &ts);
        if (!d->running || !d->head || d->head->hdr != h)
            continue; /* stopped or reset meanwhile */
        pop_head(d);
        if (h->lpData)
            memset(h->lpData, 0, h->dwBufferLength);
        h->dwBytesRecorded = h->dwBufferLength;
        set_flags(h, (get_flags(h) & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE);
        base = deadline;
    }
    pthread_mutex_unlock(&d->mutex);
    return NULL;
}

static void wavein_stop_thread(wavein_dev *d)
{
    pthread_mutex_lock(&d->mutex);
    d->running = 0;
    pthread_cond_broadcast(&d->cond);
    int join = d->has_thread;
    d->has_thread = 0;
    pthread_mutex_unlock(&d->mutex);
    if (join)
        pthread_join(d->thread, NULL);
}

/* Marks every queued buffer done with nothing recorded and empties the queue. */
static void wavein_flush(wavein_dev *d)
{
    pthread_mutex_lock(&d->mutex);
    WAVEHDR *h;
    while ((h = pop_head(d)) != NULL) {
        h->dwBytesRecorded = 0;
        set_flags(h, (get_flags(h) & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE);
    }
    pthread_mutex_unlock(&d->mutex);
}

int32_t waveInOpen(void **phwi, int32_t uDeviceID, const WAVEFORMATEX *pwfx,
                   uintptr_t dwCallback, uintptr_t dwInstance, int32_t fdwOpen)
{
    (void)uDeviceID; (void)dwCallback; (void)dwInstance; (void)fdwOpen;
    if (!phwi || !pwfx)
        return MMSYSERR_INVALPARAM;
    if (pwfx->nAvgBytesPerSec == 0)
        return WAVERR_BADFORMAT;
    wavein_dev *d = calloc(1, sizeof(*d));
    if (!d)
        return MMSYSERR_NOMEM;
    d->fmt = *pwfx;
    pthread_mutex_init(&d->mutex, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cond, &attr);
    pthread_condattr_destroy(&attr);
    *phwi = d;
    return MMSYSERR_NOERROR;
}

int32_t waveInPrepareHeader(void *hwi, WAVEHDR *pwh, int32_t cbwh)
{
    if (!hwi)
        return MMSYSERR_INVALHANDLE;
    return prepare(pwh, cbwh);
}

int32_t waveInUnprepareHeader(void *hwi, WAVEHDR *pwh, int32_t cbwh)
{
    if (!hwi)
        return MMSYSERR_INVALHANDLE;
    return unprepare(pwh, cbwh);
}

int32_t waveInAddBuffer(void *hwi, WAVEHDR *pwh, int32_t cbwh)
{
    wavein_dev *d = hwi;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    if (!pwh || cbwh < (int32_t)sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (!(get_flags(pwh) & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    if (get_flags(pwh) & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    node *n = malloc(sizeof(*n));
    if (!n)
        return MMSYSERR_NOMEM;
    n->hdr = pwh;
    n->next = NULL;
    pthread_mutex_lock(&d->mutex);
    pwh->dwBytesRecorded = 0;
    set_flags(pwh, (get_flags(pwh) & ~(uint32_t)WHDR_DONE) | WHDR_INQUEUE);
    if (d->tail)
        d->tail->next = n;
    else
        d->head = n;
    d->tail = n;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->mutex);
    return MMSYSERR_NOERROR;
}

int32_t waveInStart(void *hwi)
{
    wavein_dev *d = hwi;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    int rc = MMSYSERR_NOERROR;
    pthread_mutex_lock(&d->mutex);
    if (!d->has_thread) {
        d->running = 1;
        if (pthread_create(&d->thread, NULL, wavein_worker, d) == 0) {
            d->has_thread = 1;
        } else {
            d->running = 0;
            rc = MMSYSERR_ERROR;
        }
    }
    pthread_mutex_unlock(&d->mutex);
    return rc;
}

int32_t waveInStop(void *hwi)
{
    if (!hwi)
        return MMSYSERR_INVALHANDLE;
    wavein_stop_thread(hwi);
    return MMSYSERR_NOERROR;
}

int32_t waveInReset(void *hwi)
{
    if (!hwi)
        return MMSYSERR_INVALHANDLE;
    wavein_stop_thread(hwi);
    wavein_flush(hwi);
    return MMSYSERR_NOERROR;
}

int32_t waveInClose(void *hwi)
{
    wavein_dev *d = hwi;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    wavein_stop_thread(d);
    wavein_flush(d);
    pthread_cond_destroy(&d->cond);
    pthread_mutex_destroy(&d->mutex);
    free(d);
    return MMSYSERR_NOERROR;
}

int32_t waveOutOpen(void **phwo, int32_t uDeviceID, const WAVEFORMATEX *pwfx,
                    uintptr_t dwCallback, uintptr_t dwInstance, int32_t fdwOpen)
{
    (void)uDeviceID; (void)dwCallback; (void)dwInstance; (void)fdwOpen;
    if (!phwo || !pwfx)
        return MMSYSERR_INVALPARAM;
    waveout_dev *d = calloc(1, sizeof(*d));
    if (!d)
        return MMSYSERR_NOMEM;
    d->fmt = *pwfx;
    *phwo = d;
    return MMSYSERR_NOERROR;
}

int32_t waveOutPrepareHeader(void *hwo, WAVEHDR *pwh, int32_t cbwh)
{
    if (!hwo)
        return MMSYSERR_INVALHANDLE;
    return prepare(pwh, cbwh);
}

int32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *pwh, int32_t cbwh)
{
    if (!hwo)
        return MMSYSERR_INVALHANDLE;
    return unprepare(pwh, cbwh);
}

/* No device: the buffer counts as played at once. */
int32_t waveOutWrite(void *hwo, WAVEHDR *pwh, int32_t cbwh)
{
    if (!hwo)
        return MMSYSERR_INVALHANDLE;
    if (!pwh || cbwh < (int32_t)sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    uint32_t f = get_flags(pwh);
    if (!(f & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    set_flags(pwh, (f & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE);
    return MMSYSERR_NOERROR;
}

int32_t waveOutReset(void *hwo)
{
    return hwo ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

int32_t waveOutClose(void *hwo)
{
    if (!hwo)
        return MMSYSERR_INVALHANDLE;
    free(hwo);
    return MMSYSERR_NOERROR;
}
