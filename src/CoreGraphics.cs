/*
 * Wraps a few CoreGraphics C functions through P/Invoke. An event source or an event is created
 * natively and its pointer is stored as the handle of a CoreFoundation object. An event's cursor
 * location is read back by value as a Point.
 */
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

public class CoreGraphics
{
    const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    public class EventSource : CoreFoundation.Object
    {
        public EventSource(EventSourceStateID stateId)
        {
            handle = CGEventSourceCreate(stateId);
        }

        protected EventSource()
        {
        }
    }

    public class Event : CoreFoundation.Object
    {
        public Event(EventSource source = null)
        {
            // A null source passes a zero pointer to CGEventCreate.
            handle = CGEventCreate(source?.DangerousGetHandle() ?? 0);
        }

        protected Event()
        {
        }

        public Point Location
        {
            get { return CGEventGetLocation(this); }
        }
    }

    public enum EventSourceStateID
    {
        Private = -1,
        CombinedSessionState = 0,
        HIDSystemState = 1
    }

    /// <summary>
    /// Two doubles in X, Y order, matching the 64-bit CGPoint layout so CGEventGetLocation can
    /// return it by value.
    /// </summary>
    public struct Point
    {
        public double X;
        public double Y;
    }

    public struct Rect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    [DllImport(CoreGraphicsLib, EntryPoint = "CGEventCreate")]
    private static extern IntPtr CGEventCreate(IntPtr source);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGEventSourceCreate")]
    private static extern IntPtr CGEventSourceCreate(EventSourceStateID stateId);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGEventGetLocation")]
    private static extern Point CGEventGetLocation(Event source);
}
