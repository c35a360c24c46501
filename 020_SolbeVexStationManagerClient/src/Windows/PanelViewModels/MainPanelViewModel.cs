/*
 * Backs the main window. It holds the server navigator, components and logger panel view models,
 * and it stores the log panel's expanded state and height through the attribute manager. It also
 * puts an exit confirmation in front of window closing. The constructor reads both settings once,
 * defaulting to expanded and to a height of 100 pixels, and the property setters write every later
 * change straight back. Setting ForceClose before the window closes skips the confirmation prompt.
 */
using System.ComponentModel;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.UI.ViewModels;
using System.Windows.Threading;
using System.Windows;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
{
    public class MainPanelViewModel : RequestCloseBaseViewModel
    {
        /// <summary>
        /// Keys under which the expanded flag and the pixel height are saved; renaming either one
        /// loses the values already stored under the old key.
        /// </summary>
        private const string IS_LOG_PANEL_EXPANDED = @"StationManagerClient.MainWindow.IsLogPanelExpanded";
        private const string LOG_PANEL_HEIGHT = @"StationManagerClient.MainWindow.LogPanelHeight";
        /// <summary>
        /// Serves both as the default height when nothing is stored and as the row's minimum height
        /// while the panel is expanded.
        /// </summary>
        private const int LOG_PANEL_MIN_HEIGHT = 100;
        private GridLength logPanelHeight;
        private bool forceClose;
        private readonly ViewModelHelper viewModelHelper;
        private readonly AttributeManager attributeManager;

        public MainPanelViewModel(AttributeManager attributeManager, ServerNavigatorPanelViewModel serverNavigatorPanelViewModel, ComponentsPanelViewModel componentsPanelViewModel, ViewModelHelper viewModelHelper, Dispatcher dispatcher, ExceptionHandler exceptionHandler, LoggerViewModel loggerViewModel) : base(dispatcher, exceptionHandler)
        {
            LoggerViewModel = loggerViewModel;
            // Because of this subscription, every Closing raised through the base class runs the
            // exit confirmation in OnMainPanelClosing.
            Closing += OnMainPanelClosing;

            this.attributeManager = attributeManager;
            this.viewModelHelper = viewModelHelper;
            ServerNavigatorPanelViewModel = serverNavigatorPanelViewModel;
            ComponentsPanelViewModel = componentsPanelViewModel;

            // load-save is-log-panel-expanded
            IsLogGridSplitterEnabled = attributeManager.GetAttribute(IS_LOG_PANEL_EXPANDED, true);

            // load-save log-panel-height
            logPanelHeight = new GridLength(attributeManager.GetAttribute(LOG_PANEL_HEIGHT, LOG_PANEL_MIN_HEIGHT), GridUnitType.Pixel);
        }

        public ServerNavigatorPanelViewModel ServerNavigatorPanelViewModel { get; private set; }

        public ComponentsPanelViewModel ComponentsPanelViewModel { get; private set; }

        public LoggerViewModel LoggerViewModel { get; private set; }

        public bool IsLogGridSplitterEnabled { get; private set; }

        /// <summary>
        /// Collapsing switches LogPanelHeight to Auto and LogPanelMinHeight to 0, so all four
        /// dependent names are raised. The saved pixel height in logPanelHeight is left untouched,
        /// so expanding again restores it.
        /// </summary>
        public bool IsLogPanelExpanded
        {
            get
            {
                return IsLogGridSplitterEnabled;
            }
            set
            {
                if (IsLogGridSplitterEnabled == value)
                    return;

                IsLogGridSplitterEnabled = value;
                RaisePropertyChanged(@"IsLogPanelExpanded");
                RaisePropertyChanged(@"IsLogGridSplitterEnabled");
                RaisePropertyChanged(@"LogPanelHeight");
                RaisePropertyChanged(@"LogPanelMinHeight");
                attributeManager.SetAttribute(IS_LOG_PANEL_EXPANDED, value);
            }
        }

        public GridLength LogPanelHeight
        {
            get
            {
                return IsLogGridSplitterEnabled ? logPanelHeight : new GridLength(0, GridUnitType.Auto);
            }
            set
            {
                if (logPanelHeight == value)
                    return;

                logPanelHeight = value;
                RaisePropertyChanged(@"LogPanelHeight");
                // The height is saved truncated to whole pixels, so 152.7 becomes 152; the
                // constructor turns it back into a Pixel GridLength.
                attributeManager.SetAttribute(LOG_PANEL_HEIGHT, (int)value.Value);
            }
        }

        public double LogPanelMinHeight
        {
            get
            {
                return IsLogGridSplitterEnabled ? LOG_PANEL_MIN_HEIGHT : 0;
            }
        }

        public bool ForceClose
        {
            get
            {
                return forceClose;
            }
            set
            {
                if (forceClose == value)
                    return;

                forceClose = value;
                RaisePropertyChanged("ForceClose");
            }
        }

        /// <summary>
        /// Disposes the two child panel view models before the base class cleanup.
        /// </summary>
        protected override void InternalDispose()
        {
            ServerNavigatorPanelViewModel.Dispose();

            ComponentsPanelViewModel.Dispose();

            base.InternalDispose();
        }

        /// <summary>
        /// Returning without touching eventArgs lets the close go ahead; setting Cancel keeps the
        /// window open when the user declines.
        /// </summary>
        private void OnMainPanelClosing(object sender, CancelEventArgs eventArgs)
        {
            // if forceClose is true, we are not showing any prompt
            if (forceClose)
                return;

            // ask the user a confirmation before exiting the app
            if (!viewModelHelper.AskConfirmationToExitApplication())
            {
                eventArgs.Cancel = true;
            }
        }
    }
}
