/*
 * Stand-in for the kernel32.dll calls that setup makes, for running under Mono on Linux, where
 * Mono itself has no such functions:
 *   OpenProcess                 a handle for a process that exists (LauncherProcesses)
 *   QueryFullProcessImageName   its image path, read from /proc/<pid>/exe, as UTF-16
 *   GetCurrentProcess           the pseudo handle for this process, as on Windows (Elevation)
 *   CloseHandle                 releases a process handle, or a token from advapi32.c
 *   DeleteFileW                 unlinks a file named by a UTF-16 path (FileOps)
 * build.sh compiles it and maps kernel32.dll to it in Mono's per-user config.
 */
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* What GetCurrentProcess returns on Windows; advapi32.c takes it for this process. */
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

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

void *GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

/* Process handles and advapi32.c's tokens are both malloc'd blocks; the pseudo handle needs no closing. */
int32_t CloseHandle(void *h)
{
    if (h != CURRENT_PROCESS) free(h);
    return 1;
}

/* false with errno set when the path can't be unlinked, as when there is no such file. */
int32_t DeleteFileW(const uint16_t *path)
{
    if (!path) { errno = EINVAL; return 0; }
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1);
    if (!utf8) return 0;

    /* UTF-16 to UTF-8; a surrogate without its pair is written as it is. */
    size_t out = 0;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t cp = path[i];
        if (cp >= 0xD800 && cp < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            cp = 0x10000 + ((cp - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (cp < 0x80) utf8[out++] = (char)cp;
        else
        {
            static const unsigned char lead[] = { 0, 0, 0xC0, 0xE0, 0xF0 };
            int len = cp < 0x800 ? 2 : cp < 0x10000 ? 3 : 4;
            utf8[out++] = (char)(lead[len] | (cp >> (6 * (len - 1))));
            for (int k = len - 2; k >= 0; k--) utf8[out++] = (char)(0x80 | ((cp >> (6 * k)) & 0x3F));
        }
    }
    utf8[out] = 0;

    int ok = unlink(utf8) == 0, saved = errno;
    free(utf8);
    errno = saved;
    return ok;
}
