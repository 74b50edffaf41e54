/* Stand-in for ElviRioHelper.dll (VerifyPasswordComplexity): checks a password against this
   machine's password policy in $SECURITY_STUBS_HOME/passwordpolicy (lines MinimumPasswordLength=N
   and PasswordComplexity=0|1; none = no rule), as Windows' local security policy does:
   complexity = at least three of upper case, lower case, digits, other characters.
   0 = passes, 2245 (NERR_PasswordTooShort) = refused. */
#include <stdint.h>
#include <string.h>
#include "stubhome.h"

#define NERR_PasswordTooShort 2245

static long policy(const char *text, const char *name)
{
    const char *p = text ? strstr(text, name) : NULL;
    return p && p[strlen(name)] == '=' ? strtol(p + strlen(name) + 1, NULL, 10) : 0;
}

uint32_t VerifyPasswordComplexity(const uint16_t *password)
{
    char path[4096];
    stub_path(path, sizeof path, "passwordpolicy");
    char *text = read_file(path);
    long minLength = policy(text, "MinimumPasswordLength"), complexity = policy(text, "PasswordComplexity");
    free(text);
    long n = 0;
    int upper = 0, lower = 0, digit = 0, other = 0;
    for (; password && password[n]; n++) {
        uint16_t c = password[n];
        if (c >= 'A' && c <= 'Z') upper = 1;
        else if (c >= 'a' && c <= 'z') lower = 1;
        else if (c >= '0' && c <= '9') digit = 1;
        else other = 1;
    }
    if (n < minLength) return NERR_PasswordTooShort;
    if (complexity && upper + lower + digit + other < 3) return NERR_PasswordTooShort;
    return 0;
}
