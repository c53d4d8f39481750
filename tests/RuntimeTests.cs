/*
 * Tests the Objective-C runtime layer: classes by name and by pointer, an object's class and
 * string form, sending a selector, protocols by name, and managed classes exported to the runtime.
 * The exported classes have static methods that are called back when NSNotificationCenter posts.
 * ExportedClassTests.Pointer gets an object's native pointer, and the other test files use it too.
 */
using System.Runtime.InteropServices;
using Eltador.MacInterop;
using Xunit;
using static Eltador.MacInterop.ObjectiveC;

namespace MacInterop.Tests;

public class RuntimeTests
{
    [Fact]
    public void ClassByNameAndFromPointer()
    {
        var array = new ObjectiveC.Object(objc_msgSend(new Class("NSMutableArray"), "new"), true);
        // Only part of the class name of the new array is checked, while the class looked up by
        // name must match exactly.
        Assert.Contains("MutableArray", ObjectiveC.Object.ClassOf(array).Name);
        Assert.Equal("NSMutableArray", new Class(objc_getClass("NSMutableArray")).Name);
    }

    [Fact]
    public void ObjectKnowsItsClass()
    {
        var dictionary = new Foundation.MutableDictionary();
        var className = ObjectiveC.Object.ClassOf(dictionary).Name;
        Assert.Contains("Dictionary", className);
        // An object's string form starts with its class name in braces, followed by a space.
        Assert.StartsWith("{" + className + "} ", dictionary.ToString());
        Assert.Equal(className, Marshal.PtrToStringAnsi(object_getClassName(dictionary)));
    }

    [Fact]
    public void SelectorIsSent()
    {
        Foundation.String text = "selector";
        // Sending length to the eight-letter text returns 8 as a native integer.
        Assert.Equal(8, (int)objc_msgSend(text, "length"));
    }

    [Fact]
    public void ProtocolByName()
    {
        Assert.Equal("NSCopying", new Protocol("NSCopying").Name);
        // An unknown protocol name throws ArgumentException when the Protocol is constructed.
        Assert.Throws<ArgumentException>(() => new Protocol("NoSuchProtocol"));
    }
}

/// <summary>A managed class exported to Objective-C, its methods called back by NSNotificationCenter.</summary>
public class ExportedClassTests
{
    private delegate void NotificationDelegate(nint self, nint cmd, nint notification);
    private delegate void LongDelegate(nint self, nint cmd, long value);

    private class ExportedObserver
    {
        /// <summary>
        /// Each list records the self pointer that its callback received, which lets the test tell
        /// an instance call from a class call.
        /// </summary>
        public static readonly List<nint> InstanceCalls = [];
        public static readonly List<nint> ClassCalls = [];

        [Class.ExportedMethod(typeof(NotificationDelegate), "onInstance:")]
        private static void OnInstance(nint self, nint cmd, nint notification) => InstanceCalls.Add(self);

        /// <summary>
        /// IsClassMethod makes onClass: a method of the class object, so it is the class, not an
        /// instance, that receives it.
        /// </summary>
        [Class.ExportedMethod(typeof(NotificationDelegate), "onClass:", IsClassMethod = true)]
        private static void OnClass(nint self, nint cmd, nint notification) => ClassCalls.Add(self);
    }

    private class ExportedWithLong
    {
        [Class.ExportedMethod(typeof(LongDelegate), "take:")]
        private static void Take(nint self, nint cmd, long value) { }
    }

    private class ExportedTwice
    {
    }

    /// <summary>
    /// Reads the native pointer held by an object by passing it through the same marshaler that
    /// native calls use.
    /// </summary>
    internal static nint Pointer(ObjectiveC.Object o) => ObjectiveC.Object.MarshalToNativePointer.GetInstance().MarshalManagedToNative(o);

    private static void Post(string name)
    {
        // Posts with a null object on the default center, where the tests register their handlers.
        var center = objc_msgSend(AppKit.NotificationCenter.Class, "defaultCenter");
        objc_msgSend(new Receiver(center), "postNotificationName:object:", (Foundation.String)name, (ObjectiveC.Object)null);
    }

    [Fact]
    public void InstanceAndClassMethodsAreCalledFromNativeCode()
    {
        var exported = new Class(typeof(ExportedObserver));
        var instance = new ObjectiveC.Object(exported.CreateInstance(), true);
        // The class object is looked up by the managed type's name.
        var classObject = new ObjectiveC.Object(objc_getClass(nameof(ExportedObserver)));
        AppKit.NotificationCenter.RegisterEventHandler(instance, "ExportedInstancePost", "onInstance:", null);
        AppKit.NotificationCenter.RegisterEventHandler(classObject, "ExportedClassPost", "onClass:", null);

        Post("ExportedInstancePost");
        Post("ExportedClassPost");

        // Each post reaches only its own handler, once, with the receiver that the handler was
        // registered for.
        Assert.Equal([Pointer(instance)], ExportedObserver.InstanceCalls);
        Assert.Equal([Pointer(classObject)], ExportedObserver.ClassCalls);
        AppKit.NotificationCenter.RemoveEventHandler(instance, "ExportedInstancePost", null);
        AppKit.NotificationCenter.RemoveEventHandler(classObject, "ExportedClassPost", null);
    }

    [Fact]
    public void UnsupportedParameterTypeIsRefused()
    {
        // A long parameter in an exported method makes the export throw NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new Class(typeof(ExportedWithLong)));
    }

    [Fact]
    public void ClassIsRegisteredOnce()
    {
        _ = new Class(typeof(ExportedTwice));
        // Exporting the same type a second time throws InvalidOperationException.
        var ex = Assert.Throws<InvalidOperationException>(() => new Class(typeof(ExportedTwice)));
        Assert.Equal("Class already registered.", ex.Message);
    }
}
