/*
 * View model for a station: its mounts, a name, a summary of how many mounts are streaming and a
 * selected mount index in which -1 means none. SetMountsStreaming stores the streaming count and
 * refreshes the summary. ChangeSelectedMount moves the selection to the first mount whose Name
 * matches the given mount. The ShowDevicePanel command raises DeviceSelectionRequested with the
 * station as sender. MountsStatusSummary and DevicesButtonEnabled are computed from
 * MountViewModels.Count, but nothing here raises notifications for them when the collection
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.Commands;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class StationViewModel : PropertyChangedNotifier
    {
        /// <summary>
        /// Changed only through SetMountsStreaming and never checked against the number of mounts.
        /// </summary>
        private int mountsStreaming;
        private int mountControlViewModelsSelectedIndex = -1;


        public event EventHandler DeviceSelectionRequested = delegate { };

        ///////////////////////////////////////////////////////////////////////////

        public StationViewModel()
        {
            MountViewModels = new ObservableCollection<MountViewModel>();
            ShowDevicePanel = new RelayCommand(ShowDevicePanelExecute);
        }

        ///////////////////////////////////////////////////////////////////////////

        public ObservableCollection<MountViewModel> MountViewModels { get; set; }

        public ICommand ShowDevicePanel { get; private set; }

        public string StationName { get; set; }

        public string MountsStatusSummary
        {
            get
            {
                // The plural "s" is added for two or more mounts. Examples: 1 streaming of 1 gives
                // "1 of 1 mount currently streaming", 2 of 3 gives "2 of 3 mounts currently
                // streaming", and an empty collection gives "0 of 0 mount currently streaming".
                return String.Format("{0} of {1} mount{2} currently streaming", mountsStreaming, MountViewModels.Count, (MountViewModels.Count < 2 ? "" : "s"));
            }
        }

        public bool DevicesButtonEnabled
        {
            get
            {
                // Enabled only when the station has two or more mounts.
                return MountViewModels.Count > 1;
            }
        }

        public int MountControlViewModelsSelectedIndex
        {
            get
            {
                return mountControlViewModelsSelectedIndex;
            }
            set
            {
                if (mountControlViewModelsSelectedIndex == value)
                {
                    return;
                }

                mountControlViewModelsSelectedIndex = value;
                RaisePropertyChanged("MountControlViewModelsSelectedIndex");
            }
        }

        ///////////////////////////////////////////////////////////////////////////

        public void SetMountsStreaming(int count)
        {
            // Any integer is stored as given; the raised name makes bindings re-read the summary
            // text.
            mountsStreaming = count;
            RaisePropertyChanged("MountsStatusSummary");
        }
        
        /// <summary>
        /// Matches mounts by Name, not by reference, and the first match wins. Example: with names
        /// "A", "B", "B" and a selected mount named "B", the index becomes 1. A null mount, or a
        /// name that matches no mount, clears the selection to -1.
        /// </summary>
        public void ChangeSelectedMount(MountViewModel selectedMount)
        {
            if (selectedMount == null)
            {
                MountControlViewModelsSelectedIndex = -1;
                return;
            }

            bool found = false;

            foreach (var mountVM in MountViewModels)
            {
                if (mountVM.Name == selectedMount.Name)
                {
                    // IndexOf returns the position of the matching mount within the collection.
                    MountControlViewModelsSelectedIndex = MountViewModels.IndexOf(mountVM);
                    found = true;
                    break; //No need to go through the rest of the collection.
                }
            }

            if (!found)
            {
                MountControlViewModelsSelectedIndex = -1;
            }
        }

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        private void ShowDevicePanelExecute(object parameter)
        {
            DeviceSelectionRequested(this, EventArgs.Empty);
        }
    }
}
