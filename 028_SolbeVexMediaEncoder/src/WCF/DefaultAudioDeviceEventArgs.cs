using System;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// Event args containing the Id of the Default Audio Device that should be selected
    /// </summary>
    public class DefaultAudioDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies which station's service raised the request, so the handler can route it.
        /// </summary>
        public string StationId { get; set; }
        public string DeviceId { get; set; }
    }
}
