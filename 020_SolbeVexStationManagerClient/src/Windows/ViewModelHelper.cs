/*
 * Hosts the client's user dialogs: Yes/No warning prompts, the license and About windows, the
 * server properties editor, the update notice and the credentials flow for connecting. Windows
 * come from WindowFactory. The editing dialogs work on a copy of a server's ServerData that is
 * written back only after the user confirms, so a cancel leaves the server unchanged.
 * ConnectToServer saves through ServerManager.SaveServers itself, while saving after
 * ShowServerProperties is left to the caller.
 */
namespace SolbeVex.StationManagerClient.Windows
{
	using System;
	using System.Windows;
	using System.Windows.Threading;
	using StationManagerCommonLibs.WcfServices;
	using SolbeVex.Common.AppFramework;
	using SolbeVex.Common.Logging.Logger;
	using SolbeVex.Common.Security;
	using SolbeVex.Common.UI.UserControls;
	using SolbeVex.Common.UI.ViewModels;
	using SolbeVex.StationManagerClient.Core;


	public class ViewModelHelper
	{
        private readonly Dispatcher dispatcher;
        private readonly ExceptionHandler exceptionHandler;
		private readonly ILogger logger;
		private readonly ServerManager serverManager;
		private readonly WindowFactory windowFactory;

        public ViewModelHelper(WindowFactory windowFactory, ServerManager serverManager, ILogger logger, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
		{
			this.windowFactory = windowFactory;
			this.dispatcher = dispatcher;
			this.exceptionHandler = exceptionHandler;
			this.logger = logger;
			this.serverManager = serverManager;
		}

		/// <summary>
		/// Each AskConfirmation method returns true only when the user answers Yes in a warning box
		/// whose default result is No.
		/// </summary>
		public bool AskConfirmationToDeleteServer(Server server)
		{
			return this.IsWarningMsgBoxResultYes("Are you sure that you want to delete the server '" + server.ServerData.ServerName + "' ?", "Confirm deletion");
		}

		public bool AskConfirmationToStopServer(Server server)
		{
			return this.IsWarningMsgBoxResultYes("Are you sure that you want to stop the server '" + server.ServerData.ServerName + "' ?", "Confirm stop");
		}

		public bool AskConfirmationToRestartServer(Server server)
		{
			return this.IsWarningMsgBoxResultYes("Are you sure that you want to restart the server '" + server.ServerData.ServerName + "' ?", "Confirm restart");
		}

		public bool AskConfirmationToDisconnectServer(Server server)
		{
			return this.IsWarningMsgBoxResultYes("Do you want to disconnect from server '" + server.ServerData.ServerName + "' ?", "Confirm disconnection");
		}

		public bool AskConfirmationToOverwriteServers()
		{
			return this.IsWarningMsgBoxResultYes("Are you sure that you want to overwrite current servers list?", "Confirm servers overwrite");
		}

		public bool AskConfirmationToExitApplication()
		{
			return this.IsWarningMsgBoxResultYes("Are you sure that you want to exit?", "StationManager Client");
		}

		/// <summary>
		/// Edits a copy of the server's data in a modal properties window and copies it back only
		/// when the edit is accepted. It returns true only when server.ServerData was overwritten.
		/// With checkModified true, it also returns false when the panel reports no changes.
		/// </summary>
		public bool ShowServerProperties(Server server, bool checkModified)
		{
			//Apply to a copy of server ViewModel.
			var serverDataCopy = new ServerData();
			server.ServerData.CopyTo(serverDataCopy);

			var emptyWindow = this.windowFactory.CreateServerPropertiesWindow(serverDataCopy);

			var serverPropertiesResult = emptyWindow.ShowDialog();
			if (serverPropertiesResult != true)
			{
				//User cancelled, nothing to do.
				return false;
			}

			// The DataContext and child view-model are the ones that
			// WindowFactory.CreateServerPropertiesWindow wired, so this as-cast yields the
			// properties panel; the panel is read only when checkModified is true, because &&
			// short-circuits.
			var serverPropertiesPanel = ((EmptyWindowViewModel) emptyWindow.DataContext).ChildControlViewModel as PanelViewModels.ServerPropertiesPanelViewModel;
			if (checkModified && !serverPropertiesPanel.IsModified)
			{
				//Nothing to do.
				return false;
			}

			// Any state other than Disconnected, Connecting included, needs the user's consent and
			// a disconnect before new data is applied; refusing returns false and the edits are
			// dropped.
			if (server.ConnectionState != ConnectionState.Disconnected)
			{
				//Ask user for confirmation.
				if (this.IsWarningMsgBoxResultYes("Modifications will disconnect from server '" + server.ServerData.ServerName + "'. Do you still want to proceed?", "Confirm disconnection"))
				{
					//Disconnect
					server.Disconnect();
				}
				else
				{
					//User cancelled..
					return false;
				}
			}

			//Perform cleanup on serverDataCopy.
			serverDataCopy.Cleanup();

			//User didn't cancel, save server.
			serverDataCopy.CopyTo(server.ServerData);

			return true;
		}

		/// <summary>
		/// Shows the license modally and logs before and after. Without confirmation the result is
		/// always true; with it, only a true from the dialog gives true, and null maps to false.
		/// </summary>
		public bool? ShowLicenseWindow(bool askForConfirmation)
		{
			this.logger.LogMessage("Displaying License window.");
			
			EmptyWindow licenseWindow = this.windowFactory.CreateLicenseWindow(askForConfirmation);
			
			bool? licenseResult = licenseWindow.ShowDialog();
			
			this.logger.LogMessage("License window closed.");

			if(!askForConfirmation)
				return true;
										
			return licenseResult ?? false;
		}

		public void ShowAboutWindow()
		{
			EmptyWindow aboutWindow = this.windowFactory.CreateAboutWindow();

			aboutWindow.ShowDialog();
		}

		/// <summary>
		/// Always returns true; the restart notice is shown only when UserAccessControl.IsElevated
		/// reports that the process is not elevated.
		/// </summary>
		public bool AskForUpdateRestart()
		{
			bool restart = UserAccessControl.IsElevated();

			// we notify the user when stationmanager gets updated
			if (!restart)
			{
				this.CreateUserMessageBox("An update has been downloaded for the StationManager Client." + Environment.NewLine + "The application will now restart and finalize the upgrade." + Environment.NewLine + Environment.NewLine + "Note: This process will not interrupt your station's streaming and advertisement services.", "StationManager Client Update", MessageBoxImage.Asterisk, MessageBoxButton.OK, MessageBoxResult.OK);
			}
			return true;
		}


		/// <summary>
		/// Connects directly when no authentication is required. Otherwise it shows a credentials
		/// window on a copy of the server data. It returns false only when that window is
		/// cancelled.
		/// </summary>
		public bool ConnectToServer(Server server)
		{
			if (!server.AuthenticationRequired)
			{
				server.Connect();
				return true;
			}

			//Apply to a copy of server data ViewModel.
			ServerData serverDataCopy = new ServerData();
			server.ServerData.CopyTo(serverDataCopy);

			EmptyWindow emptyWindow = this.windowFactory.CreateConnectServerWindow(serverDataCopy);

			bool? connectResult = emptyWindow.ShowDialog();

			if (connectResult != true)
			{
				//User cancelled..
				return false;
			}

			//Save "remember" options.
			if (serverDataCopy.RememberUserName)
			{
				// Remember options are copied back only when RememberUserName is set, and the
				// password and domain only inside that branch. For example, RememberUserName true
				// with RememberPassword false stores the user name, while the stored password
				// fields stay as they were.
				server.ServerData.RememberUserName = serverDataCopy.RememberUserName;
				server.ServerData.UserName = serverDataCopy.UserName;

				if (serverDataCopy.RememberPassword)
				{
					server.ServerData.RememberPassword = serverDataCopy.RememberPassword;
					server.ServerData.Password = serverDataCopy.Password;
				}

				if (serverDataCopy.HasDomain)
				{
					server.ServerData.HasDomain = serverDataCopy.HasDomain;
					server.ServerData.DomainName = serverDataCopy.DomainName;
				}
			}

			//Do any Cleanup on server data.
			server.ServerData.Cleanup();

			//Save servers.
			this.serverManager.SaveServers();

			// The credentials are taken from the copy, so the values the user typed are used even
			// when none of them were remembered.
			server.Connect(serverDataCopy.UserName, serverDataCopy.Password, serverDataCopy.DomainName);

			return true;
		}

		private bool IsWarningMsgBoxResultYes(string msg, string title)
		{
			// Any result other than Yes gives false.
			return CreateUserMessageBox(msg, title, MessageBoxImage.Exclamation, MessageBoxButton.YesNo, MessageBoxResult.No) == MessageBoxResult.Yes;
		}

		/// <summary>
		/// Passes msg before title to MessageBoxViewModel.ShowMessageBox, together with this
		/// helper's dispatcher and exception handler.
		/// </summary>
		private MessageBoxResult CreateUserMessageBox(string msg, string title, MessageBoxImage img, MessageBoxButton btn, MessageBoxResult result)
		{
			return MessageBoxViewModel.ShowMessageBox(dispatcher, exceptionHandler, msg, title, img, btn, result);
		}
	}
}
