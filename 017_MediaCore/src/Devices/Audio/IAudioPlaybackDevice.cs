namespace MediaCore.Devices.Audio
{
    /// <summary>A sound output; its Id is the lower-cased DirectSound GUID.</summary>
    public interface IAudioPlaybackDevice : IDevice
    {
    }
}
