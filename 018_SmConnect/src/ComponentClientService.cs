/*
 * Keeps a duplex WCF connection to a remote component service alive and re-raises its callbacks as
 * events. A one-shot timer, started by Initialize and re-armed after every tick, opens a channel
 * while the state is Connecting and then probes the server with GetComponentVersion(Guid.Empty),
 * which moves the state to Connected, or back to Connecting on a connection failure. Opening a
 * channel also negotiates the contract version, which later decides whether newer operations are
 * sent to the server or answered locally. Initialize, Shutdown and each timer tick run under one
 * TimeoutLock, so a tick never overlaps setup or teardown.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;

using StationManagerCommonLibs.WcfServices;
using StationManagerCommonLibs.WcfServices.Events;

using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace SmConnect
{
    public class ComponentClientService : WcfClientProxyBaseCore<IComponentService>, IComponentService,
        IComponentServiceCallback
    {
        #region Constants

        /// <summary>
        /// Delay between keep-alive ticks; the tick's finally block re-arms the timer with it, so a
        /// lost server is retried every 5 seconds.
        /// </summary>
        private const int RECONNECT_DELAY = 5; // seconds

        #endregion

        #region Members

        /// <summary>
        /// Component id passed to GetComponentVersion on each tick once the negotiated version is
        /// not below 2.0; the answer is kept in lastStationManagerClientVersion.
        /// </summary>
        private readonly Guid STATION_MANAGER_CLIENT_ID = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
        
        /// <summary>
        /// Offered to the server in the QueryContractVersion handshake, and also the minimum
        /// negotiated version at which the tick reads the station manager client version.
        /// </summary>
        private readonly Version SERVICE_CLIENT_VERSION = new Version(2, 0);
        
        /// <summary>
        /// Assumed when the server rejects QueryContractVersion; with it GetHostId answers
        /// Guid.Empty and GetServiceEndpoint answers null, both without a server call.
        /// </summary>
        private readonly Version SERVICE_DEFAULT_VERSION = new Version(1, 0);
        
        /// <summary>
        /// Written by OpenChannel each time a channel is built; null until the first channel opens.
        /// </summary>
        private Version serviceVersion;
        
        private Version lastStationManagerClientVersion;
        
        /// <summary>
        /// Shared by Initialize, Shutdown and the timer callback; each one takes it with
        /// SmConnect.Constants.LockTimeout.
        /// </summary>
        private readonly TimeoutLock serviceLock = new TimeoutLock();
        
        /// <summary>
        /// Used as a one-shot timer that each callback re-arms when it finishes, so ticks never run
        /// concurrently.
        /// </summary>
        private readonly Timer keepAliveTimer;

        #region Events

        /// <summary>
        /// Every event starts with an empty handler, so the Invoke calls here need no null check;
        /// ConnectionStateChanged and IsAdministratorChanged pass null event args.
        /// </summary>
        public event EventHandler ConnectionStateChanged = (e, m) => { };

        public event EventHandler<ComponentAddedEventArgs> ComponentAdded = (e, m) => { };

        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved = (e, m) => { };

        public event EventHandler<StreamStatusEventArgs> StreamStatusChanged = (e, m) => { };

        public event EventHandler IsAdministratorChanged = (e, m) => { };
        #endregion
        
        private readonly ILogger logger;
        
        private ConnectionState connectionState;
        
        private bool isAdministrator;

        private string serverUrl;

        private WcfClientSettings settings;

        private string path;

        private bool creatingChannel;
        #endregion

        #region Property

        public string ServerName { get; set; }

        public bool Initialized { get; private set; }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }

            private set
            {
                // Raises ConnectionStateChanged only on a real change, so failed ticks that keep
                // assigning Connecting stay silent.
                if (connectionState == value)
                    return;

                connectionState = value;
                ConnectionStateChanged.Invoke(this, null);
            }
        }

        #endregion

        #region Methods

        #region Private Methods

        /// <summary>
        /// Runs one server call and reports whether it succeeded; success marks the connection
        /// Connected. Endpoint-not-found, faulted-channel and protocol errors log a warning, a
        /// security negotiation failure logs fatal, and both set CommunicationFaulted and fall back
        /// to Connecting so the next tick builds a new channel. Any other exception is only logged
        /// and leaves the state unchanged.
        /// </summary>
        private bool HandleAsyncResult(AsyncResultHandler asyncResultHandler)
        {
            try
            {
                asyncResultHandler.Invoke();
                
                ConnectionState = ConnectionState.Connected;

                return true;
            }
            catch (Exception ex)
            {
                var isConnectionReadyException = ex is EndpointNotFoundException ||
                                                 ex is CommunicationObjectFaultedException || ex is ProtocolException;
                var isSecurityNegotiationException = ex is SecurityNegotiationException;
                if (isConnectionReadyException || isSecurityNegotiationException)
                {
                    if (isConnectionReadyException)
                        logger.LogMessage(
                            "Could not communicate with server. If the server just restarted, initialization might still not be complete yet (Exception: " +
                            ex.Message + ").", LogMessageType.Warning);
                    else
                        logger.LogMessage("Failed to connect to server (" + ex.Message + ").",
                            LogMessageType.Fatal);
                    // Leaves Disconnecting and Disconnected as they are, so a failure cannot
                    // restart reconnection once Shutdown has begun.
                    if (ConnectionState != ConnectionState.Disconnected &&
                        ConnectionState != ConnectionState.Disconnecting)
                        ConnectionState = ConnectionState.Connecting;
                    CommunicationFaulted = true;
                }
                else
                    logger.LogMessage("An exception occurred communicating with the server " + ServerName + ": " +
                                      ex.Message, LogMessageType.Fatal);
            }

            return false;
        }

        #endregion

        #endregion

        #region Callback Methods

        /// <summary>
        /// The channel factory registers this object as the duplex callback instance, so server
        /// notifications land in these methods and are re-raised as events.
        /// </summary>
        public void OnComponentAdded(Guid instanceId, string name, Version version, Uri path)
        {
            ComponentAdded.Invoke(this, new ComponentAddedEventArgs(instanceId, name, version, path));
        }

        public void OnComponentRemoved(Guid instanceId)
        {
            ComponentRemoved.Invoke(this, new ComponentRemovedEventArgs(instanceId));
        }

        public void OnStreamStatusChanged(int totalMounts, int streamingMounts)
        {
            StreamStatusChanged.Invoke(this, new StreamStatusEventArgs(totalMounts, streamingMounts));
        }

        #endregion

        #region IComponentService Members

        /// <summary>
        /// Asks the server on every call and caches the answer; IsAdministratorChanged fires only
        /// when the answer differs from the cache, which starts false, so a first answer of true
        /// fires it and a first false does not.
        /// </summary>
        public bool IsAdministrator()
        {
            var isCurrentlyAdministrator = Service.IsAdministrator();
            
            if (isCurrentlyAdministrator == isAdministrator) 
                return isCurrentlyAdministrator;
            
            isAdministrator = isCurrentlyAdministrator;
            IsAdministratorChanged.Invoke(this, null);

            return isCurrentlyAdministrator;
        }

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

        /// <summary>
        /// Makes a fresh synchronous GetStationNames call and copies the list into an array;
        /// asyncResult is not read.
        /// </summary>
        public string[] EndGetStationNames(IAsyncResult asyncResult)
        {
            return Service.GetStationNames().ToArray();
        }

        public List<string> GetStationNames()
        {
            return Service.GetStationNames();
        }

        /// <summary>
        /// Three outcomes: Guid.Empty with no server call when the negotiated version is 1.0, the
        /// server's id for any other version, and null after logging when the call throws.
        /// </summary>
        public Guid? GetHostId()
        {
            try
            {
                if (serviceVersion == SERVICE_DEFAULT_VERSION)
                    return Guid.Empty;
                else
                    return Service.GetHostId();
            }
            catch (Exception ex)
            {
                LogError("GetHostId", ex);

                return null;
            }
        }

        /// <summary>
        /// Returns null both for a 1.0 server and when the call fails, so a caller cannot tell the
        /// two apart.
        /// </summary>
        public string GetServiceEndpoint(string serviceName)
        {
            try
            {
                if (serviceVersion == SERVICE_DEFAULT_VERSION)
                    return null;
                else
                    return Service.GetServiceEndpoint(serviceName);
            }
            catch (Exception ex)
            {
                LogError("GetServiceEndpoint", ex);

                return null;
            }
        }

        /// <summary>
        /// These contract members throw on this object; the version handshake, open and close are
        /// sent through Service by OpenChannel and Shutdown instead.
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

        #endregion

        #region Constructor

        public ComponentClientService(ILogger logger)
        {
            this.logger = logger;
            Initialized = false;

            // Infinite (-1 ms) due time and period create the timer stopped; Initialize starts it.
            keepAliveTimer = new Timer(OnActiveTimer, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
        }

        #endregion

        #region WcfClientProxyBaseCore<IComponentService> Members

        /// <summary>
        ///     Initializes the ComponentClientService.
        /// </summary>
        public void Initialize(WcfClientSettings wcfSettings)
        {
            using (serviceLock.Lock(SmConnect.Constants.LockTimeout))
            {
                // A second Initialize works only after Shutdown has reset Initialized.
                if (Initialized)
                    throw new InvalidOperationException("The ComponentClientService is already initialized.");

                try
                {
                    // The same address CreateChannelFactory builds from settings and path; in this
                    // class it is used only in log messages.
                    serverUrl = WcfCommonSettings.ClientBaseUrl(wcfSettings.Host, wcfSettings.InstanceId) +
                                "ComponentService";
                    // StartUp only records settings and path, which CreateChannelFactory reads, so
                    // they must be set before the first tick builds a channel.
                    StartUp(wcfSettings, "ComponentService");

                    // Connecting tells the first tick to build and open a channel.
                    ConnectionState = ConnectionState.Connecting;

                    // immediately start the keep-alive timer
                    keepAliveTimer.Change(TimeSpan.Zero, TimeSpan.Zero);
                    // Any exception in this block is rethrown wrapped in a plain Exception with
                    // the original as inner exception, leaving Initialized false.
                    Initialized = true;

                }
                catch (Exception ex)
                {
                    throw new Exception("ComponentClientService initialization has failed.", ex);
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
            using (serviceLock.Lock(SmConnect.Constants.LockTimeout))
            {
                if (!Initialized)
                    return;

                // Captured before the state is overwritten, because Close is sent only over a
                // channel that was Connected.
                var oldConnectionState = ConnectionState;

                // Listeners receive two ConnectionStateChanged events, first Disconnecting and
                // then Disconnected.
                ConnectionState = ConnectionState.Disconnecting;

                // do not let the keep-alive timer do it's thang anymore
                keepAliveTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));

                if (oldConnectionState == ConnectionState.Connected)
                {
                    try
                    {
                        // A failing Close is only logged so the rest of the teardown still runs.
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

                // Reports -1 for both mount counts through StreamStatusChanged, after the state is
                // already Disconnected.
                OnStreamStatusChanged(-1, -1);
            }
        }

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
        }

        protected virtual void OnIsAdministratorChanged()
        {
            IsAdministratorChanged.Invoke(this, null);
        }

        /// <summary>
        /// Reading Service while no channel could be made calls CreateChannel again; that call
        /// returns at once instead of recursing until the server answers.
        /// </summary>
        protected override void CreateChannel()
        {
            if (creatingChannel)
            {
                return;
            }

            creatingChannel = true;
            try
            {
                OpenChannel();
            }
            finally
            {
                // Reset in finally so a throw from OpenChannel cannot leave the flag set and make
                // every later channel creation return at once.
                creatingChannel = false;
            }
        }

        /// <summary>
        /// Builds and opens a channel, then negotiates the contract version by offering 2.0. If the
        /// server answers QueryContractVersion with ActionNotSupportedException, a second channel
        /// is built and opened and the server is treated as 1.0. When base.CreateChannel leaves
        /// Service null, it returns without touching serviceVersion.
        /// </summary>
        private void OpenChannel()
        {
            base.CreateChannel();

            if (Service == null)
            {
                return;
            }

            Service.Open();

            try
            {
                serviceVersion = Service.QueryContractVersion(SERVICE_CLIENT_VERSION);
            }
            catch (ActionNotSupportedException)
            {
                base.CreateChannel();

                if (Service == null)
                    return;
                else
                    Service.Open();

                serviceVersion = SERVICE_DEFAULT_VERSION;
            }
        }

        /// <summary>
        /// Passing this as the callback instance routes server callbacks to the OnComponent and
        /// OnStreamStatusChanged methods; the credentials come from the same settings as the
        /// address.
        /// </summary>
        protected override void CreateChannelFactory()
        {
            ChannelFactory = new DuplexChannelFactory<IComponentService, IComponentServiceCallback>(
                this,
                WcfCommonSettings.NetTcpBinding(),
                WcfCommonSettings.ClientBaseUrl(
                    settings.Host, settings.InstanceId)
                + path);

            SetNetworkCredentials(settings.UserName, settings.Password, settings.Domain);
        }

        /// <summary>
        /// Keep-alive tick. It returns early unless initialized and not shutting down; in
        /// Connecting it builds a channel, then probes the server through HandleAsyncResult, which
        /// updates the state. When the negotiated version is not below 2.0 it also reads the
        /// station manager client version.
        /// </summary>
        private void OnActiveTimer(object state)
        {
            using (serviceLock.Lock(SmConnect.Constants.LockTimeout))
            {
                AsyncResultHandler asyncHandler = null;

                try
                {
                    if (!Initialized || ConnectionState == ConnectionState.Disconnecting ||
                        ConnectionState == ConnectionState.Disconnected)
                        return;

                    if (ConnectionState == ConnectionState.Connecting)
                    {
                        logger.LogMessage("ComponentClientService connecting to " + this.serverUrl + " ...",
                            LogMessageType.Warning);
                        CreateChannel();
                    }

                    if (asyncHandler == null)
                    {
                        asyncHandler = () => Service.GetComponentVersion(Guid.Empty);
                    }

                    if (!HandleAsyncResult(asyncHandler)) 
                        return;

                    if (serviceVersion < SERVICE_CLIENT_VERSION)
                        return;

                    // this part is only for Station Manager Client use
                    // it records the version of the most recently uploaded client
                    var stationManagerClientVersion = Service.GetComponentVersion(STATION_MANAGER_CLIENT_ID);

                    // Only a newer version is recorded; while nothing is recorded the comparison
                    // is false, so the first non-null version read is stored. E.g. recorded 2.1
                    // and read 2.1 returns here, read 2.2 replaces it.
                    if (lastStationManagerClientVersion >= stationManagerClientVersion)
                        return;

                    lastStationManagerClientVersion = stationManagerClientVersion;
                }
                catch (SecurityNegotiationException ex)
                {
                    // These handlers see errors from CreateChannel or the station manager version
                    // call, since HandleAsyncResult catches everything thrown by the probe.
                    logger.LogMessage(
                        "An exception occurred: cannot create channel due to SecurityNegotiationException. Check your server credentials, they are probably wrong.",
                        LogMessageType.Fatal, ex);
                }
                catch (EndpointNotFoundException)
                {
                    logger.LogMessage("Could not communicate with the ComponentClientService at " + serverUrl +
                                      ". The service might not be running or is still starting up.");
                }
                catch (Exception ex)
                {
                    logger.LogMessage("An exception occured", LogMessageType.Fatal, ex);
                    OnExceptionOccurred(ex);
                }
                finally
                {
                    // A zero period keeps the timer one-shot; this re-arm runs on every tick that
                    // got the lock, early returns and failures included.
                    keepAliveTimer.Change(TimeSpan.FromSeconds(RECONNECT_DELAY), TimeSpan.Zero);
                }
            }
        }

        #endregion

        #region Helpers

        #region Exception Handling Methods

        private void LogError(string methodName, Exception ex)
        {
            logger.LogMessage(string.Format("Call to {0} on componentService Failed.", methodName),
                LogMessageType.Fatal, ex);
        }

        #endregion

        #endregion
    }
}
