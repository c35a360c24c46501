/*
 * Serves station data to the host and keeps a provisioning URL and a log-filter setting current.
 * Station list changes, and changes to a station's name, password, active or enabled flag, restart
 * a 500 ms one-shot timer; when it fires, the provisioning watcher gets a rebuilt URL and
 * StationsChanged is raised, so a burst of edits yields one update. Sentry filter changes from the
 * logger config go to the appender and are cached in serialized form for GetSetting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Common;
using SolbeVex.Common.Config;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Sentry;
using SolbeVex.Common.Threading;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.Config.Local;
using SolbeVex.Common.Observer;
using SolbeVex.Server.HostBase;

namespace SolbeVex.StationManagerServer
{
    public class StationManagerController : IServerHost
    {
        public event EventHandler StationsChanged = delegate { };

        private readonly TimeSpan CHANGE_DELAY = TimeSpan.FromMilliseconds(500);

        private readonly StationManagerConfig config;
        private Timer stationsChangedTimer;
        private PropertyChangedCollectionListener<StationConfig> stationChangeListener;
        private SentryAppender sentryAppender;
        private SentryConfigSerializer sentryConfigSerializer = new SentryConfigSerializer();
        private string sentryConfigSerialized;
        private Guid hostId;
        private WebConfigStore provisioningWebWatcher;
        private LoggerConfigListener configListener;

        public StationManagerController(StationManagerConfig config, Guid hostId, WebConfigStore provisioningWebWatcher, SentryAppender sentryAppender)
        {
            this.config = config;
            this.hostId = hostId;
            this.provisioningWebWatcher = provisioningWebWatcher;
            this.sentryAppender = sentryAppender;
            configListener = new LoggerConfigListener(config);
            configListener.FilterChanged += UpdateFilterSettings;
            // The handler is attached before Initialize so that any filter reported during
            // Initialize reaches UpdateFilterSettings.
            configListener.Initialize();
            RegisterStationChangeListener();
        }

        private void UpdateFilterSettings(SentryConfig filterSettings)
        {
            sentryAppender.FilterSettings = filterSettings;
            // This serialized copy is what GetSetting returns; it stays null until the first
            // filter arrives.
            sentryConfigSerialized = sentryConfigSerializer.Serialize(filterSettings);
        }

        public void Start()
        {
            // Start sets the first URL; later ones come from the station-change timer.
            provisioningWebWatcher.Url = RebuildProvisioningUrl();
        }

        public void Stop()
        {
        }

        public IEnumerable<StationInfo> GetStations()
        {
            using (new ReaderLock(config.SyncRoot))
            {
                // The query is materialized before the read lock is released, so the filters
                // and the config access happen under the lock.
                return
                    config.Stations.Where(s => s.Enabled && s.Active).Select(
                        s => new StationInfo(s.Name, s.Password)).ToList();
            }
        }

        public string GetServiceEndpoint(string serviceName)
        {
            return config.GetServiceEndpoint(serviceName);
        }

        /// <summary>
        /// With an auth token the URL reads
        /// {endpoint}?logins={token}&amp;smversion=4.2.2&amp;version=2.0&amp;guid={hostId}; without
        /// one the logins pair is left out.
        /// </summary>
        private Uri RebuildProvisioningUrl()
        {
            using (new ReaderLock(config.SyncRoot))
            {
                StringBuilder url = new StringBuilder(config.GetServiceEndpoint("stationmanager"));
                url.Append("?");
                var authToken = config.GetAuthToken();
                if (!string.IsNullOrEmpty(authToken))
                {
                    url.Append("logins=" + authToken + "&");
                }
                url.Append("smversion=4.2.2");
                url.Append("&version=2.0");
                url.Append("&guid=" + hostId);
                return new Uri(url.ToString());
            }
        }

        private void RegisterStationChangeListener()
        {
            config.Stations.CollectionChanged += StationsCollectionChanged;
            stationsChangedTimer = new Timer(OnStationsChangedElapsed);
            stationChangeListener = new PropertyChangedCollectionListener<StationConfig>(this);
            // The handled properties are the ones GetStations reads: name and password for
            // StationInfo, and the two flags for filtering; Id and Mounts changes trigger no
            // update.
            stationChangeListener.Handle(StationConfig.NameProperty, (s, e) => StationChangeDetected());
            stationChangeListener.Handle(StationConfig.PasswordProperty, (s, e) => StationChangeDetected());
            stationChangeListener.Handle(StationConfig.ActiveProperty, (s, e) => StationChangeDetected());
            stationChangeListener.Handle(StationConfig.EnabledProperty, (s, e) => StationChangeDetected());
            stationChangeListener.Ignore(StationConfig.IdProperty);
            stationChangeListener.Ignore(StationConfig.MountsProperty);
            stationChangeListener.Register(config.Stations);
        }

        private void StationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Move) return;
            // Each change restarts the one-shot timer (a period of -1 means no repeat), so the
            // update runs 500 ms after the last change of a burst; moves only reorder stations and
            // are skipped.
            stationsChangedTimer.Change(CHANGE_DELAY, TimeSpan.FromMilliseconds(-1));
        }

        private void StationChangeDetected()
        {
            stationsChangedTimer.Change(CHANGE_DELAY, TimeSpan.FromMilliseconds(-1));
        }

        private void OnStationsChangedElapsed(object obj)
        {
            // Runs on a thread-pool timer thread; the URL is rebuilt before listeners hear of the
            // change.
            provisioningWebWatcher.Url = RebuildProvisioningUrl();
            StationsChanged(this, EventArgs.Empty);
        }

        public string GetSetting(string addInName, string settingName)
        {
            // Only the SentryConfig setting of StationManager is answered; every other pair gets
            // null.
            if (addInName != "StationManager") return null;
            if (settingName == "SentryConfig")
            {
                return sentryConfigSerialized;
            }
            return null;
        }
    }
}
