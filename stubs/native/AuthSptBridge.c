/* Stand-in for the licence bridge AuthSptBridge.dll of the client core (Windows only), which 014
   loads with LoadLibrary from <exe folder>/../Embassy Client Core/AuthSptBridge.dll: the build
   copies libsecuritystubs.so there. AuthSupportAccess is the licence check: it refuses every
   feature and package (-1), as no licence service exists here. AuthSupportUnZipPlugin unpacks a
   plugin cabinet into a folder, handing the work to cabextract (Debian package cabextract);
   the callers pass Windows paths, so backslashes count as separators. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

int AuthSupportAccess(const char *lpApplication, const char *lpPackageName)
{
    (void)lpApplication; (void)lpPackageName;
    return -1;
}

static void unix_path(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src ? src : "");
    for (char *p = dst; *p; p++) if (*p == '\\') *p = '/';
}

int AuthSupportUnZipPlugin(const char *lpInputLocation, const char *lpOutputLocation)
{
    char cab[4096], out[4096];
    int status;
    pid_t pid;
    unix_path(cab, sizeof cab, lpInputLocation);
    unix_path(out, sizeof out, lpOutputLocation);
    pid = fork();
    if (pid < 0) return -1;
    if (pid == 0) {
        execlp("cabextract", "cabextract", "-q", "-d", out, cab, (char *)NULL);
        _exit(127);
    }
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return 0; /* reaped by the runtime: the exit code is lost */
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}
