/*
 * Stand-in for Windows' dwmapi.dll, for running Maker Friends under Mono and X (Xvfb).
 * There is no window manager composition here: no window is cloaked (attribute 14), and every
 * other attribute fails, so callers fall back to user32's GetWindowRect.
 */
#include <string.h>

int DwmGetWindowAttribute(void *hwnd, int attr, void *value, int size)
{
    (void)hwnd;
    if (attr == 14 && size >= 4) { memset(value, 0, 4); return 0; }
    return (int)0x80070057; /* E_INVALIDARG */
}
