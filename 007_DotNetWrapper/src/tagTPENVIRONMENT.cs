/*
 * Opaque 72-byte native C++ class value type with no fields; StructLayout Size alone reserves the
 * space.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 72)]
[NativeCppClass]
internal struct tagTPENVIRONMENT
{
}
