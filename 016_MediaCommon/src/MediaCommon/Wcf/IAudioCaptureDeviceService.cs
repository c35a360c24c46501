namespace MediaCommon.Wcf
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    using MediaCommon.Audio;

    /// <summary>
    /// Requires a session for the duplex callback and per-connection state; members other than Id
    /// and Name cannot start it.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAudioCaptureDeviceCallback), SessionMode = SessionMode.Required)]
    public interface IAudioCaptureDeviceService : IIdentityService
    {
        /// <summary>
        /// Gets or sets the CaptureSettings
        /// </summary>
        AudioCaptureSettings CaptureSettings
        {
            // Non-initiating, like every member of this contract; open the session through
            // IIdentityService first.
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
        AudioFormat SelectedInputFormat
        {
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;

            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            set;
        }

        /// <summary>
        /// Gets the List of each input AudioFormat
        /// </summary>
        List<AudioFormat> InputFormatList
        {
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }

        /// <summary>
        /// Gets the Omnia Available Status
        /// </summary>
        bool OmniaAvailable
        {
            // Read-only here, unlike OmniaEnabled, so clients can read availability but not set it
            // through this property.
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }

        /// <summary>
        /// Gets or sets the Omnia Activated Status
        /// </summary>
        bool OmniaEnabled
        {
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;

            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            set;
        }

        /// <summary>
        /// Gets or sets the Selected Omnia Preset
        /// </summary>
        string OmniaSelectedPreset
        {
            // The value is a string; OmniaPresets lists the strings this contract offers as
            // presets.
            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            get;

            [OperationContract(IsInitiating = false)]
            [FaultContract(typeof(InvalidOperationException))]
            set;
        }

        /// <summary>
        /// Gets the List of each Omnia Preset
        /// </summary>
        List<string> OmniaPresets
        {
            // Returns a list over the wire, so the client receives a snapshot that later changes
            // on the service do not update.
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
    }
}
