/* Stand-in for macOS's CoreGraphics.framework: event sources, and events that hold where the
   pointer of the X display was when they were made, origin at the top left as CoreGraphics has
   it. Only the functions the library calls; CFRelease (CoreFoundation stand-in) releases both. */
#import <Foundation/Foundation.h>
#include "display.h"

typedef struct { double x; double y; } CGPoint;

/* This machine has one X display: every source reads the same state. */
@interface CGEventSource : NSObject
@end

@implementation CGEventSource
@end

@interface CGEvent : NSObject
{
@public
  CGPoint location;
}
@end

@implementation CGEvent
@end

CGEventSource *CGEventSourceCreate(int stateID)
{
  return [CGEventSource new];
}

CGEvent *CGEventCreate(CGEventSource *source)
{
  CGEvent *event = [CGEvent new];
  int x, y, height;
  unsigned int mask;

  if (queryPointer(&x, &y, &height, &mask))
    {
      event->location = (CGPoint){ x, y };
    }
  return event;
}

CGPoint CGEventGetLocation(CGEvent *event)
{
  return event->location;
}
