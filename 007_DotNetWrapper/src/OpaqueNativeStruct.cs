/*
 * Opaque 8-byte value type marked as a native C++ class, one private long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct OpaqueNativeStruct
{
	private long value;
}
