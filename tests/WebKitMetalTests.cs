/*
 * Tests the WebKit and Metal wrappers: a web view's frame, user scripts added to its content
 * controller, loading requests with a navigation delegate exported from a managed class, and the
 * devices that Metal lists. The delegate class adopts WKNavigationDelegate through its attribute.
 * Its static list records the web view pointer of each finished navigation.
 */
using System.Runtime.InteropServices;
using Eltador.MacInterop;
using Xunit;
using static Eltador.MacInterop.ObjectiveC;

namespace MacInterop.Tests;

public class WebViewTests
{
    private delegate void DidFinishNavigationDelegate(nint self, nint cmd, nint webView, nint navigation);

    [Class.Protocol("WKNavigationDelegate", WebKit.LibraryName)]
    private class NavigationRecorder
    {
        public static readonly List<nint> FinishedViews = [];

        [Class.ExportedMethod(typeof(DidFinishNavigationDelegate), "webView:didFinishNavigation:")]
        private static void DidFinishNavigation(nint self, nint cmd, nint webView, nint navigation) => FinishedViews.Add(webView);
    }

    [Fact]
    public void WebViewKeepsItsFrame()
    {
        var frame = new CoreGraphics.Rect { X = 1, Y = 2, Width = 300, Height = 200 };
        var view = new WebKit.WebView(frame);
        // The frame is read back through key-value coding as an NSValue and compared with a new
        // NSValue made from the same rect.
        var value = new Receiver(objc_msgSend(view, "valueForKey:", (Foundation.String)"frame"));
        var expected = new Receiver(objc_msgSend(new Class("NSValue"), "valueWithRect:", frame));
        Assert.NotEqual(0, objc_msgSend(value, "isEqualToValue:", expected));
    }

    [Fact]
    public void UserScriptsAreAdded()
    {
        // The scripts are made before any web view, which loads WebKit too.
        var first = WebKit.UserScript.Create("first()", WebKit.UserScript.UserScriptInjectionTime.AtDocumentStart, true);
        var second = WebKit.UserScript.Create("second()", WebKit.UserScript.UserScriptInjectionTime.AtDocumentEnd, false);
        var controller = new WebKit.WebView().Configuration.UserContentController;
        controller.AddUserScript(first);
        controller.AddUserScript(second);

        // Each script in the controller's list is read back through the runtime as a tuple of its
        // source, injection time and main-frame flag, kept in the order the scripts were added.
        var scripts = Foundation.Array.FromPointer(objc_msgSend(controller, "userScripts")).Select(s => new Receiver(s))
            .Select(s => (Foundation.String.FromPointer(objc_msgSend(s, "source")).ToString(),
                (WebKit.UserScript.UserScriptInjectionTime)objc_msgSend(s, "injectionTime"),
                objc_msgSend(s, "isForMainFrameOnly") != 0));
        Assert.Equal([
            ("first()", WebKit.UserScript.UserScriptInjectionTime.AtDocumentStart, true),
            ("second()", WebKit.UserScript.UserScriptInjectionTime.AtDocumentEnd, false),
        ], scripts);
    }

    [Fact]
    public void LoadRequestNavigatesAndTellsTheDelegate()
    {
        var view = new WebKit.WebView();
        var delegateClass = new Class(typeof(NavigationRecorder));
        var recorder = new ObjectiveC.Object(delegateClass.CreateInstance(), true);
        view.NavigationDelegate = recorder;
        // The delegate getter returns the same native object that was set.
        Assert.Equal(ExportedClassTests.Pointer(recorder), ExportedClassTests.Pointer(view.NavigationDelegate));

        view.LoadRequest(new Foundation.UrlRequest("https://example.com/first"));
        Assert.Equal("https://example.com/first", view.Url.ToString());
        view.LoadRequest(new Foundation.UrlRequest("https://example.org/second"));
        Assert.Equal("https://example.org/second", view.Url.ToString());
        // Both navigations are recorded by the time the loads have returned, and each is recorded
        // with the view's own handle.
        Assert.Equal([view.ViewHandle, view.ViewHandle], NavigationRecorder.FinishedViews);

        // Setting null clears the delegate, and reading it back then gives null.
        view.NavigationDelegate = null;
        Assert.Null(view.NavigationDelegate);
    }
}

public class MetalTests
{
    [Fact]
    public void OneSoftwareDeviceWithAWorkingSet()
    {
        // Exactly one device is expected, and its name contains the machine's architecture name.
        var device = Assert.Single(Metal.GetAllDevices());
        Assert.Contains(RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64", device.Name);
        var memory = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // The working set must be nonzero and below the memory that the runtime reports as
        // available.
        Assert.InRange(device.RecommendedMaxWorkingSetSize, 1UL, memory - 1);
    }
}
