/* Stand-in for macOS's /usr/lib/libobjc.dylib: an adapter over GCC's Objective-C runtime (libobjc4)
   and GNUstep Base, the real runtime and Foundation, which it is linked to and so loads with itself.
   It adds only what they lack or answer otherwise than macOS; objc_msgSend and object_getClass
   are in objc_msgSend.S. */
#import <Foundation/Foundation.h>
#include <objc/runtime.h>
#include <unistd.h>

/* GCC's class_createInstance allocates no room for the retain count that GNUstep keeps in a word
   before each object. */
id class_createInstance(Class cls, size_t extraBytes)
{
  return NSAllocateObject(cls, extraBytes, NSDefaultMallocZone());
}

/* GNUstep has only -getObjects:andKeys:. */
@implementation NSDictionary (MacInteropCount)
- (void) getObjects: (id*)objects andKeys: (id*)keys count: (NSUInteger)count
{
  NSEnumerator *keyEnumerator = [self keyEnumerator];
  NSUInteger i;
  id key;

  for (i = 0; i < count && (key = [keyEnumerator nextObject]) != nil; i++)
    {
      keys[i] = key;
      objects[i] = [self objectForKey: key];
    }
}
@end

/* GNUstep answers NO for NSURLIsReadableKey on every file. */
static IMP getResourceValueImp;

static BOOL getResourceValue(NSURL *url, SEL cmd, id *value, NSString *key, NSError **error)
{
  if ([url isFileURL] && [key isEqualToString: NSURLIsReadableKey])
    {
      *value = [NSNumber numberWithBool: access([[url path] fileSystemRepresentation], R_OK) == 0];
      return YES;
    }
  return ((BOOL (*)(id, SEL, id*, NSString*, NSError**))getResourceValueImp)(url, cmd, value, key, error);
}

/* On macOS, -persistentDomainForName: answers what the defaults database holds; GNUstep reads the
   database only when it synchronizes. */
static IMP persistentDomainImp;

static NSDictionary *persistentDomain(NSUserDefaults *defaults, SEL cmd, NSString *name)
{
  [defaults synchronize];
  return ((NSDictionary *(*)(id, SEL, NSString*))persistentDomainImp)(defaults, cmd, name);
}

/* Protocol objects live as long as the program: retain and release have nothing to do. */
static id protocolRetain(id protocol, SEL cmd)
{
  return protocol;
}

static void protocolRelease(id protocol, SEL cmd)
{
}

/* macOS gives a thread that autoreleases with no pool one on demand; GNUstep logs and leaks. */
static IMP addObjectImp;

static void addObject(Class pool, SEL cmd, id object)
{
  NSThread *thread = GSCurrentThread();

  if (thread->_autorelease_vars.current_pool == nil)
    {
      [[NSAutoreleasePool alloc] init];
    }
  ((void (*)(Class, SEL, id))addObjectImp)(pool, cmd, object);
}

@implementation NSAutoreleasePool (MacInteropOnDemand)
+ (void) load
{
  Method addObjectMethod = class_getClassMethod(self, @selector(addObject:));
  Method getResourceValueMethod = class_getInstanceMethod(objc_getClass("NSURL"),
    @selector(getResourceValue:forKey:error:));
  Method persistentDomainMethod = class_getInstanceMethod(objc_getClass("NSUserDefaults"),
    @selector(persistentDomainForName:));
  Class protocolClass = objc_getClass("Protocol");

  addObjectImp = method_setImplementation(addObjectMethod, (IMP)addObject);
  getResourceValueImp = method_setImplementation(getResourceValueMethod, (IMP)getResourceValue);
  persistentDomainImp = method_setImplementation(persistentDomainMethod, (IMP)persistentDomain);
  class_addMethod(protocolClass, @selector(retain), (IMP)protocolRetain, "@@:");
  class_addMethod(protocolClass, @selector(autorelease), (IMP)protocolRetain, "@@:");
  class_addMethod(protocolClass, @selector(release), (IMP)protocolRelease, "v@:");
}
@end
