using System.Runtime.InteropServices;

namespace SolbeVex.Common
{
    /// <summary>
    /// A 3-byte unsigned integer for packed structures such as FLV tag headers. In memory the
    /// bytes are in little-endian order; ChangeEndianess reverses them, so a value to be written
    /// big-endian is stored as FromUInt32(v).ChangeEndianess(), and ToUInt32B reads a field that
    /// was filled from big-endian bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UInt24
    {
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;

        /// <summary>
        /// The bytes in memory order: least significant first.
        /// </summary>
        public UInt24(byte b0, byte b1, byte b2)
        {
            this.b0 = b0;
            this.b1 = b1;
            this.b2 = b2;
        }

        /// <summary>
        /// The value's bytes, most significant first.
        /// </summary>
        public byte[] Bytes
        {
            get { return new[] { b2, b1, b0 }; }
        }

        /// <summary>
        /// Keeps the low 24 bits.
        /// </summary>
        public static UInt24 FromUInt32(uint value)
        {
            return new UInt24((byte)value, (byte)(value >> 8), (byte)(value >> 16));
        }

        /// <summary>
        /// Keeps the low 24 bits.
        /// </summary>
        public static UInt24 FromUInt64(ulong value)
        {
            return FromUInt32((uint)value);
        }

        public UInt24 ChangeEndianess()
        {
            return new UInt24(b2, b1, b0);
        }

        /// <summary>
        /// The value of the bytes read as big-endian (the first byte in memory is the most
        /// significant).
        /// </summary>
        public uint ToUInt32B()
        {
            return ((uint)b0 << 16) | ((uint)b1 << 8) | b2;
        }
    }

    /// <summary>
    /// A 3-byte signed (two's complement) integer for packed structures, such as the FLV
    /// composition time; laid out like UInt24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Int24
    {
        private readonly byte b0;
        private readonly byte b1;
        private readonly byte b2;

        private Int24(byte b0, byte b1, byte b2)
        {
            this.b0 = b0;
            this.b1 = b1;
            this.b2 = b2;
        }

        /// <summary>
        /// Keeps the low 24 bits, so -1 becomes 0xFFFFFF.
        /// </summary>
        public static Int24 FromInt32(int value)
        {
            return new Int24((byte)value, (byte)(value >> 8), (byte)(value >> 16));
        }

        /// <summary>
        /// Keeps the low 24 bits.
        /// </summary>
        public static Int24 FromUInt64(ulong value)
        {
            return FromInt32((int)value);
        }

        public Int24 ChangeEndianess()
        {
            return new Int24(b2, b1, b0);
        }
    }
}
