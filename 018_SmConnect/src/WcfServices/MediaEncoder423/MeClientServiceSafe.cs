/*
 * Wraps an IStationService and sends each call through the SafeWcfService helpers. Reads go
 * through TryGetValue, which is given a fallback value. Commands go through TryExecuteAction. The
 * IWcfService members are explicit implementations that forward to the base Open, Close and
 * CheckPulse.
 */
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SolbeVex.Common.Events;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Settings;
using SmConnect.WcfModels.MediaEncoder423;

namespace SmConnect.WcfServices.MediaEncoder423
{
    internal class MeClientServiceSafe : SafeWcfService<IStationService>, IWcfService, IStationService
    {
        public MeClientServiceSafe(IStationService service) : base(service)
        {
        }

        public string Name
        {
            // The empty string is the fallback value handed to TryGetValue.
            get { return base.TryGetValue<string>(string.Empty, () => base.Service.Name); }
        }

        public List<MountModel> Mounts
        {
            // A new empty list is built as the fallback on every read, even when the service call
            // succeeds.
            get { return base.TryGetValue<List<MountModel>>(new List<MountModel>(), () => base.Service.Mounts); }
        }

        public void SetDeviceOnTrack(string mountName, List<int> trackIds, string deviceId)
        {
            base.TryExecuteAction(() => base.Service.SetDeviceOnTrack(mountName, trackIds, deviceId));
        }

        public void SetDefaultAudioDevice(string deviceId)
        {
            base.TryExecuteAction(() => base.Service.SetDefaultAudioDevice(deviceId));
        }

        /// <summary>
        /// This is an explicit implementation, so these members are reached only through an
        /// IWcfService reference and not through the class itself.
        /// </summary>
        void IWcfService.Open()
        {
            base.Open();
        }

        void IWcfService.Close()
        {
            base.Close();
        }

        void IWcfService.CheckPulse()
        {
            base.CheckPulse();
        }
    }
}
