/*
 * Starts the client when WPF starts the application. It sets the shared folders, builds one logger
 * that writes both to a log file and, through HandleLogEvent, to the in-window log panel, and then
 * wires the exception handler, updater, server list and view models together. The startup order
 * matters: pending client updates are applied before the server list exists, the licence is
 * checked before any window is built, and the saved servers are loaded only after the main window
 * is shown. Closing the main window releases everything in OnMainWindowClosed and then shuts the
 * application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using SolbeVex.Common;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Network;
using SolbeVex.Common.UI.UserControls;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Core;
using SolbeVex.StationManagerClient.Windows;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;
using SolbeVex.StationManagerClient.Windows.UserControls;
using SolbeVex.StationManagerClient.Windows.WindowViewModels;
using StationManagerCommonLibs.StationManagerClient;
using Syvora;

namespace SolbeVex.StationManagerClient
{
    /// <summary>
    /// The StationManager client: creates the logging, the user's settings, the updater, the
    /// server list and the windows and hands them to each other. The licence agreement is asked
    /// for first while the accepted version is below GlobalConfig.EulaVersion; disagreeing quits.
    /// </summary>
    public partial class App : Application, ILogHandler
    {
        /// <summary>
        /// The accepted licence version is kept machine-wide under the key the admin helper writes
        /// (-saveregistrykey), since writing there needs administrator rights.
        /// </summary>
        private const string APP_REGISTRY_PATH = @"SOFTWARE\SolbeVex";
        /// <summary>
        /// The stored value is read back as a string and parsed with Version.TryParse, so it must
        /// be written in a form Version accepts.
        /// </summary>
        private const string EULA_VERSION_KEY = "EulaVersion";

        /// <summary>
        /// Counts the dispatcher's operations. It is initialized on this application's Dispatcher
        /// at startup, and its counts go into the stop message before it is disposed at close.
        /// </summary>
        private readonly DispatcherMonitor dispatcherMonitor = new DispatcherMonitor();
        private readonly LoggerViewModel loggerViewModel = new LoggerViewModel();
        /// <summary>
        /// The root logger, which is kept for the start and stop messages; each component gets its
        /// own child logger through GetLogger.
        /// </summary>
        private ILogger logger;
        private LogFileAppender logFileAppender;
        private ServerManager serverManager;
        private MainWindowViewModel mainWindowViewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            GlobalConfig.AppDir = AssemblyHelper.GetBaseDirectory();
            // StationManagerClientDir is appended with plain string concatenation, not
            // Path.Combine, so it has to carry its own leading separator to form a subfolder.
            GlobalConfig.CommonDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + GlobalConfig.StationManagerClientDir;
            // The per-user folder holds config.xml and servers.xml, while the machine-wide
            // CommonDir holds the log files and the updater's program data.
            var userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + GlobalConfig.StationManagerClientDir;
            // license.rtf is read from the working directory.
            Environment.CurrentDirectory = GlobalConfig.AppDir;

            // Logging is set up before everything else, so that each later component can be handed
            // a child logger.
            logFileAppender = new LogFileAppender { LogFolder = Path.Combine(GlobalConfig.CommonDir, "logfiles"), PrefixFilename = "StationManagerClient" };
            var rootLogger = new InheritedContextLogger();
            rootLogger.AddLogHandler(logFileAppender);
            // Registering the App as a handler sends every log event to HandleLogEvent as well,
            // which is how it reaches the log panel.
            rootLogger.AddLogHandler(this);
            logger = rootLogger;
            logger.LogMessage("<StationManager Client Started ({0}) [{1}]>", VersionSupplier.FOUR_NUMBERS_VERSION, Process.GetCurrentProcess().Id);

            dispatcherMonitor.Initialize(Dispatcher);

            var exceptionHandler = new ExceptionHandler(logger.GetLogger("ExceptionHandler"));
            exceptionHandler.ShowMessageBox += (sender, args) =>
                MessageBoxViewModel.ShowMessageBox(Dispatcher, exceptionHandler, args.Message, args.Caption, args.Image, args.Button, args.DefaultResult);
            // Setting Handled keeps the application running after an exception on the UI thread;
            // the handler reports the exception instead, through the message box hooked up above.
            DispatcherUnhandledException += (sender, args) =>
                {
                    exceptionHandler.HandleException(args.Exception);
                    args.Handled = true;
                };

            var attributeManager = new AttributeManager(Path.Combine(userDir, "config.xml"), logger.GetLogger("AttributeManager"), exceptionHandler);
            var adminHelper = new StationManagerAdminHelperProxy(Path.Combine(GlobalConfig.AppDir, GlobalConfig.StationManagerAdminHelper))
                {
                    Logger = logger.GetLogger("StationManagerAdminHelperProxy")
                };
            var updater = new ClientUpdater
                {
                    Logger = logger.GetLogger("ClientUpdater"),
                    CurrentVersion = new Version(VersionSupplier.FOUR_NUMBERS_VERSION),
                    ProgramPath = GlobalConfig.AppDir,
                    ProgramDataPath = GlobalConfig.CommonDir,
                    DownloadHandler = new DownloadHandler<Version> { Logger = logger.GetLogger("DownloadHandler") },
                    AdminHelper = adminHelper
                };
            // Initialize runs before ApplyClientUpdates, which applies a pending update at
            // startup.
            updater.Initialize();
            try
            {
                // Applies a package downloaded before, or finishes the update that started this run.
                updater.ApplyClientUpdates();
            }
            catch (Exception exception)
            {
                // A failed update is only reported, and startup goes on with the running version.
                exceptionHandler.HandleException(exception);
            }

            serverManager = new ServerManager(Path.Combine(userDir, "servers.xml"), attributeManager, Dispatcher, updater, adminHelper, logger.GetLogger("ServerManager"));
            var viewModelHelper = new ViewModelHelper(new WindowFactory(Dispatcher, exceptionHandler), serverManager, logger.GetLogger("ViewModelHelper"), Dispatcher, exceptionHandler);

            // The licence window needs viewModelHelper, so this check cannot come earlier; it
            // comes before the main window is built, so a refusal leaves no window behind.
            if (!IsLicenseAccepted(viewModelHelper, adminHelper))
            {
                logger.LogMessage("License agreement refused.");
                Shutdown();
                return;
            }

            var mainPanelViewModel = new MainPanelViewModel(attributeManager,
                new ServerNavigatorPanelViewModel(serverManager, updater, adminHelper, logger.GetLogger("ServerNavigator"), attributeManager, viewModelHelper, Dispatcher, exceptionHandler),
                new ComponentsPanelViewModel(serverManager, logger.GetLogger("Components"), Dispatcher, exceptionHandler),
                viewModelHelper, Dispatcher, exceptionHandler, loggerViewModel);
            // The update restart closes this window: no exit question then.
            updater.AskForUpdate = () => mainPanelViewModel.ForceClose = viewModelHelper.AskForUpdateRestart();

            mainWindowViewModel = new MainWindowViewModel(attributeManager, Dispatcher, exceptionHandler)
                {
                    MainPanel = mainPanelViewModel,
                    WindowTitle = "StationManager Client"
                };
            var mainWindow = new EmptyWindow(new MainPanel());
            mainWindowViewModel.RootMenuItemViewModel = new MenuManager(mainWindow, serverManager, logger.GetLogger("MenuManager"), attributeManager,
                viewModelHelper, updater, adminHelper, Dispatcher, exceptionHandler).RootMenuItemViewModel;
            mainWindow.DataContext = mainWindowViewModel;
            mainWindow.Closed += OnMainWindowClosed;
            MainWindow = mainWindow;
            mainWindow.Show();

            // Announced one by one, so the auto-connect servers connect.
            serverManager.LoadServers();
        }

        public void HandleLogEvent(LogEvent logEvent)
        {
            // Log events can come from any thread. BeginInvoke queues the add on the UI thread
            // without making the logging thread wait, so loggerViewModel is only touched on the
            // dispatcher thread.
            Dispatcher.BeginInvoke(new Action(() => loggerViewModel.AddLog(logEvent)));
        }

        private static bool IsLicenseAccepted(ViewModelHelper viewModelHelper, StationManagerAdminHelperProxy adminHelper)
        {
            // Reading HKLM needs no administrator rights; only the write after acceptance goes
            // through the admin helper.
            using (var key = Registry.LocalMachine.OpenSubKey(APP_REGISTRY_PATH))
            {
                Version accepted;
                // A missing key, a missing or non-string value, an unparsable version or an older
                // version all lead to the licence window. For example, a stored "1.0" with an
                // EulaVersion of 1.1 asks the user again.
                if (key != null && Version.TryParse(key.GetValue(EULA_VERSION_KEY) as string, out accepted) && accepted >= GlobalConfig.EulaVersion)
                {
                    return true;
                }
            }

            // Anything but true counts as a refusal, so a window closed with a null result also
            // quits.
            if (viewModelHelper.ShowLicenseWindow(askForConfirmation: true) != true)
            {
                return false;
            }
            // The version is written only after the user agrees, so a refusal asks again on the
            // next start.
            adminHelper.SaveRegistryKey(EULA_VERSION_KEY, GlobalConfig.EulaVersion.ToString());
            return true;
        }

        /// <summary>
        /// Releases the servers (disconnecting them) and the logging. An error here can't be logged
        /// any more, so it is shown in the last error window.
        /// </summary>
        private void OnMainWindowClosed(object sender, EventArgs e)
        {
            try
            {
                // The view models go first, then the servers are disconnected, then the stop
                // message is written while the appender is still open, and the appender is
                // disposed last.
                mainWindowViewModel.Dispose();
                serverManager.Dispose();
                logger.LogMessage("<StationManager Client Stopped> Dispatcher operations: {0} posted, {1} completed, {2} aborted, {3} pending",
                    dispatcherMonitor.OperationsPosted, dispatcherMonitor.OperationsCompleted, dispatcherMonitor.OperationsAborted, dispatcherMonitor.OperationsPending);
                dispatcherMonitor.Dispose();
                logFileAppender.Dispose();
            }
            catch (Exception exception)
            {
                // The error window is built in code and shown modally, so Shutdown waits until the
                // user closes it.
                var errorText = new TextBlock { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap, MaxWidth = 500 };
                errorText.SetBinding(TextBlock.TextProperty, new Binding("ErrorMessage"));
                new Window
                    {
                        Title = "StationManager Client",
                        SizeToContent = SizeToContent.WidthAndHeight,
                        DataContext = new LastErrorViewModel("The StationManager Client could not close properly: " + exception.Message),
                        Content = errorText
                    }.ShowDialog();
            }
            // Reached whether cleanup succeeded or failed, so the application always ends once the
            // main window closes.
            Shutdown();
        }
    }
}
