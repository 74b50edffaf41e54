/* Stand-in for the advapi32 token functions that the parts P/Invoke (Windows only): built into
   libsecuritystubs.so. A thread here never impersonates, so it has no token of its own; the
   process token is a handle that CloseHandle accepts. */
#include <errno.h>
#include <stdint.h>

#define ERROR_NO_TOKEN 1008
#define PROCESS_TOKEN ((intptr_t)0x7070)

int OpenThreadToken(intptr_t thread, uint32_t access, int openAsSelf, intptr_t *token)
{
    if (token) *token = 0;
    errno = ERROR_NO_TOKEN;
    return 0;
}

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token)
{
    if (!token) return 0;
    *token = PROCESS_TOKEN;
    return 1;
}
