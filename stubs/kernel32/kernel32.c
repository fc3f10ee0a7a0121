/*
 * Stand-in for the Kernel32.dll calls DsCookie makes (CreateFileMapping, MapViewOfFile,
 * UnmapViewOfFile, CloseHandle, GetLastError), over POSIX shared memory, for Mono on Linux.
 * As on Windows, a named mapping exists while some handle to it is open: each handle holds a
 * shared flock on the shm object; the opener that can take it exclusively is the first one
 * (the object is cleared, as a new mapping is), the others get ERROR_ALREADY_EXISTS (183).
 * The last close, or the process's exit, drops the locks and so ends the mapping.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

static __thread int last_error;

struct view { void *addr; size_t size; struct view *next; };
static struct view *views;

intptr_t CreateFileMapping(int hFile, void *attributes, uint32_t protect, uint32_t sizeHigh,
                           uint32_t sizeLow, const char *name)
{
    char shmName[256];
    off_t size = ((off_t)sizeHigh << 32) | sizeLow;
    int fd;
    (void)hFile; (void)attributes; (void)protect;
    snprintf(shmName, sizeof shmName, "/%s", name);
    fd = shm_open(shmName, O_RDWR | O_CREAT, 0600);
    if (fd < 0) { last_error = errno; return 0; }
    if (flock(fd, LOCK_EX | LOCK_NB) == 0) {
        last_error = 0;
        if (ftruncate(fd, 0) != 0 || ftruncate(fd, size) != 0) { last_error = errno; close(fd); return 0; }
    } else {
        last_error = ERROR_ALREADY_EXISTS;
    }
    flock(fd, LOCK_SH);
    /* Mono's SetLastError takes errno, as Windows' takes the thread's last error. */
    errno = last_error;
    return fd + 1;
}

void *MapViewOfFile(intptr_t handle, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, uint32_t bytes)
{
    struct view *v;
    void *addr;
    int fd = (int)handle - 1;
    (void)access;
    addr = mmap(NULL, bytes, PROT_READ | PROT_WRITE, MAP_SHARED, fd, ((off_t)offsetHigh << 32) | offsetLow);
    if (addr == MAP_FAILED) { last_error = errno; return NULL; }
    v = malloc(sizeof *v);
    v->addr = addr; v->size = bytes; v->next = views; views = v;
    return addr;
}

int UnmapViewOfFile(void *addr)
{
    struct view **p;
    for (p = &views; *p; p = &(*p)->next) {
        if ((*p)->addr == addr) {
            struct view *v = *p;
            *p = v->next;
            munmap(v->addr, v->size);
            free(v);
            return 1;
        }
    }
    return 0;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle - 1) == 0;
}

int GetLastError(void)
{
    return last_error;
}
