/* Stand-in for the Windows and C runtime functions that Security.exe imports; Mono maps
   KERNEL32.dll, USER32.dll, OLEAUT32.dll, MSVCR100.dll and MSVCP100.dll to this library.
   Not the real thing: handles index a small table, named pipes are Unix-domain sockets,
   there are no windows and the message queue is always empty. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/uio.h>
#include <time.h>
#include <unistd.h>
#include "stub.h"

#define INVALID_HANDLE_VALUE ((void *)-1)
#define INFINITE 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define HEAP_SIZE (256u << 20)
#define NHANDLES 1024

typedef struct { uint32_t Internal, InternalHigh, Offset, OffsetHigh, hEvent; } OVERLAPPED32;

/* struct sockaddr_un as Linux lays it out; <sys/un.h> would pull in <string.h>. */
struct unix_addr { sa_family_t family; char path[108]; };

/* ---- Low heap: power-of-two size classes carved from one region below 2 GiB ---- */

static pthread_mutex_t heap_lock = PTHREAD_MUTEX_INITIALIZER;
static char *heap, *heap_top;   /* region start and bump pointer */
static char *free_lists[29];    /* classes 2^4 .. 2^28; a free block links through bytes 8..15 */

static int heap_map(void)
{
    static const uintptr_t hints[] = { 0x10000000, 0x20000000, 0x40000000 };
    for (unsigned i = 0; i < sizeof hints / sizeof *hints; i++) {
        char *p = mmap((void *)hints[i], HEAP_SIZE, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
        if (p != MAP_FAILED && (uintptr_t)p + HEAP_SIZE < 0x80000000u)
            return heap = heap_top = p, 1;
        if (p != MAP_FAILED)
            munmap(p, HEAP_SIZE);
    }
    return 0;
}

void *new(unsigned size)
{
    unsigned cls = 4;
    char *b = NULL;
    int reused = 0;
    while (((size_t)1 << cls) < (size_t)size + 16) cls++;
    pthread_mutex_lock(&heap_lock);
    if (cls < 29 && (heap || heap_map())) {
        if ((reused = (b = free_lists[cls]) != NULL))
            free_lists[cls] = *(char **)(b + 8);
        else if ((size_t)(heap + HEAP_SIZE - heap_top) >= (size_t)1 << cls)
            b = heap_top, heap_top += (size_t)1 << cls;
    }
    pthread_mutex_unlock(&heap_lock);
    if (!b) return NULL;
    if (reused)   /* fresh blocks come zeroed from mmap */
        for (uint64_t *w = (uint64_t *)b, *end = (uint64_t *)(b + ((size_t)1 << cls)); w < end; w++) *w = 0;
    *(unsigned *)b = cls;
    return b + 16;
}

void delete(void *p)
{
    if (!p) return;
    char *b = (char *)p - 16;
    pthread_mutex_lock(&heap_lock);
    if (b >= heap && b < heap_top) {
        *(char **)(b + 8) = free_lists[*(unsigned *)b];
        free_lists[*(unsigned *)b] = b;
    }
    pthread_mutex_unlock(&heap_lock);
}

void FreeArray(void *p) { delete(p); }
void OrphanAll(void *container) {}

/* ---- C runtime (plain loops: these names must not call back into libc) ---- */

void *memcpy(void *d, const void *s, unsigned n)
{
    char *dp = d;
    const char *sp = s;
    while (n--) *dp++ = *sp++;
    return d;
}

void *memmove(void *d, const void *s, unsigned n)
{
    char *dp = d;
    const char *sp = s;
    if (dp < sp)
        while (n--) *dp++ = *sp++;
    else
        while (n--) dp[n] = sp[n];
    return d;
}

unsigned strlen(const char *s)
{
    unsigned n = 0;
    while (s[n]) n++;
    return n;
}

unsigned wcslen(const uint16_t *s)
{
    unsigned n = 0;
    while (s[n]) n++;
    return n;
}

int _wtol(const uint16_t *s)
{
    unsigned v = 0;
    int neg = 0;
    while (*s == ' ' || *s == '\t') s++;
    if (*s == '+' || *s == '-') neg = *s++ == '-';
    while (*s >= '0' && *s <= '9') v = v * 10 + (*s++ - '0');
    return (int)(neg ? 0u - v : v);
}

/* ---- Journal and text ---- */

void journal(const char *fmt, ...)
{
    static pthread_mutex_t journal_lock = PTHREAD_MUTEX_INITIALIZER;
    const char *path = getenv("VELVIZO_STUB_LOG");
    char *line;
    va_list ap;
    va_start(ap, fmt);
    int n = vasprintf(&line, fmt, ap);
    va_end(ap);
    if (n < 0) return;
    struct iovec v[2] = { { line, n }, { "\n", 1 } };
    int to_file = path && *path;
    pthread_mutex_lock(&journal_lock);
    int fd = to_file ? open(path, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644) : 2;
    if (fd >= 0 && writev(fd, v, 2) < 0) {}   /* a line that cannot be written is dropped */
    if (to_file && fd >= 0) close(fd);
    pthread_mutex_unlock(&journal_lock);
    free(line);
}

unsigned utf16_to_utf8(const uint16_t *s, unsigned n, char *out)
{
    char *o = out;
    for (unsigned i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = '?';
        static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
        int extra = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *o++ = lead[extra] | c >> 6 * extra;
        while (extra--) *o++ = 0x80 | (c >> 6 * extra & 0x3F);
    }
    *o = 0;
    return o - out;
}

static uint16_t no_command_line[1], *command_line = no_command_line;

/* /proc/self/cmdline with the arguments joined by spaces, UTF-8 (1-3 byte sequences) to UTF-16. */
static void read_command_line(void)
{
    int fd = open("/proc/self/cmdline", O_RDONLY | O_CLOEXEC);
    unsigned char *b = NULL, *nb;
    size_t n = 0, cap = 0, i = 0;
    ssize_t r = 0;
    for (; fd >= 0; n += r) {
        if (n == cap && (nb = realloc(b, cap + 4096))) b = nb, cap += 4096;
        if (n == cap || (r = read(fd, b + n, cap - n)) <= 0) break;
    }
    if (fd >= 0) close(fd);
    if (n && !b[n - 1]) n--;   /* the last argument's terminator */
    uint16_t *w = malloc((n + 1) * sizeof *w), *o = w;
    if (!w) {
        free(b);
        return;
    }
#define CONT(k) (i + (k) < n && (b[i + (k)] & 0xC0) == 0x80)
    while (i < n) {
        unsigned c = b[i];
        if (c < 0x80)
            *o++ = c ? c : ' ', i++;
        else if ((c & 0xE0) == 0xC0 && CONT(1))
            *o++ = (c & 0x1F) << 6 | (b[i + 1] & 0x3F), i += 2;
        else if ((c & 0xF0) == 0xE0 && CONT(1) && CONT(2))
            *o++ = (c & 0x0F) << 12 | (b[i + 1] & 0x3F) << 6 | (b[i + 2] & 0x3F), i += 3;
        else   /* one '?' per unusable sequence */
            for (*o++ = '?', i++; CONT(0); i++) {}
    }
#undef CONT
    *o = 0;
    free(b);
    command_line = w;
}

uint16_t *GetCommandLineW(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, read_command_line);
    return command_line;
}

/* ---- Handles: (index + 1) * 4 into one table, guarded by one lock; waits poll it ---- */

enum { H_FREE, H_EVENT, H_THREAD, H_PROCESS, H_SERVER, H_CLIENT };   /* up to H_PROCESS: waitable */

struct handle {
    int kind;
    unsigned serial;         /* tells a reused slot from the one a thread was started with */
    int manual, signalled;   /* events; a thread's handle is signalled once it has ended */
    unsigned pid;            /* processes */
    int fd, client;          /* pipes: the socket (listening, for a server), a server's client or -1 */
    int connected;           /* server pipes: client connected and not yet disconnected */
    char path[108];          /* server pipes: socket path */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static struct handle table[NHANDLES];
static unsigned serials;

/* slot_new and lookup are called with lock held. */
static struct handle *slot_new(int kind)
{
    for (struct handle *s = table; s < table + NHANDLES; s++)
        if (s->kind == H_FREE) {
            s->kind = kind;
            s->serial = ++serials;
            s->manual = s->signalled = s->connected = 0;
            s->fd = s->client = -1;
            return s;
        }
    return NULL;
}

static struct handle *lookup(void *h)
{
    uintptr_t v = (uintptr_t)h;
    if (!v || v % 4 || v / 4 > NHANDLES) return NULL;
    return table[v / 4 - 1].kind != H_FREE ? &table[v / 4 - 1] : NULL;
}

static void *handle_of(struct handle *s) { return (void *)(uintptr_t)((s - table + 1) * 4); }

/* No /proc/PID, or its state (after the last ')' of /proc/PID/stat) is Z or X. */
static int process_gone(unsigned pid)
{
    char path[32], buf[512], *p;
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return 1;
    ssize_t n = read(fd, buf, sizeof buf - 1);
    close(fd);
    if (n <= 0) return 1;
    buf[n] = 0;
    for (p = buf + n; p > buf && p[-1] != ')'; p--) {}
    return p > buf && p[0] == ' ' && (p[1] == 'Z' || p[1] == 'X');
}

int CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *s = lookup(h);
    if (s && s->kind >= H_SERVER) {
        if (s->client >= 0) shutdown(s->client, SHUT_RDWR), close(s->client);
        shutdown(s->fd, SHUT_RDWR);   /* also wakes a ConnectNamedPipe blocked in accept() */
        close(s->fd);
        if (s->kind == H_SERVER) unlink(s->path);
    }
    if (s) s->kind = H_FREE;
    pthread_mutex_unlock(&lock);
    return s ? 1 : set_error(6);
}

/* ---- Events and waits ---- */

void *CreateEventW(void *sa, int manualReset, int initialState, const uint16_t *name)
{
    pthread_mutex_lock(&lock);
    struct handle *s = slot_new(H_EVENT);
    if (s) s->manual = manualReset, s->signalled = initialState != 0;
    pthread_mutex_unlock(&lock);
    return s ? handle_of(s) : (set_error(8), NULL);
}

static int event_set(void *h, int state)
{
    pthread_mutex_lock(&lock);
    struct handle *s = lookup(h);
    int ok = s && s->kind == H_EVENT;
    if (ok && (s->signalled = state)) pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetEvent(void *h) { return event_set(h, 1) ? 1 : set_error(6); }
int ResetEvent(void *h) { return event_set(h, 0) ? 1 : set_error(6); }

static int64_t now_ns(clockid_t clock)
{
    struct timespec t;
    clock_gettime(clock, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

unsigned WaitForMultipleObjects(unsigned count, void **handles, int waitAll, unsigned ms)
{
    const int64_t tick = 20000000, deadline = now_ns(CLOCK_MONOTONIC) + ms * 1000000LL;
    pthread_mutex_lock(&lock);
    for (;;) {
        unsigned i, n = 0, first = 0;
        for (i = count; i-- > 0;) {
            struct handle *s = lookup(handles[i]);
            if (!s || s->kind > H_PROCESS) return pthread_mutex_unlock(&lock), set_error(6), WAIT_FAILED;
            if (s->kind == H_PROCESS ? process_gone(s->pid) : s->signalled) n++, first = i;
        }
        if (n && (!waitAll || n == count)) {
            for (i = 0; i < count; i++) {   /* a satisfied auto-reset event is reset */
                struct handle *s = lookup(handles[i]);
                if ((waitAll || i == first) && s->kind == H_EVENT && !s->manual) s->signalled = 0;
            }
            pthread_mutex_unlock(&lock);
            return waitAll ? 0 : first;
        }
        int64_t left = ms == INFINITE ? tick : deadline - now_ns(CLOCK_MONOTONIC);
        if (left <= 0) return pthread_mutex_unlock(&lock), WAIT_TIMEOUT;
        int64_t wake = now_ns(CLOCK_REALTIME) + (left < tick ? left : tick);
        struct timespec t = { wake / 1000000000, wake % 1000000000 };
        pthread_cond_timedwait(&changed, &lock, &t);
    }
}

unsigned MsgWaitForMultipleObjects(unsigned count, void **handles, int waitAll, unsigned ms, unsigned wakeMask)
{
    return WaitForMultipleObjects(count, handles, waitAll, ms);
}

/* ---- Processes and threads ---- */

void *OpenProcess(unsigned access, int inherit, unsigned pid)
{
    struct handle *s = NULL;
    if (!process_gone(pid)) {
        pthread_mutex_lock(&lock);
        if ((s = slot_new(H_PROCESS))) s->pid = pid;
        pthread_mutex_unlock(&lock);
    }
    return s ? handle_of(s) : (set_error(87), NULL);
}

struct start { unsigned (*fn)(void *); void *param; struct handle *slot; unsigned serial; };

static void *thread_main(void *arg)
{
    struct start *st = arg;
    st->fn(st->param);
    pthread_mutex_lock(&lock);
    if (st->slot->kind == H_THREAD && st->slot->serial == st->serial) st->slot->signalled = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    free(st);
    return NULL;
}

void *CreateThread(void *sa, unsigned stackSize, unsigned (*start)(void *), void *param,
                   unsigned flags, unsigned *threadId)
{
    struct start *st = malloc(sizeof *st);
    struct handle *s = NULL;
    unsigned id = 0;
    pthread_t tid;
    if (!st) return set_error(8), NULL;
    pthread_mutex_lock(&lock);
    if ((s = slot_new(H_THREAD))) *st = (struct start){ start, param, s, id = s->serial };
    pthread_mutex_unlock(&lock);
    if (s && !pthread_create(&tid, NULL, thread_main, st)) {
        pthread_detach(tid);
        if (threadId) *threadId = id;
        return handle_of(s);
    }
    pthread_mutex_lock(&lock);
    if (s) s->kind = H_FREE;
    pthread_mutex_unlock(&lock);
    free(st);
    return set_error(8), NULL;
}

int InterlockedIncrement(int *p) { return __atomic_add_fetch(p, 1, __ATOMIC_SEQ_CST); }
int InterlockedDecrement(int *p) { return __atomic_sub_fetch(p, 1, __ATOMIC_SEQ_CST); }

/* ---- Named pipes: \\.\pipe\NAME is the Unix-domain stream socket $TMPDIR/velvizo-pipe-NAME ---- */

static int pipe_addr(const uint16_t *name, struct unix_addr *a)
{
    static const char prefix[] = "\\\\.\\pipe\\";
    char utf8[3 * sizeof a->path + 1];
    unsigned i, n;
    if (!name) return 0;
    for (i = 0; prefix[i]; i++)
        if ((name[i] >= 'A' && name[i] <= 'Z' ? name[i] + 32 : name[i]) != prefix[i]) return 0;
    for (n = 0; name[i + n]; n++)
        if (n >= sizeof a->path) return 0;
    utf16_to_utf8(name + i, n, utf8);
    const char *dir = getenv("TMPDIR");
    int len = snprintf(a->path, sizeof a->path, "%s/velvizo-pipe-%s", dir && *dir ? dir : "/tmp", utf8);
    a->family = AF_UNIX;
    return n && len > 0 && len < (int)sizeof a->path;
}

/* The socket a pipe handle reads and writes: a server's (maybe shut down) client, or -1. */
static int pipe_fd(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *s = lookup(h);
    int fd = !s ? -1 : s->kind == H_SERVER ? s->client : s->kind == H_CLIENT ? s->fd : -1;
    pthread_mutex_unlock(&lock);
    return fd;
}

/* A pipe operation succeeded: report the count and complete the OVERLAPPED32, setting its event. */
static int complete(unsigned *done, OVERLAPPED32 *ov, unsigned count)
{
    if (done) *done = count;
    if (ov) {
        ov->Internal = 0;
        ov->InternalHigh = count;
        event_set((void *)(uintptr_t)ov->hEvent, 1);
    }
    return 1;
}

void *CreateNamedPipeW(const uint16_t *name, unsigned openMode, unsigned pipeMode, unsigned maxInstances,
                       unsigned outSize, unsigned inSize, unsigned timeout, void *sa)
{
    struct unix_addr a;
    struct handle *s = NULL;
    if (!pipe_addr(name, &a)) return set_error(123), INVALID_HANDLE_VALUE;
    unlink(a.path);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd >= 0 && bind(fd, (struct sockaddr *)&a, sizeof a) == 0 && listen(fd, 1) == 0) {
        pthread_mutex_lock(&lock);
        if ((s = slot_new(H_SERVER))) {
            s->fd = fd;
            for (int i = 0; (s->path[i] = a.path[i]); i++) {}
        }
        pthread_mutex_unlock(&lock);
    }
    if (s) return handle_of(s);
    if (fd >= 0) close(fd), unlink(a.path);
    return set_error(5), INVALID_HANDLE_VALUE;
}

int ConnectNamedPipe(void *h, OVERLAPPED32 *ov)
{
    pthread_mutex_lock(&lock);
    struct handle *s = lookup(h);
    int fd = s && s->kind == H_SERVER ? s->fd : -1, connected = fd >= 0 && s->connected, c;
    unsigned serial = fd >= 0 ? s->serial : 0;
    pthread_mutex_unlock(&lock);
    if (fd < 0) return set_error(6);
    if (connected) return set_error(535);
    do c = accept4(fd, NULL, NULL, SOCK_CLOEXEC);
    while (c < 0 && errno == EINTR);
    pthread_mutex_lock(&lock);
    int ok = c >= 0 && s->kind == H_SERVER && s->serial == serial && !s->connected;
    if (ok) {
        if (s->client >= 0) close(s->client);   /* an earlier client, shut down by DisconnectNamedPipe */
        s->client = c;
        s->connected = 1;
    }
    pthread_mutex_unlock(&lock);
    if (ok) return complete(NULL, ov, 0);
    if (c >= 0) close(c);
    return set_error(109);
}

int DisconnectNamedPipe(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *s = lookup(h);
    int ok = s && s->kind == H_SERVER;
    if (ok && s->connected) {
        shutdown(s->client, SHUT_RDWR);   /* a blocked ReadFile sees end-of-file; the fd stays open */
        s->connected = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : set_error(6);
}

void *CreateFileW(const uint16_t *name, unsigned access, unsigned share, void *sa, unsigned disposition,
                  unsigned flags, void *tmpl)
{
    struct unix_addr a;
    struct handle *s = NULL;
    int fd = -1;
    if (pipe_addr(name, &a) && (fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0)) >= 0
        && connect(fd, (struct sockaddr *)&a, sizeof a) == 0) {
        pthread_mutex_lock(&lock);
        if ((s = slot_new(H_CLIENT))) s->fd = fd;
        pthread_mutex_unlock(&lock);
    }
    if (s) return handle_of(s);
    if (fd >= 0) close(fd);
    return set_error(2), INVALID_HANDLE_VALUE;
}

int ReadFile(void *h, void *buf, unsigned n, unsigned *read, OVERLAPPED32 *ov)
{
    int fd = pipe_fd(h);
    ssize_t r = -1;
    if (fd >= 0)
        do r = recv(fd, buf, n, 0);
        while (r < 0 && errno == EINTR);
    if (r > 0) return complete(read, ov, r);
    if (read) *read = 0;
    return set_error(109);
}

int WriteFile(void *h, const void *buf, unsigned n, unsigned *written, OVERLAPPED32 *ov)
{
    int fd = pipe_fd(h);
    unsigned done = 0;
    while (fd >= 0 && done < n) {
        ssize_t r = send(fd, (const char *)buf + done, n - done, MSG_NOSIGNAL);
        if (r > 0) done += r;
        else if (!(r < 0 && errno == EINTR)) break;
    }
    if (fd >= 0 && done == n) return complete(written, ov, n);
    if (written) *written = 0;
    return set_error(232);
}

int GetOverlappedResult(void *h, OVERLAPPED32 *ov, unsigned *transferred, int wait)
{
    if (transferred) *transferred = ov->InternalHigh;
    return ov->Internal ? set_error(ov->Internal) : 1;
}

/* ---- USER32: no windows, and the message queue is always empty ---- */

int PeekMessageW(void *msg, void *hwnd, unsigned min, unsigned max, unsigned remove) { return 0; }
int TranslateMessage(void *msg) { return 0; }
int DispatchMessageW(void *msg) { return 0; }

/* ---- OLEAUT32: BSTRs in the low heap, a 4-byte byte-length prefix before the text ---- */

uint16_t *SysAllocStringByteLen(const char *psz, unsigned len)
{
    char *b = len <= 0xFFFFFFFFu - 6 ? new(len + 6) : NULL;
    if (!b) return NULL;
    *(uint32_t *)b = len;
    for (unsigned i = 0; psz && i < len; i++) b[4 + i] = psz[i];
    return (uint16_t *)(b + 4);
}

unsigned SysStringByteLen(uint16_t *bstr) { return bstr ? ((uint32_t *)bstr)[-1] : 0; }
void SysFreeString(uint16_t *bstr) { if (bstr) delete((char *)bstr - 4); }
