/*
 * Abstract FLV tag whose subclasses supply the tag type, header and packet. Serializing writes the
 * header and then the packet's payload bytes unchanged. The tag's size is the header size plus the
 * payload length.
 */
using System.IO;

namespace MediaCore.Multiplexer.Flv.Base
{
    public abstract class FlvTag : FlvBase
    {
        #region Overriden properties
        public override uint Size
        {
            get { return this.Header.Size + (uint)this.Packet.Payload.Length; }
        }
        #endregion

        #region Internal properties
        /// <summary>
        /// The data-size field leaves out the common header part. For example, a VP6 tag with 100
        /// payload bytes counts its two extra header bytes plus 100, giving 102.
        /// </summary>
        internal uint DataSize
        {
            get { return this.Size - FlvTagHeader.BaseHeaderSize; }
        }
        #endregion

        #region Public properties
        public abstract FlvTagType TagType { get; }
        public abstract FlvTagHeader Header { get; }
        public abstract Packet Packet { get; }
        #endregion

        #region Overriden methods
        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);
            this.Header.Serialize(stream, context);

            byte[] payload = this.Packet.Payload;
            stream.Write(payload, 0, payload.Length);
        }
        #endregion
    }
}
