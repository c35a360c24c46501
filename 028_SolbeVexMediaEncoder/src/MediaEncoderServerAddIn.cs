/*
 * Plugs the media encoder into the host's add-in framework. Initialize hooks process-wide
 * exception handlers and builds a logger that writes to a log file appender, a WCF logging service
 * and a Sentry appender. It then migrates the stored config and creates the controller with the
 * host view and a fresh endpoint id. Start starts the controller, begins polling Sentry filter
 * settings and registers the client add-in, and Stop undoes this. Exceptions caught by these
 * handlers, or thrown from Start or Stop, end in ExceptionHandler, which logs them and terminates
 * the process.
 */
namespace SolbeVex.MediaEncoder
{
    using System;
    using System.AddIn;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    using SolbeVex.Common;
    using SolbeVex.Common.Events;
    using SolbeVex.Common.Logging.Appender;
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.Common.Logging.Sentry;
    using SolbeVex.Common.Wcf.Helpers;
    using SolbeVex.Common.Wcf.Proxies;
    using SolbeVex.Common.Wcf.Services.Logging;
    using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
    using SolbeVex.MediaEncoder.Config;
    using SolbeVex.MediaEncoder.Core;
    using SolbeVex.Server.AddInBase;

    /// <summary>
    /// The attribute version and the logged version both come from GlobalConfig.ADDIN_VERSION; the
    /// headers append ".1", so "4.4.9" is logged as 4.4.9.1.
    /// </summary>
    [AddIn("MediaEncoder", Version = GlobalConfig.ADDIN_VERSION, Publisher = "SolbeVex", Description = "Provides media encoding facilities")]
    public class MediaEncoderServerAddIn : ServerAddIn
    {
        /// <summary>
        /// Prefix for this add-in's log file names.
        /// </summary>
        private const string LOG_PREFIX = "ME";

        private MediaEncoderController mediaEncoderController;
        private IStationManagerSettings stationManagerSettings;
        private DateTime buildDate;
        private int processId;
        private ILogger logger;
        private LogFileAppender logFileAppender;
        private LoggerService logService;
        private SentryAppender sentryAppender;
        private UpdateTimer sentryConfigUpdater;

        private readonly SentryConfigSerializer sentryConfigSerializer = new SentryConfigSerializer();

        /// <summary>
        /// Groups passed to the client add-in registration in Start.
        /// </summary>
        private readonly string[] userGroups = new[] { "ALREDOR-Client-Administrators", "ALREDOR-Client-Users" };

        private readonly Version version = new Version(GlobalConfig.ADDIN_VERSION);

        // unique endpoint identifier
        private readonly Guid endpointId = Guid.NewGuid();

        public override void Initialize()
        {
            // Both hooks route to ExceptionHandler, which always ends the process.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            Application.ThreadException += ThreadExceptionHandler;

            buildDate = AssemblyHelper.GetBuildDate();
            processId = Process.GetCurrentProcess().Id;

            // logger
            logFileAppender = new LogFileAppender {PrefixFilename = LOG_PREFIX};
            logFileAppender.WriteHeader(String.Format("<MediaEncoder Started ({0} Build {1}) [{2}]>", version + ".1", buildDate, processId));

            logService = new LoggerService();
            // The controller's WCF services and the client add-in info get this same id, so all
            // three share one id per add-in instance.
            logService.AddEndpointId(endpointId);
            logService.StartServiceHost();

            logger = new InheritedContextLogger();
            logger.AddLogHandler(logFileAppender);
            logger.AddLogHandler(logService);

            sentryConfigUpdater = new UpdateTimer();

            // Sentry appender
            sentryAppender = new SentryAppender("MediaEncoder");
            // Each tick re-reads the StationManager SentryConfig setting from the host and
            // replaces the appender's filter settings; ticking starts only in Start.
            sentryConfigUpdater.Update += () => sentryAppender.FilterSettings = sentryConfigSerializer.Deserialize(ServerHostView.GetSetting("StationManager", "SentryConfig"));
            logger.AddLogHandler(sentryAppender);

            ErrorHandlerHelper.OnError += LogWcfError;

            // Migration runs before the controller is created and before Start initializes its
            // local config in the same storage directory.
            var migrator = new ConfigMigrator(ServerHostView.StorageDirectory);
            migrator.Logger = logger.GetLogger(migrator);
            migrator.MigrateConfig();

            // media encoder controller
            stationManagerSettings = new StationManagerSettings
                                     {
                                         ServerHostView = ServerHostView
                                     };

            // start main controller
            mediaEncoderController = new MediaEncoderController
                                     {
                                         StationManagerSettings = stationManagerSettings,
                                         EndpointId = endpointId,
                                         ServerHostView = ServerHostView,
                                         ServerAddIn = this,
                                     };

            // Forwards each QoS heartbeat to the host through RaiseHeartbeat.
            mediaEncoderController.StatusMonitor.Heartbeat +=
                    ((s, e) => this.RaiseHeartbeat(e));

            // Must be set before the controller's Start, which logs through it.
            mediaEncoderController.Logger = logger.GetLogger(mediaEncoderController);
        }

        public override void Start()
        {
            // Any failure here goes to ExceptionHandler, so a failed start terminates the process.
            try
            {
                // start controller
                mediaEncoderController.Start();

                sentryConfigUpdater.Start();

                // client add-in
                ClientAddIns.Add(new ClientAddInInfo(endpointId, "MediaEncoder", version, ClientPackageSource, userGroups));
            }
            catch (Exception ex)
            {
                ExceptionHandler(this, ex);
            }
        }

        public override void Stop()
        {
            try
            {
                // The logging service is disposed only after the controller has stopped, so the
                // controller's shutdown can still be logged through it, and the terminate header
                // is written last.
                sentryConfigUpdater.Stop();

                mediaEncoderController.Stop();

                logService.Dispose();

                logFileAppender.WriteHeader(String.Format("<MediaEncoder Terminated ({0} Build {1}) [{2}]>", version + ".1", buildDate, processId));
            }
            catch (Exception ex)
            {
                ExceptionHandler(this, ex);
            }
        }

        /// <summary>
        /// The dates are logged as yyyy-MM-dd only, while their time parts go unchanged to
        /// GetFilesBetween.
        /// </summary>
        public override string[] GetLogFiles(DateTime start, DateTime end)
        {
            var files = logFileAppender.GetFilesBetween(start, end);
            logger.LogMessage("MediaEncoder: Requested log files [{0} to {1}]", start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));
            files.ForEach(f => logger.LogMessage(f));
            return files.ToArray();
        }

        private void LogWcfError(object sender, EventArgs<Exception> args)
        {
            // sender and the exception's message fill the format, and the exception is also
            // attached to the entry, logged as a warning, not an error.
            logger.LogMessage("WCF: {0}: {1}", LogMessageType.Warning, args.EventData, sender, Utilities.GetExceptionMessage(args.EventData));
        }

        private void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            ExceptionHandler(sender, e.Exception);
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // `as` yields null when the thrown object is not an Exception; ExceptionHandler still
            // ends the process then, through its finally block.
            ExceptionHandler(sender, e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Every call ends with Environment.Exit(-1), even when logging succeeds. It first logs
        /// through the normal logger. If that throws, it writes the message and stack trace to the
        /// Windows Application event log under a source named from the product and the exception's
        /// source, and creates that source when it is missing. Failures in that fallback and in the
        /// abnormal-termination header are swallowed, so the exit is always reached.
        /// </summary>
        private void ExceptionHandler(object sender, Exception ex)
        {
            // try to log exception
            try
            {
                logger.LogMessage("An exception occurred.", LogMessageType.Error, ex);
            }
            catch
            {
                // cannot log, log to event viewer
                try
                {
                    string logSource = String.Format("{0} ({1})", AssemblyHelper.GetAssemblyProduct(), ex.Source);
                    if (!EventLog.SourceExists(logSource))
                    {
                        EventLog.CreateEventSource(logSource, "Application");
                    }

                    var msg = new StringBuilder();
                    msg.AppendLine("An application error occurred. Please contact SolbeVex support team with the following information:" + Environment.NewLine);
                    msg.AppendLine(Utilities.GetExceptionMessage(ex) + Environment.NewLine);
                    msg.AppendLine("Stack Trace:");
                    msg.AppendLine(ex.StackTrace);

                    var eventLog = new EventLog { Source = logSource };
                    eventLog.WriteEntry(msg.ToString(), EventLogEntryType.Error);
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    logFileAppender.WriteHeader(string.Format("<MediaEncoder Terminated Abnormally ({0} Build {1}) [{2}]>", version + ".1", buildDate, processId));
                }
                catch
                {
                }

                Environment.Exit(-1);
            }
        }
    }
}
