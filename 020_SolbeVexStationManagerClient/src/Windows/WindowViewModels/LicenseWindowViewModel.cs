/*
 * View-model for the license window: not resizable, sized to content, with no minimize, restore or
 * close icon shown. It has a typed accessor over its license panel, and its disposal also disposes
 * that panel.
 */
namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
{
    using System.Windows;
    using System.Windows.Threading;
    using SolbeVex.Common.AppFramework;
    using SolbeVex.Common.UI.ViewModels;
    using StationManagerPanelViewModels = SolbeVex.StationManagerClient.Windows.PanelViewModels;

    public class LicenseWindowViewModel : EmptyWindowViewModel
    {
        #region Public Properties

        public StationManagerPanelViewModels.LicensePanelViewModel LicensePanel
        {
            get
            {
                return this.ChildControlViewModel as StationManagerPanelViewModels.LicensePanelViewModel;
            }
            set
            {
                this.ChildControlViewModel = value;
            }
        }

        #endregion Public Properties

        #region Construction

        public LicenseWindowViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            this.IsMinimizeIconVisible = false;
            this.IsRestoreIconVisible = false;
            // Unlike the About window, this one hides the close icon as well.
            this.IsCloseIconVisible = false;
            this.ResizeMode = ResizeMode.NoResize;
            this.SizeToContent = SizeToContent.WidthAndHeight;
        }

        #endregion Construction

        #region Cleanup

        /// <summary>
        /// An as-cast with a null check disposes the child only when it is a LicensePanelViewModel,
        /// before base cleanup runs.
        /// </summary>
        protected override void InternalDispose()
        {
            StationManagerPanelViewModels.LicensePanelViewModel licensePanel = this.ChildControlViewModel as StationManagerPanelViewModels.LicensePanelViewModel;
            if (licensePanel != null)
            {
                licensePanel.Dispose();
            }

            base.InternalDispose();
        }

        #endregion Cleanup

    }

}
