/*
 * Wraps the Station Manager's StationService in a duplex proxy. StartUp opens the channel with
 * this object as the callback target. The four station calls pass their result straight back from
 * the service, and each service notice is raised as the matching event. Events fire on WCF
 * threads, not the caller's synchronization context, and several may fire at once.
 */
using System;
using System.ServiceModel;
using SolbeVex.Common.Events;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.WCF.StationManager;

namespace SmConnect.WcfServices.StationManager
{
    /// <summary>
    /// Duplex client of the Station Manager's StationService (path "StationService"): the station
    /// calls, and the station notices the service sends from Open on as events.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class SmStationService : WcfDuplexClientProxy<IStationService>, IStationServiceCallback
    {
        /// <summary>
        /// The empty starting delegates let the callbacks raise events without a null check, even
        /// when no handler is attached.
        /// </summary>
        public event EventHandler<EventArgs<StationModel>> StationAdded = (s, e) => { };
        public event EventHandler<EventArgs<StationModel>> StationModified = (s, e) => { };
        public event EventHandler<EventArgs<StationModel>> StationRemoved = (s, e) => { };

        /// <summary>
        /// The path argument is ignored; the service path is always "StationService".
        /// </summary>
        public override void StartUp(WcfClientSettings settings, string path)
        {
            StartService<IStationServiceCallback>(settings, "StationService", this);
        }

        /// <summary>
        /// Returns the service's own answer; nothing is checked on this side.
        /// </summary>
        public bool ValidateStation(StationModel station)
        {
            return Service.ValidateStation(station);
        }

        public bool AddStation(StationModel station)
        {
            return Service.AddStation(station);
        }

        public bool SaveStation(StationModel station)
        {
            return Service.SaveStation(station);
        }

        public bool RemoveStation(StationModel station)
        {
            return Service.RemoveStation(station);
        }

        /// <summary>
        /// Runs on a WCF thread, possibly alongside other callbacks, so handlers must do their own
        /// locking and switch to the UI thread themselves.
        /// </summary>
        public void OnStationAdded(StationModel station)
        {
            StationAdded(this, new EventArgs<StationModel>(station));
        }

        public void OnStationModified(StationModel station)
        {
            StationModified(this, new EventArgs<StationModel>(station));
        }

        public void OnStationRemoved(StationModel station)
        {
            StationRemoved(this, new EventArgs<StationModel>(station));
        }
    }
}
