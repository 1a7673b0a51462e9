/* Stand-in for dwmapi.dll on Linux, under Mono: DwmGetWindowAttribute as OpenWindows asks it,
 * for DWMWA_CLOAKED (14). Nothing on an X11 desk is cloaked, so every window answers 0. */
#include <stdint.h>

int DwmGetWindowAttribute(intptr_t h, int attribute, int *value, int size) {
    (void)h;
    if (attribute != 14 || !value || size < (int)sizeof(int)) return (int)0x80070057; /* E_INVALIDARG */
    *value = 0;
    return 0;
}
