/*
 * Wraps a capture device service so every remote read or write passes through the base class's
 * TryGetValue or TryExecuteAction instead of touching Service directly. Reads hand over a
 * per-property default together with a lambda, and the lambda defers the remote call until the
 * helper invokes it. Setters and methods are wrapped the same way as actions.
 */
using System;
using System.Collections.Generic;
using MediaCommon.Audio;
using MediaCommon.Wcf;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Services;

namespace MediaUI.Wcf.SafeWrappers
{
    class AudioCaptureDeviceClientServiceSafe :
        SafeWcfService<IAudioCaptureDeviceService>,
        IAudioCaptureDeviceService
    {
        internal AudioCaptureDeviceClientServiceSafe(IAudioCaptureDeviceService service)
            : base(service)
        {
        }

        #region IIdentityService Members

        public string Id
        {
            // Identity reads give String.Empty as the default value, while the settings, format
            // and preset reads below give null.
            get { return this.TryGetValue<string>(String.Empty, () => this.Service.Id); }
        }

        public string Name
        {
            get { return this.TryGetValue<string>(String.Empty, () => this.Service.Name); }
        }

        #endregion IIdentityService Members

        #region IAudioCaptureDeviceService Members

        public AudioCaptureSettings CaptureSettings
        {
            get { return this.TryGetValue<AudioCaptureSettings>(null, () => this.Service.CaptureSettings); }
            // The lambda captures value, so the assignment to the remote property only happens
            // when TryExecuteAction runs it.
            set { this.TryExecuteAction(() => this.Service.CaptureSettings = value); }
        }

        public AudioFormat SelectedInputFormat
        {
            get { return this.TryGetValue<AudioFormat>(null, () => this.Service.SelectedInputFormat); }
            set { this.TryExecuteAction(() => this.Service.SelectedInputFormat = value); }
        }

        public List<AudioFormat> InputFormatList
        {
            // List reads default to a new empty list, built on every read, so a caller never
            // shares one default list with another caller.
            get { return this.TryGetValue<List<AudioFormat>>(new List<AudioFormat>(), () => this.Service.InputFormatList); }
        }

        public bool OmniaAvailable
        {
            get { return this.TryGetValue<bool>(false, () => this.Service.OmniaAvailable); }
        }

        public bool OmniaEnabled
        {
            get { return this.TryGetValue<bool>(false, () => this.Service.OmniaEnabled); }
            set { this.TryExecuteAction(() => this.Service.OmniaEnabled = value); }
        }

        public string OmniaSelectedPreset
        {
            get { return this.TryGetValue<string>(null, () => this.Service.OmniaSelectedPreset); }
            set { this.TryExecuteAction(() => this.Service.OmniaSelectedPreset = value); }
        }

        public List<string> OmniaPresets
        {
            get { return this.TryGetValue<List<string>>(new List<String>(), () => this.Service.OmniaPresets); }
        }

        public void RegisterSampleGathering()
        {
            // The method group binds to whatever Service holds when this line runs, and
            // TryExecuteAction decides when it is called.
            this.TryExecuteAction(this.Service.RegisterSampleGathering);
        }

        public void UnRegisterSampleGathering()
        {
            this.TryExecuteAction(this.Service.UnRegisterSampleGathering);
        }

        public void SetDefaultCaptureSettings()
        {
            this.TryExecuteAction(this.Service.SetDefaultCaptureSettings);
        }

        #endregion IAudioCaptureDeviceService Members

        #region IWcfService Members

        /// <summary>
        /// These explicit implementations forward to the inherited Open, Close and CheckPulse; a
        /// plain this.Open() cannot reach an explicit implementation, so the call does not recurse.
        /// </summary>
        void IWcfService.Open()
        {
            this.Open();
        }

        void IWcfService.Close()
        {
            this.Close();
        }

        void IWcfService.CheckPulse()
        {
            this.CheckPulse();
        }

        #endregion IWcfService Members
    }
}
