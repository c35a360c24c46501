/*
 * Builds the client's modal windows. Each Create method makes a window view-model, a panel
 * view-model and the panel control. GetClosableWindow then links the panel view-model as the
 * window's child and wraps the control in an EmptyWindow whose DataContext is the window
 * view-model. The dispatcher and exception handler go to every view-model, and the connect and
 * properties panels also receive the ServerData they edit.
 */
namespace SolbeVex.StationManagerClient.Windows
{
	using System.Windows.Controls;
    using System.Windows.Threading;
	using SolbeVex.Common.AppFramework;
	using SolbeVex.Common.UI.ViewModels;
	using SolbeVex.Common.UI.UserControls;
	using SolbeVex.StationManagerClient.Core;

	public class WindowFactory
	{
		private Dispatcher dispatcher;
		private ExceptionHandler exceptionHandler;

		public WindowFactory (Dispatcher dispatcher, ExceptionHandler exceptionHandler)
		{
			this.dispatcher = dispatcher;
			this.exceptionHandler = exceptionHandler;
		}

		/// <summary>
		/// isConfirmAcceptance is passed on as the panel's ShowConfirmation flag.
		/// </summary>
		public EmptyWindow CreateLicenseWindow (bool isConfirmAcceptance)
		{
			WindowViewModels.LicenseWindowViewModel windowViewModel = new WindowViewModels.LicenseWindowViewModel (this.dispatcher, this.exceptionHandler);
			PanelViewModels.LicensePanelViewModel panelViewModel = new PanelViewModels.LicensePanelViewModel (this.dispatcher, this.exceptionHandler);
			UserControls.LicensePanel panel = new UserControls.LicensePanel ();

			panelViewModel.ShowConfirmation = isConfirmAcceptance;

			return this.GetClosableWindow (windowViewModel, panelViewModel, panel);
		}

		public EmptyWindow CreateAboutWindow()
		{
			WindowViewModels.AboutWindowViewModel windowViewModel = new WindowViewModels.AboutWindowViewModel (this.dispatcher, this.exceptionHandler);
			PanelViewModels.AboutPanelViewModel panelViewModel = new PanelViewModels.AboutPanelViewModel (this.dispatcher, this.exceptionHandler);
			UserControls.AboutPanel panel = new UserControls.AboutPanel ();

			return this.GetClosableWindow (windowViewModel, panelViewModel, panel);
		}

		/// <summary>
		/// The panel edits serverData directly, so callers pass a copy and decide afterwards what
		/// to keep.
		/// </summary>
		public EmptyWindow CreateConnectServerWindow(ServerData serverData)
		{
			WindowViewModels.ConnectServerWindowViewModel windowViewModel = new WindowViewModels.ConnectServerWindowViewModel (this.dispatcher, this.exceptionHandler);
			PanelViewModels.ConnectServerPanelViewModel panelViewModel = new PanelViewModels.ConnectServerPanelViewModel (this.dispatcher, this.exceptionHandler, serverData);
			UserControls.ConnectServerPanel panel = new UserControls.ConnectServerPanel ();

			return this.GetClosableWindow (windowViewModel, panelViewModel, panel);
		}

		public EmptyWindow CreateServerPropertiesWindow(ServerData serverData)
		{
			WindowViewModels.ServerPropertiesWindowViewModel windowViewModel = new WindowViewModels.ServerPropertiesWindowViewModel (this.dispatcher, this.exceptionHandler);
			PanelViewModels.ServerPropertiesPanelViewModel panelViewModel = new PanelViewModels.ServerPropertiesPanelViewModel (this.dispatcher, this.exceptionHandler, serverData);
			UserControls.ServerPropertiesPanel panel = new UserControls.ServerPropertiesPanel ();

			return this.GetClosableWindow (windowViewModel, panelViewModel, panel);
		}


		/// <summary>
		/// ViewModelHelper.ShowServerProperties reads DataContext back as EmptyWindowViewModel and
		/// takes its ChildControlViewModel, so it depends on this wiring.
		/// </summary>
		private EmptyWindow GetClosableWindow(EmptyWindowViewModel windowViewModel, RequestCloseBaseViewModel childControl, UserControl userControl)
		{
			windowViewModel.ChildControlViewModel = childControl;

			return new EmptyWindow (userControl)
			{
				DataContext = windowViewModel,
			};
		}

	}
}
