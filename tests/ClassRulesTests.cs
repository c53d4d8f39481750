/*
 * Checks that building an Objective-C class from a managed type refuses three kinds of exported
 * method: instance methods, two overloads with the same number of parameters, and methods whose
 * leading parameters are not the receiver and selector. Each refusal is an ArgumentException. Its
 * Data entry, keyed by the rule or by the method name, lists the offending methods, one per line.
 */
using Eltador.MacInterop;
using Xunit;

namespace MacInterop.Tests;

/// <summary>
/// The rules that ObjectiveC.Class(Type) checks before it touches the runtime.
/// </summary>
public class ClassRulesTests
{
    /// <summary>
    /// The callbacks take the receiver and the selector as native integers before any other
    /// argument.
    /// </summary>
    private delegate void Callback(nint self, nint cmd);
    private delegate void CallbackWithArgument(nint self, nint cmd, int value);

    private class WithInstanceMethod
    {
        [ObjectiveC.Class.ExportedMethod(typeof(Callback))]
        private void Run(nint self, nint cmd) { }
    }

    private class WithOverloads
    {
        [ObjectiveC.Class.ExportedMethod(typeof(CallbackWithArgument))]
        private static void Run(nint self, nint cmd, int value) { }

        [ObjectiveC.Class.ExportedMethod(typeof(CallbackWithArgument))]
        private static void Run(nint self, nint cmd, bool value) { }
    }

    private class WithoutReceiverAndSelector
    {
        /// <summary>
        /// Here self and cmd come after the int parameter instead of before it, which is what this
        /// rule refuses.
        /// </summary>
        [ObjectiveC.Class.ExportedMethod(typeof(CallbackWithArgument))]
        private static void Run(int value, nint self, nint cmd) { }
    }

    [Fact]
    public void InstanceMethodIsRefused()
    {
        var ex = Assert.Throws<ArgumentException>(() => new ObjectiveC.Class(typeof(WithInstanceMethod)));
        Assert.Contains("Run", (string)ex.Data["instanceMethods"]!);
    }

    [Fact]
    public void OverloadsOfOneArityAreRefused()
    {
        var ex = Assert.Throws<ArgumentException>(() => new ObjectiveC.Class(typeof(WithOverloads)));
        // Both Run overloads are listed under the key "Run", one per line, which gives two
        // entries.
        var methods = ((string)ex.Data["Run"]!).Split('\n');
        Assert.Equal(2, methods.Length);
    }

    [Fact]
    public void MethodWithoutReceiverAndSelectorIsRefused()
    {
        var ex = Assert.Throws<ArgumentException>(() => new ObjectiveC.Class(typeof(WithoutReceiverAndSelector)));
        Assert.Contains("Run", (string)ex.Data["methodsWithoutReceiverAndSelector"]!);
    }
}
