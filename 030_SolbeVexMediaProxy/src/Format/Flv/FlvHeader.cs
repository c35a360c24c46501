/*
 * Reads and writes the FLV file header, together with the first PreviousTagSize field, as one
 * packed struct that Utilities marshals to and from bytes. Serialize builds the flags from the two
 * booleans. It writes "FLV", version 1, a big-endian data offset of 9 and a zero previous tag
 * size. Deserialize reads the same number of bytes and keeps only the audio and video flag bits.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using SolbeVex.Common.IO.Streams;

namespace SolbeVex.MediaProxy.Format.Flv
{
    // A flv header is defined as follows:
        // 9-bytes total
    // 3 byte signature "FLV"
    // 1 byte version, which is 0x01
        // 1 byte flags, which defines if we have audio, video, or both
        // 4 byte header length -> always 9 (including 3 signature bytes)
    public class FlvHeader
    {
        /// <summary>
        /// Source of the type flags written by Serialize; HasAudio and HasVideo read and change
        /// them after construction.
        /// </summary>
        private bool audioTagPresent;
        private bool videoTagPresent;

        /// <summary>
        /// Only Video (0x01) and Audio (0x04) are set or tested; a stream with both has flags 0x05.
        /// </summary>
        [Flags]
        private enum FlvHeaderFlags : byte
        {
            None  = 0x00,
            Video     = 0x01,
            Reserved1 = 0x02,
            Audio     = 0x04,
            Reserved2 = 0x08,
            Reserved3 = 0x10,
            Reserved4 = 0x20,
            Reserved5 = 0x40,
            Reserved6 = 0x80,
        };

        // Do not modify structure size.
        // This maps to a 3 + 1 + 1 + 4 + 4 byte structure
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FlvHeaderStruct
        {
            /// <summary>
            /// Because PreviousTagSize is included, BaseHeaderSize is 13 rather than FLV's 9-byte
            /// header. Deserialize therefore also consumes the first 4-byte back-pointer.
            /// </summary>
            public byte Signature0;
            public byte Signature1;
            public byte Signature2;
            public byte Version;

            public FlvHeaderFlags TypeFlags;
            /// <summary>
            /// Multi-byte fields are marshalled in the host's byte order, so big-endian FLV values
            /// must be converted before they are stored here.
            /// </summary>
            public uint DataOffset;
            public uint PreviousTagSize;
        };

        public FlvHeader(bool audioTagPresent, bool videoTagPresent)
        {
            this.audioTagPresent = audioTagPresent;
            this.videoTagPresent = videoTagPresent;
        }
        /// <summary>
        /// Always equal to BaseHeaderSize, whatever the flags.
        /// </summary>
        public uint Size
        {
            get { return BaseHeaderSize; }
        }

        public static uint BaseHeaderSize
        {
            get { return (uint) Marshal.SizeOf(typeof(FlvHeaderStruct)); }
        }

        public bool HasVideo
        {
            get { return this.videoTagPresent; }
            set
            {
                this.videoTagPresent = value;
            }
        }

        public bool HasAudio
        {
            get { return this.audioTagPresent; }
            set
            {
                this.audioTagPresent = value;
            }
        }

        public void Serialize(Stream stream)
        {
            FlvHeaderFlags typeFlags = FlvHeaderFlags.None;
            typeFlags |= (this.audioTagPresent ? FlvHeaderFlags.Audio : FlvHeaderFlags.None);
            typeFlags |= (this.videoTagPresent ? FlvHeaderFlags.Video : FlvHeaderFlags.None);

            FlvHeaderStruct flvHeader = new FlvHeaderStruct
            {
                Signature0 = (byte) 'F',
                Signature1 = (byte) 'L',
                Signature2 = (byte) 'V',
                Version = 0x01,
                TypeFlags = typeFlags,
                DataOffset = SolbeVex.Common.Utilities.ConvertToBigEndian(9),
                PreviousTagSize = 0x00
            };

            byte[] buf = SolbeVex.Common.Utilities.StructureToByteArray(flvHeader);
            stream.Write(buf, 0, buf.Length);
        }

        public static FlvHeader Deserialize(Stream stream)
        {
            byte[] buffer = new byte[BaseHeaderSize];
            // All 13 bytes must be available. FlvMediaReader relies on this read to leave the
            // stream at the first tag header.
            stream.ReadWholeArray(buffer);

            FlvHeaderStruct flvHeader = SolbeVex.Common.Utilities.ByteArrayToStructure<FlvHeaderStruct>(buffer);
            // Bit tests on the flags byte; for example, 0x05 gives both audio and video true, and
            // 0x04 gives audio only.
            return new FlvHeader((flvHeader.TypeFlags & FlvHeaderFlags.Audio) == FlvHeaderFlags.Audio,
                                 (flvHeader.TypeFlags & FlvHeaderFlags.Video) == FlvHeaderFlags.Video);
        }
    }
}
