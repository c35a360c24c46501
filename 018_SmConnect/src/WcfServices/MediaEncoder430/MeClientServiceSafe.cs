/*
 * Wrapper with the same shape as the MediaEncoder423 one. Here the track command is split into
 * SetAudioDevice and SetVideoDevice. Reads go through TryGetValue with a fallback of an empty
 * string or a new empty list. Commands go through TryExecuteAction. The IWcfService Open, Close
 * and CheckPulse are explicit implementations that forward to the SafeWcfService base.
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

namespace SmConnect.WcfServices.MediaEncoder430
{
    internal class MeClientServiceSafe : SafeWcfService<IStationService>, IWcfService, IStationService
    {
        public MeClientServiceSafe(IStationService service) : base(service)
        {
        }

        public string Name
        {
            get { return base.TryGetValue<string>(string.Empty, () => base.Service.Name); }
        }

        public List<MountModel> Mounts
        {
            // The fallback list is allocated on every read, whatever the outcome of the service
            // call.
            get { return base.TryGetValue<List<MountModel>>(new List<MountModel>(), () => base.Service.Mounts); }
        }

        public void SetAudioDevice(string mountName, List<int> trackIds, string deviceId)
        {
            // The mount name, track ids and device id are passed through unchanged; SetVideoDevice
            // below does the same.
            base.TryExecuteAction(() => base.Service.SetAudioDevice(mountName, trackIds, deviceId));
        }

        public void SetVideoDevice(string mountName, List<int> trackIds, string deviceId)
        {
            base.TryExecuteAction(() => base.Service.SetVideoDevice(mountName, trackIds, deviceId));
        }

        public void SetDefaultAudioDevice(string deviceId)
        {
            base.TryExecuteAction(() => base.Service.SetDefaultAudioDevice(deviceId));
        }

        /// <summary>
        /// Explicit implementation, reached only through an IWcfService reference.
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
