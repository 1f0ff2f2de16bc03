/*
 * Stand-in for the three kernel32.dll process calls that setup's LauncherProcesses makes,
 * for running under Mono on Linux, where Mono itself has no such functions:
 *   OpenProcess                 a handle for a process that exists
 *   QueryFullProcessImageName   its image path, read from /proc/<pid>/exe, as UTF-16
 *   CloseHandle                 releases the handle
 * build.sh compiles it and maps kernel32.dll to it in Mono's per-user config.
 */
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { int pid; } process_handle;

void *OpenProcess(uint32_t access, int32_t inherit, int32_t pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return NULL;
    process_handle *h = malloc(sizeof *h);
    if (h) h->pid = pid;
    return h;
}

/* size: the buffer's length in characters on the way in; the path's, without the NUL, on the way out. */
int32_t QueryFullProcessImageNameW(process_handle *h, int32_t flags, uint16_t *buffer, int32_t *size)
{
    (void)flags;
    char link[64], path[PATH_MAX];
    if (!h || !buffer || !size) { errno = EINVAL; return 0; }
    snprintf(link, sizeof link, "/proc/%d/exe", h->pid);
    ssize_t n = readlink(link, path, sizeof path);
    if (n < 0 || n == (ssize_t)sizeof path) return 0;

    /* UTF-8 to UTF-16; a byte that doesn't decode is taken as it is. */
    int32_t out = 0;
    for (ssize_t i = 0; i < n;)
    {
        unsigned char c = (unsigned char)path[i];
        uint32_t cp = c;
        int len = c < 0x80 ? 1 : (c >> 5) == 6 ? 2 : (c >> 4) == 14 ? 3 : (c >> 3) == 30 ? 4 : 1;
        if (len > 1 && i + len <= n)
        {
            cp = c & (0x7F >> len);
            for (int k = 1; k < len; k++) cp = (cp << 6) | ((unsigned char)path[i + k] & 0x3F);
        }
        else len = 1;
        i += len;
        int units = cp >= 0x10000 ? 2 : 1;
        if (out + units + 1 > *size) { errno = ENOBUFS; return 0; }
        if (units == 2)
        {
            cp -= 0x10000;
            buffer[out++] = (uint16_t)(0xD800 + (cp >> 10));
            buffer[out++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
        }
        else buffer[out++] = (uint16_t)cp;
    }
    if (out + 1 > *size) { errno = ENOBUFS; return 0; }
    buffer[out] = 0;
    *size = out;
    return 1;
}

/* The DllImport asks for the name without the W; either spelling is found. */
int32_t QueryFullProcessImageName(process_handle *, int32_t, uint16_t *, int32_t *)
    __attribute__((alias("QueryFullProcessImageNameW")));

int32_t CloseHandle(void *h)
{
    free(h);
    return 1;
}
