/*
 * Acts as a duplex WCF client for one station, like the other encoder version, but each
 * mount-update callback carries an update id. StartUp connects at "StationService/<station>/" and
 * registers this object for callbacks. Each new channel gets a fresh MeClientServiceSafe, which
 * the outgoing members forward to. Create and delete callbacks are raised straight away. Updates
 * go through a lock, and any update whose id is lower than the last accepted one is dropped.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SmConnect.WcfModels.MediaEncoder441;
using SolbeVex.Common.Events;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace SmConnect.WcfServices.MediaEncoder441
{
    /// <summary>
    /// Multiple concurrency lets two callbacks run at the same time, which is why the update path
    /// needs updateLock.
    /// </summary>
    [CallbackBehavior(
       ConcurrencyMode = ConcurrencyMode.Multiple,
       UseSynchronizationContext = false)]
    public class MeStationService
        : WcfDuplexClientProxy<IStationService>, IStationService, IStationServiceCallback
    {
        // Track last update id to discard old updates...
        private int? lastUpdateId;
        /// <summary>
        /// Guards lastUpdateId and the MountUpdated raise together, so the check and the assignment
        /// cannot interleave.
        /// </summary>
        private readonly object updateLock = new object();
        private MeClientServiceSafe safeService;

        /// <summary>
        /// Empty default handlers make the raises below safe to call with no subscribers.
        /// </summary>
        public event EventHandler<EventArgs<MountModel>> MountCreated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountUpdated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountDeleted = (e, m) => { };

        public override void StartUp(WcfClientSettings settings, string stationName)
        {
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

        /// <summary>
        /// With ConcurrencyMode.Multiple two updates can run at once, so the check, the
        /// assignment and the raise are done under a lock.
        /// </summary>
        public void OnMountUpdated(int updateId, MountModel mount)
        {
            lock (updateLock)
            {
                // Discard update from Server that has arrived late...
                if (lastUpdateId != null && updateId < lastUpdateId)
                    return;

                // For example, if ids 5 then 3 arrive, 3 is dropped. If 5 arrives twice, both pass
                // because the test is strictly less-than. The first update always passes while
                // lastUpdateId is null.
                lastUpdateId = updateId;
                // Handlers run while the lock is held, so a slow handler holds up every other
                // update callback.
                MountUpdated(this, new EventArgs<MountModel>(mount));
            }
        }

        public void OnMountDeleted(MountModel mount)
        {
            MountDeleted(this, new EventArgs<MountModel>(mount));
        }

        protected override void OnHeartbeat(object state)
        {
        }

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            base.OnNewChannelCreated(sender, e);
            // lastUpdateId is not cleared here, so after a new channel, updates with ids below the
            // last accepted one are still dropped.
            safeService = new MeClientServiceSafe(Service);
        }
    }
}
