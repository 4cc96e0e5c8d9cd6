/* Stand-in for kernel32.dll on Linux, built as libkernel32.dll.so beside the
   assemblies that DllImport("kernel32.dll"). It exports only the calls that
   Kernel32Native declares: named auto-reset events and named file mappings,
   shared between processes through POSIX shared memory, a process-shared
   pthread mutex and condition. A named object lasts while any handle to it,
   in any process, is open: each handle holds a shared flock on the object. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <time.h>
#include <unistd.h>

#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define SLOTS 4096
#define HEAD 64 /* a mapping's data size, ahead of its data */

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int signaled, manual;
} event_t;

typedef struct
{
    unsigned gen;
    int used, users, fd;
    volatile int closed;
    event_t *ev; /* null for a mapping */
    char path[300];
} slot_t;

static slot_t slots[SLOTS];
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER;

/* every open and last close of a name runs under this machine-wide lock */
static int name_lock(void)
{
    int fd = shm_open("/k32stub.lock", O_RDWR | O_CREAT, 0666);
    flock(fd, LOCK_EX);
    return fd;
}

/* opens the named object, or creates it with size bytes; -1 when it is not there */
static int open_object(const char *path, size_t size, int *created)
{
    int lock = name_lock();
    int fd = shm_open(path, O_RDWR, 0);
    if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0)
    {
        /* no handle holds it: left by a process that died */
        close(fd);
        shm_unlink(path);
        fd = -1;
    }
    *created = 0;
    if (fd < 0 && size > 0)
    {
        fd = shm_open(path, O_RDWR | O_CREAT | O_EXCL, 0666);
        if (fd >= 0 && ftruncate(fd, size) != 0)
        {
            close(fd);
            shm_unlink(path);
            fd = -1;
        }
        *created = fd >= 0;
    }
    if (fd >= 0)
    {
        flock(fd, LOCK_SH);
    }
    close(lock);
    return fd;
}

static void *new_handle(int fd, event_t *ev, const char *path)
{
    pthread_mutex_lock(&table);
    for (int i = 0; i < SLOTS; i++)
    {
        slot_t *s = &slots[i];
        if (!s->used)
        {
            s->used = 1;
            s->users = 0;
            s->closed = 0;
            s->fd = fd;
            s->ev = ev;
            snprintf(s->path, sizeof s->path, "%s", path);
            pthread_mutex_unlock(&table);
            return (void *)(((uintptr_t)++s->gen << 16) | (uintptr_t)(i + 1));
        }
    }
    pthread_mutex_unlock(&table);
    return NULL;
}

/* the slot of an open handle, held until release; null for a zero or closed one */
static slot_t *acquire(void *handle)
{
    uintptr_t h = (uintptr_t)handle;
    size_t i = (h & 0xFFFF) - 1;
    slot_t *s = NULL;
    pthread_mutex_lock(&table);
    if (i < SLOTS && slots[i].used && !slots[i].closed && slots[i].gen == (unsigned)(h >> 16))
    {
        s = &slots[i];
        s->users++;
    }
    pthread_mutex_unlock(&table);
    return s;
}

static void release(slot_t *s)
{
    pthread_mutex_lock(&table);
    int last = --s->users == 0 && s->closed;
    pthread_mutex_unlock(&table);
    if (!last)
    {
        return;
    }
    if (s->ev)
    {
        munmap(s->ev, sizeof(event_t));
    }
    int lock = name_lock();
    if (flock(s->fd, LOCK_EX | LOCK_NB) == 0)
    {
        shm_unlink(s->path); /* the last handle anywhere */
    }
    close(s->fd);
    close(lock);
    pthread_mutex_lock(&table);
    s->used = 0;
    pthread_mutex_unlock(&table);
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    char path[300];
    int created;
    snprintf(path, sizeof path, "/k32ev.%s", name);
    int fd = open_object(path, sizeof(event_t), &created);
    if (fd < 0)
    {
        return NULL;
    }
    event_t *ev = mmap(NULL, sizeof(event_t), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (created)
    {
        pthread_mutexattr_t ma;
        pthread_condattr_t ca;
        pthread_mutexattr_init(&ma);
        pthread_mutexattr_setpshared(&ma, PTHREAD_PROCESS_SHARED);
        pthread_mutex_init(&ev->lock, &ma);
        pthread_condattr_init(&ca);
        pthread_condattr_setpshared(&ca, PTHREAD_PROCESS_SHARED);
        pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
        pthread_cond_init(&ev->cond, &ca);
        ev->signaled = initialState;
        ev->manual = manualReset;
    }
    return new_handle(fd, ev, path);
}

int SetEvent(void *handle)
{
    slot_t *s = acquire(handle);
    if (!s || !s->ev)
    {
        return 0;
    }
    pthread_mutex_lock(&s->ev->lock);
    s->ev->signaled = 1;
    if (s->ev->manual)
    {
        pthread_cond_broadcast(&s->ev->cond);
    }
    else
    {
        pthread_cond_signal(&s->ev->cond);
    }
    pthread_mutex_unlock(&s->ev->lock);
    release(s);
    return 1;
}

unsigned WaitForSingleObject(void *handle, int milliseconds)
{
    slot_t *s = acquire(handle);
    if (!s || !s->ev)
    {
        return WAIT_FAILED;
    }
    struct timespec end;
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += milliseconds / 1000;
    end.tv_nsec += (long)(milliseconds % 1000) * 1000000;
    if (end.tv_nsec >= 1000000000)
    {
        end.tv_sec++;
        end.tv_nsec -= 1000000000;
    }
    unsigned result = WAIT_TIMEOUT;
    pthread_mutex_lock(&s->ev->lock);
    while (!s->ev->signaled && !s->closed)
    {
        /* INFINITE is -1 */
        if ((milliseconds < 0 ? pthread_cond_wait(&s->ev->cond, &s->ev->lock)
            : pthread_cond_timedwait(&s->ev->cond, &s->ev->lock, &end)) == ETIMEDOUT)
        {
            break;
        }
    }
    if (s->ev->signaled)
    {
        s->ev->signaled = s->ev->manual;
        result = 0;
    }
    else if (s->closed)
    {
        result = WAIT_FAILED;
    }
    pthread_mutex_unlock(&s->ev->lock);
    release(s);
    return result;
}

int CloseHandle(void *handle)
{
    slot_t *s = acquire(handle);
    if (!s)
    {
        return 0;
    }
    s->closed = 1;
    if (s->ev)
    {
        /* wake this handle's waiters: they see it closed */
        pthread_mutex_lock(&s->ev->lock);
        pthread_cond_broadcast(&s->ev->cond);
        pthread_mutex_unlock(&s->ev->lock);
    }
    release(s);
    return 1;
}

static void *mapping(const char *name, size_t size)
{
    char path[300];
    int created;
    snprintf(path, sizeof path, "/k32fm.%s", name);
    int fd = open_object(path, size > 0 ? HEAD + size : 0, &created);
    if (fd < 0)
    {
        return NULL;
    }
    if (created && pwrite(fd, &size, sizeof size, 0) != sizeof size)
    {
        size = 0;
    }
    return new_handle(fd, NULL, path);
}

void *CreateFileMapping(void *file, void *attributes, unsigned protect,
    unsigned maximumSizeHigh, unsigned maximumSizeLow, const char *name)
{
    return mapping(name, ((size_t)maximumSizeHigh << 32) | maximumSizeLow);
}

void *OpenFileMapping(unsigned desiredAccess, int inheritHandle, const char *name)
{
    return mapping(name, 0);
}

/* maps the whole mapping; the offset and length are always 0 here */
void *MapViewOfFile(void *handle, unsigned desiredAccess,
    unsigned fileOffsetHigh, unsigned fileOffsetLow, size_t numberOfBytesToMap)
{
    slot_t *s = acquire(handle);
    size_t size = 0;
    if (!s || s->ev || pread(s->fd, &size, sizeof size, 0) != sizeof size)
    {
        if (s)
        {
            release(s);
        }
        return NULL;
    }
    /* FILE_MAP_WRITE is 2 */
    char *base = mmap(NULL, HEAD + size, (desiredAccess & 2) ? PROT_READ | PROT_WRITE : PROT_READ,
        MAP_SHARED, s->fd, 0);
    release(s);
    return base == MAP_FAILED ? NULL : base + HEAD;
}

int UnmapViewOfFile(void *view)
{
    char *base = (char *)view - HEAD;
    return munmap(base, HEAD + *(size_t *)base) == 0;
}
