/* Stand-in for macOS's IOKit.framework: a registry of one entry, the root "IOService:/", whose
   IOPlatformUUID is this machine's id (/etc/machine-id). Only the functions the library calls. */
#import <Foundation/Foundation.h>
#include <string.h>
#include <unistd.h>

typedef unsigned int mach_port_t;
typedef mach_port_t io_registry_entry_t;
typedef int kern_return_t;

enum { KERN_SUCCESS = 0, KERN_INVALID_ARGUMENT = 4 };

/* The root entries handed out and not yet released. */
static NSMutableIndexSet *entries;
static io_registry_entry_t lastEntry;

/* The main port is named after this process. */
kern_return_t IOMainPort(mach_port_t bootstrapPort, mach_port_t *mainPort)
{
  *mainPort = (mach_port_t)getpid();
  return KERN_SUCCESS;
}

io_registry_entry_t IORegistryEntryFromPath(mach_port_t mainPort, const char *path)
{
  if (strcmp(path, "IOService:/") != 0)
    {
      return 0;
    }
  @synchronized ([NSIndexSet class])
    {
      if (entries == nil)
        {
          entries = [NSMutableIndexSet new];
        }
      [entries addIndex: ++lastEntry];
      return lastEntry;
    }
}

kern_return_t IOObjectRelease(io_registry_entry_t entry)
{
  @synchronized ([NSIndexSet class])
    {
      if (![entries containsIndex: entry])
        {
          return KERN_INVALID_ARGUMENT;
        }
      [entries removeIndex: entry];
      return KERN_SUCCESS;
    }
}

/* /etc/machine-id, 32 hex digits, written as an uppercase 8-4-4-4-12 UUID. */
static NSString *platformUUID(void)
{
  NSString *machineId = [[NSString stringWithContentsOfFile: @"/etc/machine-id"
                                            encoding: NSASCIIStringEncoding
                                               error: NULL] uppercaseString];

  if ([machineId length] < 32)
    {
      return nil;
    }
  return [NSString stringWithFormat: @"%@-%@-%@-%@-%@",
    [machineId substringWithRange: NSMakeRange(0, 8)], [machineId substringWithRange: NSMakeRange(8, 4)],
    [machineId substringWithRange: NSMakeRange(12, 4)], [machineId substringWithRange: NSMakeRange(16, 4)],
    [machineId substringWithRange: NSMakeRange(20, 12)]];
}

id IORegistryEntryCreateCFProperty(io_registry_entry_t entry, NSString *key, void *allocator,
                                   unsigned int options)
{
  BOOL known;

  @synchronized ([NSIndexSet class])
    {
      known = [entries containsIndex: entry];
    }
  if (!known || ![key isEqualToString: @"IOPlatformUUID"])
    {
      return nil;
    }
  return [platformUUID() retain];
}
