/*
 * Opaque native C++ value type of 16 bytes by StructLayout Size; its long field covers the first
 * 8.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[Microsoft.VisualC.MiscellaneousBits(64)]
[NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct SpatialDatabaseLayerAdapter
{
  private long nh;
}
