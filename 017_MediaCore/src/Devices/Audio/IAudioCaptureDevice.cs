/*
 * Audio capture device contract that adds Omnia availability, an on/off switch, preset selection
 * and the preset list.
 */
using System.Collections.Generic;
using MediaCommon.Audio;

namespace MediaCore.Devices.Audio
{
    public interface IAudioCaptureDevice : ICaptureDevice<AudioCaptureSettings, AudioFormat>
    {
        bool OmniaAvailable { get; }
        bool OmniaEnabled { get; set; }
        string OmniaSelectedPreset { get; set; }
        List<string> OmniaPresets { get; }
    }
}
