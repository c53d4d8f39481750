using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Eltador.MacInterop;

/// <summary>
/// Provides bindings to the macOS CoreFoundation framework, which offers core data types, utilities, and services.
/// </summary>
public static class CoreFoundation {
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint allocator, string str, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetCStringPtr")]
    private static extern nint CFStringGetCStringPtr(String cfStr, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(String cfStr, byte[] buffer, int bufferSize, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetLength")]
    private static extern int CFStringGetLength(String cfStr);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringGetSystemEncoding")]
    private static extern uint CFStringGetSystemEncoding();

    [DllImport(CoreFoundationLib, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cfObj);

    /// <summary>
    /// Represents a CoreFoundation Object, a base type for most CoreFoundation objects.
    /// </summary>
    public class Object : SafeHandle{
        /// <summary>
        /// Initializes a new instance of the <see cref="Object"/> class.
        /// </summary>
        protected Object() : base(0, true) { }
        /// <inheritdoc />
        public override bool IsInvalid => handle == 0;

        /// <inheritdoc />
        protected sealed override bool ReleaseHandle() {
            // The handle is owned by this wrapper, so it is released exactly once when the
            // SafeHandle is disposed or finalized.
            CFRelease(handle);
            return true;
        }
    }

    /// <summary>
    /// Represents a CoreFoundation String object.
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public class String : Object {
        /// <summary>
        /// Read once per process from the system; ToString and the constructor use Utf8Encoding
        /// instead.
        /// </summary>
        public static readonly uint DefaultEncoding = CFStringGetSystemEncoding();
        public static readonly uint Utf8Encoding = 0x08000100;

        private string _strCache;

        /// <summary>
        /// Gets the length of the string.
        /// </summary>
        public int Length => CFStringGetLength(this);

        /// <summary>
        /// Initializes a new instance of the <see cref="String"/> class.
        /// </summary>
        /// <param name="str">The string value to initialize with.</param>
        public String(string str) {
            handle = CFStringCreateWithCString(0, str, Utf8Encoding);
            _strCache = str;
        }

        // Used by Foundation subclass
        protected String() { }

        /// <inheritdoc />
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            _strCache = null;
        }

        public sealed override string ToString() {
            // Checked before the cache so a disposed string throws instead of returning text for a
            // released handle.
            if(IsInvalid || IsClosed) {
                throw new InvalidOperationException("CFString has been freed.");
            }

            // The cache is set from the constructor argument or on first conversion, so later
            // calls skip native access; Dispose clears it so a freed string cannot return a stale
            // value.
            if(_strCache != null) {
                return _strCache;
            }

            nint ptr = CFStringGetCStringPtr(this, Utf8Encoding);
            if(ptr != 0) {
                // CFStringGetCStringPtr returns a pointer only when the string's internal storage
                // already matches the encoding; 0 means no direct pointer is available, which is
                // normal, so the copying path below handles it.
                return _strCache = Marshal.PtrToStringAnsi(ptr);
            } else {
                // Length counts UTF-16 code units, each at most three UTF-8 bytes, so this buffer
                // has room for any string's UTF-8 form plus the terminating NUL.
                var buffer = new byte[Length * 3 + 1];
                bool success = CFStringGetCString(this, buffer, buffer.Length, Utf8Encoding);
                if(!success) {
                    throw new InvalidOperationException("Could not encode string as UTF8.");
                }
                // The text ends at the NUL terminator.
                return _strCache = Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
            }
        }

        [return: NotNullIfNotNull("str")]
        public static implicit operator String(string str) {
            if(str == null) {
                return null;
            }

            // Each conversion creates a new CFString that this wrapper owns and releases when
            // disposed or finalized, so callers should dispose results of implicit conversions
            // they no longer need.
            return new String(str);
        }
        [return: NotNullIfNotNull("cfStr")]
        public static implicit operator string(String cfStr) {
            if(cfStr == null) {
                return null;
            }

            return cfStr.ToString();
        }
    }
}
