/* Stand-in for userenv.dll's GetProfileType (Windows only): the kind of the user's profile. The
   flags come from $SECURITY_STUBS_HOME/profile.txt (default ~/.security-stubs): "temporary" gives
   PT_TEMPORARY (1), "roaming" PT_ROAMING (2), anything else or no file a local profile (0). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int GetProfileType(unsigned int *pdwFlags)
{
    char path[4096], line[64] = "";
    const char *dir = getenv("SECURITY_STUBS_HOME"), *home = getenv("HOME");
    FILE *f;
    if (!pdwFlags) return 0;
    *pdwFlags = 0;
    if (dir && *dir) snprintf(path, sizeof path, "%s/profile.txt", dir);
    else snprintf(path, sizeof path, "%s/.security-stubs/profile.txt", home ? home : ".");
    if ((f = fopen(path, "r"))) {
        if (fgets(line, sizeof line, f)) {
            if (strncmp(line, "temporary", 9) == 0) *pdwFlags = 1;
            else if (strncmp(line, "roaming", 7) == 0) *pdwFlags = 2;
        }
        fclose(f);
    }
    return 1;
}
