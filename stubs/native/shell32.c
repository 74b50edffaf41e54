/* Stand-in for shell32 SHGetFolderPath (Windows only): built into libsecuritystubs.so.
   Answers the folder that Mono gives for the same CSIDL, for the calling user (the token is
   not needed: a process here runs as one user). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CSIDL_LOCAL_APPDATA 28
#define MAX_PATH 260

int SHGetFolderPath(void *hwnd, int folder, void *token, unsigned flags, char *path)
{
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (!path) return 0x80070057; /* E_INVALIDARG */
    path[0] = 0;
    if ((folder & 0xff) != CSIDL_LOCAL_APPDATA) return 0x80070057;
    if (xdg && *xdg) snprintf(path, MAX_PATH, "%s", xdg);
    else snprintf(path, MAX_PATH, "%s/.local/share", home ? home : "");
    return 0; /* S_OK */
}
int SHGetFolderPathA(void *hwnd, int folder, void *token, unsigned flags, char *path)
{
    return SHGetFolderPath(hwnd, folder, token, flags, path);
}
