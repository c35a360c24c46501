/*
 * Client-side proxy for one remote audio playback device over a one-way client channel. StartUp
 * builds a per-device address. Each new channel rebuilds SafeService around it, and the identity
 * members and Open, Close and CheckPulse then go through that wrapper, so they need a channel to
 * exist first.
 */
using System;
using MediaCommon.Wcf;
using MediaUI.Wcf.SafeWrappers;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.Logging;
using System.Web;

namespace MediaUI.Wcf
{
    public class AudioPlaybackDeviceClientService :
        WcfClientProxy<IAudioPlaybackDeviceService>,
        IAudioPlaybackDeviceService
    {
        private AudioPlaybackDeviceClientServiceSafe SafeService;

        #region IIdentityService

        public string Id
        {
            get { return this.SafeService.Id; }
        }

        public string Name
        {
            get { return this.SafeService.Name; }
        }

        #endregion

        #region IWcfService
        public override void StartUp(WcfClientSettings settings, string deviceId)
        {
            Logger.Context["DeviceId"] = deviceId;
            // URL-encoding keeps the device ID a single path segment; unlike the capture client,
            // no callback object is passed.
            base.StartService(settings, "AudioPlaybackDeviceService/" + HttpUtility.UrlEncode(deviceId) + "/");
        }

        public void Open()
        {
            this.SafeService.Open();
        }

        public void Close()
        {
            this.SafeService.Close();
        }

        public void CheckPulse()
        {
            this.SafeService.CheckPulse();
        }

        #endregion IWcfService

        #region Event Handlers

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            base.OnNewChannelCreated(sender, e);

            // Replaced on every new channel so calls follow the current Service.
            this.SafeService = new AudioPlaybackDeviceClientServiceSafe(this.Service);
            this.SafeService.Logger = this.Logger.GetLogger(this.SafeService);
        }
        #endregion Event Handlers
    }
}
