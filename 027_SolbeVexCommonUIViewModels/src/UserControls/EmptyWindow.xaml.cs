using System;
using System.ComponentModel;
using System.Windows;
using SolbeVex.Common.UI.ViewModels;

namespace SolbeVex.Common.UI.UserControls
{
    /// <summary>
    /// A window that shows one control and follows an EmptyWindowViewModel (its DataContext): its
    /// title, state, size and menu come from it, the view model's close requests close it (with
    /// the view model's DialogResult when shown as a dialog), and its Closing and Closed reach the
    /// view model's ClosingCommand and ClosedCommand.
    /// </summary>
    public partial class EmptyWindow : Window
    {
        private EmptyWindowViewModel viewModel;
        private bool isModal;

        public EmptyWindow()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            LocationChanged += OnLocationChanged;
            SizeChanged += OnSizeChanged;
        }

        public EmptyWindow(FrameworkElement childControl)
            : this()
        {
            childHost.Content = childControl;
        }

        public FrameworkElement ChildControl
        {
            get { return childHost.Content as FrameworkElement; }
        }

        public Thickness ContentMargin
        {
            get { return childHost.Margin; }
            set { childHost.Margin = value; }
        }

        /// <summary>
        /// Window.ShowDialog, noting that the window is modal so that a close request can give it
        /// its DialogResult.
        /// </summary>
        public new bool? ShowDialog()
        {
            isModal = true;
            try
            {
                return base.ShowDialog();
            }
            finally
            {
                isModal = false;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (viewModel != null)
            {
                viewModel.ClosingCommand.Execute(e);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (viewModel != null)
            {
                viewModel.ClosedCommand.Execute(e);
                viewModel.CloseRequested -= OnCloseRequested;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (viewModel != null)
            {
                viewModel.CloseRequested -= OnCloseRequested;
            }

            viewModel = e.NewValue as EmptyWindowViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.CloseRequested += OnCloseRequested;
            WindowStartupLocation = viewModel.StartupLocation;
            // A size or place of 0 is one the view model doesn't set.
            if (viewModel.Width > 0 && viewModel.Height > 0)
            {
                Width = viewModel.Width;
                Height = viewModel.Height;
            }
            if (viewModel.StartupLocation == WindowStartupLocation.Manual)
            {
                Left = viewModel.Left;
                Top = viewModel.Top;
            }
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            // Setting DialogResult closes a dialog; an unchanged (null) one doesn't.
            if (isModal && viewModel.DialogResult != null)
            {
                DialogResult = viewModel.DialogResult;
                return;
            }

            Close();
        }

        private void OnLocationChanged(object sender, EventArgs e)
        {
            if (viewModel != null && WindowState == WindowState.Normal)
            {
                viewModel.Left = (int)Left;
                viewModel.Top = (int)Top;
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (viewModel != null && WindowState == WindowState.Normal)
            {
                viewModel.Width = (int)ActualWidth;
                viewModel.Height = (int)ActualHeight;
            }
        }
    }
}
