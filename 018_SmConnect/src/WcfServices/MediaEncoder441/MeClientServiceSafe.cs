/*
 * Wraps an IStationService proxy so that each call goes through the base class's TryGetValue or
 * TryExecuteAction helpers. Reads pass a default value as the first argument: an empty string for
 * Name and an empty list for Mounts. Open, Close and CheckPulse are implemented explicitly on
 * IWcfService and route to the base-class methods of the same name.
 */
using System.Collections.Generic;
using SmConnect.WcfModels.MediaEncoder441;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Services;

namespace SmConnect.WcfServices.MediaEncoder441
{
    class MeClientServiceSafe
        : SafeWcfService<IStationService>, IStationService
    {
        public MeClientServiceSafe(IStationService service) : base(service)
        {
        }

        public string Name
        {
            get { return TryGetValue(string.Empty, () => Service.Name); }
        }

        public List<MountModel> Mounts
        {
            // A new empty list is built on every read, so callers never share one default
            // instance.
            get { return TryGetValue(new List<MountModel>(), () => Service.Mounts); }
        }

        public void SetAudioDevice(string mountName, List<int> trackIds, string deviceId)
        {
            TryExecuteAction(() => Service.SetAudioDevice(mountName, trackIds, deviceId));
        }

        public void SetVideoDevice(string mountName, List<int> trackIds, string deviceId)
        {
            TryExecuteAction(() => Service.SetVideoDevice(mountName, trackIds, deviceId));
        }

        public void SetDefaultAudioDevice(string deviceId)
        {
            TryExecuteAction(() => Service.SetDefaultAudioDevice(deviceId));
        }

        /// <summary>
        /// This explicit implementation exposes the base Open through the interface.
        /// </summary>
        void IWcfService.Open()
        {
            Open();
        }

        void IWcfService.Close()
        {
            Close();
        }

        void IWcfService.CheckPulse()
        {
            CheckPulse();
        }
    }
}
