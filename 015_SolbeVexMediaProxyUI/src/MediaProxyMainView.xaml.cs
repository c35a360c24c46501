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
	}
}
