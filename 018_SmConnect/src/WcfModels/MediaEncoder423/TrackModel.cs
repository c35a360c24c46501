/*
 * Abstract data contract for one encoder track, bound to the remote service's namespace. The
 * KnownType attributes let the serializer send and receive the audio and video subclasses where
 * the base type is declared.
 */
namespace SmConnect.WcfModels.MediaEncoder423
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models")]
    [KnownType(typeof(AudioTrackModel))]
    [KnownType(typeof(VideoTrackModel))]
    public abstract class TrackModel
    {
        /// <summary>
        /// Member names are the XML-escaped backing-field names of auto-properties and must match
        /// the peer's names exactly, or these values are not filled on deserialization.
        /// </summary>
        [DataMember(Name = "_x003C_Status_x003E_k__BackingField")]
        public TrackStatus Status { get; set; }

        [DataMember(Name = "_x003C_TrackNumber_x003E_k__BackingField")]
        public int TrackNumber { get; set; }

        [DataMember(Name = "_x003C_Codec_x003E_k__BackingField")]
        public string Codec { get; set; }

        [DataMember(Name = "_x003C_Bitrate_x003E_k__BackingField")]
        public int Bitrate { get; set; }

        [DataMember(Name = "_x003C_DeviceName_x003E_k__BackingField")]
        public string DeviceName { get; set; }

        [DataMember(Name = "_x003C_DeviceId_x003E_k__BackingField")]
        public string DeviceId { get; set; }
    }
}
