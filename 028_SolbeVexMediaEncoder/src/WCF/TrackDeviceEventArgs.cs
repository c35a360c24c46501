using System;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// Event args containing the Id of the Track and Device that should be selected
    /// </summary>
    public class TrackDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Filled with the station's name, not a separate identifier.
        /// </summary>
        public string StationId { get; set; }
        public string MountId { get; set; }
        /// <summary>
        /// The list is passed on as the client sent it; it may be null or empty.
        /// </summary>
        public List<int> TrackIds { get; set; }
        public string DeviceId { get; set; }
    }
}
