/*
 * Binds IOKit registry calls and wraps the returned registry objects in a SafeHandle subclass that
 * releases through IOObjectRelease; the IOKit main port is resolved once, when the class is first
 * used.
 */
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

public static class IOKit
{
    const string IOKitLib = "/System/Library/Frameworks/IOKit.framework/IOKit";

    public class Object : SafeHandle
    {
        protected Object() : base(IntPtr.Zero, true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected sealed override bool ReleaseHandle()
        {
            // IOObjectRelease returns a kern_return_t, and only zero counts as released; only then
            // is the handle cleared, so IsInvalid reports true.
            var success = IOObjectRelease(handle) == 0;
            if (success) handle = IntPtr.Zero;
            return success;
        }
    }

    public class RegistryEntry : Object
    {
        protected RegistryEntry()
        {
        }
    }

    static void Verify(int kern_return)
    {
        if (kern_return != 0)
        {
            // The code is printed in hex, so a return of 16 appears as 10.
            throw new InvalidOperationException($"Mac OS system call failed with error code {kern_return:x}");
        }
    }

    [DllImport(IOKitLib, EntryPoint = "IORegistryEntryFromPath", CharSet = CharSet.Ansi)]
    public static extern RegistryEntry RegistryEntryFromPath(IntPtr mainPort, string path);

    [DllImport(IOKitLib, EntryPoint = "IORegistryEntryCreateCFProperty")]
    public static extern CoreFoundation.String RegistryEntryCreateCFProperty(
        RegistryEntry entry,
        CoreFoundation.String key,
        IntPtr allocator = default,
        uint options = 0);

    [DllImport(IOKitLib, EntryPoint = "IOMainPort")]
    private static extern int IOMainPort(IntPtr bootstrapPort, out IntPtr masterPort);

    [DllImport(IOKitLib, EntryPoint = "IOObjectRelease")]
    private static extern int IOObjectRelease(IntPtr obj);

    private static IntPtr GetMainPort()
    {
        Verify(IOMainPort(0, out var port));
        return port;
    }

    /// <summary>
    /// Runs during static initialization, so if IOMainPort fails, Verify throws there and the first
    /// access to IOKit surfaces it as a TypeInitializationException.
    /// </summary>
    public static readonly IntPtr MainPort = GetMainPort();
}
