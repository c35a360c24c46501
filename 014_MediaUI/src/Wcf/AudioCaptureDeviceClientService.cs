/*
 * Client-side proxy for one remote audio capture device, opened over a duplex channel so the
 * service can call back with peak samples. StartUp builds the per-device address and registers
 * this object as the callback target. Each time the base proxy creates a channel, a safe wrapper
 * is rebuilt around the new Service. Every property and method then goes through that wrapper, so
 * all of them need a channel to have been created first.
 */
using System;
using MediaCommon.Audio;
using MediaCommon.Events;
using MediaCommon.Wcf;
using MediaUI.Wcf.SafeWrappers;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.Logging;
using System.Web;
using System.Collections.Generic;

namespace MediaUI.Wcf
{
    public class AudioCaptureDeviceClientService :
        WcfDuplexClientProxy<IAudioCaptureDeviceService>,
        IAudioCaptureDeviceService,
        IAudioCaptureDeviceCallback
    {

        #region Fields

        /// <summary>
        /// Null until the first channel is created and replaced on every new channel; all members
        /// read through it.
        /// </summary>
        private AudioCaptureDeviceClientServiceSafe safeService;

		#endregion Fields

		#region Methods

        public override void StartUp(WcfClientSettings settings, string deviceId)
        {
            Logger.Context["DeviceId"] = deviceId;

            // The device ID is URL-encoded so it stays one path segment: an ID of "mic 1/L" gives
            // the address "AudioCaptureDeviceService/mic+1%2fL/". Passing this as the callback
            // instance routes server calls to OnPeakSampleReceived.
            base.StartService<IAudioCaptureDeviceCallback>(settings, "AudioCaptureDeviceService/" + HttpUtility.UrlEncode(deviceId) + "/", this);
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// True once a channel has been created; callers can check it before touching members that
        /// go through safeService.
        /// </summary>
        public bool IsInitialized
        {
            get { return (this.safeService != null); }
        }

        #endregion Properties

        #region IIdentityService Members

        public string Id
        {
            get { return this.safeService.Id; }
        }

        public string Name
        {
            get { return this.safeService.Name; }
        }

        #endregion IIdentityService Members

        #region IAudioCaptureDeviceService Members

        public AudioCaptureSettings CaptureSettings
        {
            get { return this.safeService.CaptureSettings; }
            set { this.safeService.CaptureSettings = value; }
        }

        public AudioFormat SelectedInputFormat
        {
            get { return this.safeService.SelectedInputFormat; }
            set { this.safeService.SelectedInputFormat = value; }
        }

        public List<AudioFormat> InputFormatList
        {
            get { return this.safeService.InputFormatList; }
        }

        public bool OmniaAvailable
        {
            get { return this.safeService.OmniaAvailable; }
        }

        public bool OmniaEnabled
        {
            get { return this.safeService.OmniaEnabled; }
            set { this.safeService.OmniaEnabled = value; }
        }

        public string OmniaSelectedPreset
        {
            get { return this.safeService.OmniaSelectedPreset; }
            set { this.safeService.OmniaSelectedPreset = value; }
        }

        public List<string> OmniaPresets
        {
            get { return this.safeService.OmniaPresets; }
        }

        public void RegisterSampleGathering()
        {
            this.safeService.RegisterSampleGathering();
        }

        public void UnRegisterSampleGathering()
        {
            this.safeService.UnRegisterSampleGathering();
        }

        public void SetDefaultCaptureSettings()
        {
            this.safeService.SetDefaultCaptureSettings();
        }

        #endregion IAudioCaptureDeviceService Members

        #region IWcfService

        public void Open()
        {
            this.safeService.Open();
        }

        public void Close()
        {
            this.safeService.Close();
        }

        public void CheckPulse()
        {
            this.safeService.CheckPulse();
        }

        #endregion IWcfService

        #region IAudioCaptureDeviceCallback Members

        /// <summary>
        /// Reached through the duplex callback; forwards the samples unchanged, with this proxy as
        /// the sender.
        /// </summary>
        public void OnPeakSampleReceived(AudioSamplesEventArgs e)
        {
            this.PeakSampled(this, e);
        }

        #endregion IAudioCaptureDeviceCallback Members

        #region Event Handlers

        /// <summary>
        /// The base handler runs first, then the wrapper is rebuilt around the current Service, so
        /// members follow the newest channel and the wrapper's logger is derived from this proxy's
        /// logger.
        /// </summary>
        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            base.OnNewChannelCreated(sender, e);

            this.safeService = new AudioCaptureDeviceClientServiceSafe(this.Service);
            this.safeService.Logger = this.Logger.GetLogger(safeService);
        }
        #endregion Event Handlers

        #region Events

        /// <summary>
        /// The empty delegate lets peaks arrive with no subscriber attached and no null check.
        /// </summary>
        public event EventHandler<AudioSamplesEventArgs> PeakSampled = delegate { };

		#endregion Events
	}
}
