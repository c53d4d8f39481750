using System.Collections.Concurrent;
using static Eltador.MacInterop.ObjectiveC;

namespace Eltador.MacInterop;

public static class AppKit
{
    [Flags]
    public enum WindowCollectionBehavior : ulong
    {
        Default = 0,
        /// <summary>
        /// Values mirror NSWindowCollectionBehavior bits; bit 10 and bits 13 to 15 are unused here.
        /// </summary>
        CanJoinAllSpaces = 1 << 0, // Can be assigned to all Spaces
        MoveToActiveSpace = 1 << 1, // Assigned windows move to current Space when activated
        Managed = 1 << 2, // Uses Spaces behavior that the window has configured
        Transient = 1 << 3, // Hides characteristics that are appropriate for managed windows
        Stationary = 1 << 4, // Not hidden or shown as part of Space transition
        ParticipatesInCycle = 1 << 5, // Participates in window and application cycling
        IgnoresCycle = 1 << 6, // Does not participate in window or application cycling
        FullScreenPrimary = 1 << 7, // Can enter full-screen mode
        FullScreenAuxiliary = 1 << 8, // Can appear alongside full-screen primary windows
        FullScreenNone = 1 << 9, // Doesn’t support full-screen mode
        FullScreenAllowsTiling = 1 << 11, // Allows system tiling
        FullScreenDisallowsTiling = 1 << 12, // Disallows system tiling
        Primary = 1 << 16, // For primary app windows
        Auxiliary = 1 << 17, // For auxiliary windows
        CanJoinAllApplications = 1 << 18 // Can be shown for every applications
    }

    /// <summary>
    /// Widened to a pointer when sent, so Below goes out as -1.
    /// </summary>
    public enum WindowPlacement
    {
        Out = 0, // NSWindowOut
        Above = 1, // NSWindowAbove
        Below = -1 // NSWindowBelow
    }

    public static class Workspace
    {
        private static readonly Class WorkspaceClass = new("NSWorkspace");

        // Get the shared NSWorkspace instance:
        private static readonly ObjectiveC.Object Instance =
            new(objc_msgSend(WorkspaceClass, "sharedWorkspace"));

        private static readonly ObjectiveC.Object InstanceNotificationCenter =
            // ReSharper disable once InconsistentNaming
            new(objc_msgSend(Instance, "notificationCenter"));

        public const string NSWorkspaceDidActivateApplicationNotification = "NSWorkspaceDidActivateApplicationNotification";

        public const string NSWorkspaceDidDeactivateApplicationNotification =
            "NSWorkspaceDidDeactivateApplicationNotification";

        public const string NSWorkspaceDidHideApplicationNotification =
            "NSWorkspaceDidHideApplicationNotification";

        public const string NSWorkspaceDidUnhideApplicationNotification =
            "NSWorkspaceDidUnhideApplicationNotification";

        public const string NSWorkspaceApplicationKey = "NSWorkspaceApplicationKey";

        /// <summary>
        /// Observes every notification of the given name posted by the shared workspace; a null
        /// name observes all of them.
        /// </summary>
        public static void RegisterEventHandler(ObjectiveC.Object observer, string notificationName,
            Selector callback)
        {
            objc_msgSend(InstanceNotificationCenter, "addObserver:selector:name:object:",
                observer,
                callback,
                notificationName,
                Instance);
        }

        public static RunningApplication FrontmostApplication =>
            RunningApplication.FromPointer(objc_msgSend(Instance, "frontmostApplication"));

        public static RunningApplication MenuBarOwningApplication =>
            RunningApplication.FromPointer(objc_msgSend(Instance, "menuBarOwningApplication"));
    }

    public class RunningApplication : ObjectiveC.Object, IEquatable<RunningApplication>
    {
        private static readonly Class Class = new("NSRunningApplication");

        [Flags]
        public enum ActivationOptions : uint
        {
            /// <summary>
            /// Attempts to bring only the main and key windows forward in response to the activate method. 
            /// </summary>
            None = 0,
            
            /// <summary>
            /// Attempts to bring all of the app’s windows forward in response to the activate method.
            /// </summary>
            ActivateAllWindows = 1 << 0,

            /// <summary>
            /// Uses best efforts to ensure that the app’s window is in the foreground.
            /// </summary>
            ActivateIgnoringOtherApps = 1 << 1
        }

        /// <summary>
        /// Instances are built only through FromPointer, so a wrapper never holds a zero pointer.
        /// </summary>
        private RunningApplication(IntPtr ptr) : base(ptr)
        {
        }


        public static RunningApplication FromPointer(IntPtr ptr) => ptr != 0 ? new RunningApplication(ptr) : null;

        /// <summary>
        /// The process identifier.
        /// </summary>
        public int ProcessIdentifier => (int)objc_msgSend(this, "processIdentifier");

        /// <summary>
        /// The bundle identifier for the underlying application.
        /// </summary>
        public string BundleIdentifier =>
            Foundation.String.FromPointer(objc_msgSend(this, "bundleIdentifier"));

        /// <summary>
        /// Indicates whether the app is hidden.
        /// </summary>
        public bool IsHidden => (byte)objc_msgSend(this, "isHidden") > 0;

        /// <summary>
        /// The currently running application of this process.
        /// </summary>
        public static RunningApplication Current => FromPointer(objc_msgSend(Class, "currentApplication"));

        /// <summary>
        /// The running application with the given process identifier.
        /// </summary>
        public static RunningApplication RunningApplicationWithProcessIdentifier(int pid)
        {
            // Uses the int32 send variant so the pid is passed as a 32-bit argument.
            return FromPointer(objc_msgSend_int32(Class, "runningApplicationWithProcessIdentifier:", pid));
        }

        /// <summary>
        /// The running applications with the given bundle identifier.
        /// </summary>
        public static RunningApplication[] RunningApplicationsWithBundleIdentifier(string? bundleIdentifier)
        {
            // Returns an empty array when no matching applications exist or the array pointer is
            // null.
            var arr = Foundation.Array.FromPointer(objc_msgSend(Class, "runningApplicationsWithBundleIdentifier:",
                (Foundation.String)bundleIdentifier));
            
            if (arr == null)
            {
                return Array.Empty<RunningApplication>();
            }

            var result = new RunningApplication[arr.Count];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = FromPointer(arr[i]);
            }

            return result;
        }
        
        /// <summary>
        /// Activates the application, using the specified options.
        /// </summary>
        public void ActivateWithOptions(ActivationOptions options = ActivationOptions.None)
        {
            // The options are widened to ulong for the native NSUInteger parameter.
            objc_msgSend_ulong(this, "activateWithOptions:", (uint)options);
        }

        /// <summary>
        /// Sends a terminate signal to the application.
        /// </summary>
        public bool Terminate() => (byte)objc_msgSend(this, "terminate") != 0;

        /// <summary>
        /// Hides the application and all the windows it owns.
        /// </summary>
        public bool Hide() => (byte)objc_msgSend(this, "hide") != 0;


        public override bool Equals(object? obj)
        {
            return Equals(obj as RunningApplication);
        }

        /// <summary>
        /// Identity is the process id, so two wrappers of one process compare equal; null compares
        /// unequal.
        /// </summary>
        public bool Equals(RunningApplication? other)
        {
            return ProcessIdentifier == other?.ProcessIdentifier;
        }
        
        /// <summary>
        /// Hash is the pid, consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ProcessIdentifier;
        }

        /// <summary>
        /// Routes through EqualityComparer so null operands on either side are handled without a
        /// dereference.
        /// </summary>
        public static bool operator ==(RunningApplication left, RunningApplication right)
        {
            return EqualityComparer<RunningApplication>.Default.Equals(left, right);
        }

        public static bool operator !=(RunningApplication left, RunningApplication right)
        {
            return !(left == right);
        }
    }

    public class Event : ObjectiveC.Object
    {
        public static readonly Class Class = new("NSEvent");
        
        
        /// <summary>
        /// Gets the mouse's current location in screen coordinates.
        /// </summary>
        public static CoreGraphics.Point MouseLocation => cgPoint_objc_msgSend(Class, "mouseLocation");

        protected Event(nint handle) : base(handle)
        {
        }
    }

    public class Window : ObjectiveC.Object
    {
        public static readonly Class Class = new("NSWindow");

        /// <summary>
        /// These constants are separate from WindowPlacement; OrderWindowRelativeTo uses the enum.
        /// </summary>
        public const int NSWindowOut = 0;

        public const int NSWindowAbove = 1;
        public const int NSWindowBelow = -1;

        public const string NSWindowWillMiniaturizeNotification = "NSWindowWillMiniaturizeNotification";

        protected Window(nint handle) : base(handle)
        {
        }

        public static Window FromPointer(nint ptr) => ptr != 0 ? new Window(ptr) : null;

        public string Title => Foundation.String.FromPointer(objc_msgSend(this, "title"));

        public View ContentView => View.FromPointer(objc_msgSend(this, "contentView"));

        public WindowCollectionBehavior CollectionBehavior
        {
            get => (WindowCollectionBehavior)objc_msgSend(this, "collectionBehavior");
            set => objc_msgSend(this, "setCollectionBehavior:", (IntPtr)value);
        }

        public void OrderFrontRegardless()
        {
            objc_msgSend(this, "orderFrontRegardless");
        }

        public void OrderWindowRelativeTo(WindowPlacement order, Window otherWin)
        {
            // orderWindow:relativeTo: takes otherWin's window number; a null otherWin sends 0, all windows.
            objc_msgSend(this, "orderWindow:relativeTo:", (IntPtr)order, objc_msgSend(otherWin, "windowNumber"));
        }

        public WindowObserver GetObserver(string notification, Action callback)
        {
            return WindowObserver.CreateObserver(this, notification, callback);
        }
    }

    public class NotificationCenter : ObjectiveC.Object
    {
        public static readonly Class Class = new("NSNotificationCenter");

        protected NotificationCenter(nint handle) : base(handle)
        {
        }

        /// <summary>
        /// defaultCenter is fetched once and held for the process lifetime.
        /// </summary>
        public static NotificationCenter FromPointer(nint ptr) => ptr != 0 ? new NotificationCenter(ptr) : null;

        private static readonly NotificationCenter Default =
            new NotificationCenter(objc_msgSend(Class, "defaultCenter"));

        /// <summary>
        /// obj limits notifications to those posted by that sender; null accepts any sender.
        /// </summary>
        public static void RegisterEventHandler(ObjectiveC.Object observer, string notificationName, Selector callback, ObjectiveC.Object obj)
        {
            objc_msgSend(Default, "addObserver:selector:name:object:",
                observer,
                callback,
                notificationName,
                obj);
        }

        /// <summary>
        /// Must be given the same name and object used at registration for the observer to be
        /// removed.
        /// </summary>
        public static void RemoveEventHandler(ObjectiveC.Object observer, string notificationName, ObjectiveC.Object obj)
        {
            objc_msgSend(Default, "removeObserver:name:object:",
                observer,
                notificationName,
                obj);
        }
    }

    public class View : ObjectiveC.Object
    {
        public static readonly Class Class = new("NSView");

        protected View(nint handle) : base(handle)
        {
        }

        public static View FromPointer(nint ptr) => ptr != 0 ? new View(ptr) : null;
    }

    /// <summary>
    /// One native observer per process receives all workspace notifications and raises
    /// AppStatusChanged.
    /// </summary>
    public class WorkspaceObserver : ObjectiveC.Object
    {
        public static readonly Class Class = new(typeof(WorkspaceObserver));

        private static WorkspaceObserver? _instance = null;

        /// <summary>
        /// Lazy creation is not synchronized; concurrent first calls can create and register more
        /// than one observer.
        /// </summary>
        public static WorkspaceObserver GetObserver()
        {
            if (_instance == null)
            {
                // Create singleton instance of WorkspaceObserver
                _instance = new WorkspaceObserver();
                // A null name registers for every workspace notification; filtering happens in
                // OnNotification.
                Workspace.RegisterEventHandler(_instance, null, "OnNotification");
                GC.KeepAlive(_instance);
            }

            return _instance;
        }

        private WorkspaceObserver() : base(Class.CreateInstance())
        {
        }

        /// <summary>
        /// Called from native code with the receiver pointer; being static, it reaches the managed
        /// side through _instance.
        /// </summary>
        [Class.ExportedMethod(typeof(NotificationDelegate))]
        private static void OnNotification(IntPtr receiver, IntPtr selector, IntPtr notificationPtr)
        {
            var notification = new Foundation.Notification(notificationPtr);
            var notificationName = notification.Name;
            // Only the four application state notifications are forwarded; all others are ignored.
            if (notificationName == Workspace.NSWorkspaceDidActivateApplicationNotification ||
                notificationName == Workspace.NSWorkspaceDidDeactivateApplicationNotification ||
                notificationName == Workspace.NSWorkspaceDidHideApplicationNotification ||
                notificationName == Workspace.NSWorkspaceDidUnhideApplicationNotification)
            {
                // The sender passed to handlers is null, not the observer.
                _instance.AppStatusChanged?.Invoke(null, notification);
            }
        }

        private delegate void NotificationDelegate(
            IntPtr receiver,
            IntPtr selector,
            IntPtr notificationPtr);

        public event EventHandler<Foundation.Notification>? AppStatusChanged;
    }

    /// <summary>
    /// Each instance maps its native handle to a callback so the static native entry point can find
    /// it.
    /// </summary>
    public class WindowObserver : ObjectiveC.Object
    {
        public static readonly Class Class = new(typeof(WindowObserver));

        private static readonly ConcurrentDictionary<IntPtr, Action> Observers = new();

        private readonly Window _window;
        private readonly string _notificationName;

        private WindowObserver(Window window, string notificationName)
            : base(Class.CreateInstance())
        {
            _window = window;
            _notificationName = notificationName;
        }

        public static WindowObserver CreateObserver(Window window, string notificationName, Action callback)
        {
            var observer = new WindowObserver(window, notificationName);
            // The callback is stored before registering, so a notification posted during
            // registration already finds it.
            Observers.TryAdd(observer.Handle, callback);

            NotificationCenter.RegisterEventHandler(
                observer,
                notificationName,
                "OnNotification",
                window);

            return observer;
        }

        [Class.ExportedMethod(typeof(NotificationDelegate))]
        private static void OnNotification(IntPtr receiver, IntPtr selector, IntPtr notificationPtr)
        {
            // Notifications for a removed or unknown receiver are dropped silently.
            if (!Observers.TryGetValue(receiver, out var callback))
            {
                return;
            }

            callback();
        }

        private delegate void NotificationDelegate(
            IntPtr receiver,
            IntPtr selector,
            IntPtr notificationPtr);

        public bool RemoveObserver()
        {
            // Returns false when already removed, so removing twice does not unregister twice.
            if (!Observers.TryRemove(Handle, out _))
            {
                return false;
            }
            
            NotificationCenter.RemoveEventHandler(this, _notificationName, _window);

            return true;
        }
    }
}
