/*
 * Exposes the station list held in the shared StationManagerConfig to duplex WCF clients and
 * pushes changes to it back to them. A client calls Open to register its callback channel and
 * receive each current station. After that it gets OnStationAdded, OnStationModified and
 * OnStationRemoved as the collection or a watched station property changes. Reads take a reader
 * lock on the config's SyncRoot, while add and remove take a writer lock. Passwords go only to
 * administrators; for callbacks this is decided by the session IDs recorded in Open and dropped in
 * Close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.ServiceModel;
using System.Security.Permissions;
using System.Threading;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Observer;
using SolbeVex.Common.Threading;
using SolbeVex.Common.WCF.StationManager;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.Services;
using WindowsSignIn;

namespace SolbeVex.StationManagerServer.WCF
{
    // NOTE:
    // InstanceContextMode is set to single because we don't want a new instance of the service created with every WCF call.
    // ConcurrencyMode is set to multiple so duplex communication with heartbeat detection can happen on a separate thread.
    // UseSynchronizationContext is set to false to avoid dead-locks when client and server make reciprocal calls simultaneously.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [EnforcePrincipalPermissions]
    public class StationService : DuplexWcfServerProxy<IStationService, IStationServiceCallback>, IStationService
    {
        /// <summary>
        /// These are the role names that the PrincipalPermission demands and both IsAdministrator
        /// overloads test the caller's principal against.
        /// </summary>
        private const string ADMINISTRATORS_GROUP = "ALREDOR-Client-Administrators";
        private const string USERS_GROUP = "ALREDOR-Client-Users";

        /// <summary>
        /// Routes property-change notifications from each registered station to the handlers set up
        /// in the constructor.
        /// </summary>
        private PropertyChangedCollectionListener<StationConfig> stationsListener;
        private readonly StationManagerConfig stationManagerConfig;

        // The sessions of administrators: only they are told the stations' passwords.
        private readonly HashSet<string> administratorSessions = new HashSet<string>();

        public ILogger Logger { get; set; }
        public IStationAuthService StationAuthService { get; set; }

        public StationService(StationManagerConfig stationManagerConfig)
        {
            Service = this;
            Path = "StationService";
            this.stationManagerConfig = stationManagerConfig;

            // Collection changes and property changes are wired separately, so both additions or
            // removals and in-place edits of a station reach clients.
            stationManagerConfig.Stations.CollectionChanged += StationsCollectionChanged;

            stationsListener = new PropertyChangedCollectionListener<StationConfig>(this);

            // One handler serves all six properties: a change to any of them re-sends the whole
            // model as OnStationModified.
            stationsListener.Handle(StationConfig.IdProperty,
                (s, e) => StationModified((StationConfig)s));
            stationsListener.Handle(StationConfig.EnabledProperty,
                (s, e) => StationModified((StationConfig)s));
            stationsListener.Handle(StationConfig.ActiveProperty,
                (s, e) => StationModified((StationConfig)s));
            stationsListener.Handle(StationConfig.NameProperty,
                (s, e) => StationModified((StationConfig)s));
            stationsListener.Handle(StationConfig.PasswordProperty,
                (s, e) => StationModified((StationConfig)s));
            stationsListener.Handle(StationConfig.MountsProperty,
                (s, e) => StationModified((StationConfig)s));

            // Runs after every Handle call, so the handlers are in place when the current stations
            // are registered.
            stationsListener.Register(stationManagerConfig.Stations);
        }

        /// <summary>
        /// Several PrincipalPermission demands on one method combine as a union, so a caller in
        /// either role passes; anyone else is refused before the body runs.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        [PrincipalPermission(SecurityAction.Demand, Role = USERS_GROUP)]
        public void Open()
        {
            AddCallback();

            var callback = OperationContext.Current.GetCallbackChannel<IStationServiceCallback>();
            // The role is read from the principal now and recorded by session ID, because later
            // broadcasts run outside any client call and can only identify a client through its
            // channel's session.
            var administrator = IsAdministrator();
            if (administrator)
            {
                lock (administratorSessions)
                {
                    administratorSessions.Add(OperationContext.Current.SessionId);
                }
            }

            // The reader lock keeps writers from changing the collection mid-enumeration; with
            // three stations the client gets three OnStationAdded calls in collection order.
            using (new ReaderLock(stationManagerConfig.SyncRoot))
            {
                foreach (StationConfig station in stationManagerConfig.Stations)
                {
                    callback.OnStationAdded(CreateModel(station, administrator));
                }
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        [PrincipalPermission(SecurityAction.Demand, Role = USERS_GROUP)]
        public void Close()
        {
            RemoveCallback();
            // For a non-administrator the session ID is absent, and HashSet.Remove then just
            // returns false.
            lock (administratorSessions)
            {
                administratorSessions.Remove(OperationContext.Current.SessionId);
            }
        }

        /// <summary>
        /// Has an empty body: a call that returns without fault is itself the sign that the
        /// connection is alive.
        /// </summary>
        public void CheckPulse()
        {
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        [PrincipalPermission(SecurityAction.Demand, Role = USERS_GROUP)]
        public IEnumerable<StationModel> GetStations()
        {
            var administrator = IsAdministrator();
            using (new ReaderLock(stationManagerConfig.SyncRoot))
            {
                // ToList runs the query while the reader lock is still held; returning the lazy
                // query would enumerate the collection after the lock is released.
                return stationManagerConfig.Stations.Cast<StationConfig>().Select(station => CreateModel(station, administrator)).ToList();
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        [PrincipalPermission(SecurityAction.Demand, Role = USERS_GROUP)]
        public StationModel FindStationByName(string name)
        {
            using (new ReaderLock(stationManagerConfig.SyncRoot))
            {
                // An unknown name makes FirstOrDefault return null, which CreateModel passes
                // through, so the client receives null. The == comparison is ordinal and
                // case-sensitive.
                return CreateModel(stationManagerConfig.Stations.FirstOrDefault(i => i.Name == name), IsAdministrator());
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        [PrincipalPermission(SecurityAction.Demand, Role = USERS_GROUP)]
        public bool ValidateStation(StationModel station)
        {
            // Only Name and Password are handed to StationAuthService; the model's other fields
            // play no part.
            return StationAuthService.ValidateStation(station.Name, station.Password);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        public bool AddStation(StationModel station)
        {
            using (new WriterLock(stationManagerConfig.SyncRoot))
            {
                // The check and the insert share one writer lock, so two concurrent adds of the
                // same name cannot both pass the check.
                if (stationManagerConfig.Stations.Any(i => i.Name == station.Name))
                {
                    // Station with this Name already exists
                    return false;
                }

                // Adding raises CollectionChanged, which broadcasts OnStationAdded. Id, Enabled
                // and Mounts are not copied from the model.
                stationManagerConfig.Stations.Add(new StationConfig(Logger.GetLogger())
                {
                    Name = station.Name,
                    Password = station.Password,
                    Active = station.Active
                });
            }

            return true;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        public bool SaveStation(StationModel station)
        {
            StationConfig stationConfig;

            using (new ReaderLock(stationManagerConfig.SyncRoot))
            {
                // The station is matched by Name, so a model whose name is not in the config
                // returns false.
                stationConfig = stationManagerConfig.Stations.FirstOrDefault(i => i.Name == station.Name);

                if (stationConfig == null)
                {
                    return false;
                }
            }

            // Each assignment that changes a watched property triggers StationModified through the
            // listener, so one save may send clients up to three OnStationModified calls.
            stationConfig.Name = station.Name;
            stationConfig.Password = station.Password;
            stationConfig.Active = station.Active;

            return true;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = ADMINISTRATORS_GROUP)]
        public bool RemoveStation(StationModel station)
        {
            using (new WriterLock(stationManagerConfig.SyncRoot))
            {
                StationConfig stationToRemove = stationManagerConfig.Stations.FirstOrDefault(i => i.Name == station.Name);

                if (stationToRemove == null)
                {
                    return false;
                }

                // Removal raises CollectionChanged with the station in OldItems, which sends
                // OnStationRemoved.
                stationManagerConfig.Stations.Remove(stationToRemove);
            }

            return true;
        }

        private void StationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Move carries the same item in both OldItems and NewItems; without this return,
            // clients would see it removed and then re-added.
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // no change to data
                return;
            }

            // Removing items
            if (e.OldItems != null)
            {
                // Removals are handled before additions, so a Replace reaches clients as a remove
                // followed by an add.
                foreach (StationConfig station in e.OldItems)
                {
                    StationRemoved(station);
                }
            }

            // Adding new items
            if (e.NewItems != null)
            {
                foreach (StationConfig station in e.NewItems)
                {
                    StationAdded(station);
                }
            }
        }

        private void StationAdded(StationConfig station)
        {
            // The lambda receives each callback channel, so the password decision is made per
            // client from its session rather than from the thread raising the event.
            CallbackAction(c => c.OnStationAdded(CreateModel(station, IsAdministrator(c))));
        }

        private void StationModified(StationConfig station)
        {
            CallbackAction(c => c.OnStationModified(CreateModel(station, IsAdministrator(c))));
        }

        private void StationRemoved(StationConfig station)
        {
            CallbackAction(c => c.OnStationRemoved(CreateModel(station, IsAdministrator(c))));
        }

        private static bool IsAdministrator()
        {
            // Reads the principal of the thread handling the current WCF call, so it only applies
            // inside a client request.
            return Thread.CurrentPrincipal.IsInRole(ADMINISTRATORS_GROUP);
        }

        private bool IsAdministrator(IStationServiceCallback callback)
        {
            lock (administratorSessions)
            {
                // The callback proxy is cast to IContextChannel to get the same session ID that
                // Open stored.
                return administratorSessions.Contains(((IContextChannel)callback).SessionId);
            }
        }

        private static StationModel CreateModel(StationConfig station, bool withPassword)
        {
            // A null station passes through, so FindStationByName can return null for an unknown
            // name.
            if (station == null)
            {
                return null;
            }

            // Password is the only field that depends on the role: for the same station, an
            // administrator gets its password and any other caller gets null.
            return new StationModel
            {
                Id = station.Id,
                Name = station.Name,
                Password = withPassword ? station.Password : null,
                Active = station.Active,
                Enabled = station.Enabled
            };
        }
    }
}
