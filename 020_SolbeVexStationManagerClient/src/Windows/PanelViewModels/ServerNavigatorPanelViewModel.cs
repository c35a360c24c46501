/*
 * Drives the server navigator panel. It keeps one list item view model per server, kept in step
 * with the ServerManager's ServerAdded and ServerRemoved events, and mirrors the selection both
 * ways between the chosen list item and serverManager.SelectedServer. It also watches the selected
 * server's PropertyChanged to refresh the delete and properties enable flags. Commands add, delete
 * and edit servers and search by station name. A lock guards the item list, and InternalDispose
 * unhooks every subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using StationManagerCommonLibs.WcfServices;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Core;
using StationManagerAdminHelper = StationManagerCommonLibs.StationManagerClient.StationManagerAdminHelperProxy;
using ClientUpdater = StationManagerCommonLibs.StationManagerClient.ClientUpdater;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
{
    public class ServerNavigatorPanelViewModel : BaseViewModel
    {
        private readonly ClientUpdater updater;
        private readonly StationManagerAdminHelper adminHelper;
        private readonly ServerManager serverManager;
        private readonly ILogger logger;
        private readonly AttributeManager attributeManager;
        private readonly ViewModelHelper viewModelHelper;

        /// <summary>
        /// Holds at most one item per server, enforced in AddServerListItemViewModel. Changes are
        /// made under serverListItemViewModelsLock.
        /// </summary>
        private readonly List<ServerListItemViewModel> serverListItemViewModels = new List<ServerListItemViewModel>();
        private readonly object serverListItemViewModelsLock = new object();

        private Server selectedServer;
        private ServerListItemViewModel selectedServerListItemViewModel;

        /// <summary>
        /// Shown in the search box while it lacks focus, in place of the typed text.
        /// </summary>
        private const string FindStationByNameUnfocusedText = "[Find Station By Name]";
        private string findStationByNameText = "";
        private bool isFindStationByNameFocused;

        public ServerNavigatorPanelViewModel(ServerManager serverManager, ClientUpdater updater,
            StationManagerAdminHelper adminHelper, ILogger logger, AttributeManager attributeManager,
            ViewModelHelper viewModelHelper, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            this.updater = updater;
            this.adminHelper = adminHelper;
            this.serverManager = serverManager;
            this.logger = logger;
            this.attributeManager = attributeManager;
            this.viewModelHelper = viewModelHelper;

            AddServerCommand = new RelayCommand(ExecuteAddServer);
            DeleteServerCommand = new RelayCommand(ExecuteDeleteServer);
            ShowServerPropertiesCommand = new RelayCommand(ExecuteShowServerProperties);
            FindStationByNameCommand = new RelayCommand(ExecuteFindStationByName);

            // These handlers are removed again in InternalDispose.
            serverManager.ServerAdded += OnServerAdded;
            serverManager.ServerRemoved += OnServerRemoved;
            serverManager.SelectedServerChanged += OnSelectedServerChanged;

            // Items for servers the manager already holds must be built here, because ServerAdded
            // only reports servers added later.
            foreach (var server in serverManager.Servers)
            {
                AddServerListItemViewModel(server);
            }
            // Goes through the SelectedServer setter, so the matching list item is also selected
            // and the server's PropertyChanged is hooked.
            SelectedServer = serverManager.SelectedServer;
        }

        public ICommand AddServerCommand { get; private set; }
        public ICommand DeleteServerCommand { get; private set; }
        public ICommand ShowServerPropertiesCommand { get; private set; }
        public ICommand FindStationByNameCommand { get; private set; }

        public ServerListItemViewModel[] ServerListItemViewModels
        {
            // Returns a new array on each read, so bindings see a snapshot and a fresh reference
            // after each change.
            get { return serverListItemViewModels.ToArray(); }
        }

        public ServerListItemViewModel SelectedServerListItemViewModel
        {
            get { return selectedServerListItemViewModel; }
            set
            {
                // This guard ends the loop when a selection change comes back through the manager
                // event and sets the same value again.
                if (selectedServerListItemViewModel == value)
                {
                    return;
                }
                selectedServerListItemViewModel = value;
                // Pushes the choice down to the server and to the manager. A null item clears the
                // selection.
                SelectedServer = selectedServerListItemViewModel != null ? 
                    selectedServerListItemViewModel.GetServer() : null;
                RaisePropertyChanged("SelectedServerListItemViewModel");
            }
        }

        public bool IsDeleteEnabled
        {
            get { return SelectedServer != null && !SelectedServer.IsExecutingTask; }
        }

        public bool IsPropertiesEnabled
        {
            get { return SelectedServer != null && !SelectedServer.IsExecutingTask; }
        }

        public string FindStationByNameText
        {
            get
            {
                // While unfocused the getter reports the placeholder, but the field keeps the real
                // search text, which the search command reads.
                return isFindStationByNameFocused ? findStationByNameText : FindStationByNameUnfocusedText;
            }
            set
            {
                // Compares against the stored text, not the getter result, so the placeholder
                // never takes part.
                if (findStationByNameText == value)
                {
                    return;
                }
                findStationByNameText = value;
                RaisePropertyChanged("FindStationByNameText");
            }
        }

        public bool IsFindStationByNameFocused
        {
            get { return isFindStationByNameFocused; }
            set
            {
                if (isFindStationByNameFocused == value)
                {
                    return;
                }
                isFindStationByNameFocused = value;
                RaisePropertyChanged("IsFindStationByNameFocused");
                // On gaining focus, station names are refreshed and the box is cleared, so each
                // search starts empty. The field is set directly and the event below covers both
                // cases.
                if (isFindStationByNameFocused)
                {
                    serverManager.RefreshServersStationNames();
                    findStationByNameText = "";
                }
                // Raised on every focus change, so the box switches between the typed text and the
                // placeholder.
                RaisePropertyChanged("FindStationByNameText");
            }
        }

        /// <summary>
        /// Private setter at the centre of selection sync. It moves the PropertyChanged
        /// subscription from the old server to the new one, tells the manager, updates the list
        /// item and refreshes the enable flags. If the manager raises SelectedServerChanged in
        /// reply, OnSelectedServerChanged sets the same value and the equality guard returns.
        /// </summary>
        private Server SelectedServer
        {
            get { return selectedServer; }
            set
            {
                if (selectedServer == value)
                {
                    return;
                }
                // Unhooking first means only the current server's property changes reach this view
                // model.
                if (selectedServer != null)
                {
                    selectedServer.PropertyChanged -= OnSelectedServerChanged;
                }
                selectedServer = value;
                serverManager.SelectedServer = selectedServer;
                if (selectedServer != null)
                {
                    selectedServer.PropertyChanged += OnSelectedServerChanged;
                }

                // Must follow the assignment above, because the update compares list items against
                // the new SelectedServer.
                UpdateSelectedServerListItemViewModel();

                RaisePropertyChanged("IsDeleteEnabled");
                RaisePropertyChanged("IsPropertiesEnabled");
            }
        }

        protected override void InternalDispose()
        {
            serverManager.ServerAdded -= OnServerAdded;
            serverManager.ServerRemoved -= OnServerRemoved;
            serverManager.SelectedServerChanged -= OnSelectedServerChanged;

            // Also clears the manager's selection and detaches from the last selected server.
            SelectedServer = null;

            // Each item is disposed before the list is cleared. The lock keeps add and remove
            // calls from running alongside.
            lock (serverListItemViewModelsLock)
            {
                foreach (var serverListItemViewModel in serverListItemViewModels)
                {
                    serverListItemViewModel.Dispose();
                }
                serverListItemViewModels.Clear();
            }

            base.InternalDispose();
        }

        protected void AddServerListItemViewModel(Server server)
        {
            lock (serverListItemViewModelsLock)
            {
                // Skips a server that already has an item, so a server reported both at
                // construction and by ServerAdded appears once.
                if (serverListItemViewModels.Any(serverListItemViewModel => serverListItemViewModel.GetServer() == server))
                {
                    return;
                }

                logger.LogMessage("Adding ServerListItemViewModel for " + server.ServerData.ServerName);
                var serverListItemViewModel = new ServerListItemViewModel(serverManager, viewModelHelper, Dispatcher, ExceptionHandler, server);
                serverListItemViewModels.Add(serverListItemViewModel);
            }
            // Raised after the lock is released, so listeners that read the list do not run while
            // it is held.
            RaisePropertyChanged("ServerListItemViewModels");
        }

        protected void RemoveServerListItemViewModel(Server server)
        {
            var viewModelRemoved = false;
            lock (serverListItemViewModelsLock)
            {
                foreach (var serverListItemViewModel in serverListItemViewModels)
                {
                    if (serverListItemViewModel.GetServer() == server)
                    {
                        logger.LogMessage("Removing ServerListItemViewModel for " + serverListItemViewModel.ServerName);
                        // Removing inside foreach is allowed only because the loop breaks at once.
                        // Continuing the enumeration after a change would throw.
                        serverListItemViewModels.Remove(serverListItemViewModel);
                        serverListItemViewModel.Dispose();
                        viewModelRemoved = true;
                        break;
                    }
                }
            }
            if (viewModelRemoved)
            {
                RaisePropertyChanged("ServerListItemViewModels");
            }
        }

        /// <summary>
        /// Brings the selected list item in line with SelectedServer. It writes the field directly
        /// so the SelectedServerListItemViewModel setter, and with it another SelectedServer
        /// assignment, is not re-entered. For example, if item A is selected and SelectedServer
        /// becomes server B, the item for B is found and announced; if B has no item, the selection
        /// becomes null.
        /// </summary>
        private void UpdateSelectedServerListItemViewModel()
        {
            if (selectedServerListItemViewModel != null)
            {
                if (selectedServerListItemViewModel.GetServer() == SelectedServer)
                {
                    return;
                }
                if (SelectedServer != null)
                {
                    selectedServerListItemViewModel = serverListItemViewModels.FirstOrDefault(
                        serverListItemViewModel => serverListItemViewModel.GetServer() == SelectedServer);
                    RaisePropertyChanged("SelectedServerListItemViewModel");
                    return;
                }
                selectedServerListItemViewModel = null;
                RaisePropertyChanged("SelectedServerListItemViewModel");
            }
            else
            {
                // No item selected and no server selected, so nothing changes and no event is
                // raised.
                if (SelectedServer == null)
                {
                    return;
                }
                foreach (var serverListItemViewModel in serverListItemViewModels)
                {
                    if (serverListItemViewModel.GetServer() == SelectedServer)
                    {
                        selectedServerListItemViewModel = serverListItemViewModel;
                        RaisePropertyChanged("SelectedServerListItemViewModel");
                        break;
                    }
                }
            }
        }

        private void OnServerAdded(object sender, ServerEventArgs eventArgs)
        {
            var server = eventArgs.Server;
            AddServerListItemViewModel(server);
            // A newly added server with auto-connect on is connected straight away.
            if (server.ServerData.IsAutoConnect)
            {
                viewModelHelper.ConnectToServer(server);
            }
        }

        private void OnServerRemoved(object sender, ServerEventArgs eventArgs)
        {
            RemoveServerListItemViewModel(eventArgs.Server);
        }

        private void OnSelectedServerChanged(object sender, EventArgs eventArgs)
        {
            // Accepts only events sent by a ServerManager; any other sender is ignored.
            var serverManager = sender as ServerManager;
            if (serverManager != null)
            {
                SelectedServer = serverManager.SelectedServer;
            }
        }

        private void ExecuteAddServer(object parameter)
        {
            var server = new Server(attributeManager, Dispatcher, updater, adminHelper, logger.GetLogger());
            // If the properties dialog is not accepted, the new server is dropped without ever
            // reaching the manager.
            if (!viewModelHelper.ShowServerProperties(server, false))
            {
                return;
            }

            serverManager.AddServer(server, true);
            // Selecting the new server goes through the manager, and this view model follows
            // through its SelectedServerChanged subscription.
            serverManager.SelectedServer = server;
        }

        private void ExecuteDeleteServer(object parameter)
        {
            // Nothing is removed unless the user confirms. Removing the item itself happens
            // through the ServerRemoved event.
            if (!viewModelHelper.AskConfirmationToDeleteServer(SelectedServer))
            {
                return;
            }

            serverManager.RemoveServer(SelectedServer, true);
        }

        private void ExecuteShowServerProperties(object parameter)
        {
            if (!viewModelHelper.ShowServerProperties(SelectedServer, true))
            {
                return;
            }
            // Saved only after the dialog is accepted. A cancelled dialog leaves the saved list
            // unchanged.
            serverManager.SaveServers();

            // If the connection is not established with the Server, attempt to connect.
            if (SelectedServer.ConnectionState == ConnectionState.Disconnected &&
                SelectedServer.ServerData.IsAutoConnect)
            {
                viewModelHelper.ConnectToServer(SelectedServer);
            }
        }

        private void ExecuteFindStationByName(object parameter)
        {
            // Uses the typed text field, never the placeholder. With no match the selection stays
            // as it is; with several, the first returned server is chosen.
            var targetServers = serverManager.GetServersWithStationName(findStationByNameText);
            if (targetServers.Length == 0)
            {
                return;
            }
            serverManager.SelectedServer = targetServers[0];
        }

        /// <summary>
        /// Handles PropertyChanged from the selected server. Only IsExecutingTask affects this
        /// panel, because it gates delete and properties, and the listed names are deliberately
        /// ignored.
        /// </summary>
        private void OnSelectedServerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            switch (eventArgs.PropertyName)
            {
                case "IsAdministrator":
                case "AuthenticationRequired":
                case "ServerData":
                case "StreamingState":
                case "ServiceState":
                case "ConnectionState":
                case "ClientAddIns":
                case "StreamingMounts":
                case "TotalMounts":
                case "StationNames":
                    break;
                case "IsExecutingTask":
                    RaisePropertyChanged("IsDeleteEnabled");
                    RaisePropertyChanged("IsPropertiesEnabled");
                    break;
                default:
                    // Any property name not listed throws, so a new property raised by Server must
                    // be added to this switch.
                    throw CreateUnrecognizedPropertyException(sender, eventArgs.PropertyName);
            }
        }
    }
}
