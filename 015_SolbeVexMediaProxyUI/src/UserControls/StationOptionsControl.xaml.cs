namespace SolbeVex.MediaProxy.UI.UserControls
{
	/// <summary>
	/// A station's options, shown in an EmptyWindow whose child view model it gets.
	/// </summary>
	public partial class StationOptionsControl
	{
		public StationOptionsControl()
		{
			this.InitializeComponent();
		}
	}
}
