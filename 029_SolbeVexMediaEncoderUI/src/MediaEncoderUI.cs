/*
 * Hosts the media encoder as a client add-in. Initialize builds a Unity container from the host's
 * settings, the host view and the application configuration, then opens the log file. CreateView
 * uses that container to build the logger, the controller and the main view once, and caches the
 * view, so Initialize must run first. ShutDownAddIn tears these down in order and logs any failure
 * instead of throwing it.
 */
using System;
using System.AddIn;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Client.AddInBase;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ApplicationControl;
using Unity;
using Unity.Resolution;
using Microsoft.Practices.Unity.Configuration;

namespace SolbeVex.MediaEncoder.UI
{
    [AddIn("MediaEncoderUI", Version = "4.4.9", Publisher = "MireDex", Description = "Provides audio/video capture end encoding facilities")]
    public class MediaEncoderUI : ClientAddIn
    {
        #region Consts

        /// <summary>
        /// Milliseconds the shutdown thread sleeps after the view's DataContext is cleared.
        /// </summary>
        private const int UNLOAD_DELAY = 500;

        #endregion

        #region Statics

        /// <summary>
        /// Both values are computed once per process and are written into the log file header.
        /// </summary>
        static readonly DateTime BUILD_DATE = AssemblyHelper.GetBuildDate();
        static readonly int PROCESS_ID = Process.GetCurrentProcess().Id;

        #endregion

        #region Members

        private IUnityContainer container;
        private CoreClientController controller;
        private LogFileAppender logFileAppender;
        private MediaEncoderMainView mainView;
        private ILogger logger;

        #endregion

        #region Protected Methods

        protected override void Initialize()
        {
            ClientSettings.IsAdmin = IsAdmin;
            Name = "Media Encoder";
            PreferredTabIndex = 400;

            container = new UnityContainer();
            // The host's settings and view are registered as instances, so types resolved from the
            // container can receive these exact objects.
            container.RegisterInstance(WcfClientSettings)
                     .RegisterInstance(HostView);
            // Adds the registrations from the application configuration; the resolves below depend
            // on them.
            container.LoadConfiguration();

            // The override sets PrefixFilename to "ME-UI" for this resolve only.
            logFileAppender = container.Resolve<LogFileAppender>(new PropertyOverride("PrefixFilename", "ME-UI"));
            logFileAppender.WriteHeader(string.Format("<MediaEncoder UI Started ({0} Build {1}) [{2}]>", "4.4.9.1", BUILD_DATE, PROCESS_ID));
        }

        protected override FrameworkElement CreateView()
        {
            // The view is built only on the first call. If any step throws, mainView stays null
            // and the next call runs every step again.
            if (mainView == null)
            {
                // Captures the dispatcher of the thread that calls CreateView, before the
                // controller starts, so work that mediators dispatch to the UI runs on this
                // thread.
                BaseMediator.UiDispatcher = Dispatcher.CurrentDispatcher;
                try
                {
                    logger = container.Resolve<ILogger>();
                    controller = container.Resolve<CoreClientController>();
                    // The controller's Logger and Settings are assigned before Initialize is
                    // called.
                    controller.Logger = logger.GetLogger(controller);
                    controller.Settings = container.Resolve<SolbeVex.Common.Wcf.Settings.WcfClientSettings>();
                    controller.Initialize();
                    logger.LogMessage("Creating main view");
                    mainView = container.Resolve<MediaEncoderMainView>();
                }
                catch (Exception e)
                {
                    logger.LogMessage("Unhandled exception in MediaEncoderUI.CreateView.", LogMessageType.ERROR, e);
                    // The exception is logged and then rethrown, so the host still sees it.
                    throw;
                }
            }
            return mainView;
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Order matters: the controller is disposed first, the view is detached on the UI thread
        /// and the thread waits, and the appender is closed last so the earlier steps can still
        /// log. An exception skips the steps after it.
        /// </summary>
        public override void ShutDownAddIn()
        {
            try
            {
                if (logger != null)
                    logger.LogMessage("Shutting down MediaEncoder UI");
                if (controller != null)
                    controller.Dispose();
                if (mainView != null)
                {
                    // Invoke runs synchronously, so the DataContext is already null when the sleep
                    // starts.
                    UIDispatcher.Invoke(new Action(() => mainView.DataContext = null));
                    Thread.Sleep(UNLOAD_DELAY);
                }
                if (logFileAppender != null)
                    logFileAppender.Dispose();
            }
            catch (Exception e)
            {
                if (logger != null)
                    logger.LogMessage("An Exception Occurred shutting down MediaEncoder UI", LogMessageType.ERROR, e);
            }
        }

        #endregion
    }
}
