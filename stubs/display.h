/* Part of the stand-ins for macOS's AppKit, CoreGraphics and Carbon: the pointer and the modifier
   keys of the X display named in DISPLAY (Xlib). */
#include <X11/Xlib.h>

/* Where the pointer is, from the top left of the screen, the screen's height and the modifier
   mask; answers 0 when there is no display. */
static int queryPointer(int *x, int *y, int *height, unsigned int *mask)
{
  Display *display = XOpenDisplay(NULL);
  Window root, child;
  int windowX, windowY, found;

  if (display == NULL)
    {
      return 0;
    }
  found = XQueryPointer(display, DefaultRootWindow(display), &root, &child, x, y,
                        &windowX, &windowY, mask);
  *height = DisplayHeight(display, DefaultScreen(display));
  XCloseDisplay(display);
  return found;
}
