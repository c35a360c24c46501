/*
 * Exposes an audio playback device's Id and Name over WCF as a single shared instance that serves
 * concurrent calls, at a path ending in the device's Id. Unlike the capture service, it has no
 * callback contract.
 */
using MediaCommon.Wcf;
using MediaCore.Devices.Audio;
using SolbeVex.Common.Wcf.Proxies;

namespace MediaCore.Wcf
{
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AudioPlaybackDeviceService : WcfServerProxy<IAudioPlaybackDeviceService>, IAudioPlaybackDeviceService
    {
        private readonly IAudioPlaybackDevice device;

        public AudioPlaybackDeviceService(IAudioPlaybackDevice device)
            : base()
        {
            this.device = device;
            Service = this;
            Path = "AudioPlaybackDeviceService/" + device.Id;
        }
        public string Id
        {
            get
            {
                return device.Id;
            }
        }
        public string Name
        {
            get
            {
                return device.Name;
            }
        }

        /// <summary>
        /// Open, Close and CheckPulse have empty bodies, so calls complete with no effect on the
        /// device.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }
        
        public void CheckPulse()
        {
        }
    }
}
