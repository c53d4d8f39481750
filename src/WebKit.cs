/*
 * Wraps WebKit's web view and its script-injection objects as Objective-C object handles. Each
 * nested type loads the WebKit framework and then looks up its Objective-C class by name in its
 * own static constructor. Nested types initialize independently, so the outer static constructor
 * may not have run yet. A WebView is made with alloc and initWithFrame:, and its configuration
 * yields the user content controller. Scripts built by UserScript.Create are added to that
 * controller, and pages are loaded through LoadRequest.
 */
using System.Runtime.InteropServices;
using static Eltador.MacInterop.ObjectiveC;

namespace Eltador.MacInterop;

public class WebKit
{
    public const string LibraryName = "/System/Library/Frameworks/WebKit.framework/WebKit";

    /// <summary>
    /// Runs only when the outer WebKit class itself is first used; touching a nested type does not
    /// trigger it.
    /// </summary>
    static WebKit()
    {
        NativeLibrary.Load(LibraryName);
    }


    public class WebViewConfiguration : ObjectiveC.Object
    {
        public static readonly Class Class;

        /// <summary>
        /// Loads WebKit first, as WebView does, so the class is found before any web view is made.
        /// </summary>
        static WebViewConfiguration()
        {
            NativeLibrary.Load(LibraryName);
            Class = new Class("WKWebViewConfiguration");
        }

        protected WebViewConfiguration(IntPtr ptr) : base(ptr)
        {
        }

        public static WebViewConfiguration FromPointer(IntPtr ptr) => ptr != 0 ? new WebViewConfiguration(ptr) : null;

        /// <summary>
        /// Each read sends userContentController and wraps the pointer in a new wrapper, or returns
        /// null if the pointer is zero.
        /// </summary>
        public UserContentController UserContentController => UserContentController.FromPointer(
            objc_msgSend(this, "userContentController"));
    }

    public class UserContentController : ObjectiveC.Object
    {
        public static readonly Class Class;

        /// <summary>
        /// Loads WebKit first, as WebView does, so the class is found before any web view is made.
        /// </summary>
        static UserContentController()
        {
            NativeLibrary.Load(LibraryName);
            Class = new Class("WKUserContentController");
        }

        protected UserContentController(IntPtr ptr)
            : base(ptr)
        {
        }

        public static UserContentController FromPointer(IntPtr ptr) => ptr != 0 ? new UserContentController(ptr) : null;

        public void AddUserScript(UserScript script)
        {
            objc_msgSend(this, "addUserScript:", script);
        }
    }

    public class UserScript : ObjectiveC.Object
    {
        public enum UserScriptInjectionTime : long
        {
            AtDocumentStart = 0,
            AtDocumentEnd = 1
        }

        public static readonly Class Class;

        /// <summary>
        /// Loads WebKit first, as WebView does, so the class is found before any web view is made.
        /// </summary>
        static UserScript()
        {
            NativeLibrary.Load(LibraryName);
            Class = new Class("WKUserScript");
        }

        protected UserScript(IntPtr ptr)
            : base(ptr)
        {
        }

        public static UserScript Create(string source, UserScriptInjectionTime injectionTime, bool forMainFrameOnly)
        {
            // alloc yields an uninitialized object; the init message may return a different
            // pointer, so its result is wrapped rather than handle.
            var handle = objc_msgSend(Class, "alloc");
            var src = objc_msgSend(Foundation.String.Class, "stringWithUTF8String:", source);
            // The enum and the bool are both widened to pointer-sized integers for the message:
            // true goes out as 1 and false as 0, and AtDocumentEnd goes out as 1.
            var instance = objc_msgSend(new Receiver(handle), "initWithSource:injectionTime:forMainFrameOnly:",
                src,
                (IntPtr)injectionTime,
                (IntPtr)Convert.ToInt64(forMainFrameOnly));
            return new UserScript(instance);
        }
    }

    public class WebView : ObjectiveC.Object
    {
        public static readonly Class Class;

        static WebView()
        {
            NativeLibrary.Load(LibraryName);
            Class = new Class("WKWebView");
        }

        /// <summary>
        /// The raw pointer of the NSView handle.
        /// </summary>
        public IntPtr ViewHandle => Handle;

        /// <summary>
        /// The web view configuration.
        /// </summary>
        public WebViewConfiguration Configuration => WebViewConfiguration.FromPointer(
            objc_msgSend(this, "configuration"));

        /// <summary>
        /// The responder responsible for navigation.
        /// </summary>
        public ObjectiveC.Object? NavigationDelegate
        {
            get
            {
                // A zero pointer means no delegate is set and yields null; otherwise each read
                // makes a fresh wrapper, so two reads give separate managed objects.
                var ptr = objc_msgSend(this, "navigationDelegate");
                if (ptr != 0)
                {
                    return new ObjectiveC.Object(ptr);
                }

                return null;
            }
            set => objc_msgSend(this, "setNavigationDelegate:", value);
        }

        protected WebView(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>
        /// The default frame is all zeros, which gives a zero-size view at the origin.
        /// </summary>
        public WebView(CoreGraphics.Rect frame = default) : base(CreateWithFrame(frame))
        {
        }

        public static WebView FromPointer(IntPtr pointer) =>
            pointer != 0 ? new WebView(pointer) : null;

        private static nint CreateWithFrame(CoreGraphics.Rect frame)
        {
            // Allocates a WKWebView and initializes it with the frame passed by value; the init
            // result becomes the wrapped handle.
            return objc_msgSend(new Receiver(objc_msgSend(Class, "alloc")), "initWithFrame:", frame);
        }

        public Foundation.Url Url => Foundation.Url.FromPointer(objc_msgSend(this, "URL"));

        public void LoadRequest(Foundation.UrlRequest request)
        {
            objc_msgSend(this, "loadRequest:", request);
        }

        public void SetInspectable(bool value)
        {
            // The message is sent only when the reported OS version compares greater than 13.3; on
            // earlier versions the call does nothing.
            if (Environment.OSVersion.Version > new Version(13, 3))
            {
                objc_msgSend(this, "setInspectable:", value);
            }
        }
    }
}
