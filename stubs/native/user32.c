/* Stand-in for the user32 functions 014 P/Invokes (Windows only). Windows here are Mono's own
   (X11), so there is no ghosting to turn off and no Win32 window to post to. */
#include <stdint.h>

void DisableProcessWindowsGhosting(void) { }

int PostMessage(intptr_t hWnd, int msg, int wParam, int lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0; /* no such window */
}
