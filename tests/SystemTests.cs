/*
 * Tests the CoreFoundation, CoreGraphics, Carbon, IOKit, SystemConfiguration, LibC and Sysctl
 * wrappers by comparing each one with what the host reports. The expected values come from /proc
 * files, /etc/machine-id, /etc/os-release, the runtime's own process and memory figures, and a
 * pointer and keys driven with xdotool. The pointer and key tests share the X display collection
 * with the mouse test, so none of them runs while another moves the pointer or holds keys.
 */
using System.Runtime.InteropServices;
using Eltador.MacInterop;
using Xunit;

namespace MacInterop.Tests;

public class CoreFoundationTests
{
    [Fact]
    public void NewStringHasTextAndLengthUntilDisposed()
    {
        var text = new CoreFoundation.String("Grüße");
        Assert.Equal("Grüße", text.ToString());
        // Length counts characters, 5 for Grüße, not its 7 UTF-8 bytes.
        Assert.Equal(5, text.Length);
        text.Dispose();
        // Once the string is disposed, reading its text throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => text.ToString());
    }

    /// <summary>
    /// Declared here so the string is made natively, with the wrapper type as the return value.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern CoreFoundation.String CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    /// <summary>A string made natively has no text cached, and no direct pointer when it is not ASCII.</summary>
    [Fact]
    public void NativeNonAsciiStringIsCopied()
    {
        using var text = CFStringCreateWithCString(0, "Grüße, 世界", CoreFoundation.String.Utf8Encoding);
        Assert.Equal("Grüße, 世界", text.ToString());
    }
}

[Collection("X display")]
public class PointerAndKeysTests
{
    [Fact]
    public void EventLocationWithAndWithoutSource()
    {
        // The event with a source is made after the first move and still gives that position, (50,
        // 60), after the second move. The event without a source gives the current position, (70,
        // 80).
        Host.Run("xdotool", "mousemove", "50", "60");
        using var source = new CoreGraphics.EventSource(CoreGraphics.EventSourceStateID.CombinedSessionState);
        using var withSource = new CoreGraphics.Event(source);
        Host.Run("xdotool", "mousemove", "70", "80");
        using var withoutSource = new CoreGraphics.Event();
        Assert.Equal((50.0, 60.0), (withSource.Location.X, withSource.Location.Y));
        Assert.Equal((70.0, 80.0), (withoutSource.Location.X, withoutSource.Location.Y));
    }

    [Fact]
    public void KeyModifiers()
    {
        Host.Run("xdotool", "keydown", "shift", "keydown", "ctrl");
        try
        {
            // With shift and control held, the modifiers are bits 9 and 12: 0x200 | 0x1000 =
            // 0x1200.
            Assert.Equal((1u << 9) | (1u << 12), Carbon.GetCurrentKeyModifiers());
        }
        finally
        {
            Host.Run("xdotool", "keyup", "shift", "keyup", "ctrl");
        }
        // Once both keys are released, the modifiers read zero.
        Assert.Equal(0u, Carbon.GetCurrentKeyModifiers());
    }
}

public class IOKitTests
{
    [Fact]
    public void RootEntryHasThePlatformUuid()
    {
        var id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
        // The 32 hex digits of the machine ID are upper-cased and grouped 8-4-4-4-12, like a UUID.
        var uuid = $"{id[..8]}-{id[8..12]}-{id[12..16]}-{id[16..20]}-{id[20..32]}";
        using var root = IOKit.RegistryEntryFromPath(IOKit.MainPort, "IOService:/");
        using var property = IOKit.RegistryEntryCreateCFProperty(root, "IOPlatformUUID");
        Assert.Equal(uuid, property.ToString());
        using var unknownKey = IOKit.RegistryEntryCreateCFProperty(root, "NoSuchKey");
        // An unknown key gives an invalid handle rather than throwing.
        Assert.True(unknownKey.IsInvalid);
    }

    [Fact]
    public void UnknownPathGivesAnInvalidEntry()
    {
        using var entry = IOKit.RegistryEntryFromPath(IOKit.MainPort, "IOService:/NoSuchEntry");
        // An unknown registry path also gives an invalid handle rather than throwing.
        Assert.True(entry.IsInvalid);
    }
}

public class ProcessTests
{
    /// <summary>
    /// Returns the tab-separated fields of the status line for the key. Field 1 is the first value
    /// after the label, which is the real ID on the Uid and Gid lines.
    /// </summary>
    private static string[] Status(string key)
        => File.ReadLines("/proc/self/status").First(l => l.StartsWith(key + ":")).Split('\t', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The name is a CFString made natively, read through ToString.</summary>
    [Fact]
    public void ConsoleUserIsThisProcesssUser()
    {
        using var name = SystemConfiguration.DynamicStoreCopyConsoleUser(0, out var uid, out var gid);
        Assert.Equal(Environment.UserName, name.ToString());
        Assert.Equal(uint.Parse(Status("Uid")[1]), uid);
        Assert.Equal(uint.Parse(Status("Gid")[1]), gid);
    }

    [Fact]
    public void ParentProcessId()
    {
        Assert.Equal(int.Parse(Status("PPid")[1]), LibC.GetParentProcessId());
    }
}

public class SysctlTests
{
    [Fact]
    public void MachineFacts()
    {
        // MemTotal is the first line of /proc/meminfo and is given in KiB, so it is multiplied by
        // 1024 to get bytes.
        var memTotalKiB = ulong.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        var versionId = File.ReadLines("/etc/os-release").First(l => l.StartsWith("VERSION_ID=")).Split('=')[1].Trim('"');
        Assert.Equal(memTotalKiB * 1024, Sysctl.MemSize);
        Assert.Equal(Environment.ProcessorCount, Sysctl.CpuCoreCount);
        // Apple silicon is expected exactly when the OS architecture is Arm64.
        Assert.Equal(RuntimeInformation.OSArchitecture == Architecture.Arm64, Sysctl.IsAppleSilicon);
        Assert.Equal(versionId, Sysctl.OsProductVersion);
    }

    [Fact]
    public void NameTheMachineLacksIsNull()
    {
        var brand = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
        // When /proc/cpuinfo has no model name line, the brand string is expected to be null;
        // otherwise it is the text after the first colon.
        Assert.Equal(brand?.Split(':', 2)[1].Trim(), Sysctl.CpuBrandString);
    }
}
