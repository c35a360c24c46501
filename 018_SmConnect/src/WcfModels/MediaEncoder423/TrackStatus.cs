/*
 * Carries a track's status flags over WCF, and pairs a set status with a cleared status in event
 * arguments.
 */
namespace SmConnect.WcfModels.MediaEncoder423
{
    using System;
    using System.Runtime.Serialization;

    public class TrackStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored as given; null is accepted.
        /// </summary>
        public TrackStatusEventArgs(TrackStatus setStatus, TrackStatus clearedStatus)
        {
            SetStatus = setStatus;
            ClearedStatus = clearedStatus;
        }

        public TrackStatus SetStatus { get; private set; }

        public TrackStatus ClearedStatus { get; private set; }
    }

    /// <summary>
    /// Plain DataMember names make the property names themselves the wire contract, in a namespace
    /// without the Models suffix used by TrackModel.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SolbeVex.MediaEncoder")]
    public class TrackStatus
    {
        [DataMember]
        public bool IsAudio { get; set; }

        [DataMember]
        public int TrackId { get; set; }

        [DataMember]
        public bool NoDevice { get; set; }

        [DataMember]
        public bool Encoding { get; set; }

        [DataMember]
        public bool Capturing { get; set; }
    }
}
