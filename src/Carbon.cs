/*
 * Exposes Carbon's GetCurrentKeyModifiers, which reports the modifier keys currently held as a bit
 * mask.
 */
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

public static class Carbon {
  private const string CarbonLib = "/System/Library/Frameworks/Carbon.framework/Carbon";

  [DllImport(CarbonLib)]
  public static extern uint GetCurrentKeyModifiers();
}
