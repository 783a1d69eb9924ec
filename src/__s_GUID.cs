/*
 * Opaque native C++ value type of 16 bytes by StructLayout Size; its int field covers only the
 * first 4.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[Microsoft.VisualC.MiscellaneousBits(65)]
[NativeCppClass]
[UnsafeValueType]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct __s_GUID
{
  private int ow;
}
