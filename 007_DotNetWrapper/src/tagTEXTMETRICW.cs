/*
 * Opaque 60-byte native value type, four bytes longer than the A variant.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 60)]
[NativeCppClass]
[UnsafeValueType]
internal struct tagTEXTMETRICW
{
	private int value;
}
