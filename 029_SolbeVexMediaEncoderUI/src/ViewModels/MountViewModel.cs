/*
 * View model for a mount: a name, an observable collection of track view models and a selected
 * track index in which -1 means no selection. The ShowDevicePanel command raises
 * DeviceSelectionRequested with the mount as sender, so a listener can open device selection for
 * that mount. Name and the selected index raise PropertyChanged only when the value actually
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;
using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class MountViewModel : PropertyChangedNotifier
    {
        private string name;
        /// <summary>
        /// -1 means no track is selected.
        /// </summary>
        private int trackControlViewModelsSelectedIndex = -1;

        /// <summary>
        /// Starts with an empty handler, so raising the event never needs a null check.
        /// </summary>
        public event EventHandler DeviceSelectionRequested = delegate { };

        public MountViewModel()
        {
            TrackViewModels = new ObservableCollection<TrackViewModel>();
            ShowDevicePanel = new RelayCommand(ShowDevicePanelExecute);
        }

        public ICommand ShowDevicePanel { get; private set; }

        public string Name 
        {
            get
            {
                return name;
            }
            set
            {
                // Assigning the same name raises no notification.
                if (name == value)
                {
                    return;
                }

                name = value;
                RaisePropertyChanged("Name");
            }
        }

        public ObservableCollection<TrackViewModel> TrackViewModels { get; set; }

        public int TrackControlViewModelsSelectedIndex
        {
            get
            {
                return trackControlViewModelsSelectedIndex;
            }
            set
            {
                if (trackControlViewModelsSelectedIndex == value)
                {
                    return;
                }

                trackControlViewModelsSelectedIndex = value;
                RaisePropertyChanged("TrackControlViewModelsSelectedIndex");
            }
        }

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        private void ShowDevicePanelExecute(object obj)
        {
            DeviceSelectionRequested(this, EventArgs.Empty);
        }

    }
}
