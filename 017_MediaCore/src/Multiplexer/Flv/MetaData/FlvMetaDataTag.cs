/*
 * Wraps metadata as an FLV tag of the Meta type. It either serializes an FlvMetaData with all
 * timestamps at zero or takes a metadata packet that is already built. Its header writes only the
 * common fields, so the tag's data size equals the payload length.
 */
using System;
using MediaCore.Multiplexer.Flv.Base;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvMetaDataTag : FlvTag
    {
        #region Class variables
        private readonly FlvMetaDataTagHeader header;
        private readonly FlvMetaDataPacket metaDataPacket;
        #endregion

        #region Constructors
        public FlvMetaDataTag(FlvMetaData metaData)
        {
            if (metaData == null)
            {
                throw new ArgumentNullException("metaData");
            }

            // The header only stores this tag and reads the packet when it is serialized, so
            // building it before the packet field is set is harmless.
            this.header = new FlvMetaDataTagHeader(this);
            this.metaDataPacket = new FlvMetaDataPacket(metaData, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
        }

        public FlvMetaDataTag(FlvMetaDataPacket metaDataPacket)
        {
            if (metaDataPacket == null)
            {
                throw new ArgumentNullException("metaDataPacket");
            }

            this.header = new FlvMetaDataTagHeader(this);
            this.metaDataPacket = metaDataPacket;
        }
        #endregion

        #region Overriden properties
        public override FlvTagType TagType
        {
            get
            {
                return FlvTagType.Meta;
            }
        }

        public override FlvTagHeader Header
        {
            get
            {
                return this.header;
            }
        }

        public override Packet Packet
        {
            get
            {
                return this.metaDataPacket;
            }
        }

        /// <summary>
        /// Gives the same result as FlvTag.Size: the header size plus the payload length.
        /// </summary>
        public override uint Size
        {
            get
            {
                return this.header.Size + (uint)this.metaDataPacket.Payload.Length;
            }
        }
        #endregion
    }
}
