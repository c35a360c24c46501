/*
 * Holds the collection of station view models shown in the stations panel, together with the index
 * of the selected station. The index is -1 when no station is selected.
 */
using System.Collections.ObjectModel;
using System.Linq;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class StationsPanelViewModel : PropertyChangedNotifier
    {
        private int stationControlViewModelsSelectedIndex = -1;

        #region Constructor

        public StationsPanelViewModel() { StationControlViewModels = new ObservableCollection<StationViewModel>(); }

        #endregion

        #region Public Properties

        public ObservableCollection<StationViewModel> StationControlViewModels { get; set; }

        public int StationControlViewModelsSelectedIndex
        {
            get { return stationControlViewModelsSelectedIndex; }
            set
            {
                if (stationControlViewModelsSelectedIndex == value)
                    return;
                stationControlViewModelsSelectedIndex = value;
                RaisePropertyChanged("StationControlViewModelsSelectedIndex");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Selects the first station whose StationName equals the given one. If no station matches,
        /// FindIndex returns -1 and the selection is cleared.
        /// </summary>
        public void SelectStationControlViewModel(StationViewModel selectedStationViewModel)
        {
            // The collection is copied to a list so FindIndex can be used on it.
            StationControlViewModelsSelectedIndex = StationControlViewModels.ToList().FindIndex(s => s.StationName == selectedStationViewModel.StationName);
        }

        #endregion
    }
}
