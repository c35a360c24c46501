/*
 * Event data for a request to change devices: the chosen audio and video device ids, a name, and
 * flags for station, audio and video.
 */
using System;

namespace SolbeVex.MediaEncoder.UI.Mediators
{
    public class DeviceChangeRequestEventArgs : EventArgs
    {
        public String SelectedAudioDeviceId { get; set; }

        public String SelectedVideoDeviceId { get; set; }

        public String Name { get; set; }

        public bool IsStation { get; set; }

        public bool HasVideo { get; set; }

        public bool HasAudio { get; set; }
    }
}
