/*
 * Opaque native C++ value type; StructLayout fixes 8 bytes, matching its single long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct ICorRuntimeHost
{
  private long oy;
}
