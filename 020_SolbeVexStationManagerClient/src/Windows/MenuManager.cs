/*
 * Builds the main window's File, Server and Help menus as a tree of MenuItemViewModel objects
 * under RootMenuItemViewModel, and sends each menu selection to ServerManager, ViewModelHelper or
 * the selected Server. The constructor builds the three submenus and subscribes to
 * ServerManager.SelectedServerChanged. It then attaches the top-level menus to the root. The
 * SelectedServer property moves a PropertyChanged subscription from the old server to the new one,
 * so changes to service state, connection state or task execution re-run
 * UpdateMenuItemEnabledStates. The handlers for server-specific items use the selected server
 * without a null check, and UpdateMenuItemEnabledStates disables the stored server items whenever
 * no server is selected.
 */
namespace SolbeVex.StationManagerClient.Windows
{
	using System;
	using System.Security.Principal;
	using System.Windows;
    using System.Windows.Threading;
	using StationManagerCommonLibs.StationManagerClient;
	using StationManagerCommonLibs.WcfServices;
	using SolbeVex.Common.AppFramework;
	using SolbeVex.Common.Logging;
	using SolbeVex.Common.Logging.Logger;
	using SolbeVex.Common.UI.UserControls;
	using SolbeVex.Common.UI.ViewModels;
	using SolbeVex.StationManagerClient.Core;

	public class MenuManager
	{
		/// <summary>
		/// These collaborators come from the constructor; updater, adminHelper and attributeManager
		/// are only handed on to new Server objects in addServerMenuItem_Selected.
		/// </summary>
		readonly ClientUpdater updater;
		readonly StationManagerAdminHelperProxy adminHelper;
		readonly ServerManager serverManager;
		readonly AttributeManager attributeManager;
		readonly ViewModelHelper viewModelHelper;
		readonly ILogger logger;
		/// <summary>
		/// This is the main window that the Exit item closes.
		/// </summary>
		readonly EmptyWindow emptyWindow;

		/// <summary>
		/// Backing field for SelectedServer; it holds the server whose PropertyChanged event this
		/// instance is subscribed to, or null.
		/// </summary>
		Server selectedServer;

		/// <summary>
		/// These are the top-level menus, which SetMenuItems attaches to RootMenuItemViewModel.
		/// </summary>
		MenuItemViewModel fileMenuItem;
		MenuItemViewModel serverMenuItem;
		MenuItemViewModel helpMenuItem;

		/// <summary>
		/// Only the items whose enabled state changes are kept in fields;
		/// UpdateMenuItemEnabledStates writes to each of them, so none may be null once it runs.
		/// </summary>
		MenuItemViewModel connectToServerMenuItem;
		MenuItemViewModel disconnectFromServerMenuItem;
		MenuItemViewModel startServerMenuItem;
		MenuItemViewModel stopServerMenuItem;
		MenuItemViewModel restartServerMenuItem;
		MenuItemViewModel deleteServerMenuItem;
		MenuItemViewModel showServerPropertiesMenuItem;

        #region Properties

        protected Dispatcher Dispatcher { get; private set; }
        protected ExceptionHandler ExceptionHandler { get; private set; }


		/// <summary>
		/// Root node of the menu tree; its SubMenuItemViewModels receive File, Server and Help at
		/// the end of construction.
		/// </summary>
		public MenuItemViewModel RootMenuItemViewModel { get; private set; }

		#endregion Properties

		public MenuManager(EmptyWindow emptyWindow, ServerManager serverManager, ILogger logger, AttributeManager attributeManager,
            ViewModelHelper viewModelHelper, ClientUpdater updater, StationManagerAdminHelperProxy adminHelper, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
		{
            this.Dispatcher = dispatcher;
            this.ExceptionHandler = exceptionHandler;
			this.RootMenuItemViewModel = new MenuItemViewModel(dispatcher, exceptionHandler);

			this.emptyWindow = emptyWindow;
			this.serverManager = serverManager;
			this.logger = logger;
			this.attributeManager = attributeManager;
			this.viewModelHelper = viewModelHelper;
			this.updater = updater;
			this.adminHelper = adminHelper;

			// The menus must be built before SelectedServer is assigned, because its setter calls
			// UpdateMenuItemEnabledStates, which writes IsEnabled on the item fields.
			this.BuildFileMenuItems();
			this.BuildServerMenuItems();
			this.BuildHelpMenuItems();

			serverManager.SelectedServerChanged += this.OnSelectedServerChanged;
			// If ServerManager has no selection yet, the setter sees null equal to the initial
			// null and returns early, so the explicit refresh on the next line is what sets the
			// first enabled states.
			this.SelectedServer = serverManager.SelectedServer;

			this.UpdateMenuItemEnabledStates();

			// The top-level menus are attached last, after their items and enabled states are in
			// place.
			this.SetMenuItems();
		}

		Server SelectedServer
		{
			get
			{
				return this.selectedServer;
			}
			set
			{
				// Assigning the same server needs no resubscription or refresh.
				if (this.selectedServer == value)
				{
					//Nothing to do.
					return;
				}

				if (this.selectedServer != null)
				{
					// Detaching from the previous server stops its later property changes from
					// refreshing this menu.
					this.selectedServer.PropertyChanged -= this.OnSelectedServerPropertyChanged;
				}

				this.selectedServer = value;

				if (this.selectedServer != null)
				{
					this.selectedServer.PropertyChanged += this.OnSelectedServerPropertyChanged;
				}

				// UpdateMenuItemEnabledStates reads serverManager.SelectedServer rather than this
				// field; both hold the same server when the change arrives through
				// OnSelectedServerChanged.
				this.UpdateMenuItemEnabledStates();
			}
		}

		void BuildFileMenuItems()
		{
            this.fileMenuItem = new MenuItemViewModel(Dispatcher, ExceptionHandler);
            this.fileMenuItem.Header = "File";

            // The File items pass enabled true and are not stored, so nothing changes their state
            // later.
            this.BuildSubMenuItem(this.fileMenuItem, "Import...", this.OnImportMenuItemSelected, true);
            this.BuildSubMenuItem(this.fileMenuItem, "Export...", this.OnExportMenuItemSelected, true);
            this.BuildSubMenuSeparator(this.fileMenuItem);
            this.BuildSubMenuItem(this.fileMenuItem, "Exit", this.OnExitMenuItemSelected, true);
		}

		void BuildServerMenuItems()
		{
            // Items are added to SubMenuItemViewModels in this order: Connect, Disconnect,
            // separator, Start, Stop, Restart, separator, Add..., Delete Server, separator, Server
            // Properties.... Add... is always enabled; the stored items get their states from
            // UpdateMenuItemEnabledStates.
            this.serverMenuItem = new MenuItemViewModel(Dispatcher, ExceptionHandler);
			this.serverMenuItem.Header = "Server";

			//Connection
			this.connectToServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Connect", this.OnConnectToServerMenuItemSelected);
			this.disconnectFromServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Disconnect", this.OnDisconnectFromServerMenuItemSelected);

			this.BuildSubMenuSeparator(this.serverMenuItem);

			//Start/Stop
			this.startServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Start", this.startServerMenuItem_Selected);
			this.stopServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Stop", this.stopServerMenuItem_Selected);
			this.restartServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Restart", this.restartServerMenuItem_Selected);

			this.BuildSubMenuSeparator(this.serverMenuItem);

			//Add/Remove/Properties
			this.BuildSubMenuItem(this.serverMenuItem, "Add...", this.addServerMenuItem_Selected);
			this.deleteServerMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Delete Server", this.deleteServerMenuItem_Selected);

			this.BuildSubMenuSeparator(this.serverMenuItem);

			this.showServerPropertiesMenuItem = this.BuildSubMenuItem(this.serverMenuItem, "Server Properties...", this.showServerPropertiesMenuItem_Selected);
		}

		void BuildHelpMenuItems()
		{
            this.helpMenuItem = new MenuItemViewModel(Dispatcher, ExceptionHandler);
			this.helpMenuItem.Header = "Help";
            this.BuildSubMenuItem(this.helpMenuItem, "View License Agreement", this.eulaMenuItem_Selected);
            this.BuildSubMenuSeparator(this.helpMenuItem);
            this.BuildSubMenuItem(this.helpMenuItem, "About...", this.aboutMenuItem_Selected);
		}

		/// <summary>
		/// Appends a separator entry with IsSeparator set and no header or handler, and returns it.
		/// </summary>
		MenuItemViewModel BuildSubMenuSeparator(MenuItemViewModel menuItem)
		{
            var menuItemViewModel = new MenuItemViewModel(Dispatcher, ExceptionHandler);

			menuItemViewModel.IsSeparator = true;

			menuItem.SubMenuItemViewModels.Add(menuItemViewModel);

			return menuItemViewModel;
		}

		/// <summary>
		/// Creates a child item, subscribes the handler to its Selected event and appends it to
		/// menuItem. A null enabled means true. A null check makes the item non-checkable; any
		/// value makes it checkable with that initial state, so check false gives a checkable,
		/// unchecked item.
		/// </summary>
		MenuItemViewModel BuildSubMenuItem(MenuItemViewModel menuItem, string header, EventHandler selected, bool? enabled = null, bool? check = null)
		{
            var menuItemViewModel = new MenuItemViewModel(Dispatcher, ExceptionHandler);
			
			menuItemViewModel.Header = header;
			menuItemViewModel.Selected += selected;
			menuItemViewModel.IsEnabled = enabled.HasValue ? enabled.Value : true;
			menuItemViewModel.IsCheckable = check.HasValue;
			menuItemViewModel.IsChecked = check.HasValue ? check.Value : false;

			menuItem.SubMenuItemViewModels.Add(menuItemViewModel);

			return menuItemViewModel;
		}

		void SetMenuItems()
		{
			//Set to Root
			this.RootMenuItemViewModel.SubMenuItemViewModels.Add(this.fileMenuItem);
			this.RootMenuItemViewModel.SubMenuItemViewModels.Add(this.serverMenuItem);
			this.RootMenuItemViewModel.SubMenuItemViewModels.Add(this.helpMenuItem);
		}

		/// <summary>
		/// Recomputes which Server items are usable from the selected server's presence,
		/// IsExecutingTask, ConnectionState and ServiceState. Example: a server that is Connecting,
		/// Started and not running a task gives Connect off, Disconnect on through
		/// canBeDisconnected, Start off, and Stop, Restart, Delete and Properties on.
		/// </summary>
		void UpdateMenuItemEnabledStates()
		{
			// The && chains short-circuit, so SelectedServer is dereferenced only when it is not
			// null; every flag below is false when nothing is selected.
			bool enableItems = (this.serverManager.SelectedServer != null);

			//Execution
			bool enableIfNotExecutingTask = enableItems && !this.serverManager.SelectedServer.IsExecutingTask;

			//Service.
			bool canConnect = enableIfNotExecutingTask && (this.serverManager.SelectedServer.ConnectionState == ConnectionState.Disconnected);
			bool canDisconnect = enableIfNotExecutingTask && (this.serverManager.SelectedServer.ConnectionState == ConnectionState.Connected);
			bool canBeDisconnected = enableIfNotExecutingTask && (this.serverManager.SelectedServer.ConnectionState == ConnectionState.Connecting);
			bool canStart = enableIfNotExecutingTask && (this.serverManager.SelectedServer.ServiceState ==	StationManagerClient.Core.ServiceState.Stopped);
			bool canStop = enableIfNotExecutingTask && (this.serverManager.SelectedServer.ServiceState == StationManagerClient.Core.ServiceState.Started);

			// The last two assignments in this method override these two, so the effective state
			// of Delete and Properties is enableIfNotExecutingTask: they are off while the server
			// runs a task.
			this.deleteServerMenuItem.IsEnabled = enableItems;
			this.showServerPropertiesMenuItem.IsEnabled = enableItems;
			this.connectToServerMenuItem.IsEnabled = canConnect;
			// Disconnect is offered for both Connected and Connecting servers, so it stays
			// available while a connection is still in progress.
			this.disconnectFromServerMenuItem.IsEnabled = (canDisconnect || canBeDisconnected);
			this.startServerMenuItem.IsEnabled = canStart;
			this.stopServerMenuItem.IsEnabled = canStop;
			// Restart uses Stop's condition, so it is enabled only for a Started service.
			this.restartServerMenuItem.IsEnabled = canStop;
			this.deleteServerMenuItem.IsEnabled = enableIfNotExecutingTask;
			this.showServerPropertiesMenuItem.IsEnabled = enableIfNotExecutingTask;
		}

		#region Event Handlers

		/// <summary>
		/// Copies ServerManager's selection into SelectedServer; the sender is cast to
		/// ServerManager and used without a check.
		/// </summary>
		void OnSelectedServerChanged(object sender, EventArgs eventArgs)
		{
			ServerManager serverManager = sender as ServerManager;

			this.SelectedServer = serverManager.SelectedServer;
		}

		/// <summary>
		/// Only ServiceState, ConnectionState and IsExecutingTask trigger a refresh.
		/// </summary>
		void OnSelectedServerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "ServiceState":
				case "ConnectionState":
				case "IsExecutingTask":
					this.UpdateMenuItemEnabledStates();
					break;

				default:
					//Nothing to do.
					break;
			}
		}

		void OnImportMenuItemSelected(object sender, EventArgs eventArgs)
		{
			// Confirmation comes before a file is picked, because the prompt warns that the
			// current servers list will be overwritten.
			if (!this.viewModelHelper.AskConfirmationToOverwriteServers())
			{
				//User cancelled, nothing to do..
				return;
			}

			// Only a single existing file can be picked, filtered to *.XML.
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = "StationManager Servers Files (*.XML)|*.XML";
			dialog.CheckFileExists = true;
			dialog.Multiselect = false;
			dialog.InitialDirectory = null;

			// The file dialog can change the process-wide current directory while browsing, so the
			// value is saved here and put back right after ShowDialog returns.
			string currentFolder = Environment.CurrentDirectory;

			var result = dialog.ShowDialog();

			//Restore current directory.
			Environment.CurrentDirectory = currentFolder;

			// ShowDialog returns bool?; both false and null count as a cancel.
			if (result != true)
			{
				//User cancelled, nothing to do..
				return;
			}

			#region Show MessageBox for Result
			
			string msg;
			string msgTitle;
			// ImportServers reports only a bool, so a failure is logged with a generic message.
			if (this.serverManager.ImportServers(dialog.FileName))
			{
				msg = "Import complete.";
				msgTitle = "Import servers from the file '" + dialog.FileName + "' complete.";
			}
			else
			{
				this.logger.LogMessage("Unknown problem while importing Servers List", LogMessageType.Failed);
				msg = "Failed to import file.";
				msgTitle = "An error occurred trying to import servers from the file '" + dialog.FileName + "'.";
			}
			
			MessageBoxViewModel.ShowMessageBox(Dispatcher, ExceptionHandler, msgTitle, msg, MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.OK);
			
			#endregion

		}

		void OnExportMenuItemSelected(object sender, EventArgs eventArgs)
		{
			// OverwritePrompt asks before an existing file is replaced, and with CheckFileExists
			// off a new file name is accepted.
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Filter = "StationManager Servers Files (*.XML)|*.XML";
			dialog.CheckFileExists = false;
			dialog.OverwritePrompt = true;
			dialog.InitialDirectory = null;

			string currentFolder = Environment.CurrentDirectory;

			var result = dialog.ShowDialog();

			//Restore current directory.
			Environment.CurrentDirectory = currentFolder;

			if (result != true)
			{
				//User cancelled, nothing to do..
				return;
			}

			#region Show MessageBox for Result

			string msg;
			string msgTitle;
			// ExportServers' bool result chooses the message, and a failure is logged, in the same
			// way as in import.
			if (this.serverManager.ExportServers(dialog.FileName))
			{
				msgTitle = "Export of servers to file '" + dialog.FileName + "' complete.";
				msg = "Export complete.";
			}
			else
			{
				this.logger.LogMessage("Unknown problem whie exporting Servers List", LogMessageType.Failed);
				msgTitle = "An error occurred trying to export the servers to the file '" + dialog.FileName + "'.";
				msg = "Failed to export file.";
			}

			MessageBoxViewModel.ShowMessageBox(Dispatcher, ExceptionHandler, msgTitle, msg, MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.OK);

			//Restore current directory.
			Environment.CurrentDirectory = currentFolder;

			#endregion

		}

		/// <summary>
		/// Closing the main window is the exit path, and this handler saves nothing itself.
		/// </summary>
		void OnExitMenuItemSelected(object sender, EventArgs eventArgs)
		{
			//Shutdown main window
            emptyWindow.Close();
		}

		void OnConnectToServerMenuItemSelected(object sender, EventArgs eventArgs)
		{
			// The selection comes from ServerManager, and the state check below means the handler
			// does nothing unless the server is Disconnected.
			Server server = this.serverManager.SelectedServer;

			if (server.ConnectionState != ConnectionState.Disconnected)
			{
				return;
			}

			// ConnectToServer may show a credentials window and returns false on cancel; the
			// result is not used here.
			this.viewModelHelper.ConnectToServer(server);
		}

		void OnDisconnectFromServerMenuItemSelected(object sender, EventArgs eventArgs)
		{
			// Disconnects at once, with no prompt.
			this.SelectedServer.Disconnect();
		}

		void startServerMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			//Start without confirmation.

			this.SelectedServer.StartWindowsService();
		}

		void stopServerMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			// The service is stopped without a confirmation prompt, as is Restart below.
			this.SelectedServer.StopWindowsService();
		}

		void restartServerMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			this.SelectedServer.RestartWindowsService();
		}

		void addServerMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			// The new server receives the shared collaborators and a logger from
			// logger.GetLogger(); it is not added anywhere until the properties dialog is
			// accepted.
			Server server = new Server(this.attributeManager, Dispatcher, this.updater, this.adminHelper, logger.GetLogger());
			
			// With checkModified false, accepting the dialog adds the server even if no field was
			// changed.
			if (!this.viewModelHelper.ShowServerProperties(server, checkModified: false))
			{
				//User cancelled..
				return;
			}

			// The server is added with a view refresh and then made ServerManager's selection.
			this.serverManager.AddServer(server, refreshViews: true);
			this.serverManager.SelectedServer = server;

			// Auto-connect is applied only after the server has been added and selected.
			if (server.ServerData.IsAutoConnect)
			{
				this.viewModelHelper.ConnectToServer(server);
			}
		}

		void deleteServerMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			Server server = this.SelectedServer;

			// Deletion needs an explicit Yes, because the warning box defaults to No.
			if (!this.viewModelHelper.AskConfirmationToDeleteServer(server))
			{
				//User cancelled..
				return;
			}

			this.serverManager.RemoveServer(server, refreshViews: true);
		}

		void showServerPropertiesMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			Server server = this.SelectedServer;

			// With checkModified true, accepting the dialog without changes returns false, so
			// nothing is saved or reconnected.
			if (!this.viewModelHelper.ShowServerProperties(server, checkModified: true))
			{
				//User cancelled..
				return;
			}

			//Save servers.
			this.serverManager.SaveServers();

			//Connect to server right away, if needed
			if (server.ConnectionState == ConnectionState.Disconnected && server.ServerData.IsAutoConnect)
			{
				// ShowServerProperties disconnects a server that is not Disconnected before it
				// applies edits, so an auto-connect server is reconnected here with its new
				// settings.
				this.viewModelHelper.ConnectToServer(server);
			}
		}

		void eulaMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			// With askForConfirmation false, the license is only displayed and the returned value
			// is not used.
			this.viewModelHelper.ShowLicenseWindow(askForConfirmation: false);
		}

		void aboutMenuItem_Selected(object sender, EventArgs eventArgs)
		{
			this.viewModelHelper.ShowAboutWindow();
		}

		#endregion Event Handlers

	}
}
