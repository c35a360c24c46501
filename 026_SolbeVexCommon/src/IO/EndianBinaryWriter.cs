/*
 * Every typed Write asks the EndianBitConverter for the value's bytes in its byte order and passes
 * them to Write(byte[]), which hands them to the stream in one call. The writer keeps no buffer of
 * its own, so Flush only passes through to the stream. Dispose flushes and then disposes the
 * stream, so the writer owns it.
 */
using System;
using System.IO;
using System.Text;
using SolbeVex.Common.Marshalling;

namespace SolbeVex.Common.IO
{
    /// <summary>
    /// Writes base types to a stream in the byte order of the given converter. Strings are written
    /// as their encoded bytes only; the caller writes any length before them.
    /// </summary>
    public class EndianBinaryWriter : IDisposable
    {
        public EndianBinaryWriter(EndianBitConverter bitConverter, Stream stream)
            : this(bitConverter, stream, Encoding.UTF8)
        {
        }

        public EndianBinaryWriter(EndianBitConverter bitConverter, Stream stream, Encoding encoding)
        {
            if (bitConverter == null)
                throw new ArgumentNullException("bitConverter");
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (!stream.CanWrite)
                throw new ArgumentException("Stream isn't writable", "stream");

            BitConverter = bitConverter;
            BaseStream = stream;
            Encoding = encoding;
        }

        public EndianBitConverter BitConverter { get; private set; }
        public Stream BaseStream { get; private set; }
        public Encoding Encoding { get; private set; }

        /// <summary>
        /// A single byte has no byte order, so it goes to the stream directly without the
        /// converter.
        /// </summary>
        public void Write(byte value)
        {
            BaseStream.WriteByte(value);
        }

        public void Write(bool value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(short value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(ushort value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(int value)
        {
            // The 4 bytes come out in the converter's order; with a big-endian converter, 258 is
            // written as 00 00 01 02.
            Write(BitConverter.GetBytes(value));
        }

        public void Write(uint value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(double value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void Write(byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // The whole array is written; a null array throws before anything reaches the stream.
            BaseStream.Write(value, 0, value.Length);
        }

        public void Write(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // The byte count can differ from the string's length: in UTF-8, "é" takes 2 bytes. A
            // length written before the string should therefore count encoded bytes.
            Write(Encoding.GetBytes(value));
        }

        public void Flush()
        {
            BaseStream.Flush();
        }

        /// <summary>
        /// Flushes and closes the underlying stream.
        /// </summary>
        public void Dispose()
        {
            // Flushing first pushes out any data the stream still holds before it is disposed.
            BaseStream.Flush();
            BaseStream.Dispose();
        }
    }
}
