/*
 * Represents one station manager server to the client. It opens and closes the component-service
 * connection, and it starts, stops and restarts the remote Windows service through the admin
 * helper. It also turns component and stream events into add-in changes and observable state.
 * Connect, Disconnect, admin tasks and the status query all take taskLock, so only one runs at a
 * time, and IsExecutingTask is true while one does. A one-second timer polls whether the service
 * is running and sets ServiceState, while connection-state events set ServiceState, StreamingState
 * and the connected flag.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Client.HostBase.Core;
using SolbeVex.Client.HostBase.Core.AddInEventArgs;
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.Security;
using StationManagerCommonLibs.StationManagerClient;
using StationManagerCommonLibs.WcfServices;
using StationManagerCommonLibs.WcfServices.Events;

namespace SolbeVex.StationManagerClient.Core
{
    public class Server : PropertyChangedNotifier, IDisposable
    {
        /// <summary>
        /// Source of connection state, host id, endpoints, station names and component and stream
        /// events; Connect initializes it and Disconnect shuts it down.
        /// </summary>
        private readonly ComponentClientService componentService;
        /// <summary>
        /// Watches ClientAddInsManager for ClientAddIns changes so they are re-raised as this
        /// object's own ClientAddIns change; unregistered in Dispose.
        /// </summary>
        private readonly PropertyChangedListener<ClientAddInsManager> clientAddInsChanged;
        private readonly ClientAddInLoaderSettings loaderSettings;

        private readonly ILogger logger;
        /// <summary>
        /// Guards only the isMonitortingServiceStatus flag, so overlapping timer callbacks can tell
        /// that a query is already running.
        /// </summary>
        private readonly object serviceStatusMonitorLock = new object();
        /// <summary>
        /// Held by Connect, Disconnect, ExecuteTask and QueryServiceStatus, so admin tasks,
        /// connection changes and status polls never overlap.
        /// </summary>
        private readonly object taskLock = new object();
        /// <summary>
        /// Connection state seen at the previous ConnectionStateChanged event; compared against it
        /// to detect leaving the Connected state.
        /// </summary>
        private ConnectionState connectionState;
        private bool isExecutingTask;
        private bool isMonitortingServiceStatus;
        /// <summary>
        /// Set after a failed status query so that repeated failures on each one-second tick are
        /// logged once; cleared by a successful query or when ServiceState leaves Disconnected.
        /// </summary>
        private bool queryServiceStatusFailed;
        private ServiceState serviceState;
        private Timer serviceStatusMonitorTimer;
        /// <summary>
        /// -1 means the count is unknown; OnStreamStatusChanged treats -1 in either count as
        /// StreamingState.Unknown.
        /// </summary>
        private int streamingMounts = -1;
        private StreamingState streamingState;
        private int totalMounts = -1;

        /// <summary>
        /// Builds the add-in manager, the listener and the polling timer and hooks the component
        /// service events; no connection is made until Connect is called.
        /// </summary>
        public Server(AttributeManager attributeManager, Dispatcher dispatcher, ClientUpdater updater,
                      StationManagerAdminHelperProxy adminHelper, ILogger logger)
        {
            AdminHelper = adminHelper;
            ServerData = new ServerData();
            componentService = new ComponentClientService(updater, logger.GetLogger());
            StationNames = new string[] {};
            this.logger = logger;

            // Add-ins are loaded from the common directory and cached in its bin subfolder.
            loaderSettings = new ClientAddInLoaderSettings
                {
                    AddInsBasePath = GlobalConfig.CommonDir,
                    AddInsCachePath = Path.Combine(GlobalConfig.CommonDir, "bin"),
                    DownloadTimeout = GlobalConfig.DownloadTimeout
                };
            ClientAddInsManager = new ClientAddInsManager(attributeManager, dispatcher, loaderSettings, logger.GetLogger());

            // Only the manager's ClientAddIns property is handled; OnAddInsChanged re-raises it so
            // bindings to this object's ClientAddIns refresh.
            clientAddInsChanged = new PropertyChangedListener<ClientAddInsManager>(ClientAddInsManager);
            clientAddInsChanged.Handle("ClientAddIns", OnAddInsChanged);
            clientAddInsChanged.Register(ClientAddInsManager);

            // Polling starts one interval after construction, on a thread-pool thread, and repeats
            // every second until Dispose; ticks run whether or not Connect has been called, and
            // QueryServiceStatus decides whether to query.
            serviceStatusMonitorTimer = new Timer(OnMonitorServiceStatus, null, ServiceStatusMonitoringInterval,
                                                  ServiceStatusMonitoringInterval);

            // Only ServerName changes are forwarded to the component service; the component
            // service events drive the connection, add-in and stream state below.
            ServerData.PropertyChanged += OnServerDataChanged;
            componentService.ConnectionStateChanged += OnConnectionStateChanged;
            componentService.ComponentAdded += OnComponentAdded;
            componentService.ComponentRemoved += OnComponentRemoved;
            componentService.StreamStatusChanged += OnStreamStatusChanged;
        }

        public bool IsComponentServiceConnected { get; private set; }

        /// <summary>
        /// Null while not connected, so the component service is asked for the host id only over a
        /// live connection.
        /// </summary>
        public Guid? HostId
        {
            get
            {
                if (IsComponentServiceConnected == false)
                {
                    return null;
                }
                return componentService.GetHostId();
            }
        }

        public ServerData ServerData { get; private set; }
        public string[] StationNames { get; private set; }

        public ClientAddInsManager ClientAddInsManager { get; private set; }
        public StationManagerAdminHelperProxy AdminHelper { get; private set; }

        /// <summary>
        /// Asked of the component service on each read, not cached; OnComponentAdded passes a
        /// lambda over it so add-ins get the current answer.
        /// </summary>
        public virtual bool IsAdministrator
        {
            get { return componentService.IsAdministrator(); }
        }

        /// <summary>
        /// Local hosts never need credentials. Otherwise authentication is needed unless both user
        /// name and password are remembered and both are non-empty; for example, remembering both
        /// with an empty password still returns true.
        /// </summary>
        public bool AuthenticationRequired
        {
            get
            {
                if (ServerData.IsLocalHost)
                {
                    return false;
                }
                return (ServerData.RememberUserName == false) ||
                       (ServerData.RememberPassword == false) ||
                       (ServerData.Password.Length == 0) ||
                       (string.IsNullOrEmpty(ServerData.UserName));
            }
        }

        /// <summary>
        /// Raises a change only when the value flips; each operation holding taskLock sets it true
        /// and back to false.
        /// </summary>
        public bool IsExecutingTask
        {
            get { return isExecutingTask; }
            set
            {
                if (isExecutingTask == value)
                {
                    return;
                }
                isExecutingTask = value;
                RaisePropertyChanged("IsExecutingTask");
            }
        }

        public StreamingState StreamingState
        {
            get { return streamingState; }
            private set
            {
                if (streamingState == value)
                {
                    return;
                }
                streamingState = value;
                RaisePropertyChanged("StreamingState");
            }
        }

        /// <summary>
        /// Each real change is logged and raised. Leaving Disconnected clears
        /// queryServiceStatusFailed, so the first failed query after reconnecting is logged again.
        /// </summary>
        public ServiceState ServiceState
        {
            get { return serviceState; }
            private set
            {
                if (serviceState == value)
                {
                    return;
                }
                logger.LogMessage("Server " + ServerData.ServerName + " ServiceState changed to " + value,LogMessageType.Debug);
                if (serviceState == ServiceState.Disconnected)
                {
                    queryServiceStatusFailed = false;
                }
                serviceState = value;
                RaisePropertyChanged("ServiceState");
            }
        }

        /// <summary>
        /// Read live from the component service; the connectionState field serves only change
        /// detection.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get { return componentService.ConnectionState; }
        }

        /// <summary>
        /// Initialised with empty delegates so raising them needs no null check.
        /// </summary>
        public event EventHandler<ClientAddInEventArgs> ClientAddInAdded = delegate { };
        public event EventHandler<ClientAddInEventArgs> ClientAddInRemoved = delegate { };

        public ClientAddInProxy[] ClientAddIns
        {
            get { return ClientAddInsManager.ClientAddIns; }
        }

        /// <summary>
        /// Raises a change only when the count changes; -1 marks it unknown.
        /// </summary>
        public int StreamingMounts
        {
            get { return streamingMounts; }
            set
            {
                if (streamingMounts == value)
                {
                    return;
                }
                streamingMounts = value;
                RaisePropertyChanged("StreamingMounts");
            }
        }

        public int TotalMounts
        {
            get { return totalMounts; }
            set
            {
                if (totalMounts == value)
                {
                    return;
                }
                totalMounts = value;
                RaisePropertyChanged("TotalMounts");
            }
        }

        /// <summary>
        /// Disconnects first if the component service reports any state other than Disconnected,
        /// then detaches the add-in listener, disposes ServerData and stops the status timer;
        /// nulling the timer lets a second call skip it.
        /// </summary>
        public void Dispose()
        {
            if (ConnectionState != ConnectionState.Disconnected)
            {
                Disconnect();
            }

            clientAddInsChanged.Unregister();
            ServerData.Dispose();

            if (serviceStatusMonitorTimer != null)
            {
                serviceStatusMonitorTimer.Dispose();
                serviceStatusMonitorTimer = null;
            }
        }

        /// <summary>
        /// Returns null while not connected instead of asking the component service for the
        /// endpoint of serviceName.
        /// </summary>
        public string GetServiceUrl(string serviceName)
        {
            if (IsComponentServiceConnected == false)
            {
                return null;
            }
            return componentService.GetServiceEndpoint(serviceName);
        }

        public event EventHandler<ServerEventArgs> ComponentServiceStarted = delegate { };

        /// <summary>
        /// Both the first delay and the period of the status polling timer.
        /// </summary>
        public static readonly TimeSpan ServiceStatusMonitoringInterval = TimeSpan.FromSeconds(1);

        #region operations

        /// <summary>
        /// Sets ServiceState to Starting at once, then runs the admin call on a background thread;
        /// a later successful status poll replaces Starting with Started, Stopped or Unknown.
        /// </summary>
        public void StartWindowsService()
        {
            logger.LogMessage(string.Format("Server {0}: Starting service...", ServerData.ServerName),LogMessageType.Debug);
            ServiceState = ServiceState.Starting;
            ExecuteTaskAsync(() => AdminHelper.StartService(GetCredentials(), ServerData.ActualServerAddress));
        }

        /// <summary>
        /// Shows Restarting until a status poll after the background restart call reports the real
        /// state.
        /// </summary>
        public void RestartWindowsService()
        {
            logger.LogMessage(string.Format("Server {0}: Restarting service...", ServerData.ServerName),LogMessageType.Debug);
            ServiceState = ServiceState.Restarting;
            ExecuteTaskAsync(() => AdminHelper.RestartService(GetCredentials(), ServerData.ActualServerAddress));
        }

        /// <summary>
        /// Shows Stopping until a status poll after the background stop call reports the real
        /// state.
        /// </summary>
        public void StopWindowsService()
        {
            logger.LogMessage(string.Format("Server {0}: Stopping service...", ServerData.ServerName),LogMessageType.Debug);
            ServiceState = ServiceState.Stopping;
            ExecuteTaskAsync(() => AdminHelper.StopService(GetCredentials(), ServerData.ActualServerAddress));
        }

        /// <summary>
        /// Throws when a remote server lacks stored credentials; a local host connects with no user
        /// name or password and the stored domain.
        /// </summary>
        public void Connect()
        {
            if (AuthenticationRequired)
            {               
                throw new InvalidOperationException("A username and password must be provided to connect to the server.");
            }

            if (ServerData.IsLocalHost)
            {
                Connect(null, null, ServerData.DomainName);
            }

            Connect(ServerData.UserName, ServerData.Password, ServerData.DomainName);
        }

        /// <summary>
        /// Under taskLock, returns without change when the component service is already
        /// initialized. A null password becomes an empty SecureString before encryption into the
        /// WCF settings, while the add-in manager receives the address and credentials exactly as
        /// passed.
        /// </summary>
        public void Connect(string userName, System.Security.SecureString password, string domainName)
        {
            lock (taskLock)
            {
                try
                {
                    IsExecutingTask = true;

                    if (componentService.Initialized)
                    {
                        return;
                    }
                    logger.LogMessage("Connecting to server " + ServerData.ServerName + " (" + ServerData.ActualServerAddress + ")...",LogMessageType.Debug);
                    var settings = BuildWcfSettings(userName, password ?? new System.Security.SecureString(), domainName);
                    // IsComponentServiceConnected is set by the ConnectionStateChanged handler,
                    // not here.
                    componentService.Initialize(settings);

                    var settingsClient = new ClientServerSettings() { 
                        Address = ServerData.ActualServerAddress, 
                        UserName = userName, 
                        Password = password, 
                        DomainName = domainName
                    };

                    ClientAddInsManager.ServerSettings = settingsClient;
                }
                finally
                {
                    IsExecutingTask = false;
                }
            }
        }

        /// <summary>
        /// Under taskLock, does nothing when the component service is not initialized; otherwise
        /// shuts it down, and state updates arrive through the ConnectionStateChanged handler.
        /// </summary>
        public void Disconnect()
        {
            lock (taskLock)
            {
                try
                {
                    IsExecutingTask = true;

                    if (componentService.Initialized == false)
                    {
                        return;
                    }
                    logger.LogMessage("Disconnecting from server " + ServerData.ServerName + " (" + ServerData.ActualServerAddress + ")...",LogMessageType.Debug);
                    componentService.Shutdown();
                    logger.LogMessage("Disconnection from server " + ServerData.ServerName + " (" + ServerData.ActualServerAddress + ") complete.",LogMessageType.Debug);
                }
                finally
                {
                    IsExecutingTask = false;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the last fetched names; false before any refresh,
        /// since StationNames starts empty.
        /// </summary>
        public bool ContainsStation(string stationName)
        {
            return StationNames.Contains(stationName);
        }

        /// <summary>
        /// Runs on the calling thread. A null result leaves the old names in place, and any
        /// exception is logged while the old names stay.
        /// </summary>
        public void BeginRefreshStationNames()
        {
            try
            {
                var names = componentService.GetStationNames();
                if (names == null)
                {
                    return;
                }
                StationNames = names.ToArray();
                RaisePropertyChanged("StationNames");
            }
            catch (Exception ex)
            {
                logger.LogMessage("Could not refresh station names.", LogMessageType.Error, ex);
            }
        }

        #region Helpers

        /// <summary>
        /// Null for a local host; otherwise the stored user name, encrypted password and domain are
        /// passed to the admin helper.
        /// </summary>
        private UserCredentials GetCredentials()
        {
            return ServerData.IsLocalHost
                       ? null
                       : new UserCredentials
                             {
                                 Username = ServerData.UserName,
                                 EncryptedPassword = ServerData.EncryptedPassword,
                                 Domain = ServerData.DomainName
                             };
        }

        /// <summary>
        /// Runs ExecuteTask on a thread-pool thread through the delegate's BeginInvoke and returns
        /// at once; with no completion callback, progress shows only through IsExecutingTask and
        /// later status polls.
        /// </summary>
        private void ExecuteTaskAsync(Action task)
        {
            new Action<Action>(ExecuteTask).BeginInvoke(task, null /* callback */, null /* state */);
        }

        /// <summary>
        /// Holds taskLock for the whole task and resets IsExecutingTask in finally, so the flag
        /// clears even if the task throws.
        /// </summary>
        private void ExecuteTask(Action task)
        {
            lock (taskLock)
            {
                try
                {
                    IsExecutingTask = true;
                    task();
                }
                finally
                {
                    IsExecutingTask = false;
                }
            }
        }

        /// <summary>
        /// Carries the server address and encrypted credentials for Initialize; the password must
        /// be non-null, which Connect ensures.
        /// </summary>
        private WcfClientSettings BuildWcfSettings(string userName, System.Security.SecureString password, string domainName)
        {
            WcfClientSettings settings = new WcfClientSettings
                                             {
                                                 InstanceId = Guid.Empty,
                                                 Host = ServerData.ActualServerAddress,
                                                 UserName = userName,
                                                 Password = password.Encrypt(),
                                                 Domain = domainName,
                                             };
            return settings;
        }

        /// <summary>
        /// Called when the component service reports Connected: marks the connection, fetches
        /// station names, then raises ComponentServiceStarted.
        /// </summary>
        private void HandleComponentServiceConnected()
        {
            IsComponentServiceConnected = true;
            logger.LogMessage("Connection with server " + ServerData.ServerName + " (" + ServerData.ActualServerAddress + ") complete.",LogMessageType.Debug);

            BeginRefreshStationNames();
            ComponentServiceStarted(this, new ServerEventArgs(this));
        }

        /// <summary>
        /// Runs on any change away from Connected. Clears the flag, logs a lost connection only
        /// when the service is now reconnecting, removes all add-ins and reports -1 counts, which
        /// makes StreamingState Unknown.
        /// </summary>
        private void HandleComponentServiceDisconnected()
        {
            IsComponentServiceConnected = false;
            if (componentService.ConnectionState == ConnectionState.Connecting)
            {
                logger.LogMessage("Connection with server " + ServerData.ServerName + " (" + ServerData.ActualServerAddress + ") was lost. Removing client addins.",LogMessageType.Debug);
            }
            ClientAddInsManager.RemoveAllClientAddIns();
            OnStreamStatusChanged(this, new StreamStatusEventArgs(-1, -1));
        }

        /// <summary>
        /// Skips the poll when credentials are missing or the server is disconnected. A null from
        /// IsRunning maps to Unknown; any exception also gives Unknown and is logged only if the
        /// previous poll did not fail.
        /// </summary>
        private void QueryServiceStatus()
        {
            lock (taskLock)
            {
                try
                {
                    if (AuthenticationRequired || ServiceState == ServiceState.Disconnected)
                    {
                        return;
                    }
                    if (isExecutingTask)
                    {
                        return;
                    }

                    var helper = new ServiceHelper(ServerData.IsLocalHost, ServerData.ActualServerAddress,"SolbeVex Station Manager");
                    
                    bool? isRunning;
                    if (ServerData.IsLocalHost)
                    {
                        isRunning = helper.IsRunning;
                    }
                    else
                    {                        
                        // On a remote host the service check runs as the stored user on the actual
                        // domain.
                        using (new Impersonator(ServerData.UserName, ServerData.Password,ServerData.ActualDomainName))
                        {
                            isRunning = helper.IsRunning;
                        }
                    }

                    if (isRunning != null)
                    {
                        ServiceState = isRunning.Value
                                            ? ServiceState.Started
                                            : ServiceState.Stopped;
                    }
                    else
                    {
                        ServiceState = ServiceState.Unknown;
                    }
                    queryServiceStatusFailed = false;
                }
                catch (Exception e)
                {
                    if (queryServiceStatusFailed == false)
                    {
                        logger.LogMessage("An exception occurred querying Service status: " + e.Message,LogMessageType.Error);                        
                    }
                    ServiceState = ServiceState.Unknown;
                    queryServiceStatusFailed = true;
                }
            }
        }

        #endregion

        #endregion

        #region events

        protected virtual void OnClientAddInAdded(ClientAddInProxy clientAddIn)
        {
            ClientAddInAdded(this, new ClientAddInEventArgs(clientAddIn));
        }

        protected virtual void OnClientAddInRemoved(ClientAddInProxy clientAddIn)
        {
            ClientAddInRemoved(this, new ClientAddInEventArgs(clientAddIn));
        }

        /// <summary>
        /// Timer callback. The flag taken under serviceStatusMonitorLock makes a tick return at
        /// once while an earlier tick is still querying, so slow queries never pile up.
        /// </summary>
        private void OnMonitorServiceStatus(object state)
        {
            lock (serviceStatusMonitorLock)
            {
                if (isMonitortingServiceStatus)
                {
                    return;
                }
                isMonitortingServiceStatus = true;
            }

            try
            {
                QueryServiceStatus();
            }
            finally
            {
                isMonitortingServiceStatus = false;
            }
        }

        /// <summary>
        /// Keeps the component service's server name in step with ServerData; other ServerData
        /// changes are ignored here.
        /// </summary>
        private void OnServerDataChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            switch (eventArgs.PropertyName)
            {
                case "ServerName":
                    componentService.ServerName = ServerData.ServerName;
                    break;
            }
        }

        /// <summary>
        /// A change away from Connected is handled as a disconnection, whatever the new state.
        /// Otherwise Connected completes the connection, Disconnected marks service and streaming
        /// Disconnected, and Connecting turns those Disconnected states into Unknown so status
        /// polling resumes. The new state is then cached and ConnectionState raised.
        /// </summary>
        private void OnConnectionStateChanged(object sender, EventArgs eventArgs)
        {
            if (connectionState == ConnectionState.Connected)
            {
                HandleComponentServiceDisconnected();
            }
            else
            {
                switch (componentService.ConnectionState)
                {
                    case ConnectionState.Connected:
                        HandleComponentServiceConnected();
                        break;
                    case ConnectionState.Disconnected:
                        ServiceState = ServiceState.Disconnected;
                        StreamingState = StreamingState.Disconnected;
                        break;
                    case ConnectionState.Connecting:
                        if (ServiceState == ServiceState.Disconnected)
                        {
                            ServiceState = ServiceState.Unknown;
                        }
                        if (StreamingState == StreamingState.Disconnected)
                        {
                            StreamingState = StreamingState.Unknown;
                        }
                        break;
                }
            }
            connectionState = componentService.ConnectionState;
            RaisePropertyChanged("ConnectionState");
        }

        /// <summary>
        /// Each component gets an add-in named after it with a UI suffix, so component X gives XUI;
        /// the lambda lets the add-in check administrator rights when it needs them.
        /// </summary>
        private void OnComponentAdded(object sender, ComponentAddedEventArgs eventArgs)
        {
            ClientAddInsManager.AddClientAddIn(
                eventArgs.InstanceId, eventArgs.Name + "UI", eventArgs.Version, eventArgs.Path, () => IsAdministrator);
        }

        private void OnComponentRemoved(object sender, ComponentRemovedEventArgs eventArgs)
        {
            ClientAddInsManager.RemoveClientAddIn(eventArgs.InstanceId);
        }

        /// <summary>
        /// Both counts are stored first. With both known, equal counts mean Streaming, zero
        /// streaming means NotStreaming and anything else PartiallyStreaming; -1 in either gives
        /// Unknown. For example, 4 of 4 is Streaming, 0 of 4 NotStreaming and 2 of 4
        /// PartiallyStreaming, while 0 of 0 counts as Streaming because equality is checked first.
        /// </summary>
        private void OnStreamStatusChanged(object sender, StreamStatusEventArgs eventArgs)
        {
            StreamingMounts = eventArgs.StreamingMounts;
            TotalMounts = eventArgs.TotalMounts;

            if ((eventArgs.TotalMounts != -1) && (eventArgs.StreamingMounts != -1))
            {
                if (eventArgs.TotalMounts == eventArgs.StreamingMounts)
                {
                    StreamingState = StreamingState.Streaming;
                }
                else if (eventArgs.StreamingMounts == 0)
                {
                    StreamingState = StreamingState.NotStreaming;
                }
                else
                {
                    StreamingState = StreamingState.PartiallyStreaming;
                }
            }
            else
            {
                StreamingState = StreamingState.Unknown;
            }
        }

        private void OnAddInsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            RaisePropertyChanged("ClientAddIns");
        }

        #endregion
    }
}
