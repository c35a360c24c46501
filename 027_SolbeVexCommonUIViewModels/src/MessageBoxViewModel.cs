/*
 * Window view model that hosts a MessageBoxPanelViewModel as its child. It also provides static
 * helpers that show a modal message box and return the pressed button. The constructor turns off
 * the minimize, restore and close icons and resizing, and sizes the window to its content. The
 * panel's close request reaches the window through the child wiring inherited from
 * EmptyWindowViewModel.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System.Windows;
    using System.Windows.Threading;
    using AppFramework;
    using UserControls;
    using Utils;

    #endregion

    public class MessageBoxViewModel : EmptyWindowViewModel
    {
        #region Constructors

        public MessageBoxViewModel(
                                   Dispatcher dispatcher,
                                   ExceptionHandler exceptionHandler,
                                   string message,
                                   MessageBoxImage image,
                                   MessageBoxButton options,
                                   MessageBoxResult defaultResult)
            : base(dispatcher, exceptionHandler)
        {
            IsMinimizeIconVisible = false;
            IsRestoreIconVisible = false;
            IsCloseIconVisible = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            // Assigning through ChildControlViewModel subscribes this window to the panel's
            // CloseRequested and DialogResult changes.
            ChildControlViewModel = new MessageBoxPanelViewModel(dispatcher, exceptionHandler, message, image, options, defaultResult);
        }

        #endregion

        #region Methods

        public static MessageBoxResult ShowMessageBox(Dispatcher dispatcher, ExceptionHandler exceptionHandler, 
                                                      string message, string title, 
                                                      MessageBoxImage image, 
                                                      MessageBoxButton options, 
                                                      MessageBoxResult defaultResult)
        {
            var viewModel = new MessageBoxViewModel
                                (dispatcher, exceptionHandler, message, image, options, defaultResult)
                {WindowTitle = title, TopMost = true};
            // The dialog is created inside the dispatched lambda with this view model as its
            // DataContext, so its bindings read the properties set above.
            dispatcher.Dispatch(() => new SolbeVex.Common.UI.UserControls.MessageBox {DataContext = viewModel}.ShowDialog());
           
            // code here is executed after close
            var result = viewModel.MessageBoxPanelViewModel.GetResult();
            // The result is read before Dispose, and disposing also disposes the panel through
            // InternalDispose.
            viewModel.Dispose();
            return result;
        }

        public static MessageBoxResult ShowErrorMessageBox(Dispatcher dispatcher, ExceptionHandler exceptionHandler, string message, string title)
        {
            // For example, the error box shows the Hand icon with a single OK button that is also
            // the default.
            return ShowMessageBox(dispatcher, exceptionHandler, message, title, 
                                  MessageBoxImage.Hand, MessageBoxButton.OK, MessageBoxResult.OK);
        }

        #endregion

        #region Properties

        public MessageBoxPanelViewModel MessageBoxPanelViewModel
        {
            get
            {
                // Returns null if the child has been replaced by something other than a
                // MessageBoxPanelViewModel.
                return ChildControlViewModel as MessageBoxPanelViewModel;
            }
            set
            {
                ChildControlViewModel = value;
            }
        }
        #endregion

        #region Methods

        protected override void InternalDispose()
        {
            var panelViewModel = ChildControlViewModel as MessageBoxPanelViewModel;
            if (panelViewModel != null)
            {
                panelViewModel.Dispose();
            }
            // Base cleanup runs after the panel is disposed, and a child of any other type is left
            // alone.
            base.InternalDispose();
        }

        #endregion
    }
}
