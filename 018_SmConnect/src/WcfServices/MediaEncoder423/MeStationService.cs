/*
 * Duplex client for the station service. StartUp connects to "StationService/<station>/" and
 * registers this object for callbacks. The service's callbacks come in through the OnMount methods
 * and are raised as the three Mount events. Calls and properties go through safeService, which
 * OnNewChannelCreated rebuilds around base.Service. safeService is assigned only there, so calls
 * that arrive before a channel exists have no wrapper to use.
 */
using System;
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
    /// <summary>
    /// Multiple concurrency without a synchronization context lets callbacks run at the same time
    /// on worker threads, so event handlers must be safe to call from several threads.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class MeStationService : WcfDuplexClientProxy<IStationService>, IWcfService, IStationService, IStationServiceCallback
    {
        private MeClientServiceSafe safeService;

        /// <summary>
        /// An empty delegate to start with lets the On methods raise the events without a null
        /// check.
        /// </summary>
        public event EventHandler<EventArgs<MountModel>> MountCreated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountUpdated = (e, m) => { };
        public event EventHandler<EventArgs<MountModel>> MountDeleted = (e, m) => { };

        public override void StartUp(WcfClientSettings settings, string stationName)
        {
            // For stationName "A" the address becomes "StationService/A/".
            base.StartService<IStationServiceCallback>(settings, string.Concat(ServiceName.StationService, "/", stationName, "/"), this);
        }

        public void Open()
        {
            this.safeService.Open();
        }

        public void Close()
        {
            this.safeService.Close();
        }

        /// <summary>
        /// CheckPulse does nothing, and OnHeartbeat is also overridden to do nothing, so no pulse
        /// reaches safeService.
        /// </summary>
        public void CheckPulse()
        { }        

        public string Name
        {
            get { return this.safeService.Name; }
        }

        public List<MountModel> Mounts
        {
            get { return this.safeService.Mounts; }
        }

        public void SetDeviceOnTrack(string mountName, List<int> trackIds, string deviceId)
        {
            this.safeService.SetDeviceOnTrack(mountName, trackIds, deviceId);
        }

        public void SetDefaultAudioDevice(string deviceId)
        {
            this.safeService.SetDefaultAudioDevice(deviceId);
        }

        /// <summary>
        /// Called by the service through IStationServiceCallback; each OnMount method wraps the
        /// mount in EventArgs and raises the matching event.
        /// </summary>
        public void OnMountCreated(MountModel mount)
        {
            this.MountCreated(this, new EventArgs<MountModel>(mount));
        }

        public void OnMountUpdated(MountModel mount)
        {
            this.MountUpdated(this, new EventArgs<MountModel>(mount));
        }

        public void OnMountDeleted(MountModel mount)
        {
            this.MountDeleted(this, new EventArgs<MountModel>(mount));
        }

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            // The base handler runs first, and the wrapper is then built around base.Service as it
            // stands afterwards, so later calls use the channel just created.
            base.OnNewChannelCreated(sender, e);
            this.safeService = new MeClientServiceSafe(base.Service);
        }

        protected override void OnHeartbeat(object state)
        {
            return;
        }
    }
}
