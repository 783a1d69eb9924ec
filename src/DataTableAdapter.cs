using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A native column adapter of a spatial database layer; opaque, the managed layer keeps its columns in managed fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct DataTableAdapter
{
  private int nc;
}
