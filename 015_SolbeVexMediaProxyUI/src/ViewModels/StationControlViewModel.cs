/*
 * Presents one Station with a list of MountControlViewModels, kept in step with the station's
 * MountAdded and MountRemoved events. Setting MountControlViewModelsSelectedIndex pushes the
 * chosen mount into StationManager.SelectedMount. The manager's SelectedMountChanged event pulls
 * the index back, and it becomes -1 when the selected mount is not in this station. It also opens
 * an options window bound to a StationOptionsControlViewModel. Dispose disposes the mount view
 * models and removes every event subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.UserControls;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.Common.UI.Utils;
using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.Models;
using SolbeVex.MediaProxy.UI.UserControls;

namespace SolbeVex.MediaProxy.UI.ViewModels
{
	public class StationControlViewModel : PropertyChangedNotifier, IDisposable
	{
		#region Members

		// Data members
		private Station station;
		private readonly StationManager stationManager;
		
		/// <summary>
		/// Owns the mount view models; each one is disposed when it is removed or cleared. Bindings
		/// see it only as a copied array.
		/// </summary>
		private readonly List<MountControlViewModel> mountControlViewModels = new List<MountControlViewModel>();
		
		/// <summary>
		/// -1 means no mount of this station is selected.
		/// </summary>
		private int mountControlViewModelsSelectedIndex = -1;

		// Windows
		private EmptyWindow stationOptionsWindow;

		#endregion
		
		#region Constructors

		/// <summary>
		/// Existing mounts are wrapped directly, without the duplicate check in
		/// AddMountControlViewModel and without a change notification, since nobody can have
		/// subscribed yet.
		/// </summary>
		public StationControlViewModel(StationManager stationManager, Station station)
		{
			if (stationManager == null)
			{
				throw new ArgumentNullException("stationManager");
			}
			
			if (station == null)
			{
				throw new ArgumentNullException("station");
			}
			
			this.station = station;
			this.stationManager = stationManager;

			// Subscribe to station property changes
			this.station.MountAdded += this.OnMountAdded;
			this.station.MountRemoved += this.OnMountRemoved;
			this.station.PropertyChanged += this.OnPropertyChanged;

			// Subscribe to station manager property changes
			this.stationManager.SelectedMountChanged += this.OnSelectedMountChanged;
			
			// Add existing mounts
			foreach (Mount mount in this.station.Mounts)
			{
				this.mountControlViewModels.Add(new MountControlViewModel(mount));
			}

			this.ShowStationOptionsWindowCommand = new RelayCommand(ShowStationOptionsWindow);
		}
		
		/// <summary>
		/// Undoes what the constructor set up. The station reference is dropped last, after the
		/// handlers that read it are detached.
		/// </summary>
		public void Dispose()
		{
			this.ClearMountControlViewModels();

			this.stationManager.SelectedMountChanged -= this.OnSelectedMountChanged;
			
			this.station.MountAdded -= this.OnMountAdded;
			this.station.MountRemoved -= this.OnMountRemoved;
			this.station.PropertyChanged -= this.OnPropertyChanged;
			
			this.station = null;
		}

		#endregion

		#region Properties

		public string StationName
		{
			get
			{
				return this.station.StationName;
			}
		}

		public ICommand ShowStationOptionsWindowCommand
		{
			get; private set;
		}

		/// <summary>
		/// Returns a new array on each read, so callers cannot change the internal list. Bindings
		/// pick up changes only when MountControlViewModels is raised.
		/// </summary>
		public MountControlViewModel[] MountControlViewModels
		{
			get
			{
				return this.mountControlViewModels.ToArray();
			}
		}

		/// <summary>
		/// Setting -1 clears only the local selection and leaves StationManager.SelectedMount as it
		/// is. A non-negative value must index the list; for example, 2 with three mounts selects
		/// the third.
		/// </summary>
		public int MountControlViewModelsSelectedIndex
		{
			get
			{
				return this.mountControlViewModelsSelectedIndex;
			}
			set
			{
				if (this.mountControlViewModelsSelectedIndex == value)
				{
					return;
				}
				
				this.mountControlViewModelsSelectedIndex = value;
				
				// Update station manager too
				if (this.mountControlViewModelsSelectedIndex != -1)
				{
					// If the manager reports this back through SelectedMountChanged, the early
					// return on an unchanged index ends the round trip.
					this.stationManager.SelectedMount = this.mountControlViewModels[this.mountControlViewModelsSelectedIndex].GetMount();
				}

				// Post event changed
				this.RaisePropertyChanged("MountControlViewModelsSelectedIndex");
			}
		}

		#endregion
		
		#region Data access

		public Station GetStation()
		{
			return this.station;
		}

		#endregion

		#region Helpers
		
		/// <summary>
		/// A mount that already has a view model is ignored, so a repeated MountAdded adds nothing.
		/// The caller raises the change notification.
		/// </summary>
		private void AddMountControlViewModel(Mount mount)
		{
			lock (this.mountControlViewModels)
			{
				// See if a mount control view model already exists for this mount
				if (this.mountControlViewModels.Any(viewModel => viewModel.GetMount() == mount))
				{
					return;
				}
				
				// Create new mount control view model
				var viewModel = new MountControlViewModel(mount);
				this.mountControlViewModels.Add(viewModel);
			}
		}

		/// <summary>
		/// A mount with no view model is ignored. The list is changed inside the foreach, which
		/// works only because the method returns straight after.
		/// </summary>
		private void RemoveMountControlViewModel(Mount mount)
		{
			lock (this.mountControlViewModels)
			{
				foreach (var viewModel in this.mountControlViewModels)
				{
					if (viewModel.GetMount() != mount)
					{
						continue;
					}

					this.mountControlViewModels.Remove(viewModel);
					viewModel.Dispose();
					
					return;
				}
			}
		}

		/// <summary>
		/// Used by Dispose. It disposes every mount view model before emptying the list, then
		/// notifies bindings.
		/// </summary>
		private void ClearMountControlViewModels()
		{
			foreach (var viewModel in this.mountControlViewModels)
			{
				viewModel.Dispose();
			}
			
			this.mountControlViewModels.Clear();
			
			this.RaisePropertyChanged("MountControlViewModels");
		}
		
		#endregion

		#region Event handlers

		private void OnMountAdded(object sender, Mount mount)
		{
			this.AddMountControlViewModel(mount);
			
			this.RaisePropertyChanged("MountControlViewModels");
		}
		
		private void OnMountRemoved(object sender, Mount mount)
		{
			this.RemoveMountControlViewModel(mount);
			
			this.RaisePropertyChanged("MountControlViewModels");
		}

		/// <summary>
		/// StationName is the only station property accepted here. Any other name throws back into
		/// the station's PropertyChanged raise.
		/// </summary>
		private void OnPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "StationName":
					{
						this.RaisePropertyChanged(eventArgs.PropertyName);
					}
					break;
				default:
					throw new Exception("Unrecognized " + sender.GetType().Name + " property name provided: " + eventArgs.PropertyName);
			}
		}

		/// <summary>
		/// Finds the manager's selected mount in this station's list. For example, if it is the
		/// second mount here, the index becomes 1. If it is null or belongs to another station, the
		/// index becomes -1, which does not write back to the manager.
		/// </summary>
		private void OnSelectedMountChanged(object sender, EventArgs eventArgs)
		{
			if (this.stationManager.SelectedMount == null)
			{
				this.MountControlViewModelsSelectedIndex = -1;
				return;
			}
			
			var found = false;
			foreach (var viewModel in this.mountControlViewModels)
			{
				if (viewModel.GetMount() != this.stationManager.SelectedMount)
				{
					continue;
				}
				
				this.MountControlViewModelsSelectedIndex = this.mountControlViewModels.IndexOf(viewModel);
				found = true;
				break;
			}
			if (!found)
			{
				this.MountControlViewModelsSelectedIndex = -1;
			}
		}
		#endregion
		
		#region UI behavior

		/// <summary>
		/// The close callback reads the stationOptionsWindow field, which is assigned right after
		/// the window is built, so it closes the most recently opened window. Show is handed to the
		/// current dispatcher's Dispatch rather than being called inline.
		/// </summary>
		private void ShowStationOptionsWindow(object parameter)
		{
			var stationOptionsWindow =
				new EmptyWindow(new StationOptionsControl())
				{
					DataContext = new EmptyWindowViewModel(System.Windows.Threading.Dispatcher.CurrentDispatcher, new ExceptionHandler(new NullLogger()))
					{
						WindowTitle = "Options for " + this.station.StationName,
						ChildControlViewModel = new StationOptionsControlViewModel(this.stationManager, this.station, () => this.stationOptionsWindow.Close()),
						IsMinimizeIconVisible = false,
						IsRestoreIconVisible = false,
						ResizeMode = System.Windows.ResizeMode.NoResize,
						SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
						ShowInTaskBar = false,
						TopMost = true,
						DialogResult = null
					}
				};
			this.stationOptionsWindow = stationOptionsWindow;
			System.Windows.Threading.Dispatcher.CurrentDispatcher.Dispatch(this.stationOptionsWindow.Show);
		}
		#endregion
	}
}
