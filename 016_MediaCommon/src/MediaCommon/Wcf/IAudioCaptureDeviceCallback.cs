namespace MediaCommon.Wcf
{
    using System.ServiceModel;

    using MediaCommon.Events;

    /// <summary>
    /// Implemented by the client of IAudioCaptureDeviceService and invoked by the service over
    /// the session's duplex channel while the client has sample gathering registered.
    /// </summary>
    public interface IAudioCaptureDeviceCallback
    {
        /// <summary>
        /// One-way, so a slow client does not hold up the device's peak sampling.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPeakSampleReceived(AudioSamplesEventArgs e);
    }
}
