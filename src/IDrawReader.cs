/*
 * Opaque native C++ value type of 8 bytes, fully covered by its one long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[Microsoft.VisualC.MiscellaneousBits(64)]
[Microsoft.VisualC.DebugInfoInPDB]
[NativeCppClass]
unsafe struct IDrawReader
{
  private long ng;
}
