/*
 * Looks up the capture-device mediators for audio and video by device id; TrackMediatorFactory
 * passes it on to each track mediator.
 */
namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    using MediaUI.Mediators;

    public interface IDeviceMediators
    {
        AudioCaptureDeviceMediator GetAudioCaptureDeviceMediator(string deviceId);
        VideoCaptureDeviceMediator GetVideoCaptureDeviceMediator(string deviceId);
    }
}
