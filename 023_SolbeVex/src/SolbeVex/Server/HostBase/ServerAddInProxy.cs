/*
 * Wraps one server add-in in a remotable object. It loads the add-in through AddInLoader and
 * initializes it with a nested host proxy that answers its requests for endpoints, stations and
 * settings. The add-in's log messages, client add-in changes and mounts-state changes are
 * republished as this object's own events. Load and Unload are serialized by loadLock, while the
 * client add-in map and saved settings are guarded by syncRoot. Unload stops the add-in, detaches
 * the forwarded events, unloads it and then reports every tracked client add-in as removed.
 */
namespace SolbeVex.Server.HostBase
{
    using SolbeVex.Common;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Logging.Logger;
    using System.Collections.Generic;
    using SolbeVex.Common.Performance;
    using SolbeVex.Component.Server.AddIn.HostViews;
    using SolbeVex.Component.Server.AddIn.HostViews.Data;
    using SolbeVex.Server.HostBase.Settings;
    using System;
    using System.AddIn.Hosting;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Remoting.Lifetime;
    using System.Threading;

    [DebuggerDisplay("Name = {Name} Version = {Version} Guid = {Id}")]
    public partial class ServerAddInProxy : MarshalByRefObject
    {
        #region Fields

        private readonly ServerAddInSettings addInSettings;
        private readonly ServerAddInLoaderSettings addInLoaderSettings;
        private readonly ILogger logger;

        /// <summary>
        /// Limit passed to the timed Invoke of the add-in's Initialize call in Load.
        /// </summary>
        private readonly TimeSpan ACTION_TIMEOUT = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A -1 ms period given to Timer.Change disables repetition, so an armed timer fires once.
        /// </summary>
        private readonly TimeSpan NEVER = TimeSpan.FromMilliseconds(-1);
        /// <summary>
        /// Two locks keep client add-in and setting updates (syncRoot) from waiting on a load or
        /// unload (loadLock). The one exception is Unload's final clearing of the client list,
        /// which takes syncRoot while holding loadLock.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly object loadLock = new object();

        #endregion

        #region Local Variables

        private Timer problemTimer;
        private Timer errorTimer;
        private PerformanceMonitor performanceMonitor;
        private ServerAddInView addInView;
        private ServerHostProxy hostProxy;
        private IServerHost host;
        private AddInStatus lastStatus;
        private AddInLoader<ServerAddInView> serverAddInLoader;
        /// <summary>
        /// Client add-ins reported by the add-in, keyed by Id; read and written only under
        /// syncRoot.
        /// </summary>
        private Dictionary<Guid, ClientAddInInfo> clientAddIns = new Dictionary<Guid, ClientAddInInfo>();
        /// <summary>
        /// Values the add-in saved through the host proxy, kept apart from values served by
        /// GetSettingDelegate.
        /// </summary>
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event EventHandler TimeoutElapsed = delegate { };
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = delegate { };
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = delegate { };
        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = delegate { };

        #endregion

        #region Constructor

        public ServerAddInProxy(ServerAddInSettings addInSettings, ServerAddInLoaderSettings addInLoaderSettings, AddInLoader<ServerAddInView> serverAddInLoader, IServerHost host, ILogger logger)
        {
            // No due time is given, so both timers start disarmed. They share OnTimerElapsed, so
            // either one expiring raises TimeoutElapsed.
            this.problemTimer = new Timer(OnTimerElapsed);
            this.errorTimer = new Timer(OnTimerElapsed);
            this.addInSettings = addInSettings;
            this.addInLoaderSettings = addInLoaderSettings;
            this.serverAddInLoader = serverAddInLoader;
            this.logger = logger;
            this.host = host;
        }

        #endregion

        #region Public Properties

        public string PerformanceSnapshot
        {
            get
            {
                return performanceMonitor == null ? null : performanceMonitor.GetPerformanceSnapshot();
            }
        }

        public Guid Id { get { return addInSettings.Id; } }

        public bool IsSupplierOfMountsState { get; private set; }
        public string Name { get { return addInSettings.Name; } }

        public Version Version { get { return addInSettings.Version; } }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while handlers change
        /// the dictionary.
        /// </summary>
        public ClientAddInInfo[] ClientAddIns
        {
            get
            {
                lock (syncRoot)
                {
                    return clientAddIns.Values.ToArray();
                }
            }
        }

        public bool IsLoaded
        {
            get
            {
                return AddInView != null;
            }
        }

        /// <summary>
        /// Supplied by the owner. The host proxy calls it without a null check whenever the add-in
        /// asks for a setting, so it must be assigned before Load.
        /// </summary>
        public Func<string, string, string> GetSettingDelegate { get; set; }

        #endregion

        #region Private Properties

        private ServerAddInView AddInView
        {
            get
            {
                return addInView;
            }
            set
            {
                if (addInView == value)
                    return;

                addInView = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// In .NET Remoting a zero initial lease time means the lease never expires, keeping this
        /// object alive for remote callers.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (ILease)base.InitializeLifetimeService();
            if (lease != null)
                lease.InitialLeaseTime = TimeSpan.Zero;
            return lease;
        }

        /// <summary>
        /// Steps run in order: the loader returns the view, Initialize runs with a fresh host proxy
        /// under the 30-second limit, and only then are the view's events attached. Messages raised
        /// during Initialize are therefore not forwarded. If Initialize or a later step throws,
        /// AddInView stays set, so IsLoaded reports true and Unload can still tear the add-in down.
        /// The performance monitor watches the process id reported by the add-in's controller.
        /// </summary>
        public void Load()
        {
            lock (loadLock)
            {
                hostProxy = new ServerHostProxy(this);
                logger.LogMessage("Loading AddIn {0} {1} ({2})", addInSettings.Name, addInSettings.Version, addInSettings.Id);

                AddInView = serverAddInLoader.Load(addInSettings.Name, addInSettings.Version, addInSettings.DownloadUri);

                logger.LogMessage("Initializing AddIn " + addInSettings.Name + "...", LogMessageType.Information);
                Action initAddinAction = () => AddInView.Initialize(hostProxy, addInLoaderSettings.HostId, addInSettings.DownloadUri);
                initAddinAction.Invoke(ACTION_TIMEOUT);

                logger.LogMessage("Initialization of AddIn " + addInSettings.Name + " complete.", LogMessageType.Information);

                AddInView.MessageLogged += OnAddInViewMessageLogged;
                AddInView.ClientAddInAdded += OnAddInViewClientAddInAdded;
                AddInView.ClientAddInRemoved += OnAddInViewClientAddInRemoved;
                AddInView.MountsStateHasChanged += OnAddInViewMountsStateHasChanged;

                var addInController = AddInController.GetAddInController(AddInView);
                performanceMonitor = new PerformanceMonitor(addInController.AddInEnvironment.Process.ProcessId);
            }
        }

        /// <summary>
        /// Does nothing when no view is loaded. The finally block detaches handlers, unloads the
        /// add-in and clears client add-ins even if Stop throws. The Stop exception then propagates
        /// after that cleanup.
        /// </summary>
        public void Unload()
        {
            lock (loadLock)
            {
                if (AddInView == null)
                {
                    return;
                }

                // Null-conditional because Unload can follow a Load that failed before the monitor
                // was created.
                performanceMonitor?.Dispose();

                try
                {
                    Stop();
                }
                finally
                {
                    AddInView.MessageLogged -= OnAddInViewMessageLogged;
                    AddInView.ClientAddInAdded -= OnAddInViewClientAddInAdded;
                    AddInView.ClientAddInRemoved -= OnAddInViewClientAddInRemoved;
                    AddInView.MountsStateHasChanged -= OnAddInViewMountsStateHasChanged;

                    logger.LogMessage("Unloading AddIn {0} {1} ({2})", addInSettings.Name, addInSettings.Version, addInSettings.Id);
                    serverAddInLoader.Unload(AddInView);
                    AddInView = null;

                    // Runs after the view is released and raises ClientAddInRemoved for every
                    // tracked client add-in.
                    ClearClientAddIns();
                }
            }
        }

        /// <summary>
        /// Returns null for a name that was never saved.
        /// </summary>
        public string GetSetting(string settingName)
        {
            lock (syncRoot)
            {
                string value;
                settings.TryGetValue(settingName, out value);
                return value;
            }
        }

        private void SaveSetting(string settingName, string value)
        {
            lock (syncRoot)
            {
                settings[settingName] = value;
            }
        }

        /// <summary>
        /// Requires a loaded add-in; with no view this dereferences null.
        /// </summary>
        public IEnumerable<string> GetLogFiles(DateTime startTime, DateTime endTime)
        {
            return AddInView.GetLogFiles(startTime, endTime);
        }

        /// <summary>
        /// Handlers run while syncRoot is held. A handler on the same thread re-enters the lock and
        /// still sees the entries, because the dictionary is cleared only after the loop.
        /// </summary>
        private void ClearClientAddIns()
        {
            var e = ClientAddInRemoved;
            if (e == null)
                return;

            lock (syncRoot)
            {
                foreach (var clientAddIn in clientAddIns.Values)
                {
                    e(this, new ClientAddInInfoEventArgs(clientAddIn));
                }
                clientAddIns.Clear();
            }
        }
        #endregion

        #region Event Handlers

        private void OnAddInViewHeartbeat(object sender, AddInStatusEventArgs e)
        {
            if (e.Status != lastStatus)
            {
                logger.LogMessage("AddIn {0} Status changed - Last: {1}, Current: {2}", addInSettings.Name, lastStatus, e.Status);
                lastStatus = e.Status;
            }

            if (e.Status == AddInStatus.Error)
            {
                logger.LogMessage("AddIn {0} reported Error state ({1})", LogMessageType.Warning, addInSettings.Name, addInSettings.Id);
                return;
            }

            errorTimer.Change(addInLoaderSettings.ErrorTimeout, NEVER);

            if (e.Status == AddInStatus.Problem)
            {
                logger.LogMessage("AddIn {0} reported Problem state ({1})", LogMessageType.Warning, addInSettings.Name, addInSettings.Id);
                return;
            }

            problemTimer.Change(addInLoaderSettings.ProblemTimeout, NEVER);
        }

        private void OnAddInViewMessageLogged(object sender, LogMessageEventArgs e)
        {
            logger.LogMessage(e.Message, e.Type, e.Exception);
        }

        /// <summary>
        /// Duplicate Ids are ignored, so subscribers hear of each client add-in once. The event is
        /// raised outside the lock.
        /// </summary>
        private void OnAddInViewClientAddInAdded(object sender, ClientAddInInfoEventArgs e)
        {
            lock (syncRoot)
            {
                if (clientAddIns.ContainsKey(e.ClientAddIn.Id))
                    return;

                clientAddIns[e.ClientAddIn.Id] = e.ClientAddIn;
            }

            ClientAddInAdded(this, e);
        }

        /// <summary>
        /// Unknown Ids are ignored, so a removal is forwarded only for an entry that was tracked.
        /// </summary>
        private void OnAddInViewClientAddInRemoved(object sender, ClientAddInInfoEventArgs e)
        {
            lock (syncRoot)
            {
                if (!clientAddIns.ContainsKey(e.ClientAddIn.Id))
                    return;

                clientAddIns.Remove(e.ClientAddIn.Id);
            }

            ClientAddInRemoved(this, e);
        }

        /// <summary>
        /// Marks this add-in as a mounts-state supplier on the first such event; Unload does not
        /// reset the flag.
        /// </summary>
        private void OnAddInViewMountsStateHasChanged(object sender, MountsStateEventArgs e)
        {
            IsSupplierOfMountsState = true;

            MountsStateHasChanged(this, e);
        }

        /// <summary>
        /// Runs on a thread-pool thread as a Timer callback, so TimeoutElapsed handlers do too.
        /// </summary>
        private void OnTimerElapsed(object o)
        {
            logger.LogMessage("AddIn {0} has reported an erroneous state for too long - ({1})", LogMessageType.Warning, addInSettings.Name, addInSettings.Id);
            TimeoutElapsed(this, EventArgs.Empty);
        }

        private void OnStationsChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                this.hostProxy?.OnStationsChanged();
            }
            catch (Exception ex)
            {
                logger.LogMessage("AddIn {0} failed while reporting station changes ({1})", LogMessageType.Error, ex, addInSettings.Name, addInSettings.Id);
            }
        }

        #endregion

        #region Nested Type -- ServerHostProxy

        /// <summary>
        /// Host object handed to the add-in in Initialize. Each member forwards to the owning
        /// proxy, to its IServerHost, or to its settings objects.
        /// </summary>
        class ServerHostProxy : ServerHostBase
        {
            ServerAddInProxy serverAddIn;

            public ServerHostProxy(ServerAddInProxy serverAddIn)
            {
                this.serverAddIn = serverAddIn;
            }

            public override string GetServiceEndpoint(string serviceName)
            {
                return serverAddIn.host.GetServiceEndpoint(serviceName);
            }

            public override string GetSetting(string addInName, string settingName)
            {
                return serverAddIn.GetSettingDelegate(addInName, settingName);
            }

            /// <summary>
            /// Saved values go to the owning proxy's dictionary and can be read through its public
            /// GetSetting. Reads from the add-in go through GetSettingDelegate instead.
            /// </summary>
            public override void SaveSetting(string settingName, string value)
            {
                serverAddIn.SaveSetting(settingName, value);
            }

            public override IEnumerable<StationInfo> GetStations()
            {
                return serverAddIn.host.GetStations();
            }

            public override Guid HostId { get { return serverAddIn.addInLoaderSettings.HostId; } }
            public override string StorageDirectory { get { return serverAddIn.addInSettings.StorageDirectory; } }

            /// <summary>
            /// Lets the owning proxy trigger the base class's RaiseStationsChanged.
            /// </summary>
            public void OnStationsChanged()
            {
                RaiseStationsChanged();
            }
        }

        #endregion
    }
}
