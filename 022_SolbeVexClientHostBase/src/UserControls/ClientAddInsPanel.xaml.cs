using System.Windows.Controls;
using SolbeVex.Common;

namespace SolbeVex.Client.HostBase.UserControls
{
	/// <summary>
	/// Interaction logic for ClientAddInsPanel.xaml
	/// </summary>
	public partial class ClientAddInsPanel : UserControl
	{
		public ClientAddInsPanel()
		{
			// Loads the XAML, creating the internal tabControl field, which starts with no tabs.
			this.InitializeComponent();
		}
	}
}
