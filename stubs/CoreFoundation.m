/* Stand-in for macOS's CoreFoundation.framework: the CFString functions the library calls, and
   CFRelease. As on macOS, a CFString is an NSString (here GNUstep Base's), and CFRelease releases
   any object the stand-ins hand out. */
#import <Foundation/Foundation.h>

typedef unsigned char Boolean;
typedef uint32_t CFStringEncoding;

enum {
  kCFStringEncodingMacRoman = 0,
  kCFStringEncodingISOLatin1 = 0x0201,
  kCFStringEncodingASCII = 0x0600,
  kCFStringEncodingUTF8 = 0x08000100,
};

static const struct { CFStringEncoding cf; NSStringEncoding ns; } encodings[] = {
  { kCFStringEncodingMacRoman, NSMacOSRomanStringEncoding },
  { kCFStringEncodingISOLatin1, NSISOLatin1StringEncoding },
  { kCFStringEncodingASCII, NSASCIIStringEncoding },
  { kCFStringEncodingUTF8, NSUTF8StringEncoding },
};

static NSStringEncoding nsEncoding(CFStringEncoding encoding)
{
  unsigned i;

  for (i = 0; i < sizeof encodings / sizeof encodings[0]; i++)
    {
      if (encodings[i].cf == encoding)
        {
          return encodings[i].ns;
        }
    }
  return 0;
}

NSString *CFStringCreateWithCString(void *allocator, const char *cString, CFStringEncoding encoding)
{
  return [[NSString alloc] initWithCString: cString encoding: nsEncoding(encoding)];
}

long CFStringGetLength(NSString *string)
{
  return [string length];
}

/* Like macOS for a string kept in UTF-16: a pointer only when the text is plain ASCII. */
const char *CFStringGetCStringPtr(NSString *string, CFStringEncoding encoding)
{
  if (![string canBeConvertedToEncoding: NSASCIIStringEncoding] || nsEncoding(encoding) == 0)
    {
      return NULL;
    }
  return [string cStringUsingEncoding: nsEncoding(encoding)];
}

Boolean CFStringGetCString(NSString *string, char *buffer, long bufferSize, CFStringEncoding encoding)
{
  return [string getCString: buffer maxLength: bufferSize encoding: nsEncoding(encoding)];
}

/* The encoding of this machine's C strings. */
CFStringEncoding CFStringGetSystemEncoding(void)
{
  NSStringEncoding encoding = [NSString defaultCStringEncoding];
  unsigned i;

  for (i = 0; i < sizeof encodings / sizeof encodings[0]; i++)
    {
      if (encodings[i].ns == encoding)
        {
          return encodings[i].cf;
        }
    }
  return kCFStringEncodingUTF8;
}

void CFRelease(id object)
{
  [object release];
}
