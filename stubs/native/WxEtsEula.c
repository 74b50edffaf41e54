/* Stand-in for WxEtsEula.dll (Windows only): whether the user accepted the licence agreement.
   The acceptance record is the file $SECURITY_STUBS_HOME/eula.txt (default ~/.security-stubs)
   holding "accepted"; with no record the agreement counts as not accepted. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int ETSWasEulaAccepted(void)
{
    char path[4096], line[64] = "";
    const char *dir = getenv("SECURITY_STUBS_HOME"), *home = getenv("HOME");
    FILE *f;
    if (dir && *dir) snprintf(path, sizeof path, "%s/eula.txt", dir);
    else snprintf(path, sizeof path, "%s/.security-stubs/eula.txt", home ? home : ".");
    if (!(f = fopen(path, "r"))) return 0;
    if (!fgets(line, sizeof line, f)) line[0] = 0;
    fclose(f);
    return strncmp(line, "accepted", 8) == 0;
}
