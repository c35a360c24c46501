/*
 * Adapts one client add-in proxy to the host's user interface. It turns the proxy's requests into
 * windows, message boxes and a context menu, and passes the proxy's property changes on as
 * notifications for a panel view. The constructor subscribes to the proxy's events, starts a
 * property listener and builds the first menu tree, and InternalDispose undoes each of these and
 * closes any windows still open. Modal windows and message boxes share one list used as a stack,
 * so CloseDialog acts on the newest, while modeless windows are kept by the control they host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Client.HostBase.Core;
using SolbeVex.Client.HostBase.Core.AddInEventArgs;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.UserControls;
using SolbeVex.Common.UI.Utils;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.Component.Client.AddIn.HostViews.Data;
using MessageBox = SolbeVex.Common.UI.UserControls.MessageBox;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace SolbeVex.Client.HostBase.ViewModels
{
	[DebuggerDisplay("ClientAddIn = {this.clientAddIn.DisplayName}")]
	public class ClientAddInPanelViewModel : BaseViewModel
	{
		#region Private Fields

		/// <summary>
		/// The proxy this view model serves; its ComponentControl and ContextMenuItems feed the
		/// panel directly.
		/// </summary>
		private readonly ClientAddInProxy clientAddIn;
		private readonly ILogger logger;
		private readonly ExceptionHandler exceptionHandler;
		private readonly Dispatcher dispatcher;

		/// <summary>
		/// Turns the proxy's state into the header, status text and visibilities the panel binds
		/// to.
		/// </summary>
		private readonly ClientAddInStateReader addInStateReader;
		/// <summary>
		/// Open modal windows in opening order, so the last entry is the innermost and is the one
		/// CloseDialog ends. Message boxes are added too, which the element type allows only
		/// because MessageBox is an EmptyWindow.
		/// </summary>
		private readonly List<EmptyWindow> modalDialogs;
		/// <summary>
		/// Modeless windows keyed by the control they host, so the proxy can name a window to close
		/// by handing back that control.
		/// </summary>
		private readonly Dictionary<FrameworkElement, EmptyWindow> modelessWindows;

		private bool isContextMenuOpen;

		private PropertyChangedListener<ClientAddInProxy> clientAddInChanged;
		#endregion

		#region Constructor & Destructor

		/// <summary>
		/// Every subscription made here has a matching removal in InternalDispose. The menu is
		/// filled once here from the proxy's current ContextMenuItems, and later changes rebuild it
		/// through the listener.
		/// </summary>
		public ClientAddInPanelViewModel(ILogger logger, Dispatcher dispatcher, ExceptionHandler exceptionHandler, ClientAddInProxy clientAddIn) : base(dispatcher, exceptionHandler)
		{
			this.clientAddIn = clientAddIn;

			this.logger = logger;
			this.exceptionHandler = exceptionHandler;
			this.dispatcher = dispatcher;
			this.addInStateReader = new ClientAddInStateReader(clientAddIn);
			this.modalDialogs = new List<EmptyWindow>();
			this.modelessWindows = new Dictionary<FrameworkElement, EmptyWindow>();

			this.clientAddIn.ShowDialog += this.OnShowDialog;
			this.clientAddIn.CloseDialog += this.OnCloseDialog;
			this.clientAddIn.ShowModelessControl += this.OnShowModelessControl;
			this.clientAddIn.CloseModelessControl += this.OnCloseModelessControl;

			this.clientAddIn.ShowContextMenu += this.OnShowContextMenu;
			this.clientAddIn.ShowMessageBox += this.OnShowMessageBox;

			this.RegisterClientAddInChanged();

			this.RootContextMenuItemViewModel = new MenuItemViewModel(dispatcher, exceptionHandler);
			this.RefreshContextMenuItemViewModels();
		}

		#endregion

		#region Public Properties

		public MenuItemViewModel RootContextMenuItemViewModel { get; private set; }

		public FrameworkElement ComponentControl
		{
			get { return this.clientAddIn.ComponentControl; }
		}

		public string TabHeader
		{
			get { return this.addInStateReader.TabHeader; }
		}

		public string StatusMessage
		{
			get { return this.addInStateReader.StatusMessage; }
		}

		public Visibility StatusMessageVisibility
		{
			get { return this.addInStateReader.StatusMessageVisibility; }
		}

		public Visibility ComponentControlVisibility
		{
			get { return this.addInStateReader.ComponentControlVisibility; }
		}

		/// <summary>
		/// Set to true when the add-in asks for its context menu. Because an unchanged value
		/// returns early, a second request raises nothing until something sets the property back to
		/// false.
		/// </summary>
		public bool IsContextMenuOpen
		{
			get { return this.isContextMenuOpen; }
			set
			{
				if (this.isContextMenuOpen == value)
				{
					return;
				}

				this.isContextMenuOpen = value;
				this.RaisePropertyChanged("IsContextMenuOpen");
			}
		}

		#endregion

		#region Public Methods

		public ClientAddInProxy GetClientAddIn()
		{
			return this.clientAddIn;
		}

		#endregion

		#region Overriden Methods

		/// <summary>
		/// Unhooks the listener and every proxy event first, so no new dialog, window or menu
		/// rebuild is started while the open windows below are being closed.
		/// </summary>
		protected override void InternalDispose()
		{
			this.clientAddInChanged.Unregister();

			this.clientAddIn.ShowDialog -= this.OnShowDialog;
			this.clientAddIn.CloseDialog -= this.OnCloseDialog;
			this.clientAddIn.ShowModelessControl -= this.OnShowModelessControl;
			this.clientAddIn.CloseModelessControl -= this.OnCloseModelessControl;

			this.clientAddIn.ShowContextMenu -= this.OnShowContextMenu;
			this.clientAddIn.ShowMessageBox -= this.OnShowMessageBox;

			if (!this.RootContextMenuItemViewModel.IsDisposed())
			{
				this.RootContextMenuItemViewModel.Dispose();
			}

			// Each closed modal removes itself only once its ShowDialog returns, which may be after
			// this method, so a copy is closed once per window, innermost first.
			var dialogs = new List<EmptyWindow>(this.modalDialogs);
			for (int i = dialogs.Count - 1; i >= 0; i--)
			{
				EmptyWindow dialog = dialogs[i];
				this.Dispatcher.Dispatch(() => dialog.Close());
			}

			// The keys are copied because closing a window removes its entry from the dictionary,
			// which must not happen while the dictionary itself is being enumerated.
			var fhandles = new List<FrameworkElement>(this.modelessWindows.Keys);
			foreach (FrameworkElement fhandle in fhandles)
			{
				this.CloseModelessControl(fhandle);
			}

			base.InternalDispose();
		}

		#endregion

		#region Private Methods

		private void RegisterClientAddInChanged()
		{
			// Names passed to Ignore are proxy properties this view model does not react to; each
			// Handle call maps one property name to the notifications it raises.
			this.clientAddInChanged = new PropertyChangedListener<ClientAddInProxy>(this);
			this.clientAddInChanged.Ignore("ClientAddInGuid");
			this.clientAddInChanged.Ignore("Name");
			this.clientAddInChanged.Ignore("Version");
			this.clientAddInChanged.Ignore("MenuItems");
			this.clientAddInChanged.Ignore("PreferredTabIndex");

			// The header and status text come from the state reader, so a new display name makes
			// the view re-read both.
			this.clientAddInChanged.Handle("DisplayName", (s, e) =>
																										{
																											this.RaisePropertyChanged("TabHeader");
																											this.RaisePropertyChanged("StatusMessage");
																										});

			// A state change can alter all four values backed by the reader, so each one is
			// announced again.
			this.clientAddInChanged.Handle("State", (s, e) =>
																							{
																								this.RaisePropertyChanged("TabHeader");
																								this.RaisePropertyChanged("StatusMessage");
																								this.RaisePropertyChanged("StatusMessageVisibility");
																								this.RaisePropertyChanged("ComponentControlVisibility");
																							});

			this.clientAddInChanged.Handle("ComponentControl", (s, e) => { this.RaisePropertyChanged("ComponentControl"); });

			// The rebuild is queued through DispatchAction rather than run directly inside the
			// proxy's change notification.
			this.clientAddInChanged.Handle("ContextMenuItems", (s, e) => { this.DispatchAction(this.RefreshContextMenuItemViewModels); });

			this.clientAddInChanged.Register(this.clientAddIn);
		}

		private void RefreshContextMenuItemViewModels()
		{
			// A rebuild queued before disposal may run afterwards; returning here keeps it from
			// touching the disposed menu view models.
			if (this.IsDisposed())
			{
				return;
			}

			// Clear existing context menu items
			foreach (MenuItemViewModel menuItemViewModel in this.RootContextMenuItemViewModel.SubMenuItemViewModels)
			{
				// Old item view models are disposed before the list is cleared, since they leave
				// the tree at this point.
				menuItemViewModel.Dispose();
			}

			this.RootContextMenuItemViewModel.SubMenuItemViewModels.Clear();

			// Example: top-level items A (with children B and C) and D give the root two entries,
			// A and D, and A gets two entries of its own, B and C.
			foreach (MenuItem menuItem in this.clientAddIn.ContextMenuItems)
			{
				this.RefreshContextMenuItems(this.RootContextMenuItemViewModel, menuItem);
			}

			this.RaisePropertyChanged("RootContextMenuItemViewModel");
		}

		/// <summary>
		/// Builds one view model per menu item and recurses depth-first over SubMenuItems, so the
		/// view model tree mirrors the proxy's item tree at any depth.
		/// </summary>
		private void RefreshContextMenuItems(MenuItemViewModel parentMenuItemViewModel, MenuItem menuItem)
		{
			var menuItemViewModel = new MenuItemViewModel(this.dispatcher, this.exceptionHandler)
															{
																Header = menuItem.Title,
																IsEnabled = menuItem.IsEnabled,
																IsSeparator = menuItem.IsSeparator,
																IsCheckable = menuItem.IsCheckable,
																IsChecked = menuItem.IsChecked,
																Tag = menuItem
															};

			// Tag keeps the source MenuItem, so the static OnMenuItemSelected handler can find the
			// item to click without any other state.
			menuItemViewModel.Selected += OnMenuItemSelected;

			parentMenuItemViewModel.SubMenuItemViewModels.Add(menuItemViewModel);

			foreach (MenuItem subMenuItem in menuItem.SubMenuItems)
			{
				this.RefreshContextMenuItems(menuItemViewModel, subMenuItem);
			}
		}

		/// <summary>
		/// Wraps the control in a fixed-size, topmost window with no taskbar entry and shows it
		/// modally through the dispatcher. The result is read from the window's view model after
		/// ShowDialog returns; if the dispatched action has not run when Dispatch returns, null is
		/// returned.
		/// </summary>
		private bool? ShowDialog(FrameworkElement control, string title)
		{
			bool? result = null;
			this.Dispatcher.Dispatch(() =>
																{
																	var emptyWindowViewModel = new EmptyWindowViewModel(this.dispatcher, this.exceptionHandler);
																	emptyWindowViewModel.IsMinimizeIconVisible = false;
																	emptyWindowViewModel.IsRestoreIconVisible = false;
																	emptyWindowViewModel.WindowTitle = title;
																	emptyWindowViewModel.WindowState = WindowState.Normal;
																	emptyWindowViewModel.ResizeMode = ResizeMode.NoResize;
																	emptyWindowViewModel.SizeToContent = SizeToContent.WidthAndHeight;
																	emptyWindowViewModel.ShowInTaskBar = false;
																	emptyWindowViewModel.TopMost = true;
																	emptyWindowViewModel.DialogResult = null;

																	var emptyWindow = new EmptyWindow(control){DataContext = emptyWindowViewModel};

																	// The window is on the stack only while ShowDialog
																	// blocks, which is when CloseDialog or
																	// InternalDispose may need to find it.
																	this.modalDialogs.Add(emptyWindow);
																	emptyWindow.ShowDialog();
																	this.modalDialogs.Remove(emptyWindow);

																	result = emptyWindowViewModel.DialogResult;
																	emptyWindowViewModel.Dispose();
																});

			return result;
		}

		/// <summary>
		/// Ends the newest modal window with the given result. The result is written into the
		/// window's view model before Close, so the waiting ShowDialog returns it. If no modal
		/// window is open, it throws InvalidOperationException inside the dispatched action.
		/// </summary>
		private void CloseDialog(bool? result)
		{
			this.Dispatcher.Dispatch(() =>
			{
				if (this.modalDialogs.Count == 0)
				{
					throw new InvalidOperationException("There is no dialog currently being shown.");
				}

				EmptyWindow emptyWindow = this.modalDialogs[this.modalDialogs.Count - 1];
				var emptyWindowViewModel = (EmptyWindowViewModel)emptyWindow.DataContext;

				emptyWindowViewModel.DialogResult = result;

				emptyWindow.Close();
			});
		}

		/// <summary>
		/// Works like ShowDialog but uses the host's message box. The result starts as
		/// defaultResult, so that value is returned if the dispatched action has not set it. A null
		/// title falls back to the add-in's display name.
		/// </summary>
		private MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
		{
			MessageBoxResult result = defaultResult;
			this.Dispatcher.Dispatch(() =>
																{
																	var messageBoxViewModel = new MessageBoxViewModel(this.dispatcher, this.exceptionHandler, message, image,
																																										options, defaultResult)
																																					{
																																						WindowTitle = title ?? this.clientAddIn.DisplayName
																																					};
																	var messageBox = new MessageBox {Topmost = true, DataContext = messageBoxViewModel};

																	this.modalDialogs.Add(messageBox);
																	messageBox.ShowDialog();
																	this.modalDialogs.Remove(messageBox);

																	result = messageBoxViewModel.MessageBoxPanelViewModel.GetResult();
																																		
																	messageBoxViewModel.Dispose();
																});

			return result;
		}

		/// <summary>
		/// Opens a topmost, non-modal window and returns without waiting. The window is tracked by
		/// its control until it closes.
		/// </summary>
		private void ShowModelessControl(FrameworkElement control, string title, bool resizable, int defaultWidth, int defaultHeight)
		{
			this.Dispatcher.Dispatch(() =>
																	{
																		var emptyWindowViewModel = new EmptyWindowViewModel(this.dispatcher,
																																												this.exceptionHandler)
																																				{
																																					WindowTitle = title ?? this.clientAddIn.DisplayName,
																																					ResizeMode = resizable
																																						? ResizeMode.CanResize
																																						: ResizeMode.NoResize,
																																					IsMinimizeIconVisible = false,
																																					IsRestoreIconVisible = false,
																																					SizeToContent = SizeToContent.WidthAndHeight,
																																					ShowInTaskBar = false,
																																					TopMost = true
																																				};

																		var emptyWindow = new EmptyWindow(control) {DataContext = emptyWindowViewModel};
																		emptyWindow.Closed += this.OnModelessWindowClosed;

																		// A value of -1 in either size means no preset. For
																		// example, 400 by -1 leaves both Width and Height
																		// unset, and only the SizeToContent setting above
																		// applies.
																		if (defaultWidth != -1 && defaultHeight != -1)
																		{
																			emptyWindow.Width = defaultWidth;
																			emptyWindow.Height = defaultHeight;
																		}

																		// Dictionary.Add throws ArgumentException if this
																		// control already has an open window, so a control
																		// can be shown modelessly only once at a time.
																		this.modelessWindows.Add(control, emptyWindow);

																		emptyWindow.Show();
																	});
		}

		/// <summary>
		/// An unknown control is only logged at debug level and is not treated as an error. Close
		/// raises the window's Closed handler, which tells the proxy and removes the entry; the
		/// Remove call below then finds nothing and returns false without changing anything.
		/// </summary>
		private void CloseModelessControl(FrameworkElement control)
		{
			this.DispatchAction(() =>
															{
																if (!this.modelessWindows.ContainsKey(control))
																{
																	this.logger.LogMessage(
																		"Could not find matching modeless control window to close for provided control from client add-in.",
																		LogMessageType.Debug);
																	return;
																}

																EmptyWindow emptyWindow = this.modelessWindows[control];
																emptyWindow.Close();
																this.modelessWindows.Remove(control);
															});
		}

		/// <summary>
		/// The dialog's result is written back into the event arguments, which is how it reaches
		/// the proxy that raised ShowDialog.
		/// </summary>
		private void OnShowDialog(object sender, ShowDialogEventArgs eventArgs)
		{
			eventArgs.DialogResult = this.ShowDialog(eventArgs.Control, eventArgs.Title);
		}

		private void OnCloseDialog(object sender, CloseDialogEventArgs eventArgs)
		{
			this.CloseDialog(eventArgs.DialogResult);
		}

		private void OnShowModelessControl(object sender, ShowModelessControlEventArgs eventArgs)
		{
			this.ShowModelessControl(eventArgs.Control, eventArgs.Title, eventArgs.Resizable, eventArgs.DefaultWidth, eventArgs.DefaultHeight);
		}

		private void OnCloseModelessControl(object sender, CloseModelessControlEventArgs eventArgs)
		{
			this.CloseModelessControl(eventArgs.Control);
		}

		private void OnShowContextMenu(object sender, EventArgs eventArgs)
		{
			this.IsContextMenuOpen = true;
		}

		/// <summary>
		/// As with dialogs, the message box result goes back to the proxy through the event
		/// arguments, and the caption becomes the window title.
		/// </summary>
		private void OnShowMessageBox(object sender, MessageBoxEventArgs eventArgs)
		{
			eventArgs.Result = this.ShowMessageBox(eventArgs.Message, eventArgs.Caption, eventArgs.Button, eventArgs.Image,
																			eventArgs.DefaultResult);
		}

		/// <summary>
		/// Subscribed for every modeless window, so each close, whether started by the user, by
		/// CloseModelessControl or by disposal, is reported to the proxy through
		/// SignalModelessControlClosed.
		/// </summary>
		private void OnModelessWindowClosed(object sender, EventArgs eventArgs)
		{
			var emptyWindow = (EmptyWindow)sender;

			FrameworkElement control = emptyWindow.ChildControl;
			this.clientAddIn.SignalModelessControlClosed(control);
			this.modelessWindows.Remove(control);
		}

		/// <summary>
		/// Static because all it needs comes from the sender: the MenuItem stored in Tag, whose
		/// OnClicked is called.
		/// </summary>
		private static void OnMenuItemSelected(object sender, EventArgs eventArgs)
		{
			var menuItemViewModel = (MenuItemViewModel)sender;
			var menuItem = (MenuItem)menuItemViewModel.Tag;
			menuItem.OnClicked();
		}

		#endregion
	}
}
