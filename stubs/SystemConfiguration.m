/* Stand-in for macOS's SystemConfiguration.framework: SCDynamicStoreCopyConsoleUser answers the
   user of this session (getuid, getpwuid), the name as a CFString (an NSString) that the caller
   releases. */
#import <Foundation/Foundation.h>
#include <pwd.h>
#include <unistd.h>

NSString *SCDynamicStoreCopyConsoleUser(void *store, uid_t *uid, gid_t *gid)
{
  struct passwd *user = getpwuid(getuid());

  if (user == NULL)
    {
      return nil;
    }
  *uid = user->pw_uid;
  *gid = user->pw_gid;
  return [[NSString alloc] initWithUTF8String: user->pw_name];
}
