using System.Runtime.Serialization;

namespace MediaCommon
{
    /// <summary>
    /// What audio and video formats share: the format name (e.g. "PCM", "AAC", "RGB24", "avc1"),
    /// the bit rate in bits per second and the codec data that follows the format structure.
    /// </summary>
    [DataContract]
    public class MediaFormat
    {
        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public int Bitrate { get; set; }

        [DataMember]
        public byte[] ExtraData { get; set; }
    }
}
