/*
 * Groups the advanced-tab view models for binding. Dispose releases the four panel view models but
 * leaves LoggerViewModel untouched, so all four must be set before disposal.
 */
using SolbeVex.Common.UI.ViewModels;

namespace SolbeVex.MediaProxy.UI.ViewModels.AdvancedPanels
{
	public class AdvancedTabsPanelViewModel
	{
		public void Dispose()
		{
			this.GeneralPanelViewModel.Dispose();
			this.MultiplexerPanelViewModel.Dispose();
			this.SourcePanelViewModel.Dispose();
			this.StreamerPanelViewModel.Dispose();
		}

		public GeneralPanelViewModel GeneralPanelViewModel { get; set; }
		public MultiplexerPanelViewModel MultiplexerPanelViewModel { get; set; }
		public SourcePanelViewModel SourcePanelViewModel { get; set; }
		public StreamerPanelViewModel StreamerPanelViewModel { get; set; }
		public LoggerViewModel LoggerViewModel { get; set; }
	}
}
