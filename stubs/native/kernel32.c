/* Stand-in for the kernel32 functions that the parts P/Invoke (Windows only): built into libsecuritystubs.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <sys/utsname.h>
#include "stubhome.h"

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

/* Modules: LoadLibrary/GetProcAddress/FreeLibrary over dlopen/dlsym/dlclose (a module here is
   a shared library, e.g. the AuthSptBridge.dll stand-in). */
void *LoadLibrary(const char *path) { return path ? dlopen(path, RTLD_NOW | RTLD_LOCAL) : NULL; }
void *GetProcAddress(void *module, const char *name) { return module && name ? dlsym(module, name) : NULL; }
int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* OSVERSIONINFO: the caller sets dwOSVersionInfoSize (the service-pack text that follows the
   five numbers is 128 chars, ANSI or UTF-16); the record gives the Windows version that
   $SECURITY_STUBS_HOME/winver.txt names (major.minor.build, e.g. 6.0.6002), else this kernel's. */
typedef struct {
    uint32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
} OSVERSIONHEAD;

int GetVersionEx(OSVERSIONHEAD *info)
{
    struct utsname u;
    unsigned major = 0, minor = 0, build = 0;
    char path[4096], *winver;
    if (!info || info->dwOSVersionInfoSize < sizeof(OSVERSIONHEAD) + 128) return 0;
    stub_path(path, sizeof path, "winver.txt");
    if ((winver = read_file(path))) sscanf(winver, "%u.%u.%u", &major, &minor, &build);
    else if (uname(&u) == 0) sscanf(u.release, "%u.%u.%u", &major, &minor, &build);
    free(winver);
    info->dwMajorVersion = major;
    info->dwMinorVersion = minor;
    info->dwBuildNumber = build;
    info->dwPlatformId = 2; /* VER_PLATFORM_WIN32_NT */
    memset(info + 1, 0, info->dwOSVersionInfoSize - sizeof(OSVERSIONHEAD));
    return 1;
}
int GetVersionExW(OSVERSIONHEAD *info) { return GetVersionEx(info); }
int GetVersionExA(OSVERSIONHEAD *info) { return GetVersionEx(info); }

/* Pseudo-handles of the calling thread and process, as on Windows; CloseHandle accepts any
   handle the stand-ins give out and fails (ERROR_INVALID_HANDLE) for none. */
intptr_t GetCurrentThread(void) { return -2; }
intptr_t GetCurrentProcess(void) { return -1; }
int CloseHandle(intptr_t handle) { return handle != 0; }
