/*
 * Hosts the station manager service in an application domain. Initialize builds logging, migrates
 * and loads configuration, and wires the controllers and WCF services; Start brings them online;
 * Stop shuts them down. The host must call Initialize, then Start, then Stop, because Start and
 * Stop use fields that only Initialize creates. Three XML files beside the executable and a
 * web-backed provisioning store are mapped into one StationManagerConfig, which most components
 * share. Failures in Start or Stop, and any unhandled exception in the domain, go through one
 * handler that logs and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeVex.Component.Server.AddIn;
using SolbeVex.Common;
using System.Threading;
using SolbeVex.StationManagerServer;
using System.Reflection;
using SolbeVex.StationManagerServer.Config;
using System.Net;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging.Appender;
using System.Diagnostics;
using SolbeVex.StationManagerServer.Services;
using SolbeVex.StationManager.Service.Interface;
using SolbeVex.Common.Wcf;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using StationManagerCommonLibs.WcfServices;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Helpers;
using SolbeVex.Common.Events;
using SolbeVex.Common.IO;
using SolbeVex.Common.SysInfo;
using SolbeVex.StationManagerServer.Services.SysInfo;
using SolbeVex.StationManagerServer.Config.Local;
using SolbeVex.StationManagerServer.Config.Appliance;
using SolbeVex.Common.Config;
using SolbeVex.StationManagerServer.MigrationTools;
using SolbeVex.StationManagerServer.Config.Provisioning;
using SolbeVex.StationManagerServer.WCF;
using SolbeVex.Common.Wcf.Settings;

namespace SolbeVex.StationManager.Service
{
    /// <summary>
    /// Derives from MarshalByRefObject so a host in another application domain can call it through
    /// a remoting proxy; InitializeLifetimeService keeps that proxy from expiring.
    /// </summary>
    public class StationManagerCore : MarshalByRefObject, IService
    {
		/// <summary>
		/// Raised by DispatchServiceUpdate when the update manager reports an update.
		/// </summary>
		public event ServiceUpdateHandler OnServiceUpdate;
        /// <summary>
        /// Raised by DispatchServiceActivity on each tick of the 15-second activity timer.
        /// </summary>
        public event ServiceActivityHandler OnServiceActivity;       
        public event ServiceStreamingHandler OnServiceStreaming;
        public event ServiceExitHandler OnServiceExit;
        /// <summary>
        /// Start as empty handlers; Initialize subscribes the delegates held here at that moment to
        /// the add-ins controller's events of the same name.
        /// </summary>
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInAdded = (c, e) => { };
        public event EventHandler<ClientAddInInfoEventArgs> ClientAddInRemoved = (c, e) => { };

        /// <summary>
        /// Passed to the log file appender as the file name prefix.
        /// </summary>
        private const string LOG_PREFIX = "SM";
		
        private Timer activityTimer;        
        private AddInsController addInsController;
        private ComponentService componentService;
        private ServiceHost<ComponentService> componentServiceHost;
        private StationManagerConfig config;
        private Guid instanceId;        
        private LocalConfigMapper localConfigMapper;
        private ApplianceConfigMapper applianceConfigMapper;
        private SentryAppender sentryAppender;
        private ILogger logger;
        private LogFileAppender logFileAppender;
        private ProvisioningConfigMapper provisioningConfigMapper;
        /// <summary>
        /// Kept as a field because InitializeConfig creates it and Initialize later hands it to
        /// StationManagerController.
        /// </summary>
        private WebConfigStore provisioningWebWatcher;
        private EventService eventService;
        private StationManagerController stationManagerController;
        private StationService stationService;
        private SysInfoService sysInfoService;
        private UpdateManager updateManager;
        /// <summary>
        /// Build date and process id are captured once in Initialize and written into every start,
        /// stop and abnormal-termination header in the log file.
        /// </summary>
        private DateTime buildDate;
        private int processId;

        public void Initialize(Guid instanceId, string[] args)
        {
            // Registered first, so any exception that escapes a thread in this domain from here on
            // reaches ExceptionHandler, which ends the process.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            // Threads in this domain get a WindowsPrincipal for the current Windows identity.
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
            
            logger = new InheritedContextLogger();
            logFileAppender = new LogFileAppender() { PrefixFilename = LOG_PREFIX };
            logger.AddLogHandler(logFileAppender);

            // Host id is read from this store only after the logger service is up; it identifies
            // the machine to the controllers, the notification dispatcher and the sysinfo service.
            HostIdStorage store = new HostIdStorage("StationManagerInstanceGuid");
            store.Logger = logger.GetLogger(store);
            
            buildDate = Utilities.GetBuildDate(Assembly.GetExecutingAssembly().GetName().Version);
            processId = Process.GetCurrentProcess().Id;
			logFileAppender.WriteHeader(string.Format("<StationManagerServer Started ({0} Build {1}) [{2}]>", "4.2.2.2", buildDate, processId));

            //--Logger
            LoggerService loggerService = new LoggerService();
            // The logger service is exposed under this instance's endpoint id, opened, and then
            // added as a log handler, so later messages also reach it.
            loggerService.AddEndpointId(instanceId);
            loggerService.StartServiceHost();
            logger.AddLogHandler(loggerService);
            this.instanceId = instanceId;
            Guid hostId = store.HostId;

            // Legacy configuration is migrated before InitializeConfig loads the XML files.
            ConfigMigrator.Logger = logger.GetLogger();
            ConfigMigrator.MigrateLegacyConfig();

            InitializeConfig();

            // Process-wide cap on concurrent HTTP connections per host; it reads config, so it
            // must come after InitializeConfig.
            ServicePointManager.DefaultConnectionLimit = config.ConnectionLimit;
                        
            // Updates reported by the update manager are relayed to the host through
            // DispatchServiceUpdate; ExecuteStartup runs before any controller is created.
            updateManager = new UpdateManager(config, logger.GetLogger());
            updateManager.OnServiceUpdate += DispatchServiceUpdate;
            updateManager.ExecuteStartup();

            // WCF errors reported through ErrorHandlerHelper are logged at error level by
            // LogWcfError.
            ErrorHandlerHelper.OnError += LogWcfError;
            
            sentryAppender = new SentryAppender("StationManager");
            logger.AddLogHandler(sentryAppender);
			
            // Needs provisioningWebWatcher, which only InitializeConfig creates.
            stationManagerController = new StationManagerController(config,
                                                          hostId,
                                                          provisioningWebWatcher,
                                                          sentryAppender);

            addInsController = new AddInsController(config, instanceId, hostId, stationManagerController, logger.GetLogger());
            // A reported station manager version change is passed straight to the update manager.
            addInsController.StationManagerVersionChanged += (s, e) => { this.updateManager.HandleStationManagerUpdate(e.EventData); };
            addInsController.ClientAddInAdded += ClientAddInAdded;
            addInsController.ClientAddInRemoved += ClientAddInRemoved;

            //--Station Service --
            BasicHttpBinding wcfBinding = new BasicHttpBinding
            {
                AllowCookies = false,
                BypassProxyOnLocal = false,
                CloseTimeout = TimeSpan.FromMinutes(1),
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MessageEncoding = WSMessageEncoding.Text,
                OpenTimeout = TimeSpan.FromMinutes(1),
                ReceiveTimeout = TimeSpan.FromMinutes(1),
                SendTimeout = config.DownloadTimeout,
                TextEncoding = Encoding.UTF8,
                TransferMode = TransferMode.StreamedRequest,
                UseDefaultWebProxy = true
            };

            // Binding and endpoint are delegates, so the notification URI is read from config when
            // the factory calls them, not fixed here. The binding streams requests and uses the
            // configured download timeout for sends.
            WcfProxyFactory<StationManagerCommonLibs.NotificationServices.NotificationServiceChannel> notificationService =
                new WcfProxyFactory<StationManagerCommonLibs.NotificationServices.NotificationServiceChannel>
                {
                    Binding = () => wcfBinding,
                    Endpoint = () => new Uri(config.GetServiceEndpoint("notification"))
                };

            // The same dispatcher is later given to LogUploader.
            StationManagerCommonLibs.Services.NotificationDispatcher NotificationDispatcher = new StationManagerCommonLibs.Services.NotificationDispatcher
            {
                NotificationService = notificationService,
                HostId = hostId
            };

            // The station-auth endpoint is also looked up from config only when the delegate is
            // invoked.
            stationService = new StationService(config)
            {
                Logger = logger.GetLogger(),
                StationAuthService = new StationAuthService
                {
                    ProvisioningEndpoint = () => config.GetServiceEndpoint("station-auth"),
                    Logger = logger.GetLogger()
                }
            };
            // Unlike the component service host, the station service is opened during Initialize.
            stationService.AddEndpointId(instanceId);
            stationService.StartServiceHost();

            //--Component Service --
            componentService = new ComponentService(addInsController, config, stationManagerController, instanceId);
            // The host wraps the existing componentService instance; its endpoint and opening are
            // left to Start.
            componentServiceHost = new ServiceHost<ComponentService>(componentService);
            
            sysInfoService = new SysInfoService
            {
                Config = config,
                HostId = hostId,
                Logger = logger.GetLogger(),
                StationManagerInfoFactory = new StationManagerInfoFactory<StationManagerServerInfo>(),
                NotifyPeriod = config.SysInfoServiceNotifyPeriod
            };
            
            // Reachable only through the event service below; it is given the log file appender
            // and the notification dispatcher.
            LogUploader logUploader = new LogUploader { Config = config, Logger = logger.GetLogger(), NotificationDispatcher = NotificationDispatcher, AddInsController = addInsController, LogFileAppender = logFileAppender };
            // Polls at the configured period once Start calls eventService.Start.
            eventService = new EventService
            {
                Config = config,
                Logger = logger.GetLogger(),
                LogUploader = logUploader,
                PollingPeriod = config.EventServicePollingPeriod
            };
        }

        /// <summary>
        /// Starts components in dependency order. Any failure goes to ExceptionHandler, which
        /// terminates the process instead of leaving a partly started service.
        /// </summary>
        public void Start()
        {
            try
            {
                logger.LogMessage("Starting Station Manager - Environment Version: {0}", Environment.Version);
                addInsController.Start();
                stationManagerController.Start();
                // The provisioning mapper starts only here; the appliance and local mappers
                // already started in InitializeConfig.
                provisioningConfigMapper.Start();
                //-- Component Service
                Binding binding = WcfCommonSettings.NetTcpBinding();
                string baseUri = WcfCommonSettings.ServerBaseUrl(this.instanceId);                
                // The address is the instance-specific base URL followed by "ComponentService",
                // served over the common NetTcp binding.
                componentServiceHost.AddServiceEndpoint(typeof(IComponentService), binding, baseUri + "ComponentService");
                // Unhandled service exceptions are returned to clients with their details in the
                // fault.
                componentServiceHost.IncludeExceptionDetailInFaults = true;
                componentService.Start();               
                // Opening runs asynchronously. The timer is created before EndOpen, so its first
                // tick (due time 0) can fire while the host is still opening. EndOpen blocks until
                // the host is open or throws.
                IAsyncResult asyncResult = componentServiceHost.BeginOpen(null, null);
                // Calls DispatchServiceActivity immediately and then every 15000 ms, that is 15
                // seconds.
                activityTimer = new Timer(DispatchServiceActivity, null, 0, 15000);
                componentServiceHost.EndOpen(asyncResult);
                 
                // The sysinfo and event services start only after the component host is open.
                sysInfoService.Start();
                eventService.Start();
            }
            catch (Exception e)
            {
                ExceptionHandler(this, e);
            }
        }

        /// <summary>
        /// Starts closing the component host first so connected clients are dropped while the other
        /// parts stop; EndClose further down waits for that close to finish.
        /// </summary>
        public void Stop()
        {
            try
            {
                //Close the ComponentService Host. This will force clients to disconnected
                IAsyncResult asyncResult = componentServiceHost.BeginClose(null, null);
                //Stop the ComponentService
                componentService.Stop();
                stationService.Stop();
                provisioningConfigMapper.Stop();
                localConfigMapper.Stop();
                // Activity ticks stop before the controllers stop. The field is cleared, so Start
                // has to create a new timer.
                activityTimer.Dispose();
                activityTimer = null;

                addInsController.Stop();
                stationManagerController.Stop();

                // Waits for the close begun at the top of Stop.
                componentServiceHost.EndClose(asyncResult);
                sysInfoService.Dispose();
                eventService.Stop();
                // The event service is stopped before it is disposed.
                eventService.Dispose();
                logFileAppender.WriteHeader(string.Format("<StationManagerServer Terminated ({0} Build {1}) [{2}]>", "4.2.2.2", buildDate, processId));
            }
            catch (Exception e)
            {
                ExceptionHandler(this, e);
            }
        }

        #region Configuration stuffs
        /// <summary>
        /// Creates the shared config and three mappers that fill it. The appliance and local
        /// mappers each read a watched XML file and start at once; the provisioning mapper reads a
        /// web store and is started later by Start.
        /// </summary>
        private void InitializeConfig()
        {
            ILogger log = logger.GetLogger();
            config = new StationManagerConfig(logger.GetLogger());

            //Appliance config mapping
            FileWriterWatcher fwWatcher = new FileWriterWatcher();
            fwWatcher.Logger = log.GetLogger(fwWatcher);
            // The file path is built from the current directory, not from the executable's
            // location.
            fwWatcher.FilePath = DirectoryHelper.GetCurrentDirectory() + "\\StationManagerAppliance.xml";

            FileConfigStore store = new FileConfigStore("LocalConfigStore", fwWatcher, log);
            applianceConfigMapper = new ApplianceConfigMapper(logger.GetLogger())
            {
                Store = store,
                Config = config
            };

            // Started here, before Initialize reads settings such as ConnectionLimit from config.
            applianceConfigMapper.Start();

            //Local config mapping
            FileWriterWatcher watcher = new FileWriterWatcher();
            watcher.Logger = log.GetLogger(watcher);
            watcher.FilePath = DirectoryHelper.GetCurrentDirectory() + "\\StationManagerLocal.xml";

            FileConfigStore locstore = new FileConfigStore("LocalConfigStore", watcher, log);
            localConfigMapper = new LocalConfigMapper(logger.GetLogger())
            {
                Store = locstore,
                Config = config
            };

            localConfigMapper.Start();

            //Prov. config mapping
            provisioningConfigMapper = new ProvisioningConfigMapper(logger.GetLogger());

            FileWriterWatcher provWatcher = new FileWriterWatcher();
            provWatcher.Logger = logger.GetLogger(provWatcher);
            provWatcher.FilePath = DirectoryHelper.GetCurrentDirectory() + "\\StationManagerProv.xml";

			// The web store is given the prov file watcher, a 30-second span and the configured
			// download timeout.
			provisioningWebWatcher = new WebConfigStore("ProvisioningConfigStore", provWatcher, TimeSpan.FromSeconds(30), config.DownloadTimeout, logger.GetLogger());

            // Store and config are assigned now; the mapper is started in Start.
            provisioningConfigMapper.Store = provisioningWebWatcher;
            provisioningConfigMapper.Config = config;
        }
        #endregion

        private void LogWcfError(object sender, EventArgs<Exception> args)
        {
            // The sender's ToString goes into the message text, and the exception is passed both
            // as an object and as the formatted text for {0}.
            logger.LogMessage("WCF: " + sender + ": {0}", 
                LogMessageType.Error, args.EventData, Utilities.GetExceptionMessage(args.EventData));
        }
        /// <summary>
        /// In .NET remoting an InitialLeaseTime of zero means the lease never expires, so the
        /// host's proxy to this object is not collected. A null lease already means an infinite
        /// lifetime and is returned as is.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            object lease = base.InitializeLifetimeService();
            if (lease != null)
            {
                //lifetime is always infinite
                ((System.Runtime.Remoting.Lifetime.ILease)lease).InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        #region Errors

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // An exception object that is not an Exception becomes null here.
            ExceptionHandler(sender, e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Handle exceptions through a single channel.
        /// </summary>
        private void ExceptionHandler(object sender, Exception ex)
        {
            // Every path ends in Environment.Exit(-1) in the finally block, so callers never
            // resume. If the logger itself throws, the report goes to the Windows Application
            // event log instead.
            try
            {
                logger.LogMessage("An unhandled exception occured", LogMessageType.Fatal, ex);
            }
            catch
            {
                //Logger failed...

                try
                {
                    // The event source name joins the product name and the exception's source.
                    // With a null exception this line throws, and the empty catch below swallows
                    // it.
                    string eventSourceName = String.Format("{0} ({1})", AssemblyHelper.GetAssemblyProduct(), ex.Source);
                    // Creating an event source needs administrative rights; if it fails, the empty
                    // catch drops the report.
                    if (!EventLog.SourceExists(eventSourceName))
                        EventLog.CreateEventSource(eventSourceName, "Application");
                    StringBuilder message = new StringBuilder();
                    message.AppendLine("An application error occurred. Please contact SolbeVex support team with the following information:" + Environment.NewLine);
                    message.AppendLine(Utilities.GetExceptionMessage(ex) + Environment.NewLine);
                    message.AppendLine("Stack Trace:");
                    message.AppendLine(ex.StackTrace);
                    EventLog EventLogger = new EventLog { Source = eventSourceName };
                    EventLogger.WriteEntry(message.ToString(), EventLogEntryType.Error);
                }
                catch { }
            }
            finally
            {
                try
                {
                    // Wrapped in its own try so a failing appender cannot prevent the exit below.
                    logFileAppender.WriteHeader(string.Format("<StationManagerServer Terminated Abnormally ({0} Build {1}) [{2}]>", "4.2.2.2", buildDate, processId));
                }
                catch { }
                // Ends the process with exit code -1 whether or not any logging succeeded.
                System.Environment.Exit(-1);
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Relays the two directories from the update manager to the host's OnServiceUpdate
        /// subscribers.
        /// </summary>
        private void DispatchServiceUpdate(string decompressedDir, string appDir)
        {
            if (OnServiceUpdate != null) OnServiceUpdate(decompressedDir, appDir);
        }                

        /// <summary>
        /// Timer callback; it runs on a thread-pool thread and ignores its state argument.
        /// </summary>
        private void DispatchServiceActivity(object sender)
        {
            if (OnServiceActivity != null)
                OnServiceActivity();
        }

        #endregion
    }
}
