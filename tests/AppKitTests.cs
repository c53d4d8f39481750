/*
 * Tests the AppKit wrappers against real processes and windows: applications looked up by process
 * ID and bundle identifier, workspace notifications, the mouse location, and window titles,
 * ordering and observers. Host gives every test class the same setup by loading AppKit in each
 * constructor. It also starts and stops the sleep child processes that the tests use as other
 * applications. Each test that starts a child stops it in a finally block, so a failed assertion
 * does not leave the child running. The mouse test moves the pointer with xdotool and is in the "X
 * display" collection, so xUnit never runs it in parallel with the other pointer tests.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Eltador.MacInterop;
using Xunit;
using static Eltador.MacInterop.ObjectiveC;
using RunningApplication = Eltador.MacInterop.AppKit.RunningApplication;

namespace MacInterop.Tests;

/// <summary>What a Mac program has done before it uses the library: AppKit is loaded.</summary>
internal static class Host
{
    public const string AppKitPath = "/System/Library/Frameworks/AppKit.framework/AppKit";

    public static void LoadAppKit() => NativeLibrary.Load(AppKitPath);

    public static string Run(string program, params string[] arguments)
    {
        // Only standard output is redirected. It is read to the end before WaitForExit, so a child
        // that fills the pipe is not left waiting for a reader.
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code fails the calling test, so callers only get output from a successful
        // run.
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// A 60 second sleep outlives any test that uses it, so the child keeps running until Stop ends
    /// it.
    /// </summary>
    public static Process Sleep() => Process.Start("sleep", "60");

    public static void Stop(Process process)
    {
        // The process is killed only if it is still running. WaitForExit then makes sure it has
        // ended before its handle is disposed, which the null lookup after Stop depends on.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

public class RunningApplicationTests
{
    public RunningApplicationTests() => Host.LoadAppKit();

    [Fact]
    public void CurrentIsThisProcess()
    {
        var current = RunningApplication.Current;
        Assert.Equal(Environment.ProcessId, current.ProcessIdentifier);
        // The test expects the bundle identifier of this process to equal its process name, as
        // "sleep" is for the children below.
        Assert.Equal(Process.GetCurrentProcess().ProcessName, current.BundleIdentifier);
    }

    [Fact]
    public void ByProcessIdentifier()
    {
        var child = Host.Sleep();
        var pid = child.Id;
        try
        {
            Assert.Equal("sleep", RunningApplication.RunningApplicationWithProcessIdentifier(pid).BundleIdentifier);
        }
        finally
        {
            Host.Stop(child);
        }
        // Once Stop has waited for the child to exit, the same lookup by its process ID returns
        // null.
        Assert.Null(RunningApplication.RunningApplicationWithProcessIdentifier(pid));
    }

    [Fact]
    public void ByBundleIdentifier()
    {
        var first = Host.Sleep();
        var second = Host.Sleep();
        try
        {
            // Select is lazy, so each Contains below enumerates the running applications again.
            var pids = RunningApplication.RunningApplicationsWithBundleIdentifier("sleep").Select(a => a.ProcessIdentifier);
            Assert.Contains(first.Id, pids);
            Assert.Contains(second.Id, pids);
            // A bundle identifier with no running process gives an empty sequence, not null.
            Assert.Empty(RunningApplication.RunningApplicationsWithBundleIdentifier("no-such-process"));
        }
        finally
        {
            Host.Stop(first);
            Host.Stop(second);
        }
    }

    [Fact]
    public void EqualityIsByProcessIdentifier()
    {
        var child = Host.Sleep();
        try
        {
            var current = RunningApplication.Current;
            var byPid = RunningApplication.RunningApplicationWithProcessIdentifier(Environment.ProcessId);
            var other = RunningApplication.RunningApplicationWithProcessIdentifier(child.Id);
            Assert.True(current == byPid);
            Assert.True(current.Equals((object)byPid));
            // The hash code is the process ID itself, so applications that are equal also hash
            // alike.
            Assert.Equal(Environment.ProcessId, current.GetHashCode());
            Assert.True(current != other);
            // The == operator takes null on either side, including both, without throwing.
            Assert.False(current == null);
            Assert.True((RunningApplication)null == null);
        }
        finally
        {
            Host.Stop(child);
        }
    }

    [Fact]
    public void TerminateEndsTheProcess()
    {
        var child = Host.Sleep();
        try
        {
            // Terminate must return true, and the child must then exit within 5000 ms.
            Assert.True(RunningApplication.RunningApplicationWithProcessIdentifier(child.Id).Terminate());
            Assert.True(child.WaitForExit(5000));
        }
        finally
        {
            Host.Stop(child);
        }
    }
}

public class WorkspaceTests
{
    public WorkspaceTests() => Host.LoadAppKit();

    [Fact]
    public void ObserverFollowsHideAndActivation()
    {
        var seen = new List<(string, int)>();
        // The handler records each notification's name and the process ID of the application in
        // its user info, so seen keeps the events in the order they arrived.
        EventHandler<Foundation.Notification> handler = (_, notification) => seen.Add((notification.Name,
            RunningApplication.FromPointer(ExportedClassTests.Pointer(notification.UserInfo[AppKit.Workspace.NSWorkspaceApplicationKey])).ProcessIdentifier));
        // The handler is attached before the child starts and detached in finally, so seen only
        // holds this test's events.
        var observer = AppKit.WorkspaceObserver.GetObserver();
        observer.AppStatusChanged += handler;
        var child = Host.Sleep();
        try
        {
            var current = RunningApplication.Current;
            var app = RunningApplication.RunningApplicationWithProcessIdentifier(child.Id);
            app.Hide();
            Assert.True(app.IsHidden);
            app.ActivateWithOptions();
            Assert.False(app.IsHidden);
            Assert.Equal(app, AppKit.Workspace.FrontmostApplication);
            Assert.Equal(app, AppKit.Workspace.MenuBarOwningApplication);

            // A notification with another name is posted on the workspace's own center; the
            // expected list below has no entry for it.
            var workspace = objc_msgSend(new Class("NSWorkspace"), "sharedWorkspace");
            var center = new Receiver(objc_msgSend(new Receiver(workspace), "notificationCenter"));
            objc_msgSend(center, "postNotificationName:object:", (Foundation.String)"OtherNotification", (ObjectiveC.Object)null);

            current.ActivateWithOptions(RunningApplication.ActivationOptions.ActivateIgnoringOtherApps);
            Assert.Equal(current, AppKit.Workspace.FrontmostApplication);
            // Hiding and unhiding the child come first. Activating the child deactivates this
            // process, and reactivating this process deactivates the child, which gives six events
            // in this order.
            Assert.Equal([
                (AppKit.Workspace.NSWorkspaceDidHideApplicationNotification, child.Id),
                (AppKit.Workspace.NSWorkspaceDidUnhideApplicationNotification, child.Id),
                (AppKit.Workspace.NSWorkspaceDidDeactivateApplicationNotification, Environment.ProcessId),
                (AppKit.Workspace.NSWorkspaceDidActivateApplicationNotification, child.Id),
                (AppKit.Workspace.NSWorkspaceDidDeactivateApplicationNotification, child.Id),
                (AppKit.Workspace.NSWorkspaceDidActivateApplicationNotification, Environment.ProcessId),
            ], seen);
        }
        finally
        {
            observer.AppStatusChanged -= handler;
            Host.Stop(child);
        }
    }
}

[Collection("X display")]
public class MouseTests
{
    public MouseTests() => Host.LoadAppKit();

    [Fact]
    public void MouseLocationFollowsThePointer()
    {
        // xdotool prints the width and then the height, and the height is needed because xdotool
        // counts y from the top while MouseLocation counts from the bottom. With a height of 768,
        // moving to (10, 20) gives a location of (10, 748).
        var height = int.Parse(Host.Run("xdotool", "getdisplaygeometry").Split(' ')[1]);
        foreach (var (x, y) in new[] { (10, 20), (300, 100) })
        {
            Host.Run("xdotool", "mousemove", x.ToString(), y.ToString());
            var location = AppKit.Event.MouseLocation;
            Assert.Equal((x, height - y), ((int)location.X, (int)location.Y));
        }
    }
}

public class WindowTests
{
    public WindowTests() => Host.LoadAppKit();

    /// <summary>
    /// Windows are made with a bare alloc and init sent through the runtime, then wrapped by
    /// FromPointer.
    /// </summary>
    private static AppKit.Window NewWindow()
        => AppKit.Window.FromPointer(objc_msgSend(new Receiver(objc_msgSend(AppKit.Window.Class, "alloc")), "init"));

    /// <summary>
    /// orderedIndex counts from the front, where 0 is the frontmost window.
    /// </summary>
    private static int OrderedIndex(AppKit.Window window) => (int)objc_msgSend(window, "orderedIndex");

    private static bool IsVisible(AppKit.Window window) => objc_msgSend(window, "isVisible") != 0;

    [Fact]
    public void TitleContentViewAndCollectionBehavior()
    {
        var window = NewWindow();
        objc_msgSend(window, "setTitle:", (Foundation.String)"Fenêtre");
        const AppKit.WindowCollectionBehavior behavior = AppKit.WindowCollectionBehavior.CanJoinAllSpaces
            | AppKit.WindowCollectionBehavior.FullScreenAuxiliary | AppKit.WindowCollectionBehavior.CanJoinAllApplications;
        window.CollectionBehavior = behavior;
        Assert.Equal("Fenêtre", window.Title);
        // A newly initialised window already has a content view, a plain NSView.
        Assert.Equal("NSView", ObjectiveC.Object.ClassOf(window.ContentView).Name);
        Assert.Equal(behavior, window.CollectionBehavior);
    }

    [Fact]
    public void OrderRelativeToAnotherWindow()
    {
        var (a, b, c) = (NewWindow(), NewWindow(), NewWindow());
        a.OrderFrontRegardless();
        b.OrderFrontRegardless();
        // Ordering b to the front after a puts b at index 0 and a at index 1.
        Assert.Equal((0, 1), (OrderedIndex(b), OrderedIndex(a)));

        // Placing c above a puts it between b and a. Placing it below a then moves it behind a,
        // which gives the order b, a, c.
        c.OrderWindowRelativeTo(AppKit.WindowPlacement.Above, a);
        Assert.Equal((0, 1, 2), (OrderedIndex(b), OrderedIndex(c), OrderedIndex(a)));

        c.OrderWindowRelativeTo(AppKit.WindowPlacement.Below, a);
        Assert.Equal((0, 1, 2), (OrderedIndex(b), OrderedIndex(a), OrderedIndex(c)));

        // Out with no relative window removes c from the screen and leaves a visible.
        c.OrderWindowRelativeTo(AppKit.WindowPlacement.Out, null);
        Assert.False(IsVisible(c));
        Assert.True(IsVisible(a));
    }

    [Fact]
    public void ObserverRunsOnMiniaturizeOfItsWindowUntilRemoved()
    {
        var (window, other) = (NewWindow(), NewWindow());
        var calls = 0;
        // The observer is tied to this window, so miniaturizing the other window must not call the
        // callback.
        var observer = window.GetObserver(AppKit.Window.NSWindowWillMiniaturizeNotification, () => calls++);

        objc_msgSend(other, "miniaturize:", (ObjectiveC.Object)null);
        Assert.Equal(0, calls);
        objc_msgSend(window, "miniaturize:", (ObjectiveC.Object)null);
        Assert.Equal(1, calls);

        // The first RemoveObserver returns true and a second returns false. After that,
        // miniaturizing no longer increases the count.
        Assert.True(observer.RemoveObserver());
        Assert.False(observer.RemoveObserver());
        objc_msgSend(window, "miniaturize:", (ObjectiveC.Object)null);
        Assert.Equal(1, calls);
    }
}
