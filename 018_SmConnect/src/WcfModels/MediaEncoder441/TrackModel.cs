/*
 * Track contract for the 441 namespace. It keeps the 423 model's data contract namespace, known
 * subtypes and escaped backing-field member names, but has no Status member.
 */
namespace SmConnect.WcfModels.MediaEncoder441
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder.Models")]
    [KnownType(typeof(AudioTrackModel))]
    [KnownType(typeof(VideoTrackModel))]
    public abstract class TrackModel
    {
        /// <summary>
        /// These escaped names must stay identical to the peer's for deserialization to fill the
        /// properties.
        /// </summary>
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
