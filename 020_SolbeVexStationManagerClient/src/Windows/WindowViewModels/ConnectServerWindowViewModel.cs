/*
 * View-model for the connect-to-server window: not resizable, sized to content, with minimize,
 * restore and close icons shown. It has a typed accessor over its child panel, and its disposal
 * also disposes that panel.
 */
namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
{
    using System.Windows;
    using System.Windows.Threading;
    using SolbeVex.Common.AppFramework;
    using SolbeVex.Common.UI.ViewModels;
    using StationManagerPanelViewModels = SolbeVex.StationManagerClient.Windows.PanelViewModels;

    public class ConnectServerWindowViewModel : EmptyWindowViewModel
    {
        #region Public Properties

        /// <summary>
        /// A read gives null when the child is not a ConnectServerPanelViewModel, and a write
        /// replaces the child.
        /// </summary>
        public StationManagerPanelViewModels.ConnectServerPanelViewModel ConnectServerPanel
        {
            get
            {
                return this.ChildControlViewModel as StationManagerPanelViewModels.ConnectServerPanelViewModel;
            }
            set
            {
                this.ChildControlViewModel = value;
            }
        }

        #endregion Public Properties

        #region Construction

        public ConnectServerWindowViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            this.IsMinimizeIconVisible = true;
            this.IsRestoreIconVisible = true;
            this.IsCloseIconVisible = true;
            this.ResizeMode = ResizeMode.NoResize;
            this.SizeToContent = SizeToContent.WidthAndHeight;
        }

        #endregion Construction

        #region Cleanup

        /// <summary>
        /// The child panel is disposed first, and only when it has the expected type; base cleanup
        /// runs after it.
        /// </summary>
        protected override void InternalDispose()
        {
            if (this.ChildControlViewModel is StationManagerPanelViewModels.ConnectServerPanelViewModel)
            {
                ((StationManagerPanelViewModels.ConnectServerPanelViewModel)this.ChildControlViewModel).Dispose();
            }

            base.InternalDispose();
        }

        #endregion Cleanup

    }

}
