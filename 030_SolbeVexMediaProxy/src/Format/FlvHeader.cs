using System.IO;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// The bytes that open an FLV stream: the 9-byte file header and the first, zero,
    /// PreviousTagSize, as Flv.FlvHeader writes them.
    /// </summary>
    public class FlvHeader
    {
        public static readonly int HeaderSize = (int)Flv.FlvHeader.BaseHeaderSize;

        public FlvHeader(FlvHeaderFlags flags)
        {
            using (var stream = new MemoryStream())
            {
                new Flv.FlvHeader((flags & FlvHeaderFlags.Audio) != 0, (flags & FlvHeaderFlags.Video) != 0).Serialize(stream);
                Bytes = stream.ToArray();
            }
        }

        public byte[] Bytes { get; private set; }
    }
}
