/*
 * Exposes one Station over WCF as a duplex service: clients read the station name and a snapshot
 * of its mounts, ask for audio, video or default audio device changes, and get callbacks when
 * mounts are added, changed or removed. Device requests are not applied here; they become events
 * raised on thread-pool threads for the owner to handle. Station mount events flow the other way,
 * each converted by CoreToModelAdapter and pushed to clients through CallbackAction. The station
 * subscriptions made in the constructor last until Stop removes them.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using SolbeVex.Common.Wcf.Attributes;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.MediaEncoder.Models.Station;
using MediaCore.Wcf;
using SolbeVex.MediaEncoder.Core;
using WindowsSignIn;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// A WCF endpoint that acts as a Proxy between the Station class and the View / Controller layers
    /// </summary>
    [ErrorHandlerBehavior]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [EnforcePrincipalPermissions]
    public class StationService : DuplexWcfServerProxy<IStationService, IStationServiceCallback>, IStationService
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler<TrackDeviceEventArgs> AudioDeviceChanged = (c, e) => { };
        public event EventHandler<TrackDeviceEventArgs> VideoDeviceChanged = (c, e) => { };
        public event EventHandler<DefaultAudioDeviceEventArgs> DefaultAudioDeviceChanged = (c, e) => { };

        /// <summary>
        /// The station this is a proxy for
        /// </summary>
        private readonly Station station;

        /// <summary>
        /// Create from a Station
        /// </summary>
        /// <param name="station"></param>
        public StationService(Station station)
        {
            this.station = station;
            this.station.MountAdded += OnMountAdded;
            this.station.MountModified += OnMountModified;
            this.station.MountRemoved += OnMountRemoved;
            Service = this;
            // The endpoint path comes from the station name, e.g. a station "Main" is served under
            // "StationService/Main"; WcfServicesManager also matches services to stations by this
            // name.
            Path = "StationService/" + station.Name;
        }

        #region IStationService Members
        public string Name
        {
            get { return station.Name; }
        }

        public List<MountModel> Mounts
        {
            get
            {
                // Each read builds a new list of fresh models, so callers get a snapshot; Cast
                // throws if an entry is not a MountPoint.
                return station.MountPointList.Cast<MountPoint>()
                    .Select(mount => CoreToModelAdapter.MountCoreToModel(mount))
                    .ToList();
            }
        }

        public override void Stop()
        {
            // Unsubscribing first means station mount events no longer reach this service once the
            // base class starts shutting down.
            station.MountAdded -= OnMountAdded;
            station.MountModified -= OnMountModified;
            station.MountRemoved -= OnMountRemoved;

            base.Stop();
        }

        public void Open()
        {
            AddCallback();
        }

        public void Close()
        {
            RemoveCallback();
        }

        public void CheckPulse()
        {
        }

        /// <summary>
        /// Only callers in this role may change devices; the demand is checked when the method is
        /// entered and a failed check throws before anything is queued.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        public void SetAudioDevice(string mountName, List<int> trackIds, string deviceId)
        {
            // The event is raised on a thread-pool thread, so the WCF call returns without waiting
            // for the device change; the lambda captures the arguments, so the handler gets the
            // same trackIds list that was passed in.
            ThreadPool.QueueUserWorkItem(o => AudioDeviceChanged(this, new TrackDeviceEventArgs
                {
                    StationId = station.Name,
                    MountId = mountName,
                    TrackIds = trackIds,
                    DeviceId = deviceId
                }));
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        public void SetVideoDevice(string mountName, List<int> trackIds, string deviceId)
        {
            ThreadPool.QueueUserWorkItem(o => VideoDeviceChanged(this, new TrackDeviceEventArgs
                                                                         {
                                                                             StationId = station.Name,
                                                                             MountId = mountName,
                                                                             TrackIds = trackIds,
                                                                             DeviceId = deviceId
                                                                         }));
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ALREDOR-Client-Administrators")]
        public void SetDefaultAudioDevice(string deviceId)
        {
            // Same queued pattern, but the args carry only the station name and the device id,
            // with no mount or tracks.
            ThreadPool.QueueUserWorkItem(o => DefaultAudioDeviceChanged(this, new DefaultAudioDeviceEventArgs
                                                                                  {
                                                                                      StationId = station.Name,
                                                                                      DeviceId = deviceId
                                                                                  }));
        }
        #endregion

        #region Callback Members
        private void OnMountAdded(Station owner, MountPoint mount)
        {
            var model = CoreToModelAdapter.MountCoreToModel(mount);
            // The model is built once and the same instance is passed to each callback that
            // CallbackAction invokes.
            CallbackAction(callback => callback.OnMountCreated(model));
        }

        private void OnMountRemoved(Station owner, MountPoint mount)
        {
            var model = CoreToModelAdapter.MountCoreToModel(mount);
            // The model is built from the mount as it stands when removed, so clients receive its
            // last known state.
            CallbackAction(callback => callback.OnMountDeleted(model));
        }

        /// <summary>
        /// Counter for mount updates; with ConcurrencyMode.Multiple it may be bumped from several
        /// threads at once, hence Interlocked.
        /// </summary>
        private int updateId;

        private void OnMountModified(Station owner, MountPoint mount)
        {
            var model = CoreToModelAdapter.MountCoreToModel(mount);
            // The first update gets 1, the next 2, and so on; newId is taken before the lambda, so
            // every client receives the same number for one change. After int.MaxValue the counter
            // wraps to int.MinValue.
            int newId = Interlocked.Increment(ref updateId);
            CallbackAction(callback => callback.OnMountUpdated(newId, model));
        }
        #endregion
    }
}
