/*
 * Stream helpers that read an exact number of bytes, read up to a number of characters, or copy a
 * stream to its end.
 */
using System;
using System.IO;
namespace SolbeVex.Common.IO.Streams {
    public static class StreamExtension {

        public static void ReadWholeArray(this Stream stream, byte[] data, int offset, int length) {
            // Loops because Read may return fewer bytes than asked. For example, asking for 100
            // bytes when 60 remain throws, reporting 40 left.
            while (length > 0) {
                int read = stream.Read(data, offset, length);
                if (read <= 0) {
                    throw new EndOfStreamException(String.Format("End of stream reached with {0} bytes left to read", length));
                }
                length -= read;
                offset += read;
            }
        }

        public static void ReadWholeArray(this Stream stream, byte[] data) {
            stream.ReadWholeArray(data, 0, data.Length);
        }

        public static String ReadString(this StreamReader reader, int length) {
            char[] buffer = new char[length];
            int read = reader.ReadBlock(buffer, 0, length);
            // ReadBlock returns fewer characters at end of input, so the string is trimmed to the
            // count actually read.
            return new String(buffer, 0, read);
        }

        public static void CopyTo(this Stream input, Stream output) {
            byte[] buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
