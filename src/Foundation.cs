using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

/// <summary>
/// Provides bindings to the macOS/iPadOS Foundation framework, which offers low-level type wrappers for a variety
/// of types.
/// </summary>
public static class Foundation {

    /// <summary>
    /// Specifies the directories to search for.
    /// </summary>
    public enum SearchPathDirectory : uint {
        /// <summary>
        /// Supported applications (Applications).
        /// </summary>
        NSApplicationDirectory = 1,
        /// <summary>
        /// Unsupported applications, demonstration versions (Applications/Demos).
        /// </summary>
        NSDemoApplicationDirectory,
        /// <summary>
        /// Developer applications (Developer/Applications). Deprecated. Not recommended.
        /// </summary>
        NSDeveloperApplicationDirectory,
        /// <summary>
        /// System and network administration applications (Administration).
        /// </summary>
        NSAdminApplicationDirectory,
        /// <summary>
        /// Various user-visible documentation, support, and configuration files, resources (Library).
        /// </summary>
        NSLibraryDirectory,
        /// <summary>
        /// Developer resources (Developer). Deprecated. Not recommended.
        /// </summary>
        NSDeveloperDirectory,
        /// <summary>
        /// User home directories (Users).
        /// </summary>
        NSUserDirectory,
        /// <summary>
        /// Documentation (Documentation). Deprecated. Not recommended.
        /// </summary>
        NSDocumentationDirectory,
        /// <summary>
        /// Documents (Documents).
        /// </summary>
        NSDocumentDirectory,
        /// <summary>
        /// Location of CoreServices directory (System/Library/CoreServices).
        /// </summary>
        NSCoreServiceDirectory,
    }

    /// <summary>
    /// Specifies the domains to search.
    /// </summary>
    [Flags]
    public enum SearchPathDomainMask : uint {
        /// <summary>
        /// User’s home directory — only available in apps sandboxed without the temporary-exception.files.home-relative-path entitlement.
        /// </summary>
        NSUserDomainMask = 1,
        /// <summary>
        /// Local to the current machine.
        /// </summary>
        NSLocalDomainMask = 2,
        /// <summary>
        /// Publicly available location in the local area network.
        /// </summary>
        NSNetworkDomainMask = 4,
        /// <summary>
        /// Provided by Apple.
        /// </summary>
        NSSystemDomainMask = 8,
        /// <summary>
        /// All domains: all of the above.
        /// </summary>
        NSAllDomainsMask = 0x0000000f,
    }

    public class Array : ObjectiveC.Object, IReadOnlyList<nint>
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSArray");
        public int Count => (int)ObjectiveC.objc_msgSend(this, "count");

        /// <summary>
        /// Count is queried on every access, so the bounds check sees the current native count
        /// rather than a cached one.
        /// </summary>
        public nint this[int index]
            => index < 0 || index >= Count
                ? throw new IndexOutOfRangeException()
                : ObjectiveC.objc_msgSend(this, "objectAtIndex:", (nint)index);
        /// <summary>
        /// Wraps the pointer without taking ownership; the native array is not released when this
        /// object goes away.
        /// </summary>
        protected Array(nint ptr) : base(ptr, false) { }

        public static Array FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new Array(ptr);

        public IEnumerator<nint> GetEnumerator()
            => GetContents().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator()
            => GetEnumerator();
        private IEnumerable<nint> GetContents() {
            nint[] entries = new nint[Count];
            // Location defaults to 0, so the range covers the whole array; for 3 elements it is
            // {0, 3}, matching the buffer size exactly.
            var range = new NSRange { Length = (nuint)entries.Length };
            // The buffer is filled in one native call instead of one objectAtIndex: message per
            // element.
            ObjectiveC.objc_msgSendGetContents(this, "getObjects:range:", entries, range);
            return entries;
        }
    }

    public class String : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSString");
        protected String(nint ptr) : base(ptr, false) { }
        /// <summary>
        /// UTF8String returns a pointer owned by the native string, so it is copied into a managed
        /// string immediately.
        /// </summary>
        public sealed override string ToString() => Marshal.PtrToStringAnsi(ObjectiveC.objc_msgSend(this, "UTF8String"));

        public static String FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new String(ptr);

        [return: NotNullIfNotNull("nsString")]
        public static implicit operator string(String nsString)
            => nsString == null
                ? null
                : nsString.ToString();

        [return: NotNullIfNotNull("clrString")]
        public static implicit operator String(string clrString) {
            if (clrString == null) {
                return null;
            } else {
                // stringWithUTF8String: returns an object that the wrapper does not own, since it
                // is created with ownership set to false.
                return new String(ObjectiveC.objc_msgSend(Class, "stringWithUTF8String:", clrString));
            }
        }
    }

    public class Url : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSURL");
        private static readonly String IsReadableKey = "NSURLIsReadableKey";
        /// <summary>
        /// Throws NullReferenceException if absoluteString returns 0, because FromPointer yields
        /// null.
        /// </summary>
        public sealed override string ToString() => String.FromPointer(ObjectiveC.objc_msgSend(this, "absoluteString")).ToString();

        protected Url(nint ptr) : base(ptr, false) { }

        public static Url FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new Url(ptr);

        [return: NotNullIfNotNull("clrString")]
        public static implicit operator Url(string clrString) {
            if (clrString == null) {
                return null;
            } else {
                // URLWithString: returns 0 for text it cannot parse as a URL, in which case the
                // wrapper holds an invalid handle.
                return new Url(ObjectiveC.objc_msgSend(Class, "URLWithString:", (String)clrString));
            }
        }

        public bool IsReadable {
            get {
                nint ptr;
                // The native method returns a BOOL in the low byte of the return register; any
                // nonzero value there counts as success. Errors are not reported because the error
                // argument is zero.
                bool success = Convert.ToBoolean((byte)ObjectiveC.objc_msgSend(this, "getResourceValue:forKey:error:", out ptr, IsReadableKey, IntPtr.Zero));
                if (!success) {
                    return false;
                }

                var number = Number.FromPointer(ptr);
                // A successful call can still leave the value empty when the resource does not
                // provide this key, so a zero pointer is treated as not readable.
                if (ptr != IntPtr.Zero) {
                    return (bool?)number ?? false;
                } else {
                    return false;
                }
            }
        }
    }

    public class Number : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSNumber");
        public Number(nint handle) : base(handle, false) { }

        public static Number FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new Number(ptr);

        public static explicit operator bool?(Number number)
            => number == null
                ? null
                : (byte)ObjectiveC.objc_msgSend(number, "boolValue") > 0;
    }

    public class Dictionary : ObjectiveC.Object, IReadOnlyDictionary<string, ObjectiveC.Object>
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSDictionary");
        public Dictionary(nint handle) : base(handle, false) { }

        public ObjectiveC.Object this[string key] {
            get {
                nint dictValue = GetValueHandle(key);
                // valueForKey: returns 0 for a missing key, so a zero result is reported as
                // KeyNotFoundException.
                if (dictValue == 0) {
                    throw new KeyNotFoundException("Key was not present in the NSDictionary.");
                }
                return new ObjectiveC.Object(dictValue, false);
            }
        }
        public nint GetValueHandle(string key) => ObjectiveC.objc_msgSend(this, "valueForKey:", (String)key);
        public int Count => (int)ObjectiveC.objc_msgSend(this, "count");
        /// <summary>
        /// Each call to Keys or Values enumerates the native dictionary again and copies the result
        /// into an array.
        /// </summary>
        public IEnumerable<string> Keys => GetContents().Select(kvp => kvp.Key).ToArray();
        public IEnumerable<ObjectiveC.Object> Values => GetContents().Select(kvp => kvp.Value).ToArray();

        public static Dictionary FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new Dictionary(ptr);

        /// <summary>
        /// objectForKey: returns 0 when the key is absent, so any nonzero pointer means the key is
        /// present.
        /// </summary>
        public bool ContainsKey(string key) => (nuint)ObjectiveC.objc_msgSend(this, "objectForKey:", (String)key) > 0;
        public IEnumerator<KeyValuePair<string, ObjectiveC.Object>> GetEnumerator() => GetContents().GetEnumerator();
        public bool TryGetValue(string key, out ObjectiveC.Object value) {
            var dictValue = ObjectiveC.objc_msgSend(this, "objectForKey:", (String)key);
            value = dictValue == 0
                ? null
                : new ObjectiveC.Object(dictValue, false);
            return (nuint)dictValue > 0;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        private IEnumerable<KeyValuePair<string, ObjectiveC.Object>> GetContents() {
            int count = Count;
            nint[] values = new nint[count];
            nint[] keys = new nint[count];
            // Both buffers are sized from a single Count read, so keys and values stay in the same
            // order and have the same length when zipped.
            ObjectiveC.objc_msgSendGetContents(this, "getObjects:andKeys:count:", values, keys, count);
            // Keys are assumed to be strings; String.FromPointer wraps each key pointer as an
            // NSString.
            return keys.Zip(values, (nint k, nint v) => new KeyValuePair<string, ObjectiveC.Object>(String.FromPointer(k), new ObjectiveC.Object(v, false)));
        }
    }

    public class MutableDictionary : Dictionary
    {
        public static new readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSMutableDictionary");
        /// <summary>
        /// The capacity is only a starting size hint; the dictionary grows beyond it as entries are
        /// added.
        /// </summary>
        public MutableDictionary(int capacity = 4) : base(ObjectiveC.objc_msgSend(Class, "dictionaryWithCapacity:", (nint)capacity)) { }
        public new ObjectiveC.Object this[string key] {
            get => base[key];
            // setValue:forKey: with a null value removes the key instead of storing it.
            set => ObjectiveC.objc_msgSend(this, "setValue:forKey:", value, (String)key);
        }
    }

    public class Notification : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSNotification");
        public Notification(nint handle) : base(handle, false) { }
        public string Name => String.FromPointer(ObjectiveC.objc_msgSend(this, "name"));
        /// <summary>
        /// Wraps the pointer even when it is 0, so callers must check IsInvalid rather than null.
        /// </summary>
        public ObjectiveC.Object Object => new ObjectiveC.Object(ObjectiveC.objc_msgSend(this, "object"), false);
        public Dictionary UserInfo => Dictionary.FromPointer(ObjectiveC.objc_msgSend(this, "userInfo"));
    }

    public class UrlRequest : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSURLRequest");
        public Url Url => Url.FromPointer(ObjectiveC.objc_msgSend(this, "URL"));

        public Foundation.Dictionary AllHTTPHeaderFields
            => Dictionary.FromPointer(ObjectiveC.objc_msgSend(this, "allHTTPHeaderFields"));

        protected internal UrlRequest(nint ptr, bool transferringOwnership = false) : base(ptr, transferringOwnership) { }

        public UrlRequest(string url) : this((Url)url) { }
        public UrlRequest(Url url) : base(ObjectiveC.objc_msgSend(Class, "requestWithURL:", url), false) { }
        /// <summary>
        /// The Uri is converted to text first and then parsed by NSURL.
        /// </summary>
        public UrlRequest(Uri uri) : this(uri.ToString()) { }

        /// <summary>
        /// Makes a mutable copy of this request; the wrapper owns the copy.
        /// </summary>
        public MutableUrlRequest MutableCopy()
            => new MutableUrlRequest(ObjectiveC.objc_msgSend(this, "mutableCopy"), true);
    }

    public class MutableUrlRequest : UrlRequest
    {
        public new static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSMutableURLRequest");
        protected internal MutableUrlRequest(nint ptr, bool transferringOwnership = false) : base(ptr, transferringOwnership) { }
        public MutableUrlRequest(string url) : this((Url)url) { }
        public MutableUrlRequest(Url url) : base(ObjectiveC.objc_msgSend(Class, "requestWithURL:", url)) { }

        public MutableUrlRequest(Uri uri) : this(uri.ToString()) { }
        /// <summary>
        /// setValue replaces any existing value for the header, while AddValue appends to it.
        /// </summary>
        public void SetValue(String headerKey, String headerValue) {
            ObjectiveC.objc_msgSend(this, "setValue:forHTTPHeaderField:", headerValue, headerKey);
        }

        public void AddValue(String headerKey, String headerValue) {
            ObjectiveC.objc_msgSend(this, "addValue:forHTTPHeaderField:", headerValue, headerKey);
        }
        public String ValueForKey(String headerKey) {
            return String.FromPointer(ObjectiveC.objc_msgSend(this, "valueForHTTPHeaderField:", headerKey));
        }
    }

    public class UserDefaults : ObjectiveC.Object
    {
        public static readonly ObjectiveC.Class Class = new ObjectiveC.Class("NSUserDefaults");
        public UserDefaults(nint handle, bool transferringOwnership = false) : base(handle, transferringOwnership) { }
        public static UserDefaults Current {
            get {
                // The object is allocated, its reference handed to the wrapper, and then
                // initialized; the result of init is ignored, so the wrapper keeps the pointer
                // returned by alloc.
                var handle = ObjectiveC.objc_msgSend(Class, "alloc");
                var defaults = handle == 0 ? null : new UserDefaults(handle, true);
                if (defaults != null) {
                    ObjectiveC.objc_msgSend(defaults, "init");
                }
                return defaults;
            }
        }

        public static UserDefaults FromPointer(nint ptr)
            => ptr == 0
                ? null
                : new UserDefaults(ptr);

        public static bool IsStageManagerEnabled() {
            // The domain is named without a .plist suffix; a null result, either from Current
            // or from the lookup, is reported as disabled.
            var plist = Current?.PersistentDomainForName("com.apple.WindowManager");
            if (plist == null || !plist.TryGetValue("GloballyEnabled", out var dictValue)) {
                return false;
            }

            // The dictionary entry is turned back into a raw pointer and read as an NSNumber; the
            // setting is reported as enabled only when boolValue is nonzero.
            var isEnabled = (bool?)Number.FromPointer(ObjectiveC.Object.MarshalToNativePointer.GetInstance(null).MarshalManagedToNative(dictValue));
            return isEnabled == true;
        }

        /// <summary>
        /// Sends a path identifying an “application” to search for in the user’s defaults database. If found,
        /// <c>PersistentDomainForName:</c> returns a dictionary containing all the key-value pairs set for
        /// that application.
        /// </summary>
        /// <param name="name">The application name to search for.</param>
        public Dictionary PersistentDomainForName(string name)
            => Dictionary.FromPointer(ObjectiveC.objc_msgSend(this, "persistentDomainForName:", (String)name));
    }

    public class FileManager : ObjectiveC.Object
    {
        private static readonly ObjectiveC.Class FileManagerClass = new ObjectiveC.Class("NSFileManager");
        /// <summary>
        /// Fetched once when the class is initialized and shared for the lifetime of the process.
        /// </summary>
        public static readonly FileManager Default = new FileManager(ObjectiveC.objc_msgSend(FileManagerClass, "defaultManager"));
        protected FileManager(nint ptr) : base(ptr, false) { }
        /// <summary>
        /// The user's domain alone, as the call takes a single domain. Create is false and no error
        /// is returned, so a missing folder yields null.
        /// </summary>
        public Url DocumentsUrl => Url.FromPointer(ObjectiveC.objc_msgSend(this, "URLForDirectory:inDomain:appropriateForURL:create:error:", (nint)SearchPathDirectory.NSDocumentDirectory, (nint)SearchPathDomainMask.NSUserDomainMask, IntPtr.Zero, false, IntPtr.Zero));
    }

    /// <summary>
    /// Used internally in calls to <c>getObjects:range:</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NSRange {
        /// <summary>
        /// The starting index in the buffer from which to begin copying values.
        /// </summary>
        public nuint Location;
        /// <summary>
        /// The number of elements to copy into the buffer.
        /// </summary>
        public nuint Length;
    }
}
