using System;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Reads and writes bit fields in a byte array, counting bits from the most significant bit
    /// of the first byte, as in MPEG headers.
    /// </summary>
    public static class BitReaderWriter
    {
        /// <summary>
        /// Reads bitCount (at most 32) bits starting at bitOffset; the first bit read becomes the
        /// highest bit of the result.
        /// </summary>
        public static int ReadBits(byte[] data, int bitOffset, int bitCount)
        {
            var result = 0;
            for (var bit = bitOffset; bit < bitOffset + bitCount; bit++)
            {
                result = (result << 1) | ((data[bit >> 3] >> (7 - (bit & 7))) & 1);
            }
            return result;
        }

        /// <summary>
        /// Writes the low bitCount bits of value starting at bitOffset, leaving the other bits as
        /// they were.
        /// </summary>
        public static void WriteBits(byte[] data, int value, int bitOffset, int bitCount)
        {
            for (var i = 0; i < bitCount; i++)
            {
                var bit = bitOffset + i;
                var mask = 1 << (7 - (bit & 7));
                if (((value >> (bitCount - 1 - i)) & 1) != 0)
                    data[bit >> 3] |= (byte) mask;
                else
                    data[bit >> 3] &= (byte) ~mask;
            }
        }
    }
}
