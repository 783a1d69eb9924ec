/*
 * Opaque native C++ value type of 8 bytes, exactly the size of its single long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[Microsoft.VisualC.DebugInfoInPDB]
[NativeCppClass]
[Microsoft.VisualC.MiscellaneousBits(65)]
unsafe struct ICLRRuntimeHost
{
  private long ox;
}
