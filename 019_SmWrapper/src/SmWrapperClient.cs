using System;
using System.Threading;
using SmConnect;
using SmConnect.Exceptions;
using SmConnect.ServiceWrappers;
using SolbeVex.Common.Logging.Logger;

namespace SmWrapper
{
    /// <summary>
    /// Connects to a Station Manager through SmClient, hooks SmWrapperCallbacks to its events and
    /// waits, up to the timeout, for what they signal: the connection, a station added, modified or
    /// removed, the Media Encoder and Media Proxy found. The waits return false on timeout.
    /// </summary>
    public class SmWrapperClient : IDisposable
    {
        private readonly SmClient client = new SmClient();
        private readonly SmWrapperCallbacks callbacks;
        private readonly TimeSpan timeout;

        public SmWrapperClient(ILogger logger, TimeSpan timeout)
        {
            this.timeout = timeout;
            callbacks = new SmWrapperCallbacks(logger);
            client.Logger = logger;
            client.ConnectionStateChanged += callbacks.SmConnectionStateChanged;
            client.SmServiceAdded += callbacks.SmServiceAdded;
            client.MpServiceAdded += callbacks.MpServiceAdded;
            client.MeServiceAdded += callbacks.MeServiceAdded;
            client.ServiceRemoved += callbacks.ServiceRemoved;
        }

        public SmServiceWrapper StationManager
        {
            get { return callbacks.stationManagerService; }
        }

        public IMeServiceWrapper MediaEncoder
        {
            get { return callbacks.mediaEncoderService; }
        }

        public MpServiceWrapper MediaProxy
        {
            get { return callbacks.mediaProxyService; }
        }

        public bool Connect(string host, string user, string password, string domain = null)
        {
            client.Connect(host, user, password, domain);
            return callbacks.smConnectedEvent.WaitOne(timeout);
        }

        public bool WaitForMediaEncoder()
        {
            return callbacks.mediaEncoderServiceEvent.WaitOne(timeout);
        }

        public bool WaitForMediaProxy()
        {
            return callbacks.mediaProxyServiceEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Adds the station and waits until the Station Manager reports it added.
        /// </summary>
        public bool AddStation(string name, string password, bool active)
        {
            return ChangeStation(name, callbacks.smStationAddedEvent, sm => sm.AddStation(name, password, active));
        }

        public bool ModifyStation(string name, string password, bool active)
        {
            return ChangeStation(name, callbacks.smStationModifiedEvent, sm => sm.ModifyStation(name, password, active));
        }

        public bool RemoveStation(string name)
        {
            return ChangeStation(name, callbacks.smStationRemovedEvent, sm => sm.RemoveStation(name));
        }

        public void Dispose()
        {
            client.Dispose();
            callbacks.stationManagerService?.Dispose();
            callbacks.mediaEncoderService?.Dispose();
            callbacks.mediaProxyService?.Dispose();
            callbacks.Dispose();
        }

        /// <summary>
        /// Throws ComponentNotLoadedException while no Station Manager service has been found.
        /// </summary>
        private bool ChangeStation(string name, AutoResetEvent changed, Func<SmServiceWrapper, bool> change)
        {
            SmServiceWrapper stationManager = callbacks.stationManagerService;
            if (stationManager == null)
            {
                throw new ComponentNotLoadedException(Component.Sm);
            }

            callbacks.SetEventStationName(name);
            changed.Reset();
            return change(stationManager) && changed.WaitOne(timeout);
        }
    }
}
