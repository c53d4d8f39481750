/*
 * Prints facts about the machine and session through the library: the Sysctl values, the console
 * user and platform UUID, each Metal device, the current and frontmost applications, the mouse
 * location and key modifiers, and the URL a new web view reports after a load. AppKit is loaded
 * before any of these calls.
 */
using System.Runtime.InteropServices;
using Eltador.MacInterop;

// A Mac program that uses the library has AppKit loaded already.
NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");

// The first argument, when given, is the URL to load; otherwise a fixed example address is used.
var url = args.Length > 0 ? args[0] : "https://example.com/";

Console.WriteLine($"OS {Sysctl.OsProductVersion}, memory {Sysctl.MemSize} bytes, {Sysctl.CpuCoreCount} cores, Apple silicon: {Sysctl.IsAppleSilicon}");

// The nested using statements dispose the user name, the registry root and the UUID property after
// the line that prints them; the group ID is discarded.
using (var user = SystemConfiguration.DynamicStoreCopyConsoleUser(0, out var uid, out _))
using (var root = IOKit.RegistryEntryFromPath(IOKit.MainPort, "IOService:/"))
using (var uuid = IOKit.RegistryEntryCreateCFProperty(root, "IOPlatformUUID"))
    Console.WriteLine($"Console user {user} (uid {uid}), IOPlatformUUID {uuid}");

foreach (var device in Metal.GetAllDevices())
    Console.WriteLine($"Metal device {device.Name}, working set {device.RecommendedMaxWorkingSetSize} bytes");

var current = AppKit.RunningApplication.Current;
var frontmost = AppKit.Workspace.FrontmostApplication;
Console.WriteLine($"Current application {current.ProcessIdentifier} {current.BundleIdentifier}, frontmost {frontmost.ProcessIdentifier} {frontmost.BundleIdentifier}");

var mouse = AppKit.Event.MouseLocation;
Console.WriteLine($"Mouse at ({mouse.X}, {mouse.Y}), key modifiers 0x{Carbon.GetCurrentKeyModifiers():x}");

var webView = new WebKit.WebView();
webView.LoadRequest(new Foundation.UrlRequest(url));
Console.WriteLine($"Web view URL {webView.Url}");
