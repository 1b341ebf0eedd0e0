/*
 * Opaque 24-byte native type that declares four union types of identical shape. Each union is
 * explicit-layout and 24 bytes, with a long at offset 0. Each holds a 24-byte Inner struct, which
 * in turn nests a 16-byte explicit-layout Nested struct. Every field is private, so only sizes and
 * offsets are visible to managed code.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct tagPROPVARIANT
{
	private long value;

	/// <summary>
	/// FieldOffset(0) under explicit layout makes this a union: any added member would overlap the
	/// long at the same address. Size pads the union to 24 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct Union1
	{
		[FieldOffset(0)]
		private long value;

		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Inner1
		{
			/// <summary>
			/// Nested1 is a 16-byte explicit block with its long at offset 0. Inner1's own field is
			/// a single long, so Size alone pads Inner1 to 24 bytes.
			/// </summary>
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Nested1
			{
				[FieldOffset(0)]
				private long value;
			}

			private long value;
		}
	}

	/// <summary>
	/// Union2 through Union4 repeat Union1's layout exactly and differ only in name.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct Union2
	{
		[FieldOffset(0)]
		private long value;

		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Inner2
		{
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Nested2
			{
				[FieldOffset(0)]
				private long value;
			}

			private long value;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct Union3
	{
		[FieldOffset(0)]
		private long value;

		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Inner3
		{
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Nested3
			{
				[FieldOffset(0)]
				private long value;
			}

			private long value;
		}
	}

	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct Union4
	{
		[FieldOffset(0)]
		private long value;

		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Inner4
		{
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Nested4
			{
				[FieldOffset(0)]
				private long value;
			}

			private long value;
		}
	}
}
