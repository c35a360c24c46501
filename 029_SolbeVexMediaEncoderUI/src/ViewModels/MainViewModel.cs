/*
 * Top-level view model holding the stations panel, context menu, advanced tabs panel and
 * configuration manager. The expanded flag and panel height read and write straight through to
 * UIConfigurationManager, so their values persist there, and no change notification is raised
 * here. AddStation and RemoveStation edit the stations panel's collection directly.
 */
using System.Collections.Generic;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class MainViewModel : PropertyChangedNotifier
    {
        public StationsPanelViewModel StationsPanelViewModel { get; set; }
        public MenuItemViewModel ContextMenu { get; set; }
        public AdvancedTabsPanelViewModel AdvancedTabsPanelViewModel { get; set; }
        public UIConfigurationManager ConfigManager { get; set; }


        public bool AdvancedTabsPanelExpanded
        {
            get
            {
                // ConfigManager must be assigned before this property or AdvancedTabsPanelHeight
                // is read or written.
                return ConfigManager.AdvancedTabsPanelExpanded;
            }
            set
            {
                ConfigManager.AdvancedTabsPanelExpanded = value; 
            }
        }


        public double AdvancedTabsPanelHeight
        {
            get
            {
                return ConfigManager.AdvancedTabsPanelHeight;
            }
            set
            {
                ConfigManager.AdvancedTabsPanelHeight = value; 
            }
        }


        public void AddStation(StationViewModel viewModel)
        {
            // StationsPanelViewModel must be set first; the station is appended to its collection.
            StationsPanelViewModel.StationControlViewModels.Add(viewModel);
        }

        public void RemoveStation(StationViewModel viewModel)
        {
            StationsPanelViewModel.StationControlViewModels.Remove(viewModel);
        }
    }
}
