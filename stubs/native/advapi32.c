/* Stand-in for the advapi32 SID and token functions that the parts P/Invoke (Windows only): built
   into libsecuritystubs.so. Account names come from the stand-in's account data: the file
   $SECURITY_STUBS_HOME/accounts.txt (default ~/.security-stubs), one "SID DOMAIN\NAME" a line
   (for example "S-1-5-32-544 BUILTIN\Administratoren" on a German Windows), and else the
   well-known accounts that every Windows has. Strings are UTF-16, as the W functions take them. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

/* The SID layout: revision 1, count, 48-bit authority (big-endian), 32-bit sub-authorities. */
typedef struct {
    uint8_t Revision, SubAuthorityCount, IdentifierAuthority[6];
    uint32_t SubAuthority[15];
} SID;

enum { SidTypeUser = 1, SidTypeAlias = 4, SidTypeWellKnownGroup = 5 };

static const char *well_known[][2] = {
    { "S-1-5-32-544", "BUILTIN\\Administrators" },
    { "S-1-5-32-545", "BUILTIN\\Users" },
    { "S-1-1-0", "\\Everyone" },
    { "S-1-5-18", "NT AUTHORITY\\SYSTEM" },
};

/* "S-1-5-32-544" -> a SID the caller owns (LocalAlloc on Windows; never freed by the parts). */
int ConvertStringSidToSidW(const WCHAR *text, SID **sid)
{
    char s[256], *p, *end;
    unsigned long long authority;
    size_t i;
    SID *r;
    if (!text || !sid) return 0;
    for (i = 0; text[i] && i + 1 < sizeof s; i++) s[i] = text[i] < 128 ? (char)text[i] : '?';
    s[i] = 0;
    if ((s[0] != 'S' && s[0] != 's') || strncmp(s + 1, "-1-", 3) != 0) return 0;
    authority = strtoull(s + 4, &end, 10);
    if (end == s + 4 || authority >> 48) return 0;
    r = calloc(1, sizeof *r);
    r->Revision = 1;
    for (i = 0; i < 6; i++) r->IdentifierAuthority[5 - i] = (uint8_t)(authority >> (8 * i));
    for (p = end; *p == '-'; p = end) {
        if (r->SubAuthorityCount == 15) { free(r); return 0; }
        r->SubAuthority[r->SubAuthorityCount++] = (uint32_t)strtoul(p + 1, &end, 10);
        if (end == p + 1) { free(r); return 0; }
    }
    if (*p) { free(r); return 0; }
    *sid = r;
    return 1;
}

/* The account data's "DOMAIN\NAME" of a SID in text form, or 0 when the SID is unknown. */
static int find_account(const char *sid, char *account, size_t n)
{
    char path[1024], line[512];
    const char *home = getenv("SECURITY_STUBS_HOME");
    size_t i, len = strlen(sid);
    FILE *f;
    if (home && *home) snprintf(path, sizeof path, "%s/accounts.txt", home);
    else snprintf(path, sizeof path, "%s/.security-stubs/accounts.txt", getenv("HOME") ? getenv("HOME") : "");
    if ((f = fopen(path, "r"))) {
        while (fgets(line, sizeof line, f)) {
            line[strcspn(line, "\r\n")] = 0;
            if (strncmp(line, sid, len) == 0 && line[len] == ' ') {
                snprintf(account, n, "%s", line + len + 1);
                fclose(f);
                return 1;
            }
        }
        fclose(f);
    }
    for (i = 0; i < sizeof well_known / sizeof *well_known; i++)
        if (strcmp(well_known[i][0], sid) == 0) { snprintf(account, n, "%s", well_known[i][1]); return 1; }
    return 0;
}

static void widen(const char *s, WCHAR *out, size_t len)
{
    size_t i;
    for (i = 0; i < len; i++) out[i] = (unsigned char)s[i];
    out[len] = 0;
}

/* The two-call protocol: when a buffer is too small, both sizes are set to what is needed
   (with the terminating null) and the call fails; then the name and domain are copied and the
   sizes set to their lengths. An unknown SID fails and leaves the sizes as they were. */
int LookupAccountSidW(const WCHAR *system, const SID *sid, WCHAR *name, uint32_t *cchName,
                      WCHAR *domain, uint32_t *cchDomain, int *use)
{
    char text[256], account[512], *slash;
    unsigned long long authority = 0;
    size_t i, nameLen, domainLen;
    (void)system;
    if (!sid || sid->Revision != 1 || !cchName || !cchDomain) return 0;
    for (i = 0; i < 6; i++) authority = authority << 8 | sid->IdentifierAuthority[i];
    i = (size_t)snprintf(text, sizeof text, "S-1-%llu", authority);
    for (int k = 0; k < sid->SubAuthorityCount && k < 15; k++)
        i += (size_t)snprintf(text + i, sizeof text - i, "-%u", sid->SubAuthority[k]);
    if (!find_account(text, account, sizeof account)) return 0;
    slash = strchr(account, '\\');
    domainLen = slash ? (size_t)(slash - account) : 0;
    nameLen = strlen(slash ? slash + 1 : account);
    if (*cchName < nameLen + 1 || *cchDomain < domainLen + 1 || !name || !domain) {
        *cchName = (uint32_t)nameLen + 1;
        *cchDomain = (uint32_t)domainLen + 1;
        return 0;
    }
    widen(slash ? slash + 1 : account, name, nameLen);
    widen(account, domain, domainLen);
    *cchName = (uint32_t)nameLen;
    *cchDomain = (uint32_t)domainLen;
    if (use) *use = domainLen == 0 ? SidTypeWellKnownGroup : strncmp(account, "BUILTIN\\", 8) == 0 ? SidTypeAlias : SidTypeUser;
    return 1;
}

/* A thread here never impersonates, so it has no token of its own; the process token is a handle
   that CloseHandle accepts. */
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
