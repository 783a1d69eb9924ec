using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A native tile layer handle; opaque, the managed tile layer keeps its state in managed fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct ICTileLayer
{
  private int nc;
}
