/*
 * Wraps an IStationService so that each property read and each call goes through the base class
 * helpers TryGetValue and TryExecuteAction instead of calling the service directly. An empty
 * string or a new empty list is given to TryGetValue together with each read.
 */
using System.Collections.Generic;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.WCF;

namespace SolbeVex.MediaEncoder.UI.WcfServices
{
    internal class StationClientServiceSafe : SafeWcfService<IStationService>, IStationService
    {
        public StationClientServiceSafe(IStationService service) : base(service)
        {}

        public string Name { get { return TryGetValue(string.Empty, () => Service.Name); } }

        public List<MountModel> Mounts
        {
            // A new list is created on every read, so no two callers share the same fallback list.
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
        /// An explicit member cannot be called by its plain name, so Open() here calls the Open
        /// inherited from the base class; Close and CheckPulse work the same way.
        /// </summary>
        void IWcfService.Open() {Open();}
        void IWcfService.Close() {Close();}
        void IWcfService.CheckPulse() {CheckPulse();}
    }
}
