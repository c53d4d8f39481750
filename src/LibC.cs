/*
 * Exposes libc getppid, returning the parent process's ID.
 */
using System.Runtime.InteropServices;

namespace Eltador.MacInterop;

public static class LibC {
  [DllImport("libc", EntryPoint = "getppid")]
  public static extern int GetParentProcessId();
}
