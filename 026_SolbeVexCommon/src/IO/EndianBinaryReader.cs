/*
 * Fixed-width values are read into one scratch buffer that is reused by every call: ReadInternal
 * fills its first size bytes, looping until they have all arrived, and the EndianBitConverter then
 * decodes them from offset 0. A short stream raises EndOfStreamException instead of giving a
 * partial value. The reader takes ownership of the stream, since Dispose disposes it.
 */
using System;
using System.IO;
using System.Text;
using SolbeVex.Common.Marshalling;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Reads base types from a stream in the byte order of the given converter. Strings carry no
    /// length prefix: the caller reads the length first and passes it to ReadString.
    /// </summary>
    public class EndianBinaryReader : IDisposable
    {
        /// <summary>
        /// Eight bytes fits the widest value read, a double; bytes left over from a longer earlier
        /// read are ignored because each decode reads only its own width from offset 0.
        /// </summary>
        private readonly byte[] buffer = new byte[8];

        public EndianBinaryReader(EndianBitConverter bitConverter, Stream stream)
            : this(bitConverter, stream, Encoding.UTF8)
        {
        }

        public EndianBinaryReader(EndianBitConverter bitConverter, Stream stream, Encoding encoding)
        {
            if (bitConverter == null)
                throw new ArgumentNullException("bitConverter");
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (!stream.CanRead)
                throw new ArgumentException("Stream isn't readable", "stream");

            BitConverter = bitConverter;
            BaseStream = stream;
            Encoding = encoding;
        }

        public EndianBitConverter BitConverter { get; private set; }
        public Stream BaseStream { get; private set; }
        public Encoding Encoding { get; private set; }

        /// <summary>
        /// The next byte, or -1 at the end of the stream.
        /// </summary>
        public int Read()
        {
            // Unlike the typed reads, this returns -1 at the end of the stream rather than
            // throwing.
            return BaseStream.ReadByte();
        }

        public bool ReadBoolean()
        {
            ReadInternal(buffer, 1);
            return BitConverter.ToBoolean(buffer, 0);
        }

        public short ReadInt16()
        {
            ReadInternal(buffer, 2);
            return BitConverter.ToInt16(buffer, 0);
        }

        public ushort ReadUInt16()
        {
            ReadInternal(buffer, 2);
            return BitConverter.ToUInt16(buffer, 0);
        }

        public uint ReadUInt32()
        {
            ReadInternal(buffer, 4);
            return BitConverter.ToUInt32(buffer, 0);
        }

        public double ReadDouble()
        {
            ReadInternal(buffer, 8);
            return BitConverter.ToDouble(buffer, 0);
        }

        /// <summary>
        /// Reads byteCount bytes and decodes them with the reader's encoding.
        /// </summary>
        public string ReadString(int byteCount)
        {
            // A byteCount of 0 reads nothing and returns an empty string.
            var data = new byte[byteCount];
            ReadInternal(data, byteCount);
            return Encoding.GetString(data);
        }

        public void Dispose()
        {
            BaseStream.Dispose();
        }

        private void ReadInternal(byte[] data, int size)
        {
            var index = 0;
            while (index < size)
            {
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading:
                // for size 4 a first read of 3 moves index to 3 and the next call asks for 1. A
                // return of 0 means the stream ended, and the exception reports how many bytes
                // were still missing.
                var read = BaseStream.Read(data, index, size - index);
                if (read == 0)
                    throw new EndOfStreamException(String.Format("End of stream reached with {0} byte{1} left to read.", size - index, size - index == 1 ? "" : "s"));
                index += read;
            }
        }
    }
}
