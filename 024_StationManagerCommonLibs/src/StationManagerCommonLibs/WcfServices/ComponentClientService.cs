/*
 * Duplex WCF client for the server's component service that keeps a connection alive and watches
 * for StationManager client updates. Initialize stores the settings and starts a one-shot timer.
 * Each timer run takes serviceLock, creates a channel while Connecting and probes the server. When
 * the server speaks contract 2.0 or later, it passes a newer client version to ClientUpdater. The
 * run then reschedules itself after RECONNECT_DELAY seconds. Server callbacks arrive on this same
 * object and are re-raised as events. Shutdown stops the timer, closes a connected channel and
 * resets state, after which Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using StationManagerCommonLibs.StationManagerClient;
using StationManagerCommonLibs.WcfServices.Events;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace StationManagerCommonLibs.WcfServices
{
    public class ComponentClientService : WcfClientProxyBaseCore<IComponentService>, IComponentService, IComponentServiceCallback
    {
        #region Constants

        private const int RECONNECT_DELAY = 5; // seconds

        #endregion

        #region Fields

        /// <summary>
        /// Contract version negotiated in CreateChannel: the server's answer, or 1.0 when the
        /// server lacks the query. It is null until the first channel.
        /// </summary>
        private System.Version serviceVersion;
        /// <summary>
        /// Last client version passed to the updater, so the 5-second loop does not request the
        /// same version again. It starts as null, which compares as older.
        /// </summary>
        private System.Version lastStationManagerClientVersion;
        /// <summary>
        /// Instance id used to ask the server for the StationManager client's version and package
        /// URI.
        /// </summary>
        private readonly Guid STATION_MANAGER_CLIENT_ID = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
        /// <summary>
        /// Sent to the server as this client's contract version. A server answering below it gets
        /// keep-alive probes but no update checks.
        /// </summary>
        private readonly Version SERVICE_CLIENT_VERSION = new Version(2, 0);
        private readonly Version SERVICE_DEFAULT_VERSION = new Version(1, 0);

        /// <summary>
        /// One-shot timer whose every run schedules the next, so runs never overlap.
        /// </summary>
        private readonly Timer keepAliveTimer;
        private readonly ILogger logger;
        /// <summary>
        /// Serializes timer runs with Initialize and Shutdown.
        /// </summary>
        private readonly object serviceLock = new object();
        private readonly ClientUpdater updater;
        private ConnectionState connectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Last value returned by IsAdministrator, used to raise IsAdministratorChanged only on a
        /// change.
        /// </summary>
        private bool isAdministrator = false;

        private string serverUrl;
        private WcfClientSettings settings;
        private string path;

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event EventHandler ConnectionStateChanged = (a, b) => { };
        public event EventHandler<ComponentAddedEventArgs> ComponentAdded = (a, b) => { };
        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved = (a, b) => { };
        public event EventHandler<StreamStatusEventArgs> StreamStatusChanged = (a, b) => { };
        public event EventHandler IsAdministratorChanged = (a, b) => { };

        #endregion

        #region Constructors

        public ComponentClientService(ClientUpdater updater, ILogger logger)
        {
            this.updater = updater;
            this.logger = logger;
            Initialized = false;
            // Created disabled; Initialize starts it.
            keepAliveTimer = new Timer(OnActiveTimer, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
        } 

        #endregion

        #region Properties

        public string ServerName { get; set; }

        public bool Initialized { get; private set; }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }
            private set
            {
                // Setting the same state again raises nothing. Handlers receive null event args.
                if(connectionState == value)
                {
                    return;
                }

                connectionState = value;
                ConnectionStateChanged(this, null);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Throws if already initialized and wraps any failure. The first timer run is scheduled
        /// immediately and, seeing Connecting, builds the channel on a thread-pool thread once the
        /// lock is released, so Initialize does not wait for the server.
        /// </summary>
        public void Initialize(WcfClientSettings wcfSettings)
        {
            lock (serviceLock)
            {
                if (Initialized)
                {
                    throw new InvalidOperationException("The ComponentClientService is already initialized.");
                }

                try
                {
                    // Used only in log messages; the channel factory builds its own address from
                    // the stored settings.
                    serverUrl = WcfCommonSettings.ClientBaseUrl(wcfSettings.Host, wcfSettings.InstanceId) + @"ComponentService";
                    // Calls this class's StartUp, which only stores settings and path for
                    // CreateChannelFactory.
                    StartUp(wcfSettings, "ComponentService");
                    ConnectionState = ConnectionState.Connecting;

                    keepAliveTimer.Change(TimeSpan.Zero, TimeSpan.Zero);

                    Initialized = true;
                }
                catch (Exception ex)
                {
                    throw new Exception("ComponentClientService initialization has failed.", ex);
                }
            }
        }

        /// <summary>
        ///     Initializes a static definition of the service.
        ///     Needed to be able to Create a new Channel if the original is faulted
        /// </summary>
        public override void StartUp(WcfClientSettings settings, string path)
        {
            this.settings = settings;
            this.path = path;
        }

        /// <summary>
        /// The channel is closed only if it was Connected. A Connecting channel is left to
        /// base.Shutdown. Afterwards subscribers get StreamStatusChanged with -1 for both counts,
        /// so handlers must accept negative values.
        /// </summary>
        public override void Shutdown()
        {
            lock (serviceLock)
            {
                if (!Initialized)
                {
                    return;
                }

                ConnectionState prevConnectionState = ConnectionState;
                ConnectionState = ConnectionState.Disconnecting;

                // A timer run already waiting on serviceLock will find the service uninitialized
                // and return without touching the channel.
                keepAliveTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));

                if(prevConnectionState == ConnectionState.Connected)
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

                OnStreamStatusChanged(-1, -1);
            }
        }

        /// <summary>
        /// Ignores asyncResult and makes a synchronous call.
        /// </summary>
        public string[] EndGetStationNames(IAsyncResult asyncResult)
        {
            return Service.GetStationNames().ToArray();
        }

        #endregion

        #region Protected Methods

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs the call and sets Connected when it returns. Connection and security failures set
        /// CommunicationFaulted and move the state back to Connecting unless a shutdown is under
        /// way, so the next timer run rebuilds the channel. Other errors are only logged. Returns
        /// true only on success.
        /// </summary>
        private bool HandleAsyncResult(AsyncResultHandler asyncResultHandler)
        {
            try
            {
                asyncResultHandler();
                ConnectionState = ConnectionState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                var connectionProblem = ex is EndpointNotFoundException || ex is CommunicationObjectFaultedException || ex is ProtocolException;
                var securityProblem = ex is System.ServiceModel.Security.SecurityNegotiationException;

                if (connectionProblem || securityProblem)
                {
                    if (connectionProblem)
                    {
                        logger.LogMessage("Could not communicate with server. If the server just restarted, initialization might still not be complete yet (Exception: " + ex.Message + ").", LogMessageType.Information);
                    }
                    else
                    {
                        logger.LogMessage("Failed to connect to server (" + ex.Message + ").", LogMessageType.Error);
                    }

                    if (ConnectionState != ConnectionState.Disconnected && ConnectionState != ConnectionState.Disconnecting)
                    {
                        ConnectionState = ConnectionState.Connecting;
                    }

                    CommunicationFaulted = true;
                }
                else
                {
                    logger.LogMessage("An exception occurred communicating with the server " + ServerName + ": " + ex.Message, LogMessageType.Error);
                }
            }
            return false;
        }

        #endregion

        #region IComponentServiceCallback and IComponentService Members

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

        /// <summary>
        /// Queries the server and raises IsAdministratorChanged only when the answer differs from
        /// the previous one. After construction, a first true raises it and a first false does not.
        /// </summary>
        public bool IsAdministrator()
        {
            var administrator = Service.IsAdministrator();
            if (administrator == isAdministrator)
            {
                return administrator;
            }

            isAdministrator = administrator;
            IsAdministratorChanged(this, null);
            return administrator;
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

        public List<string> GetStationNames()
        {
            return Service.GetStationNames();
        }

        /// <summary>
        /// Against a 1.0 server it returns Guid.Empty without calling the server, and it returns
        /// null when the call fails. Before the first channel, serviceVersion is null and the call
        /// is attempted.
        /// </summary>
        public Guid? GetHostId()
        {
            if (serviceVersion == SERVICE_DEFAULT_VERSION)
            {
                return Guid.Empty;
            }

            try
            {
                return Service.GetHostId();
            }
            catch(Exception ex)
            {
                LogError("GetHostId",ex);
                return null;
            }
        }
        /// <summary>
        /// Returns null both for a 1.0 server and when the call fails.
        /// </summary>
        public string GetServiceEndpoint(string serviceName) 
        {
            if (serviceVersion == SERVICE_DEFAULT_VERSION)
            {
                return null;
            }

            try
            {
                return Service.GetServiceEndpoint(serviceName);
            }
            catch(Exception ex)
            {
                LogError("GetServiceEndpoint", ex);
                return null;
            }
        }
        #endregion

        #region IWcfClientProxy Members

        /// <summary>
        /// Version negotiation goes through the channel in CreateChannel, not through this proxy.
        /// </summary>
        public Version QueryContractVersion(System.Version clientVersion)
        {
            throw new NotSupportedException("This operation is for internal use and should not be called directly!");
        }

        /// <summary>
        /// Hides the base Open, as Close does below; the connection lifetime is managed by
        /// Initialize and Shutdown. The hiding takes effect only when called through this type.
        /// </summary>
        public new void Open()
        {
            throw new InvalidOperationException("Cannot call Open directly on Component Service");
        }

        public new void Close()
        {
            throw new InvalidOperationException("Cannot call Close directly on Component Service");
        }

        #endregion

        protected virtual void OnIsAdministratorChanged()
        {
            IsAdministratorChanged(this, null);
        }

        /// <summary>
        /// Opens a channel and asks the server for its contract version, offering 2.0. A server
        /// without that operation throws ActionNotSupportedException. The channel is then built
        /// again and opened, and 1.0 is assumed. If the base leaves Service null, no version is
        /// set.
        /// </summary>
        protected override void CreateChannel()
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
                {
                    return;
                }

                Service.Open();

                serviceVersion = SERVICE_DEFAULT_VERSION;
            }
            
        }

        /// <summary>
        /// Uses this instance as the callback target, so server notifications reach
        /// OnComponentAdded and the other callback methods. Relies on the settings and path stored
        /// by StartUp.
        /// </summary>
        protected override void CreateChannelFactory()
        {
            ChannelFactory = new DuplexChannelFactory<IComponentService, IComponentServiceCallback>(
                this,
                WcfCommonSettings.NetTcpBinding(),
                    WcfCommonSettings.ClientBaseUrl(settings.Host, settings.InstanceId) + path
                );
            SetNetworkCredentials(settings.UserName, settings.Password, settings.Domain);
        }

        /// <summary>
        /// Example: after Initialize, the first run sees Connecting, creates the channel, probes
        /// with GetComponentVersion(Guid.Empty) and becomes Connected. Later runs skip
        /// CreateChannel and only probe. A failed connection probe sets Connecting again, so the
        /// channel is rebuilt five seconds later.
        /// </summary>
        private void OnActiveTimer(object state)
        {
            lock (serviceLock)
            {
                try
                {
                    if (!Initialized || ConnectionState == ConnectionState.Disconnecting || ConnectionState == ConnectionState.Disconnected)
                    {
                        return;
                    }

                    if (ConnectionState == ConnectionState.Connecting)
                    {
                        logger.LogMessage("ComponentClientService connecting to " + serverUrl + " ...", LogMessageType.Information);
                        CreateChannel();
                    }

                    if (!HandleAsyncResult(() => Service.GetComponentVersion(Guid.Empty)))
                    {
                        return;
                    }

                    if(serviceVersion < SERVICE_CLIENT_VERSION)
                    {
                        return;
                    }

                    var stationManagerClientVersion = Service.GetComponentVersion(STATION_MANAGER_CLIENT_ID);
                    // Example: with 2.3 stored, a server reporting 2.3 stops here. A server
                    // reporting 2.4 has 2.4 stored and passed to the updater once.
                    if (lastStationManagerClientVersion >= stationManagerClientVersion)
                    {
                        return;
                    }

                    lastStationManagerClientVersion = stationManagerClientVersion;

                    var stationManagerClientPath = Service.GetComponentUri(STATION_MANAGER_CLIENT_ID);
                    updater.CheckForUpdate(stationManagerClientVersion, stationManagerClientPath);
                }
                catch (System.ServiceModel.Security.SecurityNegotiationException ex)
                {
                    logger.LogMessage("An exception occurred: cannot create channel due to SecurityNegotiationException. Check your server credentials, they are probably wrong.", LogMessageType.Error, ex);
                }
                catch (EndpointNotFoundException)
                {
                    logger.LogMessage("Could not communicate with the ComponentClientService at " + serverUrl + ". The service might not be running or is still starting up.");
                }
                catch (Exception ex)
                {
                    logger.LogMessage("An exception occured", LogMessageType.Error, ex);
                    // Passes unexpected errors to the base class handler.
                    OnExceptionOccurred(ex);
                }
                finally
                {
                    // Runs after every path, including the early returns, and schedules one more
                    // run after RECONNECT_DELAY seconds.
                    keepAliveTimer.Change(TimeSpan.FromSeconds(RECONNECT_DELAY), TimeSpan.Zero);
                }
            }
        }

        private void LogError(string methodName, Exception ex)
        {
            logger.LogMessage(string.Format("Call to {0} on componentService Failed.", methodName), LogMessageType.Error, ex);
        }
    }
}
