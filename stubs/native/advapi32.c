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

/* LogonUserW: checks a password against the account's entry in $SECURITY_STUBS_HOME/shadow when
   present, else /etc/shadow: an empty entry takes only the empty password; "!" / "*" take none.
   A failure sets ERROR_LOGON_FAILURE. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include "stubhome.h"
#define ERROR_LOGON_FAILURE 1326

static void narrow(const uint16_t *w, char *out, size_t n)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < n; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, uint32_t type, uint32_t provider, intptr_t *token)
{
    char name[256], pwd[1024], path[4096];
    narrow(user, name, sizeof name);
    narrow(password, pwd, sizeof pwd);
    if (token) *token = 0;
    stub_path(path, sizeof path, "shadow");
    char *text = read_file(path);
    if (!text) text = read_file("/etc/shadow");
    int ok = 0;
    size_t len = strlen(name);
    for (char *line = text; line && *line; ) {
        char *end = strchr(line, '\n');
        if (end) *end = 0;
        if (strncmp(line, name, len) == 0 && line[len] == ':') {
            char *hash = line + len + 1, *colon = strchr(hash, ':');
            if (colon) *colon = 0;
            if (*hash == 0) ok = pwd[0] == 0;
            else if (*hash != '!' && *hash != '*' && pwd[0]) {
                void *lib = dlopen("libcrypt.so.1", RTLD_LAZY);
                char *(*crypt_fn)(const char *, const char *) = lib ? (char *(*)(const char *, const char *))dlsym(lib, "crypt") : NULL;
                char *c = crypt_fn ? crypt_fn(pwd, hash) : NULL;
                ok = c && strcmp(c, hash) == 0;
            }
            break;
        }
        line = end ? end + 1 : NULL;
    }
    free(text);
    if (!ok) { errno = ERROR_LOGON_FAILURE; return 0; }
    if (token) *token = PROCESS_TOKEN;
    return 1;
}
