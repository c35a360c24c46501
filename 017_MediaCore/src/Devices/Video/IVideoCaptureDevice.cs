using MediaCommon.Video;

namespace MediaCore.Devices.Video
{
    /// <summary>A video capture device, with picture settings and frame formats.</summary>
    public interface IVideoCaptureDevice : ICaptureDevice<VideoCaptureSettings, VideoFormat>
    {
    }
}
