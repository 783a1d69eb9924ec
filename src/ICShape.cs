using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A native shape handle, opaque: the managed engine keeps shapes in managed fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct ICShape
{
  private int nc;
}
