/*
 * Opaque 16-byte native value type that also declares four identical 4-byte explicit-layout
 * unions, each nesting a 4-byte Parts struct. All fields are private, so managed code sees only
 * sizes and layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct _EVENT_DATA_DESCRIPTOR
{
	private long value;

	/// <summary>
	/// Explicit layout puts the int at offset 0, so any overlapping member would share its four
	/// bytes. Parts1 holds one short, which Size pads to 4 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 4)]
	[NativeCppClass]
	internal struct Union1
	{
		[FieldOffset(0)]
		private int value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct Parts1
		{
			private short value;
		}
	}

	/// <summary>
	/// Union2 to Union4 copy Union1's shape. Nested declarations do not change the outer struct,
	/// which stays 16 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 4)]
	[NativeCppClass]
	internal struct Union2
	{
		[FieldOffset(0)]
		private int value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct Parts2
		{
			private short value;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	[NativeCppClass]
	internal struct Union3
	{
		[FieldOffset(0)]
		private int value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct Parts3
		{
			private short value;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 4)]
	[NativeCppClass]
	internal struct Union4
	{
		[FieldOffset(0)]
		private int value;

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct Parts4
		{
			private short value;
		}
	}
}
