/* Stand-in for Winbio.dll's settings functions (WinBioGetEnabledSetting, WinBioGetLogonSetting,
   WinBioGetDomainLogonSetting): each setting is read as Windows does, from the group policy
   (HKLM\SOFTWARE\Policies\Microsoft\Biometrics[\Credential Provider]), else the local setting
   (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WinBio[\Credential Provider]), else the default;
   HKLM is Mono's registry in files ($MONO_REGISTRY_PATH/LocalMachine or /etc/mono/registry/LocalMachine). */
#include <stdint.h>
#include <string.h>
#include "stubhome.h"

enum { SOURCE_DEFAULT = 1, SOURCE_POLICY = 2, SOURCE_LOCAL = 3 };

/* The DWORD value NAME of the key (lower-case path below HKLM), or -1 when absent. */
static long reg_dword(const char *key, const char *name)
{
    char path[4096], pattern[256];
    const char *root = getenv("MONO_REGISTRY_PATH");
    if (root && *root) snprintf(path, sizeof path, "%s/LocalMachine/%s/values.xml", root, key);
    else snprintf(path, sizeof path, "/etc/mono/registry/LocalMachine/%s/values.xml", key);
    char *xml = read_file(path);
    if (!xml) return -1;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    long value = -1;
    char *p = strstr(xml, pattern);
    if (p && (p = strchr(p, '>'))) value = strtol(p + 1, NULL, 10);
    free(xml);
    return value;
}

static uint32_t setting(const char *sub, const char *name, unsigned char dflt, unsigned char *value, uint32_t *source)
{
    char key[512];
    snprintf(key, sizeof key, "software/policies/microsoft/biometrics%s", sub);
    long v = reg_dword(key, name);
    if (v >= 0) { *value = v != 0; *source = SOURCE_POLICY; return 0; }
    snprintf(key, sizeof key, "software/microsoft/windows/currentversion/winbio%s", sub);
    v = reg_dword(key, name);
    if (v >= 0) { *value = v != 0; *source = SOURCE_LOCAL; return 0; }
    *value = dflt;
    *source = SOURCE_DEFAULT;
    return 0;
}

uint32_t WinBioGetEnabledSetting(unsigned char *value, uint32_t *source) { return setting("", "Enabled", 1, value, source); }
uint32_t WinBioGetLogonSetting(unsigned char *value, uint32_t *source) { return setting("/credential provider", "Enabled", 1, value, source); }
uint32_t WinBioGetDomainLogonSetting(unsigned char *value, uint32_t *source) { return setting("/credential provider", "Domain Accounts", 0, value, source); }
