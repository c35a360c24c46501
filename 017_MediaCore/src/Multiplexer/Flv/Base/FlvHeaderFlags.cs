/*
 * Bits of the FLV header flags byte: Video is bit 0 and Audio bit 2, so both together give 0x05.
 */
namespace MediaCore.Multiplexer.Flv.Base
{
	using System;

	[Flags]
	public enum FlvHeaderFlags : byte
	{
		None      = 0x00,
		Video     = 1 << 0,
		Reserved1 = 1 << 1,
		Audio     = 1 << 2,
		Reserved2 = 1 << 3,
		Reserved3 = 1 << 4,
		Reserved4 = 1 << 5,
		Reserved5 = 1 << 6,
		Reserved6 = 1 << 7
	}
}
