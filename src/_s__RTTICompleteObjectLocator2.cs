/*
 * Opaque native C++ value type of 36 bytes by StructLayout Size; its int field spans only the
 * first 4.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 36)]
[Microsoft.VisualC.DebugInfoInPDB]
[NativeCppClass]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct _s__RTTICompleteObjectLocator2
{
  private int nw;
}
