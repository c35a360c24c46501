namespace MediaCommon.Wcf
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    using MediaCommon.Video;

    /// <summary>
    /// A session is required so the callback channel and sample-gathering registration persist
    /// across calls on one connection; every member is non-initiating, so the session must be
    /// opened by an initiating operation such as Id or Name from IIdentityService.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IVideoDeviceServiceCallback), SessionMode = SessionMode.Required)]
    public interface IVideoDeviceService : IIdentityService
    {
        /// <summary>
        /// Gets or sets the CaptureSettings
        /// </summary>
        VideoCaptureSettings CaptureSettings
        {
            // Non-initiating: calling this as the first operation on a new channel fails, because
            // no session exists yet.
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            set;
        }

        /// <summary>
        /// Gets or sets the Format
        /// </summary>
        VideoFormat SelectedInputFormat
        {
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            set;
        }

        /// <summary>
        /// Gets the List of each input VideoFormat
        /// </summary>
        List<VideoFormat> InputFormatList
        {
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }

        /// <summary>
        /// Register a sample gathering for this device.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(InvalidOperationException))]
        void RegisterSampleGathering();

        /// <summary>
        /// Unregister a sample gathering for this device.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(InvalidOperationException))]
        void UnRegisterSampleGathering();

        /// <summary>
        /// Sets the default values for CaptureSettings.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(InvalidOperationException))]
        void SetDefaultCaptureSettings();

        /// <summary>
        /// Retrieves the next video sample.
        /// NOTE: The Registered Sample Gathering must be running for the sample to update.
        /// </summary>
        byte[] VideoSample
        {
            // Only refreshed while sample gathering is registered; without RegisterSampleGathering
            // this keeps returning the same sample.
            [FaultContract(typeof(InvalidOperationException))]
            [OperationContract(IsInitiating = false)]
            get;
        }
    }

    /// <summary>
    /// Implemented by the client and invoked by the service over the session's duplex channel.
    /// </summary>
    public interface IVideoDeviceServiceCallback
    {
        /// <summary>
        /// One-way, so the service does not wait for the client to handle the new format.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnInputFormatChanged(VideoFormat inputFormat);

        /// <summary>
        /// Not one-way: the service blocks until the client returns, so a slow or reentrant client
        /// handler delays or deadlocks the service call that raised it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void OnCaptureSettingsChanged(VideoCaptureSettings captureSettings);
    }
}
