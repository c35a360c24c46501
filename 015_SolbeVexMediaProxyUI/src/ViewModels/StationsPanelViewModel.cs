/*
 * Keeps one StationControlViewModel per station known to StationManager. Existing stations are
 * wrapped at construction, and StationAdded and StationRemoved later add or remove entries.
 * Bindings read a copied array and are told to refresh through StationControlViewModels
 * notifications. Dispose disposes every station view model and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.Models;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaProxy.UI.ViewModels
{
	public class StationsPanelViewModel : PropertyChangedNotifier, IDisposable
	{
		private readonly StationManager stationManager;
		private readonly List<StationControlViewModel> stationControlViewModels = new List<StationControlViewModel>();
		
		public StationsPanelViewModel(StationManager stationManager)
		{
			if (stationManager == null)
			{
				throw new ArgumentNullException("stationManager");
			}
			
			this.stationManager = stationManager;
			
			// Subscribe to station manager events
			this.stationManager.StationAdded += OnStationAdded;
			this.stationManager.StationRemoved += OnStationRemoved;
			
			// Add existing stations
			foreach (Station station in this.stationManager.Stations)
			{
				// Going through AddStationControlViewModel means a station listed twice gets only
				// one view model.
				this.AddStationControlViewModel(station);
			}
		}
		
		/// <summary>
		/// Disposing each StationControlViewModel detaches it from StationManager and from its
		/// station.
		/// </summary>
		public void Dispose()
		{
			foreach (var stationControlViewModel in this.stationControlViewModels)
			{
				stationControlViewModel.Dispose();
			}

			this.stationControlViewModels.Clear();
		}

		public StationControlViewModel[] StationControlViewModels
		{
			get
			{
				return this.stationControlViewModels.ToArray();
			}
		}

		/// <summary>
		/// Under the list's lock, a view model is added only if none already wraps this station
		/// (compared with ==), and the change is raised only when something was added.
		/// </summary>
		protected void AddStationControlViewModel(Station station)
		{
			lock (this.stationControlViewModels)
			{
				// See if a station control view model already exists for this station
				if (this.stationControlViewModels.Any(stationViewModel => stationViewModel.GetStation() == station))
				{
					return;
				}
				
				// Create new station control view model
				var stationViewModel = new StationControlViewModel(this.stationManager, station);
				this.stationControlViewModels.Add(stationViewModel);
				
				// Raise change event
				this.RaisePropertyChanged("StationControlViewModels");
			}
		}
		
		/// <summary>
		/// A station with no view model is ignored and raises nothing. The list is modified inside
		/// the foreach, which works only because the method returns straight after.
		/// </summary>
		protected void RemoveStationControlViewModel(Station station)
		{
			lock (this.stationControlViewModels)
			{
				foreach (var stationViewModel in this.stationControlViewModels)
				{
					if (stationViewModel.GetStation() != station)
					{
						continue;
					}

					this.stationControlViewModels.Remove(stationViewModel);
					stationViewModel.Dispose();
					
					this.RaisePropertyChanged("StationControlViewModels");
					return;
				}
			}
		}

		/// <summary>
		/// Disposes every view model under the lock, then empties the list and notifies bindings.
		/// </summary>
		protected void ClearStationControlViewModels()
		{
			lock (this.stationControlViewModels)
			{
				foreach (var stationViewModel in this.stationControlViewModels)
				{
					stationViewModel.Dispose();
				}

				this.stationControlViewModels.Clear();
				
				this.RaisePropertyChanged("StationControlViewModels");
			}
		}

		/// <summary>
		/// The notification here is raised even when the station was already present and nothing
		/// was added.
		/// </summary>
		private void OnStationAdded(object sender, Station station)
		{
			this.AddStationControlViewModel(station);
			
			this.RaisePropertyChanged("StationControlViewModels");
		}
		
		private void OnStationRemoved(object sender, Station station)
		{
			this.RemoveStationControlViewModel(station);
			
			this.RaisePropertyChanged("StationControlViewModels");
		}
	}
}
