/*
 * Opaque native C++ value type of 544 bytes, set by StructLayout Size; its long field covers only
 * the first 8.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 544)]
[Microsoft.VisualC.MiscellaneousBits(64)]
[Microsoft.VisualC.DebugInfoInPDB]
[NativeCppClass]
[UnsafeValueType]
unsafe struct DrawReaderAdapter
{
  private long nf;
}
