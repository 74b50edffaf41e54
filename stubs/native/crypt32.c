/* Stand-in for crypt32 CertGetCertificateContextProperty (Windows only): built into libsecuritystubs.so.
   Under Mono a certificate's Handle is the runtime's own (BoringSSL) X509 pointer, so the certificate
   is read through the runtime's libmono-btls-shared. Its key-provider data (CERT_KEY_PROV_INFO_PROP_ID)
   comes from the key pair file that Mono's certificate store keeps for it: the file under
   ~/.config/.mono/keypairs (current user) or /usr/share/.mono/keypairs (machine) whose RSA modulus is
   the certificate's. That file names the container, the provider type and, when one was given, the
   provider; without one (certmgr -importKey names none) the key is in its type's default provider. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CRYPT_E_NOT_FOUND 0x80092004u
#define ERROR_MORE_DATA 234
#define CRYPT_MACHINE_KEYSET 0x20
#define AT_KEYEXCHANGE 1

typedef struct {
    uint16_t *pwszContainerName, *pwszProvName;
    uint32_t dwProvType, dwFlags, cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

/* DER element with the given tag at p: returns its contents and length, or NULL. */
static const uint8_t *der(const uint8_t *p, const uint8_t *end, int tag, size_t *len)
{
    size_t n = 0;
    int k;
    if (end - p < 2 || p[0] != tag) return NULL;
    if (p[1] < 0x80) { n = p[1]; p += 2; }
    else {
        k = p[1] & 0x7f; p += 2;
        if (k > 4 || end - p < k) return NULL;
        while (k--) n = n << 8 | *p++;
    }
    *len = n;
    return (size_t)(end - p) >= n ? p : NULL;
}

/* The certificate's RSA modulus in Base64, as Mono writes it in <Modulus> of a key pair file. */
static int cert_modulus(void *x509, char *out, size_t size)
{
    static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    void *lib = dlopen("libmono-btls-shared.so", RTLD_LAZY);
    int (*get_key)(void *, char *, int, uint8_t **, int *) = lib ? dlsym(lib, "mono_btls_x509_get_public_key_asn1") : NULL;
    void (*btls_free)(void *) = lib ? dlsym(lib, "mono_btls_free") : NULL;
    uint8_t *key = NULL;
    const uint8_t *p;
    char oid[256];
    int keylen = 0, ok = 0;
    size_t n, i, o = 0;
    if (x509 && get_key && btls_free && get_key(x509, oid, sizeof oid, &key, &keylen) == 1 && key) {
        /* RSAPublicKey ::= SEQUENCE { modulus INTEGER, publicExponent INTEGER } */
        if ((p = der(key, key + keylen, 0x30, &n)) && (p = der(p, p + n, 0x02, &n))) {
            while (n > 1 && *p == 0) { p++; n--; }
            for (i = 0; i < n && o + 5 < size; i += 3) {
                uint32_t v = p[i] << 16 | (i + 1 < n ? p[i + 1] << 8 : 0) | (i + 2 < n ? p[i + 2] : 0);
                out[o++] = b64[v >> 18 & 63];
                out[o++] = b64[v >> 12 & 63];
                out[o++] = i + 1 < n ? b64[v >> 6 & 63] : '=';
                out[o++] = i + 2 < n ? b64[v & 63] : '=';
            }
            out[o] = 0;
            ok = i >= n;
        }
        btls_free(key);
    }
    return ok;
}

/* Value of attribute name="..." inside the element that starts at tag (up to its '>'). */
static int attribute(const char *xml, const char *tag, const char *name, char *out, size_t size)
{
    const char *e = strstr(xml, tag), *end, *a, *q;
    if (!e || !(end = strchr(e, '>')) || !(a = strstr(e, name)) || a > end || !(q = strchr(a += strlen(name), '"')))
        return 0;
    if ((size_t)(q - a) >= size) return 0;
    memcpy(out, a, q - a);
    out[q - a] = 0;
    return 1;
}

/* Finds the key pair file in dir whose modulus is the certificate's and fills the provider data. */
static int find_key(const char *dir, const char *modulus, char *container, char *provider, int *hasprov,
                    uint32_t *type, uint32_t *keyspec)
{
    char path[4096], *xml, tag[1024];
    DIR *d = opendir(dir);
    struct dirent *f;
    FILE *fp;
    long len;
    int found = 0, keynum;
    snprintf(tag, sizeof tag, "<Modulus>%s</Modulus>", modulus);
    while (d && !found && (f = readdir(d))) {
        if (f->d_name[0] != '[' || !(fp = fopen((snprintf(path, sizeof path, "%s/%s", dir, f->d_name), path), "rb")))
            continue;
        fseek(fp, 0, SEEK_END);
        len = ftell(fp);
        rewind(fp);
        if ((xml = calloc(1, len + 1)) && fread(xml, 1, len, fp) == (size_t)len && strstr(xml, tag)) {
            found = attribute(xml, "<Container", "Name=\"", container, 1024);
            *hasprov = attribute(xml, "<Provider", "Name=\"", provider, 1024);
            *type = attribute(xml, "<Provider", "Type=\"", path, 32) ? (uint32_t)atoi(path) : 1;
            /* file name [type][container][key number]; Mono's -1 is the RSA default, AT_KEYEXCHANGE */
            keynum = sscanf(strrchr(f->d_name, '['), "[%d]", &keynum) == 1 ? keynum : -1;
            *keyspec = keynum < 0 ? AT_KEYEXCHANGE : (uint32_t)keynum;
        }
        free(xml);
        fclose(fp);
    }
    if (d) closedir(d);
    return found;
}

static size_t utf16(uint16_t *out, const char *s)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t n = 0;
    while (*u) {
        uint16_t c = *u++;
        if (c >= 0xe0 && u[0] && u[1]) { c = (c & 15) << 12 | (u[0] & 63) << 6 | (u[1] & 63); u += 2; }
        else if (c >= 0xc0 && u[0]) { c = (c & 31) << 6 | (u[0] & 63); u++; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

int CertGetCertificateContextProperty(void *cert, uint32_t propId, void *data, uint32_t *size)
{
    char modulus[4096], dir[4096], container[1024], provider[1024];
    const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    int hasprov = 0, machine = 0, found = 0;
    uint32_t type = 1, keyspec = AT_KEYEXCHANGE, need;
    CRYPT_KEY_PROV_INFO *info = data;
    if (propId == CERT_KEY_PROV_INFO_PROP_ID && cert_modulus(cert, modulus, sizeof modulus)) {
        if (xdg && *xdg) snprintf(dir, sizeof dir, "%s/.mono/keypairs", xdg);
        else snprintf(dir, sizeof dir, "%s/.config/.mono/keypairs", home ? home : "");
        found = find_key(dir, modulus, container, provider, &hasprov, &type, &keyspec);
        if (!found)
            found = machine = find_key("/usr/share/.mono/keypairs", modulus, container, provider, &hasprov, &type, &keyspec);
    }
    if (!found) { errno = (int)CRYPT_E_NOT_FOUND; return 0; }
    /* the default RSA provider of the key's type: PROV_RSA_AES (24), else PROV_RSA_FULL (Mono's 1) */
    if (!hasprov) strcpy(provider, type == 24 ? "Microsoft Enhanced RSA and AES Cryptographic Provider"
                                              : "Microsoft Enhanced Cryptographic Provider v1.0");
    need = sizeof *info + 2 * (utf16(NULL, container) + utf16(NULL, provider));
    if (!data) { *size = need; return 1; }
    if (*size < need) { *size = need; errno = ERROR_MORE_DATA; return 0; }
    memset(info, 0, sizeof *info);
    info->pwszContainerName = (uint16_t *)(info + 1);
    info->pwszProvName = info->pwszContainerName + utf16(info->pwszContainerName, container);
    utf16(info->pwszProvName, provider);
    info->dwProvType = type;
    info->dwFlags = machine ? CRYPT_MACHINE_KEYSET : 0;
    info->dwKeySpec = keyspec;
    *size = need;
    return 1;
}
