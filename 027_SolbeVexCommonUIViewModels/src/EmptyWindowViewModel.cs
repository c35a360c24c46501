/*
 * Window-shell view model that holds placement, size, title, chrome-icon flags and an optional
 * root menu, and hosts one child view model as the window content. Each setter notifies its own
 * property plus every Visibility or flag property computed from the same field, so bindings to
 * both stay in step. When the child implements IRequestCloseViewModel, the shell does three
 * things: it forwards its own Closing and Closed to the child's commands, mirrors the child's
 * DialogResult, and turns the child's close request into its own CloseRequested. The minimize,
 * restore and maximize commands only change WindowState.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using AppFramework;
    using Commands;
    using JetBrains.Annotations;

    #endregion

    [UsedImplicitly]
    public class EmptyWindowViewModel : RequestCloseBaseViewModel
    {
        #region Fields

        /// <summary>
        /// Starts at the enum default, WindowState.Normal, so at first the maximize icon is shown
        /// and the restore icon is not.
        /// </summary>
        private WindowState windowState;
        private bool isMinimizeIconVisible = true;
        private bool isRestoreIconVisible = true;
        private bool isCloseIconVisible = true;
        /// <summary>
        /// Starts at SizeToContent.Manual, the enum's zero value.
        /// </summary>
        private SizeToContent sizeToContent;
        /// <summary>
        /// New windows default to centred on screen and resizable, and MessageBoxViewModel turns
        /// resizing off.
        /// </summary>
        private WindowStartupLocation startupLocation = WindowStartupLocation.CenterScreen;
        private ResizeMode resizeMode = ResizeMode.CanResize;
        private MenuItemViewModel rootMenuItemViewModel;
        private bool showInTaskBar = true;
        /// <summary>
        /// Position and size are plain ints with no range checks, and each starts at zero.
        /// </summary>
        private int left;
        private int top;
        private int width;
        private int height;
        private bool topMost;
        private string windowTitle = string.Empty;
        private object childControlViewModel;

        #endregion

        #region Constructors

        public EmptyWindowViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            // Hooks its own Closing and Closed so they reach whatever child is hosted at that
            // moment. These handlers are never removed here.
            Closing += OnThisClosing;
            Closed += OnThisClosed;
            // Each command only sets WindowState, and that setter also renotifies the restore and
            // maximize icon visibilities.
            MinimizeCommand = new RelayCommand(OnMinimizeCommand, null);
            RestoreCommand = new RelayCommand(OnRestoreCommand, null);
            MaximizeCommand = new RelayCommand(OnMaximizeCommand, null);
        }

        #endregion

        #region Properties

        public ICommand MinimizeCommand { get; private set; }
        public ICommand RestoreCommand { get; private set; }
        public ICommand MaximizeCommand { get; private set; }

        public string WindowTitle
        {
            get
            {
                return windowTitle;
            }
            set
            {
                // Ordinal string equality, so setting the same title again raises nothing.
                if (windowTitle == value)
                {
                    return;
                }

                windowTitle = value;
                RaisePropertyChanged("WindowTitle");
            }
        }


        /// <summary>
        /// Has no field of its own and is computed from RootMenuItemViewModel, whose setter raises
        /// its change notice.
        /// </summary>
        public bool IsMenuVisible
        {
            get
            {
                return RootMenuItemViewModel != null;
            }
        }

        public bool IsMinimizeIconVisible
        {
            get
            {
                return isMinimizeIconVisible;
            }
            set
            {
                if (isMinimizeIconVisible == value)
                {
                    return;
                }
                isMinimizeIconVisible = value;
                // MinimizeIconVisibility reads the same field, so its binding is refreshed too.
                RaisePropertyChanged("IsMinimizeIconVisible");
                RaisePropertyChanged("MinimizeIconVisibility");
            }
        }

        public bool IsRestoreIconVisible
        {
            get
            {
                return isRestoreIconVisible;
            }
            set
            {
                if (isRestoreIconVisible == value)
                {
                    return;
                }
                // This one flag governs both the restore and the maximize icon, so both Visibility
                // properties are notified.
                isRestoreIconVisible = value;
                RaisePropertyChanged("IsRestoreIconVisible");
                RaisePropertyChanged("RestoreIconVisibility");
                RaisePropertyChanged("MaximizeIconVisibility");
            }
        }

        public bool IsCloseIconVisible
        {
            get
            {
                return isCloseIconVisible;
            }
            set
            {
                if (isCloseIconVisible == value)
                {
                    return;
                }
                isCloseIconVisible = value;
                RaisePropertyChanged("IsCloseIconVisible");
                RaisePropertyChanged("CloseIconVisibility");
            }
        }

        public virtual WindowState WindowState
        {
            get
            {
                return windowState;
            }
            set
            {
                if (windowState == value)
                {
                    return;
                }
                // RestoreIconVisibility and MaximizeIconVisibility both depend on the state, so
                // both are renotified.
                windowState = value;
                RaisePropertyChanged("WindowState");
                RaisePropertyChanged("RestoreIconVisibility");
                RaisePropertyChanged("MaximizeIconVisibility");
            }
        }

        public virtual WindowStartupLocation StartupLocation
        {
            get
            {
                return startupLocation;
            }
            set
            {
                if (startupLocation == value)
                {
                    return;
                }
                startupLocation = value;
                RaisePropertyChanged("StartupLocation");
            }
        }

        public virtual int Left
        {
            get
            {
                return left;
            }
            set
            {
                if (left == value)
                {
                    return;
                }
                left = value;
                RaisePropertyChanged("Left");
            }
        }

        public virtual int Top
        {
            get
            {
                return top;
            }
            set
            {
                if (top == value)
                {
                    return;
                }
                top = value;
                RaisePropertyChanged("Top");
            }
        }

        public virtual int Width
        {
            get
            {
                return width;
            }
            set
            {
                if (width == value)
                {
                    return;
                }
                width = value;
                RaisePropertyChanged("Width");
            }
        }

        public virtual int Height
        {
            get
            {
                return height;
            }
            set
            {
                if (height == value)
                {
                    return;
                }
                height = value;
                RaisePropertyChanged("Height");
            }
        }

        public ResizeMode ResizeMode
        {
            get
            {
                return resizeMode;
            }
            set
            {
                if (resizeMode == value)
                {
                    return;
                }
                resizeMode = value;
                RaisePropertyChanged("ResizeMode");
            }
        }

        public SizeToContent SizeToContent
        {
            get
            {
                return sizeToContent;
            }
            set
            {
                if (sizeToContent == value)
                {
                    return;
                }
                sizeToContent = value;
                RaisePropertyChanged("SizeToContent");
            }
        }

        public bool ShowInTaskBar
        {
            get
            {
                return showInTaskBar;
            }
            set
            {
                if (showInTaskBar == value)
                {
                    return;
                }
                showInTaskBar = value;
                RaisePropertyChanged("ShowInTaskBar");
            }
        }

        public bool TopMost
        {
            get
            {
                return topMost;
            }
            set
            {
                if (topMost == value)
                {
                    return;
                }
                topMost = value;
                RaisePropertyChanged("TopMost");
            }
        }

        public MenuItemViewModel RootMenuItemViewModel
        {
            get
            {
                return rootMenuItemViewModel;
            }
            set
            {
                if (rootMenuItemViewModel == value)
                {
                    return;
                }
                rootMenuItemViewModel = value;
                RaisePropertyChanged("RootMenuItemViewModel");
                // IsMenuVisible and MenuVisibility are computed from this field, so they are
                // notified with it.
                RaisePropertyChanged("IsMenuVisible");
                RaisePropertyChanged("MenuVisibility");
            }
        }

        public object ChildControlViewModel
        {
            get
            {
                return childControlViewModel;
            }
            set
            {
                // Compared by reference because the field is typed object, so reassigning the same
                // instance skips the rewiring below.
                if (childControlViewModel == value)
                {
                    return;
                }

                // remove listeners from previous control, if any
                IRequestCloseViewModel oldRequestCloseViewModel = childControlViewModel as IRequestCloseViewModel;
                if (oldRequestCloseViewModel != null)
                {
                    // Detaching first stops a replaced child from still closing this window or
                    // changing its DialogResult.
                    oldRequestCloseViewModel.PropertyChanged -= OnChildPropertyChange;
                    oldRequestCloseViewModel.CloseRequested -= OnChildCloseRequest;
                }

                childControlViewModel = value;

                // register listeners with new control
                IRequestCloseViewModel newRequestCloseViewModel = childControlViewModel as IRequestCloseViewModel;
                if (newRequestCloseViewModel != null)
                {
                    newRequestCloseViewModel.PropertyChanged += OnChildPropertyChange;
                    newRequestCloseViewModel.CloseRequested += OnChildCloseRequest;
                    // Copies the new child's current result at once, since later changes arrive
                    // only through OnChildPropertyChange. A child that is not an
                    // IRequestCloseViewModel is stored but not wired, and DialogResult keeps its
                    // previous value.
                    DialogResult = newRequestCloseViewModel.DialogResult;
                }

                RaisePropertyChanged("ChildControlViewModel");
            }
        }

        public Visibility MenuVisibility
        {
            get
            {
                return VisibleState(rootMenuItemViewModel != null);
            }
        }

        public Visibility MinimizeIconVisibility
        {
            get
            {
                return VisibleState(isMinimizeIconVisible);
            }
        }

        public Visibility RestoreIconVisibility
        {
            get
            {
                // Restore shows when the window is not Normal, and maximize shows when it is not
                // Maximized. For example, Maximized shows only restore, Normal shows only
                // maximize, and Minimized shows both. Clearing IsRestoreIconVisible hides both.
                return VisibleState(isRestoreIconVisible && windowState != WindowState.Normal);
            }
        }

        public Visibility MaximizeIconVisibility
        {
            get
            {
                return VisibleState(isRestoreIconVisible && windowState != WindowState.Maximized);
            }
        }

        public Visibility CloseIconVisibility
        {
            get
            {
                return VisibleState(isCloseIconVisible);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Hidden icons use Collapsed, so they take no layout space.
        /// </summary>
        private static Visibility VisibleState(bool isVisible)
        {
            return isVisible
                       ? Visibility.Visible
                       : Visibility.Collapsed;
        }

        void OnThisClosing(object sender, System.ComponentModel.CancelEventArgs eventArgs)
        {
            var baseViewModel = childControlViewModel as IRequestCloseViewModel;
            if (baseViewModel == null)
            {
                return;
            }
            // Passes the same CancelEventArgs object to the child, so whatever the child sets on
            // it is seen by the code that raised this Closing.
            baseViewModel.ClosingCommand.Execute(eventArgs);
        }

        void OnThisClosed(object sender, System.EventArgs eventArgs)
        {
            var baseViewModel = childControlViewModel as IRequestCloseViewModel;
            if (baseViewModel == null)
            {
                return;
            }
            // Closed carries no cancel state, so the child only receives the plain EventArgs.
            baseViewModel.ClosedCommand.Execute(eventArgs);
        }

        // to handle when "DialogResult" of child property is change
        void OnChildPropertyChange(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            // Other property names return at once. For DialogResult, the value is read from the
            // current child rather than from sender.
            if (eventArgs.PropertyName != "DialogResult")
            {
                return;
            }
            var baseViewModel = childControlViewModel as IRequestCloseViewModel;
            if (baseViewModel == null)
            {
                return;
            }
            // Setting DialogResult raises this shell's own DialogResult notice, so a parent shell
            // hosting this one as its child mirrors the value in turn.
            DialogResult = baseViewModel.DialogResult;
        }

        void OnChildCloseRequest(object sender, System.EventArgs eventArgs)
        {
            // Re-raises the child's request as this window's CloseRequested, which goes through
            // DispatchAction and is dropped once this object is disposed.
            OnCloseRequested();
        }

        void OnMinimizeCommand(object parameter)
        {
            WindowState = WindowState.Minimized;
        }

        void OnRestoreCommand(object parameter)
        {
            WindowState = WindowState.Normal;
        }

        void OnMaximizeCommand(object parameter)
        {
            WindowState = WindowState.Maximized;
        }
        
        #endregion
    }
}
