/*
 * Opaque 16-byte native type with no members readable from managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct __crt_locale_data_public
{
	private long value;
}
