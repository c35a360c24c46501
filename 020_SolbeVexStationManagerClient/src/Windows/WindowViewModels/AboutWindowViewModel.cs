/*
 * View-model for the About window: not resizable, sized to its content, showing only the close
 * icon, with a typed accessor over its child panel view-model.
 */
namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
{
    using System.Windows;
    using System.Windows.Threading;
    using SolbeVex.Common.AppFramework;
    using SolbeVex.Common.UI.ViewModels;
    using StationManagerPanelViewModels = SolbeVex.StationManagerClient.Windows.PanelViewModels;

    public class AboutWindowViewModel : EmptyWindowViewModel
    {
        #region Public Properties

        /// <summary>
        /// Typed view of ChildControlViewModel: a read gives null when the child is another type,
        /// and a write replaces the child.
        /// </summary>
        public StationManagerPanelViewModels.AboutPanelViewModel AboutPanel
        {
            get
            {
                return this.ChildControlViewModel as StationManagerPanelViewModels.AboutPanelViewModel;
            }
            set
            {
                this.ChildControlViewModel = value;
            }
        }

        #endregion Public Properties

        #region Construction

        public AboutWindowViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            this.IsMinimizeIconVisible = false;
            this.IsRestoreIconVisible = false;
            this.IsCloseIconVisible = true;
            this.ResizeMode = ResizeMode.NoResize;
            this.SizeToContent = SizeToContent.WidthAndHeight;
        }

        #endregion Construction

    }

}
