/*
 * Stand-in for the Windows libraries winmm.dll, user32.dll and kernel32.dll, for running the
 * launcher and the voice client under Mono on Linux. Built as libwinmm.so, libuser32.so and
 * libkernel32.so; only the functions the two programs declare are here.
 *   WIN32_STUB_MIC      raw PCM file played as the one microphone (no microphone when unset)
 *   WIN32_STUB_SPEAKER  file that every waveOutWrite appends to (dropped when unset)
 *   WIN32_STUB_DESKTOP  text file: "foreground=N" (window in front) and "keys=75,17" (keys held)
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/uio.h>
#include <unistd.h>

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define MM_WIM_DATA 0x3C0
#define MMSYSERR_BADDEVICEID 2
#define MAXQ 64

typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct WAVEHDR { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; intptr_t dwUser;
                         uint32_t dwFlags, dwLoops; struct WAVEHDR *lpNext; intptr_t reserved; } WAVEHDR;
typedef void (*WaveInProc)(void *hwi, uint32_t msg, intptr_t inst, intptr_t p1, intptr_t p2);

/* ---- winmm: microphone ---- */

typedef struct {
    FILE *file;
    uint32_t byteRate;
    WaveInProc cb;
    intptr_t inst;
    WAVEHDR *queue[MAXQ];
    int count;
    volatile int running;
    pthread_t thread;
    pthread_mutex_t lock;
} WaveIn;

static const char *mic_path(void)
{
    const char *p = getenv("WIN32_STUB_MIC");
    return p && *p ? p : NULL;
}

uint32_t waveInGetNumDevs(void) { return mic_path() ? 1 : 0; }

int waveInGetDevCaps(intptr_t id, void *caps, int size)
{
    if (!mic_path() || (id != 0 && id != -1)) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, size);
    strncpy((char *)caps + 8, "Microfone do stand-in", 31); /* szPname after wMid, wPid, vDriverVersion */
    return 0;
}

int waveInOpen(WaveIn **phwi, int id, WAVEFORMATEX *fmt, WaveInProc cb, intptr_t inst, int flags)
{
    const char *path = mic_path();
    FILE *f;
    if (!path || (id != 0 && id != -1) || !(f = fopen(path, "rb"))) return MMSYSERR_BADDEVICEID;
    WaveIn *w = calloc(1, sizeof(WaveIn));
    w->file = f;
    w->byteRate = fmt->nAvgBytesPerSec ? fmt->nAvgBytesPerSec : 16000;
    w->cb = cb;
    w->inst = inst;
    pthread_mutex_init(&w->lock, NULL);
    *phwi = w;
    return 0;
}

int waveInPrepareHeader(WaveIn *w, WAVEHDR *h, int size) { h->dwFlags = WHDR_PREPARED; return 0; }
int waveInUnprepareHeader(WaveIn *w, WAVEHDR *h, int size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(WaveIn *w, WAVEHDR *h, int size)
{
    pthread_mutex_lock(&w->lock);
    if (w->count < MAXQ) { h->dwFlags &= ~WHDR_DONE; w->queue[w->count++] = h; }
    pthread_mutex_unlock(&w->lock);
    return 0;
}

static WAVEHDR *take_oldest(WaveIn *w)
{
    WAVEHDR *h = NULL;
    pthread_mutex_lock(&w->lock);
    if (w->count > 0) {
        h = w->queue[0];
        memmove(w->queue, w->queue + 1, --w->count * sizeof(WAVEHDR *));
    }
    pthread_mutex_unlock(&w->lock);
    return h;
}

static void *capture_loop(void *arg)
{
    WaveIn *w = arg;
    while (w->running) {
        pthread_mutex_lock(&w->lock);
        WAVEHDR *h = w->count > 0 ? w->queue[0] : NULL;
        pthread_mutex_unlock(&w->lock);
        if (!h) { usleep(5000); continue; }
        usleep((useconds_t)((uint64_t)h->dwBufferLength * 1000000 / w->byteRate));
        if (!w->running || take_oldest(w) != h) continue;
        uint32_t n = 0;
        while (n < h->dwBufferLength) {
            size_t r = fread(h->lpData + n, 1, h->dwBufferLength - n, w->file);
            if (r == 0) { if (ftell(w->file) == 0) break; rewind(w->file); }
            n += r;
        }
        h->dwBytesRecorded = n;
        h->dwFlags |= WHDR_DONE;
        w->cb(w, MM_WIM_DATA, w->inst, (intptr_t)h, 0);
    }
    return NULL;
}

int waveInStart(WaveIn *w)
{
    if (w->running) return 0;
    w->running = 1;
    pthread_create(&w->thread, NULL, capture_loop, w);
    return 0;
}

int waveInReset(WaveIn *w)
{
    if (w->running) { w->running = 0; pthread_join(w->thread, NULL); }
    WAVEHDR *h;
    while ((h = take_oldest(w)) != NULL) {
        h->dwBytesRecorded = 0;
        h->dwFlags |= WHDR_DONE;
        w->cb(w, MM_WIM_DATA, w->inst, (intptr_t)h, 0);
    }
    return 0;
}

int waveInClose(WaveIn *w)
{
    waveInReset(w);
    fclose(w->file);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return 0;
}

/* ---- winmm: speakers ---- */

uint32_t waveOutGetNumDevs(void) { return 1; }

int waveOutOpen(void **phwo, int id, WAVEFORMATEX *fmt, intptr_t cb, intptr_t inst, int flags)
{
    if (id != 0 && id != -1) return MMSYSERR_BADDEVICEID;
    *phwo = calloc(1, 1); /* every open is its own output; nothing is kept per output */
    return 0;
}

int waveOutPrepareHeader(void *hwo, WAVEHDR *h, int size) { h->dwFlags = WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(void *hwo, WAVEHDR *h, int size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveOutWrite(void *hwo, WAVEHDR *h, int size)
{
    const char *path = getenv("WIN32_STUB_SPEAKER");
    FILE *f;
    if (path && *path && (f = fopen(path, "ab")) != NULL) {
        fwrite(h->lpData, 1, h->dwBufferLength, f);
        fclose(f);
    }
    h->dwFlags |= WHDR_DONE;
    return 0;
}

int waveOutReset(void *hwo) { return 0; }
int waveOutClose(void *hwo) { free(hwo); return 0; }

/* ---- user32: the desktop ---- */

typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int X, Y; } POINT;

/* Reads the value after "key=" in the desktop file into buf; 0 when the file or the line is missing. */
static int desktop_value(const char *key, char *buf, size_t size)
{
    const char *path = getenv("WIN32_STUB_DESKTOP");
    char line[256];
    size_t klen = strlen(key);
    int found = 0;
    FILE *f;
    if (!path || !(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f))
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            snprintf(buf, size, "%s", line + klen + 1);
            found = 1;
        }
    fclose(f);
    return found;
}

intptr_t GetForegroundWindow(void)
{
    char v[64];
    return desktop_value("foreground", v, sizeof v) ? (intptr_t)strtoll(v, NULL, 10) : 0;
}

short GetAsyncKeyState(int vk)
{
    char v[256], *p = v, *end;
    if (!desktop_value("keys", v, sizeof v)) return 0;
    for (;;) {
        long k = strtol(p, &end, 10);
        if (end == p) return 0;
        if (k == vk) return (short)0x8000;
        p = end;
        while (*p == ',' || *p == ' ') p++;
    }
}

int GetClientRect(intptr_t hwnd, RECT *r) { r->Left = 0; r->Top = 0; r->Right = 800; r->Bottom = 600; return 1; }
int ClientToScreen(intptr_t hwnd, POINT *p) { return 1; } /* the client area sits at the screen's origin */
int IsIconic(intptr_t hwnd) { return 0; }
int ReleaseCapture(void) { return 1; }                   /* no window manager: nothing to release or move */
intptr_t SendMessage(intptr_t hwnd, int msg, int wParam, int lParam) { return 0; }

/* ---- kernel32: other processes' memory; a process handle is its pid ---- */

intptr_t OpenProcess(int access, int inherit, int pid)
{
    return pid > 0 && kill(pid, 0) == 0 ? pid : 0;
}

int ReadProcessMemory(intptr_t h, void *addr, void *buf, int size, int *read)
{
    struct iovec local = { buf, (size_t)size }, remote = { addr, (size_t)size };
    ssize_t n = process_vm_readv((pid_t)h, &local, 1, &remote, 1, 0);
    if (read) *read = n > 0 ? (int)n : 0;
    return n == size;
}

int CloseHandle(intptr_t h) { return 1; }
