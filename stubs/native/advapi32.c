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

/* advapi32 GetUserNameW: the current user's name, UTF-16, *size in characters with the NUL. */
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122

int GetUserNameW(uint16_t *buffer, uint32_t *size)
{
    struct passwd *pw = getpwuid(geteuid());
    const char *name = pw ? pw->pw_name : getenv("USER");
    size_t n = name ? strlen(name) : 0, i;
    if (!size) return 0;
    if (!buffer || *size < n + 1) { *size = (uint32_t)(n + 1); errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (i = 0; i < n; i++) buffer[i] = (unsigned char)name[i];
    buffer[n] = 0;
    *size = (uint32_t)(n + 1);
    return 1;
}

/* CryptoAPI of the TCG CSP "Wave TCG-Enabled Strong Authentication CSP" (type 1): a key container
   holds the TPM keys of the key store $SECURITY_STUBS_HOME/tpmkeys.xml (stubs/MigrationManager)
   whose Container attribute names it, machine keys (CRYPT_MACHINE_KEYSET) those of system
   storage. PP_TCG_KEYPARAM (0x101) gives the TCG parameters of the exchange (1) or signature (2)
   key. */
#include <stdio.h>

#define TCG_CSP_NAME "Wave TCG-Enabled Strong Authentication CSP"
#define CRYPT_MACHINE_KEYSET 0x20
#define PP_TCG_KEYPARAM 0x101
#define ERROR_MORE_DATA 234
#define NTE_BAD_TYPE ((int)0x8009000A)
#define NTE_NO_KEY ((int)0x8009000D)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define NTE_KEYSET_NOT_DEF ((int)0x80090019)

typedef struct { int32_t secretMode, ulSecretLength; uint8_t rgbSecret[20]; } KEY_AUTH_POLICY;
typedef struct {
    int32_t ulVersion; void *pszParentKey;
    int32_t keyUsage, keyFlags, encScheme, sigScheme, keyLength, storageType;
    uint8_t rgbParentKeyUuid[16], rgbKeyUuid[16], rgbDigestAtCreation[20], rgbDigestAtRelease[20];
    KEY_AUTH_POLICY keyUsageAuth, keyMigrationAuth, parentKeyUsageAuth;
    int32_t ulPcrCount; void *pPcrSelection; int32_t ulKeyParmsLen; void *rgbKeyParms;
} KEY_PARAMS;
typedef struct { KEY_PARAMS keyParams; int32_t hKey; uint32_t hParentKey; } RSA_KEY_PARAMS;

typedef struct { char container[256]; int machine; } CSP_CONTEXT;

/* Value of attribute name="..." in one line of the key store, or "" */
static void attribute(const char *line, const char *name, char *value, size_t max)
{
    char key[64];
    const char *p, *e;
    snprintf(key, sizeof key, " %s=\"", name);
    value[0] = 0;
    if (!(p = strstr(line, key))) return;
    p += strlen(key);
    if (!(e = strchr(p, '"')) || (size_t)(e - p) >= max) return;
    memcpy(value, p, e - p);
    value[e - p] = 0;
}

static FILE *open_store(void)
{
    char path[1024];
    stub_path(path, sizeof path, "tpmkeys.xml");
    return fopen(path, "r");
}

/* Finds the key of the container (keySpec 0: any) and copies its store line. */
static int find_key(const CSP_CONTEXT *c, int keySpec, char *line, size_t max)
{
    char value[256];
    int found = 0;
    FILE *f = open_store();
    if (!f) return 0;
    while (!found && fgets(line, (int)max, f)) {
        if (!strstr(line, "<TpmKey ")) continue;
        attribute(line, "Container", value, sizeof value);
        if (strcmp(value, c->container)) continue;
        attribute(line, "Storage", value, sizeof value);
        if ((atoi(value) == 1) != (c->machine != 0)) continue;
        attribute(line, "KeySpec", value, sizeof value);
        found = keySpec == 0 || atoi(value) == keySpec;
    }
    fclose(f);
    return found;
}

static void uuid_bytes(const char *text, uint8_t *out)
{
    int n = 0;
    unsigned v;
    memset(out, 0, 16);
    for (; *text && n < 16; text++) {
        if (*text == '-') continue;
        if (sscanf(text, "%2x", &v) != 1) break;
        out[n++] = (uint8_t)v;
        text++;
    }
}

int CryptAcquireContextW(intptr_t *prov, const uint16_t *container, const uint16_t *provider, uint32_t type, uint32_t flags)
{
    char name[256];
    char line[65536];
    CSP_CONTEXT c;
    size_t i;
    for (i = 0; provider && provider[i] && i < sizeof name - 1; i++) name[i] = (char)provider[i];
    name[provider ? i : 0] = 0;
    if (strcmp(name, TCG_CSP_NAME) || type != 1) { errno = NTE_KEYSET_NOT_DEF; return 0; }
    for (i = 0; container && container[i] && i < sizeof c.container - 1; i++) c.container[i] = (char)container[i];
    c.container[container ? i : 0] = 0;
    c.machine = (flags & CRYPT_MACHINE_KEYSET) != 0;
    if (!find_key(&c, 0, line, sizeof line)) { errno = NTE_BAD_KEYSET; return 0; }
    *prov = (intptr_t)malloc(sizeof c);
    memcpy((void *)*prov, &c, sizeof c);
    return 1;
}

int CryptGetProvParam(intptr_t prov, uint32_t param, RSA_KEY_PARAMS *data, uint32_t *length, uint32_t flags)
{
    char line[65536], value[256];
    RSA_KEY_PARAMS p;
    if (param != PP_TCG_KEYPARAM) { errno = NTE_BAD_TYPE; return 0; }
    if (!find_key((CSP_CONTEXT *)prov, (int)flags, line, sizeof line)) { errno = NTE_NO_KEY; return 0; }
    if (!data) { *length = sizeof p; return 1; }
    if (*length < sizeof p) { *length = sizeof p; errno = ERROR_MORE_DATA; return 0; }
    memset(&p, 0, sizeof p);
    attribute(line, "Usage", value, sizeof value);
    p.keyParams.keyUsage = atoi(value);
    attribute(line, "Migratable", value, sizeof value);
    p.keyParams.keyFlags = strcmp(value, "true") ? 0 : 0x8; /* _KEY_FLAG_MIGRATABLE */
    attribute(line, "Storage", value, sizeof value);
    p.keyParams.storageType = atoi(value);
    p.keyParams.keyLength = 1024;
    p.keyParams.encScheme = 3; /* KEY_ES_RSA_OAEP */
    p.keyParams.sigScheme = 2; /* KEY_SS_RSA_PKCS1V15_SHA */
    attribute(line, "Uuid", value, sizeof value);
    uuid_bytes(value, p.keyParams.rgbKeyUuid);
    attribute(line, "Parent", value, sizeof value);
    uuid_bytes(value, p.keyParams.rgbParentKeyUuid);
    memcpy(data, &p, sizeof p);
    *length = sizeof p;
    return 1;
}

int CryptReleaseContext(intptr_t prov, uint32_t flags)
{
    free((void *)prov);
    return 1;
}
