/*
 * Boots a stand-alone client host. Initialize logs a startup line and captures the calling
 * thread's WPF dispatcher. It then wires an exception handler to show message boxes, builds the
 * attribute and add-in managers, and opens the main window with an add-ins panel bound to the
 * add-in manager. These steps run in a fixed order because each one uses what the earlier ones
 * built. After Initialize, AddClientAddIn and RemoveClientAddIn forward to the shared
 * ClientAddInsManager, and Shutdown unloads every add-in it holds.
 */
using SolbeVex.Client.HostBase.Core;
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Client.HostBase.UserControls;
using SolbeVex.Client.HostBase.ViewModels;
using SolbeVex.Common;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.UserControls;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace SolbeVex.Client.HostBase
{
    public class ClientHostBaseApp
    {
        private ClientAddInLoaderSettings addInLoaderSettings;
        private ClientServerSettings serverSettings;
        private ClientAddInsManager clientAddInsManager;
        private AttributeManager attributeManager;
        private ILogger logger;
        private Dispatcher dispatcher;
        private ExceptionHandler exceptionHandler;
        private string windowTitle;
        /// <summary>
        /// Window size requested by the caller; it is applied to the window only after the window
        /// is shown.
        /// </summary>
        private int windowWith;
        private int windowHeight;

        private string logPrefix;

        public void Initialize(ILogger logger, ClientAddInLoaderSettings addInLoaderSettings, ClientServerSettings serverSettings, string title, int width, int height, string logPrefix)
        {
            this.logger              = logger;
            this.addInLoaderSettings = addInLoaderSettings;
            this.serverSettings      = serverSettings;
            this.logPrefix            = logPrefix;
            windowTitle              = title;
            windowWith               = width;
            windowHeight             = height;

            // Exception handling must come before InitializeManagers because AttributeManager
            // takes the handler. Managers must come before InitializeUI because the panel view
            // model is given the add-in manager.
            InitializeLogging();
            InitializeContext();
            InitializeExceptionHandling();
            InitializeManagers();
            InitializeUI();
        }
        
        public void AddClientAddIn(Guid clientAddInGuid, string clientAddInName, Version clientAddInVersion, Uri downloadUri)
        {
            // Every add-in added through this host is registered with the administrator flag fixed
            // to true.
            clientAddInsManager.AddClientAddIn(clientAddInGuid, clientAddInName, clientAddInVersion, downloadUri, isAdministrator: true);
        }

        public void RemoveClientAddIn(Guid clientAddInGuid)
        {
            clientAddInsManager.RemoveClientAddIn(clientAddInGuid);
        }

        public void Shutdown()
        {
            // Only unloads and forgets the add-ins; nothing here closes the main window.
            clientAddInsManager.RemoveAllClientAddIns();
        }

        private void InitializeLogging()
        {
            logger.LogMessage(
                "<SolbeVex StandAlone Client Started (" +
                    AssemblyHelper.GetBuildVersion() +
                    " Build " +
                    AssemblyHelper.GetBuildDate().ToString("G") +
                    ") [" +
                    Process.GetCurrentProcess().Id +
                    "]>");
        }

        private void InitializeContext()
        {
            // Captures the dispatcher of whichever thread calls Initialize. The main window is
            // created later on this same thread, and this dispatcher is handed to the add-in
            // manager, the view model and the message boxes.
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        private void InitializeExceptionHandling()
        {
            exceptionHandler = new ExceptionHandler(logger.GetLogger());
            // Message box requests raised by the handler are routed to OnShowMessageBox.
            exceptionHandler.ShowMessageBox += OnShowMessageBox;
        }

        private void InitializeManagers()
        {
            // Per-user settings file under the roaming application data folder.
            string userSettingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + 
                                        @"\SolbeVex\StationManager\config.xml";

            attributeManager    = new AttributeManager(userSettingPath, logger.GetLogger(), exceptionHandler);
            clientAddInsManager = new ClientAddInsManager(attributeManager, dispatcher, addInLoaderSettings, logger.GetLogger()) { ServerSettings = serverSettings };
        }

        private void InitializeUI()
        {
            ClientHostBaseMainWindowViewModel mainWindowModel = new ClientHostBaseMainWindowViewModel(logger, dispatcher, exceptionHandler)
            {
                WindowTitle = windowTitle,
                ResizeMode = ResizeMode.CanResize
            };

            mainWindowModel.ComponentsPanelViewModel.SetSelectedClientAddInsManager(clientAddInsManager);

            ClientAddInsPanel hostView = new ClientAddInsPanel();

            var mainWindow = new EmptyWindow(hostView)
            {
                DataContext = mainWindowModel,
                ContentMargin = new Thickness(0)
            };

            mainWindow.Show();

            // Width and height are set after Show, overriding whatever size the window had when
            // first shown.
            mainWindow.Width = windowWith;
            mainWindow.Height = windowHeight;
        }

        private void OnShowMessageBox(object sender, MessageBoxEventArgs eventArgs)
        {
            // Any exception while showing the box is caught and discarded, so none propagates back
            // to the exception handler that raised the event.
            try
            {
                SolbeVex.Common.UI.ViewModels.MessageBoxViewModel.ShowMessageBox(dispatcher, exceptionHandler, eventArgs.Message, eventArgs.Caption, eventArgs.Image, eventArgs.Button, eventArgs.DefaultResult);
            }
            catch (Exception)
            {
            }
        }

    }
}
