/*
 * Opaque 8-byte native C++ class value type in CrtImplementationDetails, one private long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct LanguageSupport
	{
		private long value;
	}
}
