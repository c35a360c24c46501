/*
 * Hosts the media proxy as a server add-in. Initialize builds a logger that writes to a log file,
 * a Sentry appender and a log service, creates two endpoint ids, and builds and initializes the
 * controller. Start starts the log service and the controller, begins refreshing the Sentry filter
 * settings and registers the MediaProxy and Profanity client add-ins under those ids; Stop
 * reverses this. Controller heartbeat and mount-state events are forwarded through the base class
 * raise methods, and any unhandled AppDomain exception is logged before the process exits.
 */
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Sentry;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.Server.AddInBase;
using System;
using System.AddIn;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace SolbeVex.MediaProxy
{
    [AddIn("MediaProxy", Version = "4.4.12", Publisher = "MireDex", Description = "Provides media streaming facilities")]
    public class MediaProxyCore : ServerAddIn, IDisposable
    {
        /// <summary>
        /// The groups allowed to use each client add-in, passed with its ClientAddInInfo in Start.
        /// </summary>
        private readonly string[] mpUserGroups = { "ALREDOR-Client-Administrators", "ALREDOR-Client-Users" };
        private readonly string[] profanityUserGroups = { "ALREDOR-Client-Screeners" };
        private readonly Version version = new Version("4.4.12");
        /// <summary>
        /// New ids are created on each Initialize. The controller passes them to the station
        /// service, the log service receives them in Start, and the client add-ins are registered
        /// under them.
        /// </summary>
        private Guid mediaProxyEndpointId;
        private Guid profanityEndpointId;
        private MediaProxyController controller;

        private ILogger logger;
        private LogFileAppender logFileAppender;
        private LoggerService logService;
        private readonly SentryConfigSerializer sentryConfigSerializer = new SentryConfigSerializer();
        private SentryAppender sentryAppender;
        private UpdateTimer sentryConfigUpdater;

        /// <summary>
        /// Disposes only the log service and the file appender; the controller is shut down through
        /// Stop, not here.
        /// </summary>
        public void Dispose()
        {
            logService.Dispose();
            logFileAppender.Dispose();
        }

        public override void Initialize()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
                logFileAppender = new LogFileAppender { PrefixFilename = "MP" };
                logFileAppender.WriteHeader($"<MediaProxy Started (4.4.12.1 Build {BUILD_DATE}) [{PROCESS_ID}]>");
                logger = new InheritedContextLogger();
                logger.AddLogHandler(logFileAppender);
                mediaProxyEndpointId = Guid.NewGuid();
                profanityEndpointId = Guid.NewGuid();
                sentryConfigUpdater = new UpdateTimer();
                sentryAppender = new SentryAppender("MediaProxy");
                // On each Update event the Sentry appender's filter settings are reloaded from the
                // host's StationManager SentryConfig setting.
                sentryConfigUpdater.Update += () => { sentryAppender.FilterSettings = sentryConfigSerializer.Deserialize(ServerHostView.GetSetting("StationManager", "SentryConfig")); };
                logger.AddLogHandler(sentryAppender);
                logService = new LoggerService();
                logger.AddLogHandler(logService);
                controller = new MediaProxyController();
                controller.Logger = logger.GetLogger(controller);
                // Forwards controller events to the host through the base class raise methods; the
                // controller's own sender is dropped.
                controller.Heartbeat += (s, e) => RaiseHeartbeat(e);
                controller.MountsStateHasChanged += (s, e) => RaiseMountsStateHasChanged(e);
                controller.EndpointIds.Add(mediaProxyEndpointId);
                controller.EndpointIds.Add(profanityEndpointId);
                controller.ServerHostView = ServerHostView;
                // Every controller property the controller's Initialize reads is set before this
                // call.
                controller.Initialize();
            }
            catch (Exception ex)
            {
                logger.LogMessage("Failed while initializing MediaProxy", LogMessageType.FATAL, ex);
                throw;
            }
        }

        public override void Start()
        {
            try
            {
                // The log service is given the same endpoint ids and is started before the
                // controller.
                logService.AddEndpointIds(controller.EndpointIds);
                logService.StartServiceHost();
                controller.Start();
                sentryConfigUpdater.Start();
                ClientAddIns.Add(new ClientAddInInfo(mediaProxyEndpointId, "MediaProxy", version, ClientPackageSource, mpUserGroups));
                // The Profanity add-in's package comes from a bundled resource, while MediaProxy
                // uses ClientPackageSource.
                ClientAddIns.Add(new ClientAddInInfo(profanityEndpointId, "Profanity", version, GetDistResource("ProfanityUI.alredor.gz"), profanityUserGroups));
            }
            catch (Exception ex)
            {
                logger.LogMessage("Failed while Starting MediaProxy", LogMessageType.ERROR, ex);
                throw;
            }
        }

        public override void Stop()
        {
            try
            {
                logger.LogMessage("Stopping MediaProxy");
                // Client add-ins are withdrawn first, then the Sentry refresh stops, then the
                // controller shuts down, and the termination header is written last.
                ClearClientAddIns();
                sentryConfigUpdater.Stop();
                controller.Stop();
                logFileAppender.WriteHeader($"<MediaProxy Terminated (4.4.12.1 Build {BUILD_DATE}) [{PROCESS_ID}]>");
            }
            catch (Exception ex)
            {
                logger.LogMessage("Failed while Stopping MediaProxy", LogMessageType.ERROR, ex);
                throw;
            }
        }

        public override string[] GetLogFiles(DateTime start, DateTime end)
        {
            // Also logs the requested range by date and each returned file name before returning
            // them as an array.
            var result = logFileAppender.GetFilesBetween(start, end);
            logger.LogMessage("Requested log files [{0} to {1}]", LogMessageType.Info, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));
            result.ForEach(f => logger.LogMessage(f, LogMessageType.Info));
            return result.ToArray();
        }

        private void UnhandledExceptionHandler(Object sender, UnhandledExceptionEventArgs ex)
        {
            // Logs the exception as fatal and marks the log file before ending the process with
            // exit code -1.
            logger.LogMessage("An unhandled exception occured in MediaProxy", LogMessageType.FATAL, (Exception)ex.ExceptionObject);
            logFileAppender.WriteHeader($"<MediaProxy Terminated Abnormally (4.4.12.1 Build {BUILD_DATE}) [{PROCESS_ID}]>");
            //Abnormal exit which will kill the process regardless of its thread count
            Environment.Exit(-1);
        }
    }
}
