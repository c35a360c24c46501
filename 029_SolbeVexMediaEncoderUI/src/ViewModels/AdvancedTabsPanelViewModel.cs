/*
 * Holds the logger view model shown in the advanced tabs panel.
 */
using SolbeVex.Common.UI.ViewModels;

namespace SolbeVex.MediaEncoder.UI.ViewModels
{
    public class AdvancedTabsPanelViewModel
    {
        #region Public Properties

        public LoggerViewModel LoggerViewModel { get; set; }

        #endregion
    }
}
