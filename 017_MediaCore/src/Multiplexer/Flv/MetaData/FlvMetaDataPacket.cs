/*
 * Packet whose payload is the metadata's serialized bytes, produced once in the constructor, so
 * later changes to the FlvMetaData are not reflected. Each packet uses a new serializer, so
 * reference numbering starts empty for every payload.
 */
using System;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Marshalling;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvMetaDataPacket : Packet
    {
        public FlvMetaDataPacket(FlvMetaData metaData, TimeSpan presentationStartTimestamp, TimeSpan presentationEndTimestamp,
                                 TimeSpan decodeStartTimestamp, TimeSpan decodeEndTimestamp)
        {
            PresentationStartTimestamp = presentationStartTimestamp;
            PresentationEndTimestamp = presentationEndTimestamp;
            DecodeStartTimestamp = decodeStartTimestamp;
            DecodeEndTimestamp = decodeEndTimestamp;
            Payload = Serialize(metaData);
        }

        private static byte[] Serialize(FlvMetaData metaData)
        {
            FlvMetaDataSerializer serializer = new FlvMetaDataSerializer();
            return serializer.Serialize(metaData);
        }
    }
}
