/*
 * Stand-in for the two advapi32.dll token calls that setup's Elevation makes, for running under
 * Mono on Linux, where Mono itself has no such functions:
 *   OpenProcessToken      a token for this process (GetCurrentProcess's pseudo handle), holding
 *                         its effective user
 *   GetTokenInformation   TokenElevationType only: Full when that user is root, Default otherwise
 * The token is released by CloseHandle in kernel32.c. build.sh compiles it and maps advapi32.dll
 * to it in Mono's per-user config.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/types.h>
#include <unistd.h>

/* What kernel32.c's GetCurrentProcess returns. */
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

enum { TokenElevationType = 18, TokenElevationTypeDefault = 1, TokenElevationTypeFull = 2 };

typedef struct { uid_t euid; } token_handle;

int32_t OpenProcessToken(void *process, uint32_t access, token_handle **token)
{
    (void)access;
    if (process != CURRENT_PROCESS || !token) { errno = EINVAL; return 0; }
    token_handle *t = malloc(sizeof *t);
    if (!t) return 0;
    t->euid = geteuid();
    *token = t;
    return 1;
}

/* returned: the size the answer takes, also when the buffer is too small for it. */
int32_t GetTokenInformation(token_handle *token, int32_t info_class, int32_t *info, int32_t length, int32_t *returned)
{
    if (!token || info_class != TokenElevationType) { errno = EINVAL; return 0; }
    if (returned) *returned = sizeof *info;
    if (!info || length < (int32_t)sizeof *info) { errno = ENOBUFS; return 0; }
    *info = token->euid == 0 ? TokenElevationTypeFull : TokenElevationTypeDefault;
    return 1;
}
