/* Stand-in for the product's diagnostic logging DLL Quarodor_ESC_Logging.dll (Windows only):
   built into libsecuritystubs.so. Each call appends one line to
   $SECURITY_STUBS_HOME/Quarodor_ESC_Logging.log (default ~/.security-stubs). Callers pass
   NUL-terminated strings or char arrays without a terminator, so a text is read up to a NUL or
   LOG_TEXT_MAX bytes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define LOG_TEXT_MAX 1024

static void log_line(const char *kind, const char *function, int line, const char *text)
{
    char path[4096];
    const char *dir = getenv("SECURITY_STUBS_HOME"), *home = getenv("HOME");
    time_t now = time(NULL);
    char stamp[32];
    FILE *f;
    if (dir && *dir) snprintf(path, sizeof path, "%s/Quarodor_ESC_Logging.log", dir);
    else snprintf(path, sizeof path, "%s/.security-stubs/Quarodor_ESC_Logging.log", home ? home : ".");
    if (!(f = fopen(path, "a"))) return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s [%d] %s %.*s", stamp, (int)getpid(), kind,
            function ? (int)strnlen(function, LOG_TEXT_MAX) : 0, function ? function : "");
    if (line >= 0) fprintf(f, "(%d)", line);
    fprintf(f, ": %.*s\n", text ? (int)strnlen(text, LOG_TEXT_MAX) : 0, text ? text : "");
    fclose(f);
}

void _Print(const char *function, const char *text) { log_line("INFO", function, -1, text); }
void _PrintEnter(const char *function, const char *text) { log_line("ENTER", function, -1, text); }
void _PrintExit(const char *function, const char *text) { log_line("EXIT", function, -1, text); }
void _PrintError(const char *function, int line, const char *text) { log_line("ERROR", function, line, text); }
