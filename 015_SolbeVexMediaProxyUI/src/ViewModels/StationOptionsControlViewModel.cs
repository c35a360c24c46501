/*
 * Backs the station options dialog. It copies the station's cue-point delay correction into an
 * editable millisecond integer. Saving writes the value back to the station, asks StationManager
 * to persist it and closes the dialog through the callback, while Cancel only closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;
using SolbeVex.MediaProxy.UI.Models;

namespace SolbeVex.MediaProxy.UI.ViewModels
{
	public class StationOptionsControlViewModel : PropertyChangedNotifier
	{
		private Station station;
		private Managers.StationManager stationManager;
		private Action closeDialogCallback;

		public StationOptionsControlViewModel(Managers.StationManager stationManager, Station station, Action closeDialogCallback)
		{
			this.stationManager = stationManager;
			this.station = station;
			this.closeDialogCallback = closeDialogCallback;
			
			// The cast truncates TotalMilliseconds; for example, a correction of 1500.9 ms shows
			// as 1500.
			this.CuePointDelayCorrectionMs = (int)station.CuePointDelayCorrection.TotalMilliseconds;

			this.SaveOptionsCommand = new RelayCommand(SaveOptions);
			this.CancelCommand = new RelayCommand(Cancel);
		}
		
		public ICommand SaveOptionsCommand { get; set; }
		public ICommand CancelCommand { get; set; }

		public int CuePointDelayCorrectionMs { get; set; }

		private void SaveOptions(object parameter)
		{
			this.station.CuePointDelayCorrection = TimeSpan.FromMilliseconds(this.CuePointDelayCorrectionMs);
			this.stationManager.SaveCuepointDelayCorrection(this.station);
			this.closeDialogCallback();
		}

		private void Cancel(object parameter)
		{
			this.closeDialogCallback();
		}
	}
}
