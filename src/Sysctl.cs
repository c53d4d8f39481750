/*
 * Reads named kernel values through sysctlbyname and exposes integers and strings as properties
 * that yield null when a name cannot be read. Each read first asks for the value's byte length,
 * then allocates that much unmanaged memory, fetches the value into it and frees it.
 */
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

public static class Sysctl
{
    [DllImport("libSystem.dylib", CharSet = CharSet.Ansi)]
    private static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string name, IntPtr oldp, ref IntPtr oldlenp,
        IntPtr newp, IntPtr newlen);

    public static string OsProductVersion => GetString("kern.osproductversion");

    public static ulong? MemSize => (ulong?)GetInt64("hw.memsize");

    /// <summary>
    /// Only 1 and 0 map to a bool; any other value, or a failed read, gives null.
    /// </summary>
    public static bool? IsAppleSilicon => GetInt64("hw.optional.arm64") switch
    {
        1 => true,
        0 => false,
        _ => null
    };

    public static long? MaxCpuFrequency => GetInt64("hw.cpufrequency_max");

    public static long? CpuFrequency => GetInt64("hw.cpufrequency");

    public static string CpuVendor => GetString("machdep.cpu.vendor");

    public static string CpuBrandString => GetString("machdep.cpu.brand_string");

    public static long? CpuCoreCount => GetInt64("machdep.cpu.core_count");

    private static long? GetInt64(string name)
    {
        var requiredLength = IntPtr.Zero;

        // A zero buffer asks sysctlbyname only for the size, which it writes into requiredLength.
        if (sysctlbyname(name, 0, ref requiredLength, 0, 0) != 0)
        {
            return null;
        }

        var size = requiredLength.ToInt32();
        var buffer = Marshal.AllocHGlobal(size);

        try
        {
            if (sysctlbyname(name, buffer, ref requiredLength, 0, 0) != 0)
            {
                return null;
            }

            long result;
            // The byte length picks the read width: hw.memsize reports 8 bytes and is read as
            // Int64, while a 4-byte value is read as Int32 and sign-extended.
            switch (size)
            {
                case 1:
                    result = Marshal.ReadByte(buffer);
                    break;
                case 2:
                    result = Marshal.ReadInt16(buffer);
                    break;
                case 4:
                    result = Marshal.ReadInt32(buffer);
                    break;
                case 8:
                    result = Marshal.ReadInt64(buffer);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Size of sysctl '{name}'={size} does not match any integral type");
            }

            return result;
        }
        finally
        {
            // Runs on every exit, including the null return and the size exception, so the buffer
            // is always freed.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string GetString(string name)
    {
        var requiredLength = IntPtr.Zero;

        if (sysctlbyname(name, 0, ref requiredLength, 0, 0) != 0)
        {
            return null;
        }

        var size = requiredLength.ToInt32();
        var buffer = Marshal.AllocHGlobal(size);

        try
        {
            if (sysctlbyname(name, buffer, ref requiredLength, 0, 0) != 0)
            {
                return null;
            }

            // Reads up to the first NUL byte, so a trailing terminator in the buffer is not part
            // of the result.
            return Marshal.PtrToStringUTF8(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
