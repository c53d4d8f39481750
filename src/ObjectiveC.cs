/*
 * Binds the Objective-C runtime in libobjc and wraps its handles in managed types. Messages go
 * through objc_msgSend, declared once per native argument list because a send must pass exactly
 * the types the target method expects. Object and Class convert implicitly to Receiver, the handle
 * every send takes, and strings convert to cached Selectors. Object pairs a retain at construction
 * with a release in its finalizer, and Class either wraps an existing runtime class or builds and
 * registers one from a CLR type's exported static methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;

using static Eltador.MacInterop.CoreGraphics;
using static Eltador.MacInterop.Foundation;

namespace Eltador.MacInterop;

public static class ObjectiveC {
  internal const string LibObjC = "/usr/lib/libobjc.dylib";

  /// <summary>
  /// Returns 0 when no class of that name is registered; the name-only Class constructor stores
  /// that 0 unchecked.
  /// </summary>
  [DllImport(LibObjC)]
  internal static extern nint objc_getClass(
    [MarshalAs(UnmanagedType.LPUTF8Str)] string className);

  /// <summary>
  /// All overloads share this entry point; the C# parameter list decides how each argument is
  /// passed, so it must match the target method's signature, and the nint result carries either an
  /// object pointer or an integer.
  /// </summary>
  [DllImport(LibObjC)]
  internal static extern nint objc_msgSend(Receiver receiver, Selector selector);

  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, bool arg1);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, nint arg1);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, Receiver arg1);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, Receiver arg1, Receiver arg2);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, nint arg1, nint arg2);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, nint arg1, nint arg2, nint arg3);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, nint arg1, nint arg2, nint arg3, bool arg4, nint arg5);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, out nint arg1, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Object.MarshalToNativePointer))] Foundation.String arg2, nint arg3);

  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(Receiver receiver, Selector selector, Rect arg1);

  [DllImport(LibObjC)] internal static extern nint objc_msgSend(
    Receiver receiver, Selector selector, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Object.MarshalToNativePointer))] Foundation.String arg1);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(
    Receiver receiver, Selector selector, Receiver arg1, Selector arg2, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Object.MarshalToNativePointer))] Foundation.String arg3, Receiver arg4);
  [DllImport(LibObjC)] internal static extern nint objc_msgSend(
    Receiver receiver, Selector selector, Receiver arg1, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Object.MarshalToNativePointer))] Foundation.String arg2, Receiver arg3);

  [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
  internal static extern ulong uint64_objc_msgSend(Receiver receiver, Selector selector);

  [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
  internal static extern Point cgPoint_objc_msgSend(Receiver receiver, Selector selector);

  /// <summary>
  /// The native side writes into values, so the array needs at least as many elements as the
  /// range's length.
  /// </summary>
  [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
  internal static extern void objc_msgSendGetContents(Receiver receiver, Selector selector, nint[] values, NSRange range);

  [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
  internal static extern void objc_msgSendGetContents(Receiver receiver, Selector selector, nint[] values, nint[] keys, int count);

  [DllImport(LibObjC, EntryPoint = "objc_msgSend")] internal static extern nint objc_msgSend_ulong(Receiver receiver, Selector selector, ulong arg1);
  [DllImport(LibObjC, EntryPoint = "objc_msgSend")] internal static extern nint objc_msgSend_int32(Receiver receiver, Selector selector, int arg1);

  /// <summary>
  /// Returns 0 when the name is taken, which the type-building Class constructor turns into an
  /// exception.
  /// </summary>
  [DllImport(LibObjC)]
  internal static extern nint objc_allocateClassPair(Receiver superclass,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int extraBytes);

  [DllImport(LibObjC)]
  internal static extern void objc_registerClassPair(Receiver @class);

  [DllImport(LibObjC)]
  internal static extern nint object_getClass(Receiver @object);

  [DllImport(LibObjC)]
  internal static extern nint object_getClassName(Receiver @object);

  /// <summary>
  /// The delegate reaches the runtime only as a native function pointer; types is the type encoding
  /// the Class constructor builds.
  /// </summary>
  [DllImport(LibObjC)]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static extern bool class_addMethod(
    Receiver @class, Selector selector, Delegate method,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

  [DllImport(LibObjC)]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static extern bool class_addProtocol(Receiver @class, Receiver protocol);

  [DllImport(LibObjC)]
  internal static extern nint class_createInstance(Receiver @class, int extraBytes);

  [DllImport(LibObjC)]
  private static extern nint objc_getProtocol(string name);

  [DllImport(LibObjC)]
  private static extern nint protocol_getName(Receiver protocol);

  public sealed class Class {
    private readonly nint _handle;

    internal readonly Receiver Receiver;

    [DllImport(LibObjC)]
    private static extern nint class_getName(nint classPtr);

    public string Name { get; }

    /// <summary>
    /// Never cleared, so every delegate passed to class_addMethod stays reachable for the life of
    /// the process.
    /// </summary>
    private static readonly List<Delegate> MethodDelegates = [];

    /// <summary>
    /// Objective-C type encoding characters; nint maps to 'q', a 64-bit integer. A type missing
    /// here raises KeyNotFoundException, reported as NotSupportedException.
    /// </summary>
    private static readonly ImmutableDictionary<Type, char> TypeCodes = new Dictionary<Type, char> {
      [typeof(void)]   = 'v',
      [typeof(nint)]   = 'q',
      [typeof(int)]    = 'i',
      [typeof(float)]  = 'f',
      [typeof(double)] = 'd',
      [typeof(bool)]   = 'B',
      [typeof(string)] = '*',
      [typeof(Class)]  = '#',
    }.ToImmutableDictionary();

    private static readonly ImmutableArray<Type> RequiredMethodParameters = [typeof(nint), typeof(nint)];

    /// <summary>
    /// Marks a static method for export; DelegateType must match the method's full signature or
    /// CreateDelegate throws.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ExportedMethodAttribute : Attribute {
      public Type   DelegateType     { get; }
      public string SelectorOverride { get; }
      // ReSharper disable once UnusedAutoPropertyAccessor.Global
      public bool   IsClassMethod    { get; set; }

      public ExportedMethodAttribute(Type delegateType, string? selectorOverride = null) {
        DelegateType = delegateType;
        SelectorOverride = selectorOverride;
      }
    }

    /// <summary>
    /// Replaces the encoding derived from the CLR type, for example "@" on an nint parameter
    /// holding an object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false, AllowMultiple = false)]
    public sealed class TypeCodeAttribute : Attribute {
      public string TypeCode { get; }
      public TypeCodeAttribute(string typeCode) {
        TypeCode = typeCode;
      }
    }

    /// <summary>
    /// Runs when GetCustomAttributes materializes it; loading libraryName first lets the runtime
    /// know its protocols before the lookup, and an unknown name throws there.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public sealed class ProtocolAttribute : Attribute {
      public Protocol Protocol { get; }

      public ProtocolAttribute(string name, string? libraryName = null) {
        if(libraryName is not null) NativeLibrary.Load(libraryName);
        Protocol = new Protocol(name);
      }
    }

    public Class(string predefinedClassName) {
      Name = predefinedClassName;
      _handle = objc_getClass(predefinedClassName);
      Receiver = new Receiver(_handle);
    }

    public Class(string predefinedClassName, nint ptr) {
      Name = predefinedClassName;
      _handle = ptr;
      Receiver = new Receiver(_handle);
    }

    public Class(nint ptr) {
      _handle = ptr;
      Receiver = new Receiver(_handle);
      Name = Marshal.PtrToStringAnsi(class_getName(_handle))!;
    }

    /// <summary>
    /// All checks run before allocation, so a type that fails them leaves nothing allocated; then
    /// each method is encoded and attached, protocols follow, and registration comes last.
    /// </summary>
    public Class(Type clrType, Class? baseClass = null, int extraBytes = 0) {
      var exportedMethods = clrType.GetMethods(
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
          .Where(m => m.GetCustomAttribute<ExportedMethodAttribute>() is not null)
          .ToArray();

      var instanceMethods = exportedMethods.Where(m => !m.IsStatic).ToArray();
      if(instanceMethods.Any()) throw new ArgumentException(
        $"All Objective-C methods must be static.", nameof(clrType)) {
        Data = { ["instanceMethods"] = string.Join("\n", instanceMethods) },
      };

      // Grouping is by name and parameter count: M(nint, nint, int) beside M(nint, nint, double)
      // is rejected, while M(nint, nint) beside M(nint, nint, int) passes.
      var duplicates = exportedMethods.GroupBy(m => (m.Name, m.GetParameters().Length)).Where(g => g.Count() > 1).ToArray();
      if(duplicates.Any()) {
        var ex = new ArgumentException(
          $"Objective-C cannot differentiate between method overloads with different parameter types. Each overload must have a different number of parameters.", nameof(clrType));
        foreach(var duplicate in duplicates) ex.Data[duplicate.Key.Name] = string.Join("\n", duplicate);
        throw ex;
      }

      // A method with fewer than two parameters also fails, since Take(2) then yields a shorter
      // sequence.
      var nonconformingMethods = exportedMethods
        .Where(m => !m.GetParameters().Take(2).Select(p => p.ParameterType).SequenceEqual(RequiredMethodParameters));

      if(nonconformingMethods.Any()) throw new ArgumentException(
        $"All Objective-C methods must start with two pointer parameters: one for the receiver, the second for the selector.", nameof(clrType)) {
        Data = { ["methodsWithoutReceiverAndSelector"] = string.Join("\n", nonconformingMethods) },
      };

      // Only the CLR type's simple name is used, so two types named alike in different namespaces
      // collide and the second throws.
      _handle = objc_allocateClassPair(baseClass ?? Object.Class, clrType.Name, extraBytes);
      if(_handle is 0) throw new InvalidOperationException("Class already registered.");
      Name = clrType.Name;

      Receiver = new Receiver(_handle);

      var typeCodeBuilder = new StringBuilder();
      foreach (var m in exportedMethods) {
        var attribute = m.GetCustomAttribute<ExportedMethodAttribute>()!;
        typeCodeBuilder.Clear();
        var clrParameters = m.GetParameters().Skip(2).ToArray();
        Delegate d;

        try {
          // Encoding order: return type, then self ('#' for a class method, '@' otherwise), ':'
          // for _cmd, then the remaining parameters; an instance method int M(nint, nint, double,
          // bool) encodes as "i@:dB".
          typeCodeBuilder.Append(TypeCodes[m.ReturnType]);
          typeCodeBuilder.Append(attribute.IsClassMethod ? '#' : '@');
          typeCodeBuilder.Append(':');
          foreach (var clrP in clrParameters) {
            // An explicit code wins; otherwise a delegate encodes as "^v", an Object subclass as
            // '@', and a by-ref parameter as '^' plus its element code, so ref int becomes "^i".
            if(clrP.GetCustomAttribute<TypeCodeAttribute>()?.TypeCode is { } explicitCode)
              typeCodeBuilder.Append(explicitCode);
            else {
              var t = clrP.ParameterType;
              if(t.IsAssignableTo(typeof(Delegate))) typeCodeBuilder.Append("^v");
              else if(t.IsAssignableTo(typeof(Object))) typeCodeBuilder.Append('@');
              else if(t.IsByRef) {
                typeCodeBuilder.Append('^');
                typeCodeBuilder.Append(TypeCodes[t.GetElementType()!]);
              }
              else typeCodeBuilder.Append(TypeCodes[t]);
            }
          }
        }
        catch(KeyNotFoundException) {
          throw new NotSupportedException($"Unsupported types found in {m}");
        }

        d = m.CreateDelegate(attribute.DelegateType);

        // The runtime holds only the function pointer, so without this line the GC would collect
        // the delegates.
        MethodDelegates.Add(d);

        // Without SelectorOverride the CLR method name becomes the selector, so a method taking
        // arguments needs an override containing the colons. A class method goes to the metaclass.
        var target = attribute.IsClassMethod ? new Receiver(object_getClass(this)) : Receiver;
        // Fails when the target already has its own method under that selector, such as two
        // exports sharing one SelectorOverride.
        if(!class_addMethod(target, attribute.SelectorOverride ?? m.Name, d, typeCodeBuilder.ToString()))
          throw new InvalidOperationException($"Failed to add Objective-C method for {m}");
      }

      // Each attribute resolved its protocol when constructed, so only attachment can fail here.
      foreach (var protocolAttribute in clrType.GetCustomAttributes<ProtocolAttribute>()) {
        if(!class_addProtocol(this, protocolAttribute.Protocol))
          throw new InvalidOperationException("Failed to add Objective-C protocol " + protocolAttribute.Protocol.Name);
      }

      objc_registerClassPair(this);
    }

    /// <summary>
    /// Allocates a bare instance with no extra bytes; no init is sent and the pointer comes back
    /// unwrapped, leaving the caller to decide whether to wrap it in an Object.
    /// </summary>
    public nint CreateInstance() => class_createInstance(this, 0);
  }

  /// <summary>
  /// ReleaseHandle frees nothing because the runtime never unregisters selectors.
  /// </summary>
  public class Selector : CriticalHandle {
    [DllImport(LibObjC)]
    internal static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string selectorName);

    public override bool IsInvalid => handle is 0;

    protected Selector() : base(0) { }

    private Selector(nint handle) : this() => this.handle = handle;

    protected override bool ReleaseHandle() => true;

    /// <summary>
    /// ConditionalWeakTable compares keys by reference, so an equal string that is a different
    /// instance misses and registers again, and an entry vanishes once its key is collected;
    /// interned literals keep hitting.
    /// </summary>
    private static readonly ConditionalWeakTable<string, Selector> Cache = new();

    /// <summary>
    /// When interopping from C to C#, use this method to import a Selector native pointer.
    /// </summary>
    /// <param name="ptr">The result of any method on a native type that returns SEL.</param>
    /// <returns>A managed SELECTOR object, or null if the pointer is null.</returns>
    public static Selector? FromPointer(nint ptr) => ptr is 0 ? null : new Selector(ptr);

    /// <summary>
    /// Converts a string to a Selector, passing it through sel_registerName.
    /// </summary>
    /// <param name="name">The selector string.</param>
    /// <returns>A Selector instance.</returns>
    public static implicit operator Selector?(string? name) {
      if(name is null) return null;

      if(!Cache.TryGetValue(name, out var result)) {
        // sel_registerName returns the same pointer for the same name, so a miss costs only the
        // native call.
        result = new Selector(sel_registerName(name));
        // Two threads may both miss; either entry holds the same runtime pointer.
        Cache.AddOrUpdate(name, result);
      }

      return result;
    }
  }

	/// <summary>
	/// A receiver handle that can be used as an Objective-C object. This serves primarily as a way to constrain C# types to Objective-C-interoppable.
	/// This is NOT the selector for a given Objective-C method.
	/// </summary>
  internal class Receiver : CriticalHandle {
    /// <summary>
    /// Borrows the handle: ReleaseHandle does nothing, leaving retain and release to Object.
    /// </summary>
    public Receiver(nint handle) : base(0) => this.handle = handle;

    public override bool IsInvalid => handle is 0;

    protected override bool ReleaseHandle() => true;

    /// <summary>
    /// A null Object reaches the runtime as nil.
    /// </summary>
    public static implicit operator Receiver(Object? @object) => @object?.Receiver ?? new Receiver(0);
    [return: NotNullIfNotNull("class")]
    public static implicit operator Receiver?(Class? @class) => @class?.Receiver;
  }

	/// <summary>
	/// Holds one retain on the native object while the wrapper lives; as a CriticalFinalizerObject
	/// its release-sending finalizer is treated as critical.
	/// </summary>
	public class Object : CriticalFinalizerObject {
		public static readonly Class Class = new("NSObject");
		public static Class ClassOf(Object @object) => new(ObjectiveC.object_getClass(@object));

		protected readonly nint Handle;

		internal readonly Receiver Receiver;

		/// <summary>
		/// Pass transferringOwnership when handing over a reference the caller already holds, such
		/// as one from alloc or copy; otherwise the constructor retains so the finalizer's release
		/// stays balanced.
		/// </summary>
		public Object(nint handle, bool transferringOwnership = false) {
			Handle = handle;
			Receiver = new Receiver(handle);
			// Receiver must be set first: this converts through that field, and a 0 handle would
			// turn the retain into a message to nil.
			if(!transferringOwnership) objc_msgSend(this, "retain");
		}

		~Object() => objc_msgSend(this, "release");

    /// <summary>
    /// Prints the runtime class name in braces, then the handle, as in "{NSString} " followed by
    /// the number.
    /// </summary>
    public override string ToString() => $"{{{ClassOf(this).Name}}} {Handle}";

    /// <summary>
    /// Passes an Object to native code as its raw handle without retaining it; the cookie only
    /// affects wrapping in the native-to-managed direction, and no declaration here sets one.
    /// </summary>
    public class MarshalToNativePointer : ICustomMarshaler {
      public const string TransferOwnershipCookie = nameof(TransferOwnershipCookie);

      private readonly bool _transferOwnership;

      public MarshalToNativePointer(string? cookie) {
        // Any other cookie, null included, means a wrapped result gets retained.
        _transferOwnership = cookie == TransferOwnershipCookie;
      }

      public void CleanUpManagedData(object ManagedObj) { }

      public void CleanUpNativeData(nint pNativeData) { }

      public int GetNativeDataSize() => IntPtr.Size;

      public nint MarshalManagedToNative(object ManagedObj)
        => ((Object) ManagedObj).Handle;

      public object MarshalNativeToManaged(nint pNativeData)
        => new Object(pNativeData, _transferOwnership);

      public static ICustomMarshaler GetInstance(string? cookie = null) => new MarshalToNativePointer(cookie);
    }
  }

  public class Protocol : Object {
    public string Name => Marshal.PtrToStringAnsi(protocol_getName(this))!;

    protected Protocol(nint handle) : base(handle) { }

    public Protocol(string name) : base(HandleOrThrow(name)) { }

    /// <summary>
    /// Called inside the base-constructor call, so an unknown name throws before Object's
    /// constructor sends retain.
    /// </summary>
    private static nint HandleOrThrow(string name) {
      var handle = objc_getProtocol(name);
      if(handle is 0) throw new ArgumentException("Unknown protocol");
      return handle;
    }
  }
}
