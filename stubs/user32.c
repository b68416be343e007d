/* Stand-in for user32.dll's GetSystemMetrics (libuser32.so): SM_CXSCREEN and SM_CYSCREEN are the
   size of the default screen of the X display in $DISPLAY; 0 when there is none, as Windows answers.
   The connection is opened once and kept. */
#include <X11/Xlib.h>

int GetSystemMetrics(int index)
{
    static Display *display;
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    if (index == 0)
        return DisplayWidth(display, DefaultScreen(display));
    if (index == 1)
        return DisplayHeight(display, DefaultScreen(display));
    return 0;
}
