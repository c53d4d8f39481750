/*
 * Binds SCDynamicStoreCopyConsoleUser, returning the console user's name as a string, or null,
 * with the user and group IDs through out parameters.
 */
using System.Runtime.InteropServices;

using static Eltador.MacInterop.CoreFoundation;

namespace Eltador.MacInterop;

public static class SystemConfiguration {
  private const string Library = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";

  [DllImport(Library, EntryPoint = "SCDynamicStoreCopyConsoleUser")]
  public static extern CoreFoundation.String? DynamicStoreCopyConsoleUser(nint store, out uint userId, out uint userGroup);
}
