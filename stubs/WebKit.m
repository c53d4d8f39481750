/* Stand-in for macOS's WebKit.framework: a web view without a browser engine. Loading a request
   makes its URL the view's and tells the navigation delegate that the navigation finished. Only
   what the library sends, plus -frame, -userScripts and WKUserScript's getters to read them back. */
#import <Foundation/Foundation.h>

@class WKWebView;

@protocol WKNavigationDelegate <NSObject>
@optional
- (void) webView: (WKWebView *)webView didFinishNavigation: (id)navigation;
@end

/* Referenced, so that the runtime knows the protocol once the framework is loaded. */
static Protocol *navigationDelegateProtocol __attribute__((used)) = @protocol(WKNavigationDelegate);

@interface WKUserScript : NSObject
{
  NSString *source;
  NSInteger injectionTime;
  BOOL forMainFrameOnly;
}
@end

@implementation WKUserScript

- (id) initWithSource: (NSString *)newSource
        injectionTime: (NSInteger)newInjectionTime
     forMainFrameOnly: (BOOL)newForMainFrameOnly
{
  if ((self = [super init]) != nil)
    {
      source = [newSource copy];
      injectionTime = newInjectionTime;
      forMainFrameOnly = newForMainFrameOnly;
    }
  return self;
}

- (void) dealloc
{
  [source release];
  [super dealloc];
}

- (NSString *) source
{
  return source;
}

- (NSInteger) injectionTime
{
  return injectionTime;
}

- (BOOL) isForMainFrameOnly
{
  return forMainFrameOnly;
}

@end

@interface WKUserContentController : NSObject
{
  NSMutableArray *userScripts;
}
@end

@implementation WKUserContentController

- (id) init
{
  if ((self = [super init]) != nil)
    {
      userScripts = [NSMutableArray new];
    }
  return self;
}

- (void) dealloc
{
  [userScripts release];
  [super dealloc];
}

- (void) addUserScript: (WKUserScript *)userScript
{
  [userScripts addObject: userScript];
}

- (NSArray *) userScripts
{
  return [NSArray arrayWithArray: userScripts];
}

@end

@interface WKWebViewConfiguration : NSObject
{
  WKUserContentController *userContentController;
}
@end

@implementation WKWebViewConfiguration

- (id) init
{
  if ((self = [super init]) != nil)
    {
      userContentController = [WKUserContentController new];
    }
  return self;
}

- (void) dealloc
{
  [userContentController release];
  [super dealloc];
}

- (WKUserContentController *) userContentController
{
  return userContentController;
}

@end

@interface WKWebView : NSObject
{
  NSRect frame;
  WKWebViewConfiguration *configuration;
  id<WKNavigationDelegate> navigationDelegate; /* not retained */
  NSURL *URL;
  BOOL inspectable;
}
@end

@implementation WKWebView

- (id) initWithFrame: (NSRect)newFrame
{
  if ((self = [super init]) != nil)
    {
      frame = newFrame;
      configuration = [WKWebViewConfiguration new];
    }
  return self;
}

- (void) dealloc
{
  [configuration release];
  [URL release];
  [super dealloc];
}

- (NSRect) frame
{
  return frame;
}

- (WKWebViewConfiguration *) configuration
{
  return configuration;
}

- (id<WKNavigationDelegate>) navigationDelegate
{
  return navigationDelegate;
}

- (void) setNavigationDelegate: (id<WKNavigationDelegate>)delegate
{
  navigationDelegate = delegate;
}

- (NSURL *) URL
{
  return URL;
}

- (id) loadRequest: (NSURLRequest *)request
{
  [URL release];
  URL = [[request URL] retain];
  if ([navigationDelegate respondsToSelector: @selector(webView:didFinishNavigation:)])
    {
      [navigationDelegate webView: self didFinishNavigation: nil];
    }
  return nil;
}

- (BOOL) isInspectable
{
  return inspectable;
}

- (void) setInspectable: (BOOL)flag
{
  inspectable = flag;
}

@end
