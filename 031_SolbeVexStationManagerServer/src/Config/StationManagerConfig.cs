/*
 * Holds the station manager's global settings: distribution and timeout values, polling periods,
 * connection limit, appliance mode, and the add-in, service and station collections. The
 * constructor seeds five named service endpoints, then subscribes each collection so that adds and
 * removes go to OnLoggingCollectionChanged. GetServiceEndpoint, GetAuthToken and GetLoggingConfigs
 * walk the collections inside a ReaderLock on SyncRoot, which coordinates only with writers that
 * take the same lock. Most setters also set a matching Specified flag, which records that a value
 * was assigned at all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web;
using SolbeVex.Common.Config;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;
using ReaderWriterLock = System.Threading.ReaderWriterLock;

namespace SolbeVex.StationManagerServer.Config
{
    public class StationManagerConfig : ConfigBase
    {
        public const string ProblemTimeoutProperty = "ProblemTimeout";
        public const string ErrorTimeoutProperty = "ErrorTimeout";

        /// <summary>
        /// These initializers are the values reported until the matching setter runs; the Specified
        /// flags stay false until then.
        /// </summary>
        private Uri distFilesUri = new Uri("http://provisioning.example");
        private TimeSpan downloadTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// -1 ms equals Timeout.InfiniteTimeSpan; ProblemTimeout reports this value until it is
        /// assigned.
        /// </summary>
        private TimeSpan problemTimeout = TimeSpan.FromMilliseconds(-1);
        private TimeSpan errorTimeout = TimeSpan.FromMinutes(1);
        // minimum wait in between send sysinfo notification to server
        private TimeSpan sysInfoServiceNotifyPeriod = TimeSpan.FromHours(15);
        // minimum wait in between event service polling 
        private TimeSpan eventServicePollingPeriod = TimeSpan.FromSeconds(30);

        private int connectionLimit = 50;

        private bool applianceModeEnabled;

        // Properties name for change notification
        public static string DistFilesUriProperty = "DistFilesUri";
        public static string DownloadTimeoutProperty = "DownloadTimeout";
        public static string AddInsProperty = "AddIns";
        public static string ServicesProperty = "Services";
        public static string StationsProperty = "Stations";
        public static string SysInfoServiceNotifyPeriodProperty = "SysInfoServiceNotifyPeriod";
        public static string EventServicePollingPeriodProperty = "EventServicePollingPeriod";
        public static string ConnectionLimitProperty = "ConnectionLimit";
        public static string ApplianceModeEnabledProperty = "ApplianceModeEnabled";

        public StationManagerConfig(ILogger logger) : base(logger)
        {
            SyncRoot = new ReaderWriterLock();
            AddIns = new ObservableCollection<AddInConfig>();
            // Subscribed right after creation, so every add-in added later reaches
            // OnLoggingCollectionChanged tagged with AddInsProperty.
            AddIns.CollectionChanged += (s, e) => OnLoggingCollectionChanged(s, e, AddInsProperty);

            Services = new ObservableCollection<ServiceConfig>();
            // add new services and set the default url, if the newer config wasn't exist we'll use those
            var stationManager = new ServiceConfig(logger.GetLogger()) {
	            Name = "stationmanager",
                ServiceUri = new Uri("http://clientservices.example/api/stationmanager")
            };
	        var sysInfo = new ServiceConfig(logger.GetLogger()) {
		        Name = "sysinfo-server",
                ServiceUri = new Uri("http://clientservices.example/api/stationmanager-system-info")
	        };
	        var auth = new ServiceConfig(logger.GetLogger()) {
		        Name = "station-auth",
                ServiceUri = new Uri("http://clientservices.example/api/stationmanager-station-auth")
	        };
	        var events = new ServiceConfig(logger.GetLogger()) {
		        Name = "events",
                ServiceUri = new Uri("http://clientservices.example/api/stationmanager-events")
	        };
	        var notification = new ServiceConfig(logger.GetLogger()) {
		        Name = "notification",
                ServiceUri = new Uri("http://clientservices.example/services/1.0/notificationManager")
	        };
            // The defaults are added before CollectionChanged is subscribed below, so these five
            // adds never reach OnLoggingCollectionChanged. Each ServiceConfig has already run its
            // Name and ServiceUri setters, logging through its own logger.
            Services.Add(stationManager);
            Services.Add(sysInfo);
            Services.Add(auth);
            Services.Add(events);
            Services.Add(notification);
            Services.CollectionChanged += (s, e) => OnLoggingCollectionChanged(s, e, ServicesProperty);

            Stations = new ObservableCollection<StationConfig>();
            // Stations starts empty; every station added after construction reaches
            // OnLoggingCollectionChanged tagged with StationsProperty.
            Stations.CollectionChanged += (s, e) => OnLoggingCollectionChanged(s, e, StationsProperty);
        }

        // check the name of a service and return the system string
        public string GetServiceEndpoint(string serviceName)
        {
            // Lookup is by exact, case-sensitive name and returns the first match, so with
            // duplicate names the entry nearest the front wins. An unknown name yields null. For
            // "events", with the defaults intact, the result is the string form of the events URI
            // seeded in the constructor.
            using ( new ReaderLock(SyncRoot) )
            {
                var config = Services.FirstOrDefault(s => s.Name == serviceName);
                return config == null ? null : config.ServiceUri.ToString();
            }
        }

        public string GetAuthToken()
        {
            using ( new ReaderLock(SyncRoot) )
            {
                // Joins each active station as name;password with | between stations, then
                // URL-encodes the whole string. Active stations A (password x) and C (password y)
                // give A;x|C;y, encoded as A%3bx%7cC%3by. Inactive stations are left out, and with
                // none active the token is an empty string.
                return HttpUtility.UrlEncode(String.Join("|", Stations.Where(station => station.Active).Select(station => station.Name + ";" + station.Password).ToArray()));
            }
        }

        // Sync endpoint (Using the ReaderWriter lock as a way to sync access to the SM configuration)
        public ReaderWriterLock SyncRoot { get; private set; }

        // Addins/Services/Stations are observable to be able to raise a change notification
        // when the addin/services/stations are added or removed
        public ObservableCollection<AddInConfig> AddIns { get; private set; }
        public ObservableCollection<ServiceConfig> Services { get; private set; }
        public ObservableCollection<StationConfig> Stations { get; private set; }

        public Uri DistFilesUri
        {
            get { return distFilesUri; }
            set {
                // The flag is set before the equality check, so assigning the current value still
                // marks DistFilesUri as specified, although nothing is logged or notified. Each
                // setter below that has a Specified flag works the same way.
                DistFilesUriSpecified = true;
                if (distFilesUri == value) {
	                return;
	            }
            	Logger.LogMessage("DistFilesUri changed. old:{0} new:{1}", distFilesUri, value);
                distFilesUri = value;
                RaisePropertyChanged(DistFilesUriProperty);
            }
        }

        /// <summary>
        /// No member here clears it; once true it stays true for this instance.
        /// </summary>
        public bool DistFilesUriSpecified { get; private set; }

        public TimeSpan DownloadTimeout
        {
            get { return downloadTimeout; }
            set {
                DownloadTimeoutSpecified = true;
                if (downloadTimeout == value) {
	                return;
	            }
            	Logger.LogMessage("DownloadTimeout changed. old:{0} new:{1}", downloadTimeout, value);
                downloadTimeout = value;
                RaisePropertyChanged(DownloadTimeoutProperty);
            }
        }

        public bool DownloadTimeoutSpecified { get; private set; }

        public TimeSpan ProblemTimeout
        {
            get { return problemTimeout; }
            set {
                ProblemTimeoutSpecified = true;
                if (problemTimeout == value) {
	                return;
	            }
            	Logger.LogMessage("ProblemTimeout changed. old:{0} new:{1}", problemTimeout, value);
                problemTimeout = value;
                RaisePropertyChanged(ProblemTimeoutProperty);
            }
        }

        public bool ProblemTimeoutSpecified { get; private set; }

        public TimeSpan ErrorTimeout
        {
            get { return errorTimeout; }
            set {
                ErrorTimeoutSpecified = true;
                if (errorTimeout == value) {
	                return;
	            }
            	Logger.LogMessage("ErrorTimeout changed. old:{0} new:{1}", errorTimeout, value);
                errorTimeout = value;
                RaisePropertyChanged(ErrorTimeoutProperty);
            }
        }

        public bool ErrorTimeoutSpecified { get; private set; }

        public TimeSpan SysInfoServiceNotifyPeriod
        {
            get { return sysInfoServiceNotifyPeriod; }
            set {
                SysInfoServiceNotifyPeriodSpecified = true;
                if (sysInfoServiceNotifyPeriod == value) {
	                return;
	            }
            	Logger.LogMessage("SysInfoServiceNotifyPeriod changed. old:{0} new:{1}", sysInfoServiceNotifyPeriod, value);
                sysInfoServiceNotifyPeriod = value;
                RaisePropertyChanged(SysInfoServiceNotifyPeriodProperty);
            }
        }

        public bool SysInfoServiceNotifyPeriodSpecified { get; private set; }

        public TimeSpan EventServicePollingPeriod
        {
            get { return eventServicePollingPeriod; }
            set {
                EventServicePollingPeriodSpecified = true;
                if (eventServicePollingPeriod == value) {
	                return;
	            }
            	Logger.LogMessage("EventServicePollingPeriod changed. old:{0} new:{1}", eventServicePollingPeriod, value);
                eventServicePollingPeriod = value;
                RaisePropertyChanged(EventServicePollingPeriodProperty);
            }            
        }

        public bool EventServicePollingPeriodSpecified { get; private set; }

        public int ConnectionLimit
        {
            get { return connectionLimit; }
            set
            {
                ConnectionLimitSpecified = true;
                if ( connectionLimit == value )
                {
                    return;
                }

                Logger.LogMessage("ConnectionLimit changed. old:{0} new:{1}", connectionLimit, value);
                connectionLimit = value;
                RaisePropertyChanged(ConnectionLimitProperty);
            }
        }

        public bool ConnectionLimitSpecified { get; private set; }

        /// <summary>
        /// Unlike the settings above, ApplianceModeEnabled has no Specified flag and logs a
        /// preformatted string at DEBUG level.
        /// </summary>
        public bool ApplianceModeEnabled
        {
            get { return applianceModeEnabled; }
            set
            {
                if (applianceModeEnabled == value)
                {
                    return;
                }

                Logger.LogMessage(string.Format(
                    "ApplianceModeEnabled changed. old:{0} new:{1}", applianceModeEnabled, value), LogMessageType.DEBUG);
                applianceModeEnabled = value;
                RaisePropertyChanged(ApplianceModeEnabledProperty);
            }
        }

        /// <summary>
        /// Maps every mount name to the LoggingConfig of the station that owns it, so all mounts of
        /// one station share a single instance. Stations with no mounts add nothing.
        /// </summary>
        public Dictionary<string, LoggingConfig> GetLoggingConfigs()
        {
            using ( new ReaderLock(SyncRoot) )
            {
                var loggingConfigs = new Dictionary<string, LoggingConfig>();

                foreach ( var station in this.Stations )
                {
                    foreach ( var mount in station.Mounts )
                    {
                        // Dictionary.Add throws ArgumentException if two mounts share a name, even
                        // on different stations, and ArgumentNullException for a null mount name.
                        // The using block still disposes the ReaderLock as the exception leaves.
                        loggingConfigs.Add(mount.Name, station.Logging);
                    }
                }
                // The dictionary is new on each call, but its values are the live LoggingConfig
                // objects held by the stations.
                return loggingConfigs;
            }
        }

        public override string ToString()
        {
            return "StationManager";
        }
    }
}
