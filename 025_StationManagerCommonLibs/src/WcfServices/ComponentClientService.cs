/*
 * Keeps a duplex WCF connection to a component service and re-raises the server's callbacks as
 * events. A one-shot timer drives the connection: each tick opens a channel when the state is
 * Connecting, probes the server and, against a 2.0 contract, asks for the client package version
 * and hands a newer one to ClientUpdater. Every tick re-arms the timer in its finally block, so
 * ticks never overlap. Initialize, Shutdown and the timer tick all take serviceLock. The contract
 * version is negotiated when a channel opens; a 1.0 server disables GetHostId, GetServiceEndpoint
 * and update checks.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using StationManagerCommonLibs.StationManagerClient;
using StationManagerCommonLibs.WcfServices.Events;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

#endregion Using Directives

namespace StationManagerCommonLibs.WcfServices
{
    public class ComponentClientService : WcfClientProxyBaseCore<IComponentService>, IComponentService, IComponentServiceCallback
    {
        #region Const

        /// <summary>
        /// Seconds between timer ticks, applied when the timer is re-armed.
        /// </summary>
        private const int RECONNECT_DELAY = 5;

        #endregion Const

        #region Events

        // Mandatory initialization to avoid null reference exceptions for events with no subscriber
        public event EventHandler ConnectionStateChanged = (e, s) => { };

        public event EventHandler<ComponentAddedEventArgs> ComponentAdded = (e, s) => { };

        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved = (e, s) => { };

        public event EventHandler<StreamStatusEventArgs> StreamStatusChanged = (e, s) => { };

        public event EventHandler IsAdministratorChanged = (e, s) => { };

        #endregion

        /// <summary>
        /// Component id used to ask the server for the client package's version and download
        /// location.
        /// </summary>
        private readonly Guid STATION_MANAGER_CLIENT_ID = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");

        /// <summary>
        /// Sent to QueryContractVersion; the update check runs only when the server reports at
        /// least this version.
        /// </summary>
        private readonly Version SERVICE_CLIENT_VERSION = new Version(2, 0);
        /// <summary>
        /// Assumed when the server does not support QueryContractVersion.
        /// </summary>
        private readonly Version SERVICE_DEFAULT_VERSION = new Version(1, 0);

        /// <summary>
        /// Lock to prevent concurrent calls on server
        /// </summary>
        private readonly object serviceLock = new object();
        /// <summary>
        /// Set while CreateChannel runs, so a nested call returns at once.
        /// </summary>
        private bool creatingChannel;

        /// <summary>
        /// Contract version reported by the service
        /// </summary>
        Version serviceVersion;

        /// <summary>
        /// Default timer, manage connection state activity and thread state
        /// </summary>
        private readonly Timer keepAliveTimer;

        private readonly ILogger logger;
        private readonly ClientUpdater updater;
        /// <summary>
        /// Newest client version already passed to the updater; null until the first check.
        /// </summary>
        private Version lastStationManagerClientVersion;
        private ConnectionState connectionState;
        private bool isAdministrator;
        private String serverUrl;
        /// <summary>
        /// settings and path are stored by StartUp and read by CreateChannelFactory to build the
        /// endpoint address.
        /// </summary>
        private WcfClientSettings settings;
        private string path;

        #region Constructor

        public ComponentClientService(ClientUpdater updater, ILogger logger)
        {
            this.updater = updater;
            this.logger = logger;
            Initialized = false;
            // Created disarmed; Initialize arms it.
            keepAliveTimer = new Timer(OnActiveTimer, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
        }

        #endregion

        #region Properties

        public string ServerName { get; set; }

        public bool Initialized { get; private set; }

        /// <summary>
        /// Defines ConnectionState current state
        /// </summary>
        public ConnectionState ConnectionState
        {
            get { return connectionState; }

            private set
            {
                // Subscribers are notified only on a real change, always with null event data.
                if (connectionState == value)
                {
                    return;
                }
                connectionState = value;
                ConnectionStateChanged(this, null);
            }

        }

        #endregion

        #region Lifetimes

        public void Initialize(WcfClientSettings wcfSettings)
        {
            lock (serviceLock)
            {
                // Initialize may run only once until Shutdown clears the flag.
                if (Initialized)
                {
                    throw new InvalidOperationException("The ComponentClientService is already initialized.");
                }

                try
                {
                    // serverUrl is used only in log messages; the channel address is rebuilt from
                    // settings in CreateChannelFactory.
                    serverUrl = WcfCommonSettings.ClientBaseUrl(wcfSettings.Host, wcfSettings.InstanceId) + "ComponentService";
                    StartUp(wcfSettings, "ComponentService");

                    ConnectionState = ConnectionState.Connecting;
                    // Due time zero with period zero fires the callback once right away; later
                    // ticks are scheduled by the callback itself.
                    keepAliveTimer.Change(TimeSpan.Zero, TimeSpan.Zero);
                    Initialized = true;
                }
                catch (Exception e)
                {
                    throw new Exception("ComponentClientService initialization has failed.", e);
                }
            }
        }

        public override void StartUp(WcfClientSettings settings, string path)
        {
            this.settings = settings;
            this.path = path;
        }

        public override void Shutdown()
        {
            lock (serviceLock)
            {
                if (!Initialized)
                    return;

                // The earlier state decides whether a live channel exists to close.
                var connectionStateBackup = ConnectionState;

                ConnectionState = ConnectionState.Disconnecting;

                keepAliveTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
                if (connectionStateBackup == ConnectionState.Connected)
                {
                    try
                    {
                        Service.Close();
                    }
                    catch (Exception ex)
                    {
                        LogError("Close", ex);
                    }
                }
                ConnectionState = ConnectionState.Disconnected;

                serverUrl = null;
                Initialized = false;

                base.Shutdown();

                // Raises StreamStatusChanged with -1 for both counts after the connection is torn
                // down.
                OnStreamStatusChanged(-1, -1);
            }
        }

        #endregion Lifetimes

        #region IStationManagerService

        /// <summary>
        /// The async result is ignored; the names are fetched with a synchronous call.
        /// </summary>
        public string[] EndGetStationNames(IAsyncResult asyncResult)
        {
            return Service.GetStationNames().ToArray();
        }

        #endregion IStationManagerService

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs a server call and sets the state to Connected if it succeeds. Endpoint-not-found,
        /// faulted and protocol errors are logged as warnings; a security negotiation failure is
        /// logged as an error. In both cases the state falls back to Connecting, unless it is
        /// Unknown or Disconnecting, and CommunicationFaulted is set, so the next tick reopens the
        /// channel. Other exceptions are only logged and leave the state unchanged. Any exception
        /// gives false.
        /// </summary>
        private bool HandleAsyncResult(AsyncResultHandler asyncResultHandler)
        {
            try
            {
                asyncResultHandler();
                ConnectionState = ConnectionState.Connected;
                return true;
            }
            catch (Exception e)
            {
                var isCommunicationException = e is EndpointNotFoundException || e is CommunicationObjectFaultedException || e is ProtocolException;
                var isConnectionException = e is System.ServiceModel.Security.SecurityNegotiationException;
                if (isCommunicationException || isConnectionException)
                {
                    if (isCommunicationException)
                    {
                        logger.LogMessage("Could not communicate with server. " +
                            "If the server just restarted, initialization might still not be complete yet " +
                            "(Exception: " + e.Message + ").",
                            SolbeVex.Common.Logging.LogMessageType.Warning);
                    }
                    else
                    {
                        logger.LogMessage("Failed to connect to server (" + e.Message + ").",
                            SolbeVex.Common.Logging.LogMessageType.Error);
                    }
                    if (ConnectionState != ConnectionState.Unknown && ConnectionState != ConnectionState.Disconnecting)
                    {
                        ConnectionState = ConnectionState.Connecting;
                    }

                    CommunicationFaulted = true;
                }
                else
                {
                    logger.LogMessage("An exception occurred communicating with the server " + ServerName + ": " + e.Message,
                                               SolbeVex.Common.Logging.LogMessageType.Error);
                }
            }
            return false;
        }

        #region IComponentServiceCallback

        public void OnComponentAdded(Guid instanceId, string name, Version version, Uri path)
        {
            ComponentAdded(this, new ComponentAddedEventArgs(instanceId, name, version, path));
        }

        public void OnComponentRemoved(Guid instanceId)
        {
            ComponentRemoved(this, new ComponentRemovedEventArgs(instanceId));
        }

        public void OnStreamStatusChanged(int totalMounts, int streamingMounts)
        {
            StreamStatusChanged(this, new StreamStatusEventArgs(totalMounts, streamingMounts));
        }

        #endregion IComponentServiceCallback

        #region IOperationalService

        public bool IsAdministrator()
        {
            // The cached flag starts false, so the first true result raises
            // IsAdministratorChanged.
            var newIsAdministrator = Service.IsAdministrator();
            if (newIsAdministrator == isAdministrator)
                return newIsAdministrator;

            isAdministrator = newIsAdministrator;
            IsAdministratorChanged(this, null);
            return newIsAdministrator;
        }

        #endregion IOperationalService

        #region IComponentService

        public string GetComponentName(Guid instanceId)
        {
            return Service.GetComponentName(instanceId);
        }

        public Version GetComponentVersion(Guid instanceId)
        {
            return Service.GetComponentVersion(instanceId);
        }

        public Uri GetComponentUri(Guid instanceId)
        {
            return Service.GetComponentUri(instanceId);
        }

        public void ForceUpdateComponent(Guid instanceId)
        {
            Service.ForceUpdateComponent(instanceId);
        }

        #endregion IComponentService

        #region IServerstationsService

        public List<string> GetStationNames()
        {
            return Service.GetStationNames();
        }

        #endregion IServerStationsService

        #region IControllerService

        /// <summary>
        /// Returns the server's id, Guid.Empty for a 1.0 server without calling it, or null if the
        /// call fails.
        /// </summary>
        public Guid? GetHostId()
        {
            if (serviceVersion == SERVICE_DEFAULT_VERSION)
                return Guid.Empty;

            try
            {
                return Service.GetHostId();
            }
            catch (Exception e)
            {
                LogError("GetHostId", e);
            }

            return null;
        }

        public string GetServiceEndpoint(string serviceName)
        {
            // Returns null both for a 1.0 server and when the call fails.
            if (serviceVersion == SERVICE_DEFAULT_VERSION)
                return null;

            try
            {
                return Service.GetServiceEndpoint(serviceName);
            }
            catch (Exception e)
            {
                LogError("GetServiceEndpoint", e);
            }

            return null;
        }

        #endregion IControllerService

        #region ClientContract

        /// <summary>
        /// These contract members are called on the channel in OpenChannel; calling them on this
        /// wrapper throws.
        /// </summary>
        public Version QueryContractVersion(Version clientVersion)
        {
            throw new NotSupportedException("This operation is for internal use and should not be called directly!");
        }

        public void Open()
        {
            throw new InvalidOperationException("Cannot call Open directly on Component Service");
        }

        public void Close()
        {
            throw new InvalidOperationException("Cannot call Close directly on Component Service");
        }
        #endregion ClientContract

        #region TimerimplMethods

        protected virtual void OnIsAdministratorChanged()
        {
            IsAdministratorChanged(this, null);
        }

        #endregion TimerimplMethods

        /// <summary>
        /// Reading Service while no channel could be made calls CreateChannel again; that call
        /// returns at once instead of recursing until the server answers.
        /// </summary>
        protected override void CreateChannel()
        {
            if (creatingChannel)
                return;

            creatingChannel = true;
            try
            {
                OpenChannel();
            }
            finally
            {
                // Cleared in finally so a failed attempt does not block the next tick's retry.
                creatingChannel = false;
            }
        }

        private void OpenChannel()
        {
            base.CreateChannel();

            // base.CreateChannel may leave Service null; the next tick tries again.
            if (Service == null)
                return;

            Service.Open();

            try
            {
                // Exceptions other than ActionNotSupportedException reach the catch blocks in
                // OnActiveTimer. A server that answers sets serviceVersion, for example 2.0, which
                // enables the update check.
                serviceVersion = Service.QueryContractVersion(SERVICE_CLIENT_VERSION);
            }
            catch (ActionNotSupportedException)
            {
                // this version of library doesn't support this operation -> let's assume the service is on 4.1 version
                base.CreateChannel();
                
                if(Service == null)
                    return;

                Service.Open();

                serviceVersion = SERVICE_DEFAULT_VERSION;
            }
        }

        protected override void CreateChannelFactory()
        {
            // This instance is the callback object, so server callbacks arrive at
            // OnComponentAdded, OnComponentRemoved and OnStreamStatusChanged. StartUp must have
            // stored settings and path first.
            ChannelFactory = new DuplexChannelFactory<IComponentService, IComponentServiceCallback>(
                this,
                WcfCommonSettings.NetTcpBinding(),
                WcfCommonSettings.ClientBaseUrl(settings.Host, settings.InstanceId) + path);

            SetNetworkCredentials(settings.UserName, settings.Password, settings.Domain);
        }

        private void OnActiveTimer(object state)
        {
            lock (serviceLock)
            {
                try
                {
                    // Skips the work when not initialized or when shutting down; the finally block
                    // still re-arms the timer.
                    if (!Initialized || ConnectionState == ConnectionState.Disconnecting || ConnectionState == ConnectionState.Unknown)
                    {
                        return;
                    }

                    // A channel is opened only in the Connecting state; when Connected, the tick
                    // goes straight to the probe.
                    if (ConnectionState == ConnectionState.Connecting)
                    {
                        logger.LogMessage("ComponentClientService connecting to " + serverUrl + " ...",
                                          SolbeVex.Common.Logging.LogMessageType.Warning);
                        CreateChannel();
                    }

                    // Probes the server with an empty id; success moves the state to Connected,
                    // and failure ends the tick.
                    bool ok = HandleAsyncResult(() => Service.GetComponentVersion(Guid.Empty));
                    if (!ok)
                        return;

                    var contractVersion = serviceVersion;

                    if (contractVersion < SERVICE_CLIENT_VERSION)
                        return;

                    Version newStationManagerClientVersion = Service.GetComponentVersion(STATION_MANAGER_CLIENT_ID);
                    // Only a newer version reaches the updater. With 2.3 recorded and 2.3 offered,
                    // the tick ends; with 2.4 offered, 2.4 is recorded and its package location is
                    // fetched.
                    if (lastStationManagerClientVersion >= newStationManagerClientVersion)
                        return;

                    lastStationManagerClientVersion = newStationManagerClientVersion;

                    Uri packageUrl = Service.GetComponentUri(STATION_MANAGER_CLIENT_ID);

                    updater.CheckForUpdate(newStationManagerClientVersion, packageUrl);
                    return;
                }
                catch (System.ServiceModel.Security.SecurityNegotiationException e)
                {
                    logger.LogMessage("An exception occurred: cannot create channel due to SecurityNegotiationException. "
                                      + "Check your server credentials, they are probably wrong.",
                                       SolbeVex.Common.Logging.LogMessageType.Error,
                                       e);
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.LogMessage("Could not communicate with the ComponentClientService at " + serverUrl + ". The service might not be running or is still starting up.");
                }
                catch (Exception e)
                {
                    logger.LogMessage("An exception occured", SolbeVex.Common.Logging.LogMessageType.Error, e);
                    OnExceptionOccurred(e);
                }
                finally
                {
                    // Runs on every path, including the early returns, and schedules exactly one
                    // more tick after the delay.
                    keepAliveTimer.Change(TimeSpan.FromSeconds(RECONNECT_DELAY), TimeSpan.Zero);
                }
            }
        }

        private void LogError(string methodName, Exception ex)
        {
            logger.LogMessage(string.Format("Call to {0} on componentService Failed.", methodName), SolbeVex.Common.Logging.LogMessageType.Error, ex);
        }
    }
}
