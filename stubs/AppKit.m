/* Stand-in for macOS's AppKit.framework: the desktop as the library sees it. Applications are this
   machine's processes, the pointer is the X display's (DISPLAY), and windows are kept in an order
   of their own. Only what the library sends, plus -orderedIndex and -isVisible to read the order
   back. */
#import <Foundation/Foundation.h>
#include "display.h"
#include <signal.h>
#include <unistd.h>

static NSString *const NSWorkspaceDidActivateApplicationNotification = @"NSWorkspaceDidActivateApplicationNotification";
static NSString *const NSWorkspaceDidDeactivateApplicationNotification = @"NSWorkspaceDidDeactivateApplicationNotification";
static NSString *const NSWorkspaceDidHideApplicationNotification = @"NSWorkspaceDidHideApplicationNotification";
static NSString *const NSWorkspaceDidUnhideApplicationNotification = @"NSWorkspaceDidUnhideApplicationNotification";
static NSString *const NSWorkspaceApplicationKey = @"NSWorkspaceApplicationKey";
static NSString *const NSWindowWillMiniaturizeNotification = @"NSWindowWillMiniaturizeNotification";

@class NSRunningApplication;

@interface NSWorkspace : NSObject
{
  NSNotificationCenter *notificationCenter;
  NSRunningApplication *frontmostApplication;
}
+ (NSWorkspace *) sharedWorkspace;
- (NSRunningApplication *) frontmostApplication;
- (void) setFrontmostApplication: (NSRunningApplication *)application;
- (void) postNotificationName: (NSString *)name application: (NSRunningApplication *)application;
@end

@interface NSRunningApplication : NSObject
{
  pid_t processIdentifier;
  BOOL hidden;
}
+ (NSRunningApplication *) runningApplicationWithProcessIdentifier: (pid_t)pid;
- (NSString *) bundleIdentifier;
@end

@implementation NSRunningApplication

static NSMutableDictionary *applications;

+ (NSRunningApplication *) applicationWithProcessIdentifier: (pid_t)pid
{
  NSNumber *key = [NSNumber numberWithInt: pid];
  NSRunningApplication *application;

  @synchronized (self)
    {
      if (applications == nil)
        {
          applications = [NSMutableDictionary new];
        }
      application = [applications objectForKey: key];
      if (application == nil)
        {
          application = [[self new] autorelease];
          application->processIdentifier = pid;
          [applications setObject: application forKey: key];
        }
    }
  return application;
}

+ (NSRunningApplication *) currentApplication
{
  return [self applicationWithProcessIdentifier: getpid()];
}

+ (NSRunningApplication *) runningApplicationWithProcessIdentifier: (pid_t)pid
{
  NSString *path = [NSString stringWithFormat: @"/proc/%d", pid];

  if (pid <= 0 || ![[NSFileManager defaultManager] fileExistsAtPath: path])
    {
      return nil;
    }
  return [self applicationWithProcessIdentifier: pid];
}

+ (NSArray *) runningApplicationsWithBundleIdentifier: (NSString *)bundleIdentifier
{
  NSMutableArray *found = [NSMutableArray array];
  NSEnumerator *entries = [[[NSFileManager defaultManager] contentsOfDirectoryAtPath: @"/proc"
                                                                               error: NULL] objectEnumerator];
  NSString *entry;

  while ((entry = [entries nextObject]) != nil)
    {
      pid_t pid = [entry intValue];

      if (pid > 0)
        {
          NSRunningApplication *application = [self applicationWithProcessIdentifier: pid];

          if ([[application bundleIdentifier] isEqualToString: bundleIdentifier])
            {
              [found addObject: application];
            }
        }
    }
  return found;
}

- (pid_t) processIdentifier
{
  return processIdentifier;
}

/* The process name, as the kernel keeps it. */
- (NSString *) bundleIdentifier
{
  NSString *path = [NSString stringWithFormat: @"/proc/%d/comm", processIdentifier];
  NSString *name = [NSString stringWithContentsOfFile: path encoding: NSUTF8StringEncoding error: NULL];

  return [name stringByTrimmingCharactersInSet: [NSCharacterSet newlineCharacterSet]];
}

- (BOOL) isHidden
{
  return hidden;
}

- (BOOL) hide
{
  hidden = YES;
  [[NSWorkspace sharedWorkspace] postNotificationName: NSWorkspaceDidHideApplicationNotification
                                          application: self];
  return YES;
}

- (BOOL) activateWithOptions: (NSUInteger)options
{
  NSWorkspace *workspace = [NSWorkspace sharedWorkspace];
  NSRunningApplication *previous = [workspace frontmostApplication];

  if (hidden)
    {
      hidden = NO;
      [workspace postNotificationName: NSWorkspaceDidUnhideApplicationNotification application: self];
    }
  [workspace postNotificationName: NSWorkspaceDidDeactivateApplicationNotification application: previous];
  [workspace setFrontmostApplication: self];
  [workspace postNotificationName: NSWorkspaceDidActivateApplicationNotification application: self];
  return YES;
}

- (BOOL) terminate
{
  return kill(processIdentifier, SIGTERM) == 0;
}

@end

@implementation NSWorkspace

+ (NSWorkspace *) sharedWorkspace
{
  static NSWorkspace *sharedWorkspace;

  @synchronized (self)
    {
      if (sharedWorkspace == nil)
        {
          sharedWorkspace = [self new];
          sharedWorkspace->notificationCenter = [NSNotificationCenter new];
        }
    }
  return sharedWorkspace;
}

- (NSNotificationCenter *) notificationCenter
{
  return notificationCenter;
}

- (NSRunningApplication *) frontmostApplication
{
  return frontmostApplication != nil ? frontmostApplication : [NSRunningApplication currentApplication];
}

- (void) setFrontmostApplication: (NSRunningApplication *)application
{
  frontmostApplication = application;
}

- (NSRunningApplication *) menuBarOwningApplication
{
  return [self frontmostApplication];
}

- (void) postNotificationName: (NSString *)name application: (NSRunningApplication *)application
{
  NSDictionary *userInfo = [NSDictionary dictionaryWithObject: application forKey: NSWorkspaceApplicationKey];

  [notificationCenter postNotificationName: name object: self userInfo: userInfo];
}

@end

@interface NSEvent : NSObject
@end

@implementation NSEvent

/* The pointer of the X display, with Cocoa's origin at the bottom left of the screen. */
+ (NSPoint) mouseLocation
{
  int x, y, height;
  unsigned int mask;

  if (!queryPointer(&x, &y, &height, &mask))
    {
      return NSMakePoint(0, 0);
    }
  return NSMakePoint(x, height - y);
}

@end

@interface NSView : NSObject
@end

@implementation NSView
@end

@interface NSWindow : NSObject
{
  NSView *contentView;
  NSString *title;
  NSUInteger collectionBehavior;
  NSInteger windowNumber;
}
- (void) orderWindow: (NSInteger)place relativeTo: (NSInteger)otherNumber;
@end

@implementation NSWindow

/* The windows on screen, the frontmost first. */
static NSMutableArray *windowOrder;

- (id) init
{
  static NSInteger lastWindowNumber;

  if ((self = [super init]) != nil)
    {
      @synchronized ([NSWindow class])
        {
          windowNumber = ++lastWindowNumber;
          if (windowOrder == nil)
            {
              windowOrder = [NSMutableArray new];
            }
        }
      contentView = [NSView new];
      title = @"";
    }
  return self;
}

- (void) dealloc
{
  [contentView release];
  [title release];
  [super dealloc];
}

- (NSView *) contentView
{
  return contentView;
}

- (NSString *) title
{
  return title;
}

- (void) setTitle: (NSString *)newTitle
{
  [title autorelease];
  title = [newTitle copy];
}

- (NSUInteger) collectionBehavior
{
  return collectionBehavior;
}

- (void) setCollectionBehavior: (NSUInteger)behavior
{
  collectionBehavior = behavior;
}

- (NSInteger) windowNumber
{
  return windowNumber;
}

- (void) orderFrontRegardless
{
  [self orderWindow: 1 relativeTo: 0];
}

/* place: NSWindowAbove 1, NSWindowBelow -1, NSWindowOut 0; otherNumber 0 means all windows. */
- (void) orderWindow: (NSInteger)place relativeTo: (NSInteger)otherNumber
{
  @synchronized ([NSWindow class])
    {
      [self retain];
      [windowOrder removeObjectIdenticalTo: self];
      if (place != 0)
        {
          NSUInteger index = place > 0 ? 0 : [windowOrder count];
          NSUInteger i;

          for (i = 0; otherNumber != 0 && i < [windowOrder count]; i++)
            {
              if (((NSWindow *)[windowOrder objectAtIndex: i])->windowNumber == otherNumber)
                {
                  index = place > 0 ? i : i + 1;
                  break;
                }
            }
          [windowOrder insertObject: self atIndex: index];
        }
      [self release];
    }
}

- (NSInteger) orderedIndex
{
  @synchronized ([NSWindow class])
    {
      NSUInteger index = [windowOrder indexOfObjectIdenticalTo: self];

      return index == NSNotFound ? -1 : (NSInteger)index;
    }
}

- (BOOL) isVisible
{
  return [self orderedIndex] >= 0;
}

- (void) miniaturize: (id)sender
{
  [[NSNotificationCenter defaultCenter] postNotificationName: NSWindowWillMiniaturizeNotification
                                                      object: self];
}

@end
