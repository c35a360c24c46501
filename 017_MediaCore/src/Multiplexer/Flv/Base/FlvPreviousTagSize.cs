/*
 * Writes the 4-byte big-endian field that records the size of the preceding tag. It reads that
 * tag's Size only when serialized, so the value reflects the tag's state at that moment.
 */
using System.IO;
using SolbeVex.Common;

namespace MediaCore.Multiplexer.Flv.Base
{
    public class FlvPreviousTagSize : FlvBase
    {
        #region Class variables
        private readonly FlvTag previousFlvTag;
        #endregion

        #region Constructors
        public FlvPreviousTagSize(FlvTag previousFlvTag)
        {
            this.previousFlvTag = previousFlvTag;
        }
        #endregion

        #region Overriden properties
        public override uint Size
        {
            get { return 4; }
        }
        #endregion

        #region Overriden methods
        public override void Serialize(Stream stream, FlvSerializationContext context)
        {
            ValidateStream(stream);

            // A null previous tag gives 0. A tag with 11 header bytes and 20 payload bytes gives
            // 31, which is written as 00 00 00 1F.
            uint previousTagSize = previousFlvTag == null ? 0 : previousFlvTag.Size;
            byte[] buffer = Utilities.StructureToByteArray(ConvertToBigEndian(previousTagSize));
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion
    }
}
