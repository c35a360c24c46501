/*
 * Writes the FLV file header: three signature bytes, a version of 1, a flags byte recording
 * whether audio and video tags are present, and a big-endian data offset. Size is computed once
 * from the packed structure. That structure is five single bytes plus a 4-byte uint, nine bytes in
 * all, which matches the data offset of 9.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Base
{
    public class FlvHeader : FlvBase
    {
        #region Class variables
        private static readonly uint structSize = (uint) Marshal.SizeOf(typeof (FlvHeaderStruct));

        private readonly bool audioTagPresent;
        private readonly bool videoTagPresent;
        #endregion

        #region Constructors
        public FlvHeader(bool audioTagPresent, bool videoTagPresent)
        {
            this.audioTagPresent = audioTagPresent;
            this.videoTagPresent = videoTagPresent;
        }
        #endregion

        #region Overriden properties
        public override uint Size
        {
            get { return structSize; }
        }
        #endregion

        #region Overriden methods
        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            // Starting from None and OR-ing in each flag means that when neither flag is set the
            // byte keeps the None value, and when both are set it carries both.
            FlvHeaderFlags typeFlags = FlvHeaderFlags.None;
            typeFlags |= (audioTagPresent ? FlvHeaderFlags.Audio : FlvHeaderFlags.None);
            typeFlags |= (videoTagPresent ? FlvHeaderFlags.Video : FlvHeaderFlags.None);

            // DataOffset is stored already swapped: 150994944 is 0x09000000, which lies in memory
            // as 00 00 00 09 on a little-endian host, so the file holds 9 with the most
            // significant byte first.
            FlvHeaderStruct headerStruct = new FlvHeaderStruct
                                               {
                                                   Signature0 = (Byte) 'F', // F
                                                   Signature1 = (Byte) 'L', // L
                                                   Signature2 = (Byte) 'V', // V
                                                   Version = 1,
                                                   TypeFlags = (byte) typeFlags,
                                                   DataOffset = 150994944 // 9 in big endian byte order
                                               };

            byte[] buffer = Utilities.StructureToByteArray(headerStruct);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion

        #region Private structures
        /// <summary>
        /// Pack = 1 stops the uint from being aligned to a 4-byte boundary; that alignment would
        /// insert padding and write more than nine bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FlvHeaderStruct
        {
            public byte Signature0;
            public byte Signature1;
            public byte Signature2;
            public byte Version;
            public byte TypeFlags;
            public uint DataOffset;
        }
        #endregion
    }
}
