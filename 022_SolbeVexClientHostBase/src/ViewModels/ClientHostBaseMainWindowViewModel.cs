/*
 * Sets up a resizable main window with minimize, restore and close icons, hosting one add-ins
 * panel view model as its child control. ComponentsPanelViewModel is a typed view of
 * ChildControlViewModel that returns null when the child is another type. Disposal disposes that
 * panel before the base cleanup.
 */
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Client.HostBase.ViewModels
{
    public class ClientHostBaseMainWindowViewModel : EmptyWindowViewModel
    {
        #region Public Properties (1)

        public ClientAddInsPanelViewModel ComponentsPanelViewModel
        {
            get { return ChildControlViewModel as ClientAddInsPanelViewModel; }
            set { ChildControlViewModel = value; }
        }

        #endregion

        #region Constructors (1)

        public ClientHostBaseMainWindowViewModel(ILogger logger, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            IsMinimizeIconVisible = true;
            IsRestoreIconVisible  = true;
            IsCloseIconVisible    = true;
            ResizeMode            = ResizeMode.CanResize;
            SizeToContent         = SizeToContent.Manual;

            // The panel starts with no manager selected, so it holds no add-in panels until
            // SetSelectedClientAddInsManager is called on it.
            ChildControlViewModel = new ClientAddInsPanelViewModel(logger, dispatcher, exceptionHandler);
        }

        #endregion

        #region Protected Methods (1)

        protected override void InternalDispose()
        {
            // The as-cast skips disposal when the child has been replaced with a different type or
            // set to null.
            ClientAddInsPanelViewModel componentsPanelViewModel = ChildControlViewModel as ClientAddInsPanelViewModel;

            if (componentsPanelViewModel != null)
            {
                componentsPanelViewModel.Dispose();
            }

            base.InternalDispose();
        }

        #endregion
    }
}
