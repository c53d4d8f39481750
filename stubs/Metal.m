/* Stand-in for macOS's Metal.framework: this machine has one GPU, a software device. Only what
   the library calls and sends. */
#import <Foundation/Foundation.h>
#include <sys/utsname.h>
#include <unistd.h>

@interface MTLSoftwareDevice : NSObject
@end

@implementation MTLSoftwareDevice

- (NSString *) name
{
  struct utsname machine;

  uname(&machine);
  return [NSString stringWithFormat: @"Software device (%s)", machine.machine];
}

/* Three quarters of the machine's physical memory. */
- (uint64_t) recommendedMaxWorkingSetSize
{
  return (uint64_t)sysconf(_SC_PHYS_PAGES) * (uint64_t)sysconf(_SC_PAGESIZE) / 4 * 3;
}

@end

NSArray *MTLCopyAllDevices(void)
{
  MTLSoftwareDevice *device = [[MTLSoftwareDevice new] autorelease];

  return [[NSArray alloc] initWithObjects: device, nil];
}
