/*
 * Keeps the server add-ins loaded by a ServerAddInsManager in line with the add-in list in
 * StationManagerConfig, and publishes the client add-in entries that clients fetch. Changes arrive
 * three ways: collection-change events on config.AddIns, version changes on single entries seen by
 * a property listener, and a 30-second supervisor timer that queues any configured add-in not yet
 * loaded. All three funnel into AddServerAddIn and RemoveServerAddIn, which treat two names
 * specially: the StationManager entry is never loaded or unloaded, and the station manager client
 * entry only replaces a locally held ClientAddInInfo. Start subscribes and starts supervising;
 * Stop undoes that and unloads every add-in.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Performance;
using SolbeVex.Common.Threading;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.Common.Observer;
using SolbeVex.Server.HostBase;
using SolbeVex.Server.HostBase.Settings;

namespace SolbeVex.StationManagerServer
{
    public class AddInsController
    {
        /// <summary>
        /// Version of the station manager client entry until the config supplies one; it also forms
        /// the default package path built in the constructor.
        /// </summary>
        private readonly Version CLIENT_DEFAULT_VERSION = new Version(4, 0, 0);
        private readonly TimeSpan PERFLOG_TIME = TimeSpan.FromMinutes(2.0);
        private readonly TimeSpan SUPERVISOR_TIME = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Created disabled in the constructor; Start schedules it and Stop disables it again.
        /// </summary>
        private readonly Timer supervisor;
        private readonly Timer performanceLogTimer;
        private PerformanceMonitor performanceMonitor;
        /// <summary>
        /// Fixed entry for the StationManager UI, always at index 0 of ClientAddIns and announced
        /// by Start.
        /// </summary>
        private ClientAddInInfo stationManagerClientAddInInfo;
        /// <summary>
        /// Entry for the station manager client, replaced as a whole object by
        /// RebuildStationManagerClientInfo when its configured version changes; it is not part of
        /// ClientAddIns.
        /// </summary>
        private ClientAddInInfo stationManagerClientInfo;
        private Guid hostId;
        private StationManagerConfig config;
        private readonly ILogger logger;
        private PropertyChangedCollectionListener<AddInConfig> addInListener;
        private ServerAddInsManager addInsManager;
        private IServerHost host;
        /// <summary>
        /// The delegates are held in fields so that they can be queued on the thread pool through
        /// BeginInvoke.
        /// </summary>
        private Action<AddInConfig> addServerAddIn;
        private Action<AddInConfig> removeServerAddIn;

        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = delegate
        {
        };

        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = delegate
        {
        };

        public event EventHandler<MountsStateEventArgs> MountsStateHasChanged = delegate
        {
        };

        public event EventHandler<EventArgs<AddInConfig>> StationManagerVersionChanged = delegate
        {
        };

        public AddInsController(StationManagerConfig config,
            Guid stationManagerInstanceId,
            Guid hostId,
            IServerHost host,
            ILogger logger)
        {
            this.config = config;
            this.logger = logger;
            this.hostId = hostId;
            this.host = host;
            performanceMonitor = new PerformanceMonitor(Process.GetCurrentProcess().Id);
            addServerAddIn = AddServerAddIn;
            removeServerAddIn = RemoveServerAddIn;
            addInListener = new PropertyChangedCollectionListener<AddInConfig>(this)
            {
                Async = true
            };
            // Only Version changes trigger a reload; PackageUri changes are ignored, so a new
            // package at the same version is not picked up by this listener.
            addInListener.Handle(AddInConfig.VersionProperty, (s, e) => AddInVersionChanged((AddInConfig) s));
            addInListener.Ignore(AddInConfig.PackageUriProperty);
            ServerAddInLoaderSettings loaderSettings = BuildLoaderSettings();
            addInsManager = new ServerAddInsManager(loaderSettings, this.host, logger.GetLogger());
            // The manager's events are re-raised with this controller as the sender.
            addInsManager.ClientAddInAdded += (s, e) => { ClientAddInAdded(this, e); };
            addInsManager.ClientAddInRemoved += (s, e) => { ClientAddInRemoved(this, e); };
            addInsManager.MountsStateHasChanged += (s, e) => { MountsStateHasChanged(this, e); };


            supervisor = new Timer(OnSupervisorTimerElapsed);
            performanceLogTimer = new Timer(OnPerformanceLog);
            // The performance log runs from construction on, every two minutes; Start and Stop do
            // not touch it.
            performanceLogTimer.Change(PERFLOG_TIME, PERFLOG_TIME);

            stationManagerClientAddInInfo = BuildStationManagerClientAddInInfo(stationManagerInstanceId);
            var packageUri =
                new Uri(config.DistFilesUri +
                        $"/distfiles/stationmanagerclient/{CLIENT_DEFAULT_VERSION}/StationManagerClient.alredor.gz");
            // Until the config names a client version, the client entry points at
            // {DistFilesUri}/distfiles/stationmanagerclient/4.0.0/StationManagerClient.alredor.gz.
            RebuildStationManagerClientInfo(CLIENT_DEFAULT_VERSION, packageUri);
        }

        private void OnPerformanceLog(object state)
        {
            // Logs one snapshot for this process, then one per loaded server add-in.
            logger.LogMessage("Station Manager Server: {0}", performanceMonitor.GetPerformanceSnapshot());

            foreach (var addInProxy in addInsManager.ServerAddIns)
            {
                logger.LogMessage("{0}: {1}", addInProxy.Name, addInProxy.PerformanceSnapshot);
            }
        }

        public ClientAddInInfo[] ClientAddIns
        {
            get
            {
                var clientAddIns = addInsManager.ClientAddIns;
                // Slot 0 holds the StationManager entry and the manager's entries follow, so three
                // loaded client add-ins give an array of four.
                var result = new ClientAddInInfo[clientAddIns.Length + 1];
                result[0] = stationManagerClientAddInInfo;
                clientAddIns.CopyTo(result, 1);
                return result;
            }
        }

        public void Start()
        {
            config.AddIns.CollectionChanged += AddInsCollectionChanged;
            addInListener.Register(config.AddIns);
            // The StationManager entry never comes from the manager, so its added event is raised
            // here; the first supervisor pass follows 30 seconds later and repeats every 30
            // seconds.
            ClientAddInAdded(this, new ClientAddInInfoEventArgs(stationManagerClientAddInInfo));
            supervisor.Change(SUPERVISOR_TIME, SUPERVISOR_TIME);
        }

        public void Stop()
        {
            // Supervision is stopped before unloading so that no further pass queues new loads
            // while add-ins are removed.
            supervisor.Change(-1, -1);
            config.AddIns.CollectionChanged -= AddInsCollectionChanged;
            addInListener.Unregister();
            addInsManager.RemoveAllServerAddIns();
        }

        public ClientAddInInfo GetClientAddInInfoOrDefault(Guid id)
        {
            // The two built-in entries are checked first because the manager does not hold them.
            if (id == stationManagerClientAddInInfo.Id)
            {
                return stationManagerClientAddInInfo;
            }
            if (id == stationManagerClientInfo.Id)
            {
                return stationManagerClientInfo;
            }
            return addInsManager.GetClientAddInInfoOrDefault(id);
        }

        public List<string> GetLogFilesBetween(DateTime startDate, DateTime endDate)
        {
            List<string> result = new List<string>();
            foreach (ServerAddInProxy serverAddInProxy in addInsManager.ServerAddIns)
            {
                result.AddRange(serverAddInProxy.GetLogFiles(startDate, endDate));
            }
            return result;
        }

        private ServerAddInLoaderSettings BuildLoaderSettings()
        {
            // Timeouts are copied under the config read lock; the cache and data paths sit below
            // the assembly base directory.
            using (new ReaderLock(config.SyncRoot))
            using (new ReaderLock(config.SyncRoot))
            {
                return new ServerAddInLoaderSettings
                {
                    HostId = hostId,
                    AddInsBasePath = AssemblyHelper.GetBaseDirectory(),
                    AddInsCachePath = AssemblyHelper.GetBaseDirectory() + @"\bin\",
                    AddInsDataPath = AssemblyHelper.GetBaseDirectory() + @"\AddInsData",
                    DownloadTimeout = config.DownloadTimeout,
                    ProblemTimeout = config.ProblemTimeout,
                    ErrorTimeout = config.ErrorTimeout,
                    LoadAsProcess = true
                };
            }
        }

        private ClientAddInInfo BuildStationManagerClientAddInInfo(Guid stationManagerInstanceId)
        {
            // Version and roles are fixed here; the config only supplies DistFilesUri, giving
            // {DistFilesUri}/distfiles/stationmanager/4.2.2/StationManagerUI.alredor.gz.
            Version smVersion = new Version("4.2.2");
            Uri packageUri = new Uri(config.DistFilesUri + $"/distfiles/stationmanager/{smVersion}/StationManagerUI.alredor.gz");
            string[] roles = new[] {"ALREDOR-Client-Users", "ALREDOR-Client-Administrators"};
            return new ClientAddInInfo(stationManagerInstanceId, "StationManager", smVersion, packageUri, roles);
        }

        private void RebuildStationManagerClientInfo(Version version, Uri packageUri)
        {
            // The id is constant, so lookups by id keep finding the client entry across version
            // changes; the entry carries no roles.
            Guid uuid = new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");
            stationManagerClientInfo = new ClientAddInInfo(uuid, "stationmanagerclient", version, packageUri, new String[0]);
        }

        private void OnSupervisorTimerElapsed(object o)
        {
            List<AddInConfig> currentAddIns = new List<AddInConfig>();
            // The list is copied under the read lock so that no lock is held while add-ins are
            // compared and queued.
            using (new ReaderLock(config.SyncRoot))
            {
                currentAddIns.AddRange(config.AddIns);
            }
            foreach (AddInConfig configAddIn in currentAddIns)
            {
                // Names match case-insensitively. The StationManager and client entries are never
                // loaded by the manager, so they are queued on every pass; AddServerAddIn returns
                // without effect for them when their versions are unchanged.
                if (!Collection.Exists(addInsManager.ServerAddIns,
                    addIn => addIn.Name.Equals(configAddIn.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Each load runs asynchronously, so the timer callback does not wait for it;
                    // failures are logged inside AddServerAddIn.
                    addServerAddIn.BeginInvoke(configAddIn, null, null);
                }
            }
        }

        private void AddInVersionChanged(AddInConfig addIn)
        {
            // The client entry is matched case-sensitively here and only has its info rebuilt.
            if (addIn.Name == stationManagerClientInfo.Name)
            {
                RebuildStationManagerClientInfo(addIn.Version, addIn.PackageUri);
                return;
            }
            // Any other entry is reloaded by a synchronous remove followed by add. For the
            // StationManager entry the removal does nothing and the add raises
            // StationManagerVersionChanged instead.
            removeServerAddIn(addIn);
            addServerAddIn(addIn);
        }

        private void AddInsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A move only reorders entries, so nothing loads or unloads.
            if (e.Action == NotifyCollectionChangedAction.Move) return;
            // OldItems and NewItems are null for actions that carry none; empty arrays keep the
            // loops below uniform.
            var oldItems = e.OldItems ?? new AddInConfig[] {};
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset carries no old items, so loaded add-ins no longer configured are removed here.
                foreach (ServerAddInProxy serverAddIn in new List<ServerAddInProxy>(addInsManager.ServerAddIns))
                {
                    // The loop walks a copy of the loaded list because removals change the
                    // manager's list; names match case-insensitively.
                    if (!Collection.Exists(config.AddIns,
                        configAddIn => configAddIn.Name.Equals(serverAddIn.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        logger.LogMessage("AddInsController: Removing AddIn {0}", LogMessageType.INFO, serverAddIn.Name);
                        addInsManager.RemoveServerAddIn(serverAddIn.Name);
                    }
                }
            }
            foreach (AddInConfig addInConfig in oldItems)
            {
                // Removals and additions are queued on the thread pool; a Replace fills both
                // lists.
                removeServerAddIn.BeginInvoke(addInConfig, null, null);
            }
            var newItems = e.NewItems ?? new AddInConfig[] {};
            foreach (AddInConfig addInConfig in newItems)
            {
                // The client entry is rebuilt synchronously without loading anything; every other
                // new entry is queued for loading.
                if (addInConfig.Name == stationManagerClientInfo.Name)
                {
                    RebuildStationManagerClientInfo(addInConfig.Version, addInConfig.PackageUri);
                }
                else
                {
                    addServerAddIn.BeginInvoke(addInConfig, null, null);
                }
            }
        }

        private void AddServerAddIn(AddInConfig addIn)
        {
            // Major versions below 4 are refused for every entry, the two special ones included:
            // 3.9.0 is rejected, 4.0.0 passes.
            if (addIn.Version.Major < 4)
            {
                logger.LogMessage("Cannot downgrade {0} to version {1}", addIn.Name, addIn.Version);
                return;
            }

            // The StationManager entry is never loaded: a differing version is either ignored in
            // appliance mode or announced through StationManagerVersionChanged, and
            // stationManagerClientAddInInfo itself stays unchanged.
            if (addIn.Name.Equals(stationManagerClientAddInInfo.Name, StringComparison.OrdinalIgnoreCase))
            {
                if (addIn.Version != stationManagerClientAddInInfo.Version)
                {
                    if (config.ApplianceModeEnabled)
                    {
                        logger.LogMessage("Appliance mode: Ignoring Station Manager version change {0} => {1}", stationManagerClientAddInInfo.Version, addIn.Version);
                        return;
                    }
                    StationManagerVersionChanged(this, new EventArgs<AddInConfig>(addIn));
                }
            }
            else if (addIn.Name == stationManagerClientInfo.Name)
            {
                // The early return for an unchanged version keeps the supervisor's repeated calls
                // from rebuilding the entry.
                if (addIn.Version == stationManagerClientInfo.Version)
                {
                    return;
                }
                logger.LogMessage("AddInsController: Configured StationManager Client version {0}", LogMessageType.INFO, addIn.Version);
                RebuildStationManagerClientInfo(addIn.Version, addIn.PackageUri);
            }
            else
            {
                logger.LogMessage("AddInsController: Adding AddIn {0} version {1}", LogMessageType.INFO, addIn.Name, addIn.Version);
                // Load errors are caught and logged because most callers run this through
                // BeginInvoke with no callback, where an exception would go unobserved.
                try
                {
                    addInsManager.AddServerAddIn(addIn.Name, addIn.Version, addIn.PackageUri);
                }
                catch (Exception problem)
                {
                    logger.LogMessage("Cannot load addin:{0}", LogMessageType.ERROR, problem, addIn.Name);
                }
            }
        }

        private void RemoveServerAddIn(AddInConfig addIn)
        {
            // The StationManager entry is never unloaded, just as AddServerAddIn never loads it.
            if (addIn.Name.Equals(stationManagerClientAddInInfo.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            logger.LogMessage("AddInsController: Removing AddIn {0} version {1}", LogMessageType.INFO, addIn.Name, addIn.Version);
            addInsManager.RemoveServerAddIn(addIn.Name);
        }
    }
}
