/*
 * Opaque 16-byte native value type, marked unsafe, with its contents kept private.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct _DEVICE_DATA_SET_RANGE
{
	private long value;
}
