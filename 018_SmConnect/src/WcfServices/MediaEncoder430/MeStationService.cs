/*
 * Acts as a duplex WCF client for one station. StartUp connects at an address built from the
 * station name and registers this object to receive the server's callbacks. Each time the base
 * class creates a channel, a new MeClientServiceSafe wraps that channel's Service, and the
 * outgoing members (Open, Close, Name, Mounts and the device setters) forward to it. A channel
 * must therefore exist before those members are used. Mount creation, update and deletion
 * callbacks from the server are raised as the three public events.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SmConnect.WcfModels.MediaEncoder423;
using SolbeVex.Common.Events;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace SmConnect.WcfServices.MediaEncoder430
{
    /// <summary>
    /// With concurrency set to Multiple and no synchronization context, callbacks can run in
    /// parallel on pool threads, so event handlers may run concurrently and off any UI thread.
    /// </summary>
    [CallbackBehavior(
       ConcurrencyMode = ConcurrencyMode.Multiple,
       UseSynchronizationContext = false)]
    public class MeStationService
        : WcfDuplexClientProxy<IStationService>, IStationService, IStationServiceCallback
    {
        private MeClientServiceSafe safeService;

        /// <summary>
        /// Starting each event with an empty handler lets the raise calls skip a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event EventHandler<EventArgs<MountModel>> MountCreated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountUpdated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountDeleted = (e, m) => { };

        public override void StartUp(WcfClientSettings settings, string stationName)
        {
            // For stationName "Main", the address segment becomes "StationService/Main/".
            base.StartService<IStationServiceCallback>(settings, "StationService/" + stationName + "/", this);
        }

        public void Open()
        {
            safeService.Open();
        }

        public void Close()
        {
            safeService.Close();
        }

        public void CheckPulse()
        {
        }

        public string Name
        {
            get { return safeService.Name; }
        }

        public List<MountModel> Mounts
        {
            get { return safeService.Mounts; }
        }

        public void SetAudioDevice(string mountName, List<int> trackIds, string deviceId)
        {
            safeService.SetAudioDevice(mountName, trackIds, deviceId);
        }

        public void SetVideoDevice(string mountName, List<int> trackIds, string deviceId)
        {
            safeService.SetVideoDevice(mountName, trackIds, deviceId);
        }

        public void SetDefaultAudioDevice(string deviceId)
        {
            safeService.SetDefaultAudioDevice(deviceId);
        }

        public void OnMountCreated(MountModel mount)
        {
            MountCreated(this, new EventArgs<MountModel>(mount));
        }

        public void OnMountUpdated(MountModel mount)
        {
            MountUpdated(this, new EventArgs<MountModel>(mount));
        }


        public void OnMountDeleted(MountModel mount)
        {
            MountDeleted(this, new EventArgs<MountModel>(mount));
        }

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            base.OnNewChannelCreated(sender, e);
            // The wrapper is rebuilt for each new channel, so forwarded calls follow the current
            // channel's Service.
            safeService = new MeClientServiceSafe(Service);
        }

        protected override void OnHeartbeat(object state)
        {
        }
    }
}
