/* Shared by the native stand-ins: the path of a state file under $SECURITY_STUBS_HOME
   (default ~/.security-stubs), and reading a whole small file. */
#ifndef STUBHOME_H
#define STUBHOME_H
#include <stdio.h>
#include <stdlib.h>

static inline void stub_path(char *out, size_t n, const char *name)
{
    const char *home = getenv("SECURITY_STUBS_HOME");
    if (home && *home) snprintf(out, n, "%s/%s", home, name);
    else snprintf(out, n, "%s/.security-stubs/%s", getenv("HOME") ? getenv("HOME") : ".", name);
}

/* The file's content (NUL-terminated, to be freed), or NULL when it is absent. */
static inline char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    char *buf = NULL;
    size_t len = 0, cap = 0, got;
    do {
        if (len + 4096 + 1 > cap) { cap = (len + 4096 + 1) * 2; buf = realloc(buf, cap); }
        got = fread(buf + len, 1, 4096, f);
        len += got;
    } while (got > 0);
    fclose(f);
    buf[len] = 0;
    return buf;
}
#endif
