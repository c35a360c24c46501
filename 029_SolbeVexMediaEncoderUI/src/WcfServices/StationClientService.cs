/*
 * Acts as the client side of the duplex station service. It connects to the endpoint path built
 * from the station name, and it sends every IStationService call through a
 * StationClientServiceSafe that wraps the current channel. Server callbacks may run at the same
 * time on non-UI threads, and each one is raised as a MountCreated, MountUpdated or MountDeleted
 * event.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SolbeVex.Common.Events;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.WCF;

namespace SolbeVex.MediaEncoder.UI.WcfServices
{
    /// <summary>
    /// Callbacks may run at the same time and are not sent to a synchronization context, so event
    /// handlers run on the callback's own thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class StationClientService : WcfDuplexClientProxy<IStationService>, IStationService, IStationServiceCallback
    {
        #region Events

        public event EventHandler<EventArgs<MountModel>> MountCreated = (e, m) => { };

        public event EventHandler<EventArgs<MountModel>> MountUpdated = (e, m) => { };

        public event EventHandler<EventArgs<MountModel>> MountDeleted = (e, m) => { };

        #endregion

        #region Members

        /// <summary>
        /// Null until the first update, so the first update always passes.
        /// </summary>
        private int? lastUpdateId;
        private readonly object updateLock = new object();
        /// <summary>
        /// Replaced each time a new channel is created; the forwarding members below need a channel
        /// to exist first.
        /// </summary>
        private StationClientServiceSafe safeService;

        #endregion
        #region Public Methods 

        public override void StartUp(WcfClientSettings settings, string stationName)
        {
            // For the station "Studio1" the path is "StationService/Studio1/".
            StartService(settings, "StationService/" + stationName + "/", this);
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
        {}

        public string Name { get { return safeService.Name; } }

        public List<MountModel> Mounts { get { return safeService.Mounts; } }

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

        #endregion
        #region Callbacks

        public void OnMountCreated(MountModel mount)
        {
            MountCreated(this, new EventArgs<MountModel>(mount));
        }

        public void OnMountUpdated(int updateId, MountModel mount)
        {
            // Updates older than the last one seen are dropped as stale; an equal id still passes.
            // After update 7, update 5 is ignored. The check, the assignment and the raise are
            // done under a lock, since callbacks run concurrently.
            lock (updateLock)
            {
                if (lastUpdateId.HasValue && lastUpdateId > updateId)
                    return;
                lastUpdateId = updateId;
                MountUpdated(this, new EventArgs<MountModel>(mount));
            }
        }

        public void OnMountDeleted(MountModel mount)
        {
            MountDeleted(this, new EventArgs<MountModel>(mount));
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// After the base has set up the new channel, a fresh wrapper is built around Service so
        /// later calls use that channel.
        /// </summary>
        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            base.OnNewChannelCreated(sender, e);
            safeService = new StationClientServiceSafe(Service);
        }

        #endregion
    }
}
