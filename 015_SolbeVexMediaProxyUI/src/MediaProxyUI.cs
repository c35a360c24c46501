/*
 * Hosts the add-in. Initialize sets up file logging, starts the logger service client, builds the
 * WCF services manager and then the station manager, and finally starts the services. The station
 * manager reads the services manager's StationClientService, so that order is required. CreateView
 * builds the main view and its view-model tree once, with every panel sharing the one
 * StationManager, and routes logger-service events through HandleLogEvent into the LoggerViewModel
 * on the UI thread. ShutDownAddIn detaches that feed, shuts down WCF and clears the view's data
 * context, then waits before disposing the appender and the view models.
 */
using System;
using System.AddIn;
using System.Threading;
using System.Windows;

using SolbeVex.Client.AddInBase;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.ViewModels;
using SolbeVex.MediaProxy.UI.ViewModels.AdvancedPanels;

namespace SolbeVex.MediaProxy.UI
{
	[AddInAttribute("MediaProxyUI",
		Version = "4.4.12",
		Publisher = "MireDex",
		Description = "MireDex")]
	public class MediaProxyUI : ClientAddIn, ILogHandler
	{
		/// <summary>
		/// Milliseconds (half a second) the shutdown thread blocks after the view's data context is
		/// cleared, before disposal continues.
		/// </summary>
		private const int UNLOAD_DELAY = 500;
		
		private WcfServicesManager wcfServicesManager;
		private MediaProxyMainView mainView;
		
		/// <summary>
		/// The one StationManager handed to every panel view model built in CreateView. It is
		/// created in Initialize, so CreateView relies on Initialize having run first.
		/// </summary>
		private StationManager stationManager;
		
		private MediaProxyUIViewModel mainViewModel;
		
		private LoggerClientService loggerService;
		private ILogger logger;
		/// <summary>
		/// Stays null until CreateView runs; HandleLogEvent drops events while it is null.
		/// </summary>
		private LoggerViewModel loggerViewModel;
		
		private LogFileAppender logFileAppender;

		#region Overrides

		/// <summary>
		/// The logger is built first so every later step, and the catch, can log. Any failure is
		/// logged and rethrown to the host.
		/// </summary>
		protected override void Initialize()
		{
			try
			{
				this.Name = "Media Proxy";
				this.PreferredTabIndex = 100;

				this.logFileAppender = new LogFileAppender
				{
					PrefixFilename = "MP-UI",
				};
				this.logger = new InheritedContextLogger();
				this.logger.AddLogHandler(this.logFileAppender);
				this.logger.LogMessage("Initializing MediaProxy UI");

				this.loggerService = new LoggerClientService();
				// The client is started here, but its events reach this add-in only once
				// CreateView sets LogHandler.
				this.loggerService.StartUp(this.WcfClientSettings, "LoggerService");
				
				this.CreateServiceManager();
				
				this.CreateStationManager();
				
				// The services are started only after the station manager has been created and
				// initialized against the not-yet-started station client.
				this.wcfServicesManager.StartUp(this.WcfClientSettings);
			}
			catch (Exception ex)
			{
				this.logger.LogMessage("Failed while initializing MediaProxy UI", LogMessageType.ERROR, ex);
				throw;
			}
		}

		public override void ShutDownAddIn()
		{
			try
			{
				this.logger.LogMessage("Shutting down AddIn");
				
				if (this.loggerService != null)
				{
					// Clearing the handler before shutdown stops HandleLogEvent from queuing UI
					// work while the rest of the add-in is torn down.
					this.loggerService.LogHandler = null;
					this.loggerService.Shutdown();
				}
				
				this.ShutdownWcfServices();

				// Removing data context allows message system to clean up resources otherwise UI unloading hangs
				if (this.mainView != null)
				{
					// Invoke runs synchronously on the UI thread, so the data context is already
					// null before the sleep begins.
					this.UIDispatcher.Invoke(() => this.mainView.DataContext = null);
					Thread.Sleep(UNLOAD_DELAY);
				}
				
				// Cleanup
				if (this.logFileAppender != null)
				{
					this.logFileAppender.Dispose();
				}
				
				// Disposal cascades from here to the stations panel and advanced panel view
				// models, and from those to the station and mount view models and their event
				// subscriptions.
				if (this.mainViewModel != null)
				{
					this.mainViewModel.Dispose();
				}
			}
			catch (Exception ex)
			{
				this.logger.LogMessage("Failed while shutting down AddIn", LogMessageType.ERROR, ex);
				throw;
			}
		}

		/// <summary>
		/// May be called more than once. The first call builds the view, the log view model and the
		/// whole view-model tree, and sets LogHandler. Later calls return that same view without
		/// rebuilding anything.
		/// </summary>
		protected override FrameworkElement CreateView()
		{
			try
			{
				// Just show the dam thing!
				if (this.mainView != null)
				{
					return this.mainView;
				}

				// Else, initialize display
				this.logger.LogMessage("Initializing {0} user interface...", LogMessageType.FINE, this.DisplayName);
				
				// Create main view
				this.mainView = new MediaProxyMainView();
				
				// Create log view
				this.loggerViewModel = new LoggerViewModel();

				// Subscribe to logging feed
				this.loggerService.LogHandler = this;
				
				// Create main view model
				this.mainViewModel = new MediaProxyUIViewModel
				{
					// Create stations view model
					StationsPanelViewModel = new StationsPanelViewModel(this.stationManager),
					
					// Create advanced tabs view model
					AdvancedTabsPanelViewModel = new AdvancedTabsPanelViewModel
					{
						GeneralPanelViewModel = new GeneralPanelViewModel(this.stationManager),
						MultiplexerPanelViewModel = new MultiplexerPanelViewModel(this.stationManager),
						SourcePanelViewModel = new SourcePanelViewModel(this.stationManager),
						StreamerPanelViewModel = new StreamerPanelViewModel(this.stationManager),
						LoggerViewModel = this.loggerViewModel,
					},
					
					// Create configuration manager
					ConfigurationManager = new UIConfigurationManager()
					{
						ClientHost = this.HostView
					},
				};
				
				// Set data context
				this.mainView.DataContext = this.mainViewModel;
				
				// Done
				this.logger.LogMessage("{0} user interface initialization complete.", LogMessageType.FINE, this.DisplayName);

				return this.mainView;
			}
			catch (Exception ex)
			{
				this.logger.LogMessage("Failed while creating view", LogMessageType.ERROR, ex);
				throw;
			}
		}
		
		#endregion
		
		#region Manager
		
		/// <summary>
		/// The manager gets its own logger and a new StationClientService, which
		/// CreateStationManager then shares. The client is not started here.
		/// </summary>
		private void CreateServiceManager()
		{
			this.logger.LogMessage("Initializing Wcf Services...", LogMessageType.FINE);
			
			// Create wcf services manager
			this.wcfServicesManager = new WcfServicesManager
			{
				Logger = this.logger.GetLogger(),
				StationClientService = new StationClientService(),
			};
			
			// Done
			this.logger.LogMessage("Wcf Services initialization complete.", LogMessageType.FINE);
		}
		
		/// <summary>
		/// Must run after CreateServiceManager because it reads
		/// wcfServicesManager.StationClientService. StationManager.Initialize runs before the
		/// services manager is started.
		/// </summary>
		private void CreateStationManager()
		{
			this.logger.LogMessage("Initializing Station Manager...", LogMessageType.FINE);
			
			// Create station manager
			this.stationManager = new StationManager
			{
				Logger = this.logger.GetLogger(),
				StationClientService = this.wcfServicesManager.StationClientService
			};
			this.stationManager.Initialize();
			
			// Done
			this.logger.LogMessage("Station Manager initialization complete.", LogMessageType.FINE);
		}
		
		private void ShutdownWcfServices()
		{
			// A null manager here means Initialize stopped before CreateServiceManager finished,
			// so there is nothing to shut down.
			if (this.wcfServicesManager == null)
			{
				return;
			}

			this.wcfServicesManager.Shutdown();
		}
		
		#endregion
		
		/// <summary>
		/// Called by the logger service. BeginInvoke queues AddLog on the UI dispatcher without
		/// blocking the caller. Events that arrive before CreateView has built the log view model
		/// are discarded.
		/// </summary>
		public void HandleLogEvent(LogEvent e)
		{
			if (this.loggerViewModel == null)
			{
				return;
			}
			
			this.UIDispatcher.BeginInvoke(new Action(() => this.loggerViewModel.AddLog(e)));
		}
	}
}
