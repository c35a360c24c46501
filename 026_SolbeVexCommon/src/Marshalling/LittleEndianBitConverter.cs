/*
 * Little-endian counterpart of the big-endian converter. It supplies EndianBitConverter's
 * byte-level write and read primitives with the least significant byte first.
 */
namespace SolbeVex.Common.Marshalling
{
    public sealed class LittleEndianBitConverter : EndianBitConverter
    {
        public sealed override bool IsLittleEndian()
        {
            return true;
        }

        public sealed override Endianness Endianness
        {
            get { return Endianness.LittleEndian; }
        }

        #region Implementation details

        /// <summary>
        /// Writes the low byte at index and moves forward, so value 0x0102 with bytes 2 gives
        /// {0x02, 0x01}.
        /// </summary>
        protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
        {
            for (var i = 0; i < bytes; i++)
            {
                buffer[i + index] = (byte) (value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// Walks the bytes from the last one back to startIndex, so {0x02, 0x01} folds to 0x0102.
        /// </summary>
        protected override long FromBytes(byte[] buffer, int startIndex, int bytesToConvert)
        {
            long ret = 0L;
            for (var i = 0; i < bytesToConvert; i++)
            {
                ret = (ret << 8) | buffer[startIndex + bytesToConvert - 1 - i];
            }

            return ret;
        }
        #endregion
    }
}
