namespace SolbeVex.MediaProxy.UI
{
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for MediaProxyMainView.xaml
	/// </summary>
	public partial class MediaProxyMainView : UserControl
	{
		/// <summary>
		/// Builds the visual tree from the XAML; the DataContext is set afterwards by the add-in.
		/// </summary>
		public MediaProxyMainView()
		{
			// Must run before any element from the XAML is touched.
			this.InitializeComponent();
		}

		/// <summary>
		/// Dragging the bar above the advanced tabs resizes them; the height goes to the view
		/// model through its binding, and from there to the host.
		/// </summary>
		private void OnAdvancedTabsPanelResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			this.advancedTabsHost.Height = System.Math.Max(0, this.advancedTabsHost.Height - e.VerticalChange);
		}
	}
}
