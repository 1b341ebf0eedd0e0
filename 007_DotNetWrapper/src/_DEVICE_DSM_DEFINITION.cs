/*
 * Opaque 28-byte native value type; Size pads the private int to 28 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
[UnsafeValueType]
internal struct _DEVICE_DSM_DEFINITION
{
	private int value;
}
