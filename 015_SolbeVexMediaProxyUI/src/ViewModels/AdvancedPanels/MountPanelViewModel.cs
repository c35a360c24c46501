using System;
using SolbeVex.Common.Observer;
using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.Models;

namespace SolbeVex.MediaProxy.UI.ViewModels.AdvancedPanels
{
	/// <summary>
	/// Base of the advanced panels: each shows a part of the mount selected in the stations panel
	/// (the station manager's SelectedMount), and follows the selection until disposed. The mount and
	/// its parts tell their own changes, so the panel views bind through Mount to them.
	/// </summary>
	public abstract class MountPanelViewModel : PropertyChangedNotifier, IDisposable
	{
		private readonly StationManager stationManager;

		protected MountPanelViewModel(StationManager stationManager)
		{
			if (stationManager == null)
			{
				throw new ArgumentNullException("stationManager");
			}

			this.stationManager = stationManager;
			this.stationManager.SelectedMountChanged += this.OnSelectedMountChanged;
		}

		/// <summary>
		/// Null while no mount is selected.
		/// </summary>
		public Mount Mount
		{
			get { return this.stationManager.SelectedMount; }
		}

		public void Dispose()
		{
			this.stationManager.SelectedMountChanged -= this.OnSelectedMountChanged;
		}

		private void OnSelectedMountChanged(object sender, EventArgs e)
		{
			this.RaisePropertyChanged("Mount");
		}
	}

	public class GeneralPanelViewModel : MountPanelViewModel
	{
		public GeneralPanelViewModel(StationManager stationManager) : base(stationManager)
		{
		}
	}

	public class SourcePanelViewModel : MountPanelViewModel
	{
		public SourcePanelViewModel(StationManager stationManager) : base(stationManager)
		{
		}
	}

	public class MultiplexerPanelViewModel : MountPanelViewModel
	{
		public MultiplexerPanelViewModel(StationManager stationManager) : base(stationManager)
		{
		}
	}

	public class StreamerPanelViewModel : MountPanelViewModel
	{
		public StreamerPanelViewModel(StationManager stationManager) : base(stationManager)
		{
		}
	}
}
