namespace SolbeVex.MediaEncoder.UI.ViewModels.Tracks
{
    using System;

    /// <summary>
    /// A bit-flag set: every member except None is a distinct power of two, so TrackModelUi.Status
    /// can OR any mix without collisions.
    /// </summary>
    [Flags]
    public enum TrackStatusUi
    {
        None = 0,
        Capturing = 1,
        Encoding = 2,
        OnAir = 4,
        DeadAir = 8,
        LowLevel = 16,
        Clipping = 32,
        Connecting = 64,
        Connected = 128,
        CannotConnect = 256,
        Disconnecting = 512,
        Disconnected = 1024,
        Streaming = 2048,
        Error = 4096,
    }
}
