/*
 * Turns callbacks from the station manager, media encoder and media proxy services into shared
 * state and wait handles for other threads. Service-added callbacks store the wrapper that
 * arrives, and station callbacks keep two name-keyed dictionaries up to date. Each dictionary is
 * guarded by its own lock object. Each AutoResetEvent wakes one waiting thread when its condition
 * is met. Call SetEventStationName before the station callbacks run, because the add, modify and
 * remove events fire only for the station with that name.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using SmConnect.ServiceWrappers;

using SolbeVex.Common.Logging.Logger;

using SolbeVex.Common.WCF.StationManager;

namespace SmWrapper
{
    // SmWrapperCallbacks class definition
    class SmWrapperCallbacks : IDisposable
    {
        /// <summary>
        /// Guards stationsList; the station callbacks take it through ScopedLock, and readers
        /// elsewhere should take the same object.
        /// </summary>
        public object smStationsLock;

        /// <summary>
        /// Guards mpStationsList, kept separate from smStationsLock so proxy and station manager
        /// updates do not block each other.
        /// </summary>
        public object mpStationsLock;

        public SmServiceWrapper stationManagerService;

        public IMeServiceWrapper mediaEncoderService;

        public MpServiceWrapper mediaProxyService;

        public string eventStationName;

        /// <summary>
        /// Like the other events below, this AutoResetEvent releases one waiter per Set and then
        /// resets. A Set with no thread waiting stays signaled until the next wait.
        /// </summary>
        public readonly AutoResetEvent smConnectedEvent;

        public readonly AutoResetEvent smStationAddedEvent;

        public readonly AutoResetEvent smStationModifiedEvent;

        public readonly AutoResetEvent smStationRemovedEvent;

        public readonly AutoResetEvent mediaEncoderServiceEvent;

        public readonly AutoResetEvent mediaProxyServiceEvent;

        /// <summary>
        /// Keyed by station name, so a later add or modify for the same name replaces the stored
        /// model.
        /// </summary>
        public readonly Dictionary<string, StationModel> stationsList;

        /// <summary>
        /// The bool value is always true; only the presence of a name carries meaning.
        /// </summary>
        public readonly Dictionary<string, bool> mpStationsList;

        private ILogger logger;

        /// <summary>
        /// A null logger is accepted, since every log call below checks for it.
        /// </summary>
        public SmWrapperCallbacks(ILogger logger)
        {
            this.logger = logger;
            smStationsLock = new object();
            mpStationsLock = new object();
            smConnectedEvent = new AutoResetEvent(false);
            smStationAddedEvent = new AutoResetEvent(false);
            smStationModifiedEvent = new AutoResetEvent(false);
            smStationRemovedEvent = new AutoResetEvent(false);
            mediaEncoderServiceEvent = new AutoResetEvent(false);
            mediaProxyServiceEvent = new AutoResetEvent(false);
            stationsList = new Dictionary<string, StationModel>();
            mpStationsList = new Dictionary<string, bool>();
        }

        public void Log(string message, params object[] args)
        {
            if (logger != null)
                logger.LogMessage(message, args);
        }

        public void SmConnectionStateChanged(SmConnect.ConnectionState state)
        {
            // Every state is logged, but only Connected signals smConnectedEvent.
            logger?.LogMessage("> SmConnectionStateChanged, '{0}'", state.ToString());
            if (state == SmConnect.ConnectionState.Connected)
            {
                logger?.LogMessage("> SmConnectionStateChanged, '{0}', finished", SmConnect.ConnectionState.Connected.ToString());
                smConnectedEvent.Set();
            }
        }

        public void MeServiceAdded(IMeServiceWrapper meService)
        {
            mediaEncoderService = meService;
            // The event is set only after Connect returns, so a thread woken by
            // mediaEncoderServiceEvent finds the service already connected.
            meService.Connect();
            mediaEncoderServiceEvent.Set();
            logger?.LogMessage("> MeServiceAdded, '{0}'", meService.InstanceId.ToString());
        }

        public void MpServiceAdded(MpServiceWrapper mpService)
        {
            mediaProxyService = mpService;
            mediaProxyServiceEvent.Set();
            mediaProxyService.StationAdded += MpStationAdded;
            mediaProxyService.StationRemoved += MpStationRemoved;
            logger?.LogMessage("> MpServiceAdded, '{0}'", mpService.InstanceId.ToString());
        }

        public void SmServiceAdded(SmServiceWrapper smService)
        {
            stationManagerService = smService;
            // Handlers are attached before Connect, so station events raised once the connection
            // is up reach them.
            stationManagerService.StationAdded += SmStationAdded;
            stationManagerService.StationModified += SmStationModified;
            stationManagerService.StationRemoved += SmStationRemoved;
            stationManagerService.Connect();
            logger?.LogMessage("> SmServiceAdded '{0}', subscribed to station add/edit/remove events..", stationManagerService.InstanceId.ToString());
        }

        public void ServiceRemoved(Guid id)
        {
            logger?.LogMessage("> ServiceRemoved, '{0}'", id.ToString());
            // The encoder is checked before the proxy, and the else-if handles at most one match.
            // An id that matches neither service is only logged.
            if (mediaEncoderService != null && id.Equals(mediaEncoderService.InstanceId))
            {
                logger?.LogMessage("> mediaEncoderService removed, '{0}'", id.ToString());
                mediaEncoderService?.Dispose();
                mediaEncoderService = null;
            }
            else if (mediaProxyService != null && id.Equals(mediaProxyService.InstanceId))
            {
                logger?.LogMessage("> mediaProxyService removed, '{0}'", id.ToString());
                // Proxy station names are cleared along with the proxy, because the list only
                // reflects that service's reported stations.
                mpStationsList.Clear();
                mediaProxyService?.Dispose();
                mediaProxyService = null;
            }
        }

        public void SetEventStationName(string name)
        {
            eventStationName = name;
            logger?.LogMessage("SetSmStationName, '{0}'", name);
        }

        public void SmStationAdded(StationModel station)
        {
            using (new ScopedLock(smStationsLock))
            {
                // The indexer adds or overwrites, so a duplicate add for a name already present
                // keeps the newest model.
                stationsList[station.Name] = station;
                logger?.LogMessage("> SmStationAdded, '{0}', active {1}", station.Name, station.Active);
                // If no name has been set, eventStationName is null and Equals returns false, so
                // no event is signaled.
                if (station.Name.Equals(eventStationName))
                {
                    smStationAddedEvent.Set();
                }
            }
        }

        public void SmStationModified(StationModel station)
        {
            using (new ScopedLock(smStationsLock))
            {
                stationsList[station.Name] = station;
                logger?.LogMessage("> SmStationModified, '{0}', active {1}", station.Name, station.Active);
                if (station.Name.Equals(eventStationName))
                {
                    smStationModifiedEvent.Set();
                }
            }
        }

        public void SmStationRemoved(StationModel station)
        {
            using (new ScopedLock(smStationsLock))
            {
                // Remove on a name that is not present does nothing and does not throw.
                stationsList.Remove(station.Name);
                logger?.LogMessage("> SmStationRemoved, '{0}'", station.Name);
                if (station.Name.Equals(eventStationName))
                {
                    smStationRemovedEvent.Set();
                }
            }
        }

        public void MpStationAdded(string name)
        {
            using (new ScopedLock(mpStationsLock))
            {
                // Repeated adds for the same name leave a single entry.
                mpStationsList[name] = true;
                logger?.LogMessage("> MpStationAdded, '{0}'", name);
            }
        }

        public void MpStationRemoved(string name)
        {
            using (new ScopedLock(mpStationsLock))
            {
                mpStationsList.Remove(name);
                logger?.LogMessage("> MpStationRemoved, '{0}'", name);
            }
        }

        /// <summary>
        /// The nested try/finally blocks make every event's Dispose run even if an earlier one
        /// throws. Events go in reverse order of creation. The service wrappers and dictionaries
        /// are not released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    mediaProxyServiceEvent.Dispose();
                }
                finally
                {
                    try
                    {
                        mediaEncoderServiceEvent.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            smStationRemovedEvent.Dispose();
                        }
                        finally
                        {
                            try
                            {
                                smStationModifiedEvent.Dispose();
                            }
                            finally
                            {
                                try
                                {
                                    smStationAddedEvent.Dispose();
                                }
                                finally
                                {
                                    smConnectedEvent.Dispose();
                                }
                            }
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    // ScopedLock class definition
    internal class ScopedLock : IDisposable
    {
        /// <summary>
        /// Monitor.Enter blocks until the lock is free. A thread that already holds the lock can
        /// enter again, so each ScopedLock must be disposed once to balance its Enter.
        /// </summary>
        public ScopedLock(object pObject)
        {
            m_pObject = pObject;
            System.Threading.Monitor.Enter(m_pObject);
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Monitor.Exit must run on the thread that entered. Disposing the same instance
                // twice would call Exit on a lock no longer held and throw
                // SynchronizationLockException. A using block gives exactly one Exit, even when
                // the body throws.
                System.Threading.Monitor.Exit(m_pObject);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members

        private object m_pObject;
    }
}
