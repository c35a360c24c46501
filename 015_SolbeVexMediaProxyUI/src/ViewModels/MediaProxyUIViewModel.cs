/*
 * Root view model bound to the main view. It holds the stations panel and the advanced tabs, and
 * passes the advanced panel's expanded state and height straight through to
 * UIConfigurationManager.
 */
using System;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.ViewModels.AdvancedPanels;

namespace SolbeVex.MediaProxy.UI.ViewModels
{
	public class MediaProxyUIViewModel : IDisposable
	{
		public void Dispose()
		{
			this.StationsPanelViewModel.Dispose();
			this.AdvancedTabsPanelViewModel.Dispose();
		}

		public StationsPanelViewModel StationsPanelViewModel { get; set; }
		public AdvancedTabsPanelViewModel AdvancedTabsPanelViewModel { get; set; }

		public UIConfigurationManager ConfigurationManager { get; set; }

		/// <summary>
		/// Both pass-through properties raise no change notification and require
		/// ConfigurationManager to be set, or they throw.
		/// </summary>
		public bool AdvancedTabsPanelExpanded
		{
			get { return this.ConfigurationManager.AdvancedTabsPanelExpanded; }
			set { this.ConfigurationManager.AdvancedTabsPanelExpanded = value; }
		}

		public double AdvancedTabsPanelHeight
		{
			get { return this.ConfigurationManager.AdvancedTabsPanelHeight; }
			set { this.ConfigurationManager.AdvancedTabsPanelHeight = value; }
		}
	}
}
