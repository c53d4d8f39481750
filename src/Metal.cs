/*
 * Lists the system's Metal GPUs by copying the device array from MTLCopyAllDevices and wrapping
 * each pointer as a Device read through message sends.
 */
using System.Runtime.InteropServices;
using static Eltador.MacInterop.ObjectiveC;

namespace Eltador.MacInterop;

public static class Metal
{
    const string MetalPath = "/System/Library/Frameworks/Metal.framework/Metal";

    public class Device : ObjectiveC.Object
    {
        public string Name => Foundation.String.FromPointer(objc_msgSend(this, "name"));

        public ulong RecommendedMaxWorkingSetSize => uint64_objc_msgSend(this, "recommendedMaxWorkingSetSize");

        public Device(IntPtr ptr) : base(ptr)
        {
        }
    }

    /// <summary>
    /// This is an iterator: the native call and the exception run on the first MoveNext, not on
    /// this call, and each enumeration copies the array again.
    /// </summary>
    public static IEnumerable<Device> GetAllDevices()
    {
        var arr = Foundation.Array.FromPointer(MTLCopyAllDevices())
                  ?? throw new Exception("Failed to retrieve Metal devices.");

        foreach (var ptr in arr)
        {
            yield return new Device(ptr);
        }
    }

    [DllImport(MetalPath, EntryPoint = "MTLCopyAllDevices")]
    private static extern IntPtr MTLCopyAllDevices();
}
