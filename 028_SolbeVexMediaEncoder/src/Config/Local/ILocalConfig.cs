/*
 * Local configuration located by Path and logged through Logger, with an Initialize step. It
 * supplies audio and video device settings and device ids per station and mount, a station's
 * default audio device and its volume normalization settings. It also supplies peak sampling,
 * streamer buffer and streaming endpoint values.
 */
using MediaCore.Devices;
using MediaCommon.Audio;
using MediaCommon.Video;
using SolbeVex.MediaEncoder.Config.Local.Audio;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaEncoder.Config.Local
{
    public interface ILocalConfig : IDeviceConfigProvider<AudioFormat>, IDeviceConfigProvider<VideoFormat>
    {
        void Initialize();
        string Path { get; set; }
        ILogger Logger { get; set; }
        string GetMountAudioDeviceId(string stationId, string mountId);
        string GetMountVideoDeviceId(string stationId, string mountId);
        string GetDefaultAudioDeviceId(string stationId);

        void SetDeviceId<T>(string stationId, string mountId, int trackId, string deviceId)
            where T : TrackLocalConfig, new();

        void SetDefaultAudioDeviceId(string stationId, string deviceId);
        VolumeNormalizationLocalConfig GetVolumeNormalizationSettings(string stationId);

        uint PeakSamplingRate { get; }
        uint PeakSamplingDivider { get; }

        uint StreamerBufferSize { get; }

        string StreamingIp { get; }
        int StreamingPort { get; }
    }
}
