/*
 * View model for the body of a message box. It holds the message text and decides which of the OK,
 * Yes, No and Cancel buttons appear and which one is the default. It also records which button was
 * pressed. Each button command stores its result and then asks to close through OnCloseRequested,
 * and the hosting code reads the outcome afterwards with GetResult.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using AppFramework;
    using Commands;
    using JetBrains.Annotations;

    #endregion

    [UsedImplicitly]
    public class MessageBoxPanelViewModel : RequestCloseBaseViewModel
    {
        #region Fields

        private MessageBoxImage image;
        private MessageBoxButton options;
        /// <summary>
        /// Fixed at construction. It decides only which button is marked default, never the
        /// returned result.
        /// </summary>
        private readonly MessageBoxResult defaultResult;
        private MessageBoxResult result;

        #endregion

        #region Constructors

        /// <summary>
        /// Sets only the base dependencies, so the message, button set and all four commands keep
        /// their default values.
        /// </summary>
        public MessageBoxPanelViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
        }

        public MessageBoxPanelViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler, string message, MessageBoxImage image, MessageBoxButton options, MessageBoxResult defaultResult)
            : base(dispatcher, exceptionHandler)
        {
            Message = message;
            this.image = image;
            this.options = options;
            this.defaultResult = defaultResult;
            // Stays None until a button command runs, so closing the box by any other route
            // reports None.
            result = MessageBoxResult.None;

            OKCommand = new RelayCommand(OnOKCommand, null);
            YesCommand = new RelayCommand(OnYesCommand, null);
            NoCommand = new RelayCommand(OnNoCommand, null);
            CancelCommand = new RelayCommand(OnCancelCommand, null);
        }

        #endregion

        #region Properties

        public string Message { get; private set; }

        public ICommand OKCommand { get; private set; }
        public ICommand YesCommand { get; private set; }
        public ICommand NoCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public MessageBoxResult GetResult()
        {
            return result;
        }

        public Visibility OKButtonVisibility
        {
            get
            {
                return GetOptionsVisibility(MessageBoxButton.OK, MessageBoxButton.OKCancel);
            }
        }

        public Visibility YesButtonVisibility
        {
            get
            {
                // Yes and No always appear together, because both depend on the same two button
                // sets.
                return NoButtonVisibility;
            }
        }

        public Visibility NoButtonVisibility
        {
            get
            {
                return GetOptionsVisibility(MessageBoxButton.YesNo, MessageBoxButton.YesNoCancel);
            }
        }

        public Visibility CancelButtonVisibility
        {
            get
            {
                return GetOptionsVisibility(MessageBoxButton.OKCancel, MessageBoxButton.YesNoCancel);
            }
        }

        public Visibility GetOptionsVisibility(params MessageBoxButton[] btnOptions)
        {
            // Visible only when the configured button set equals one of the listed sets. For
            // example, OKCancel shows OK and Cancel and hides Yes and No, while YesNoCancel shows
            // Yes, No and Cancel.
            return !btnOptions.Any(btn => options == btn)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public bool IsOKButtonDefault
        {
            get
            {
                // At most one of the four default flags is true, and a default result of None
                // marks none of them.
                return defaultResult == MessageBoxResult.OK;
            }
        }

        public bool IsYesButtonDefault
        {
            get
            {
                return defaultResult == MessageBoxResult.Yes;
            }
        }

        public bool IsNoButtonDefault
        {
            get
            {
                return defaultResult == MessageBoxResult.No;
            }
        }

        public bool IsCancelButtonDefault
        {
            get
            {
                return defaultResult == MessageBoxResult.Cancel;
            }
        }

        #endregion

        #region Methods

        void OnOKCommand(object parameter)
        {
            // The result is stored before the close request, so code reading GetResult after the
            // window closes sees it.
            result = MessageBoxResult.OK;
            OnCloseRequested();
        }

        void OnYesCommand(object parameter)
        {
            result = MessageBoxResult.Yes;
            OnCloseRequested();
        }

        void OnNoCommand(object parameter)
        {
            result = MessageBoxResult.No;
            OnCloseRequested();
        }

        void OnCancelCommand(object parameter)
        {
            result = MessageBoxResult.Cancel;
            OnCloseRequested();
        }

        #endregion
    }
}
