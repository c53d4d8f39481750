/* Stand-in for macOS's Carbon.framework: GetCurrentKeyModifiers, from the modifier keys held on
   the X display, in Carbon's bits. */
#include "display.h"

enum {
  cmdKey = 1 << 8,
  shiftKey = 1 << 9,
  alphaLock = 1 << 10,
  optionKey = 1 << 11,
  controlKey = 1 << 12,
};

static const struct { unsigned int x; unsigned int carbon; } modifiers[] = {
  { Mod4Mask, cmdKey },     /* Super */
  { ShiftMask, shiftKey },
  { LockMask, alphaLock },
  { Mod1Mask, optionKey },  /* Alt */
  { ControlMask, controlKey },
};

unsigned int GetCurrentKeyModifiers(void)
{
  int x, y, height;
  unsigned int mask, result = 0, i;

  if (!queryPointer(&x, &y, &height, &mask))
    {
      return 0;
    }
  for (i = 0; i < sizeof modifiers / sizeof modifiers[0]; i++)
    {
      if (mask & modifiers[i].x)
        {
          result |= modifiers[i].carbon;
        }
    }
  return result;
}
