/*
 * Big-endian version of EndianBitConverter. It supplies the two byte-level primitives: one writes
 * the low bytes of a long into a buffer most significant byte first, and the other folds bytes
 * back into a long in that same order.
 */
namespace SolbeVex.Common.Marshalling
{
    public sealed class BigEndianBitConverter : EndianBitConverter
    {
        public sealed override bool IsLittleEndian()
        {
            return false;
        }

        public sealed override Endianness Endianness
        {
            get { return Endianness.BigEndian; }
        }

        #region Implementation details

        #region Overriden methods

        /// <summary>
        /// Fills buffer[index] to buffer[index+bytes-1] from the end backwards, so the least
        /// significant byte lands last. For example, value 0x0102 with bytes 2 gives {0x01, 0x02}.
        /// </summary>
        protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
        {
            var endOffset = index + bytes - 1;

            for (var i = 0; i < bytes; i++)
            {
                buffer[endOffset - i] = (byte) (value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// Shifts the running result left one byte and ORs in each next byte in buffer order, so
        /// {0x01, 0x02} yields 0x0102.
        /// </summary>
        protected override long FromBytes(byte[] buffer, int startIndex, int bytesToConvert)
        {
            long ret = 0L;
            for (var i = 0; i < bytesToConvert; i++)
            {
                ret = (ret << 8) | buffer[startIndex + i];
            }

            return ret;
        }

        #endregion

        #endregion
    }
}
