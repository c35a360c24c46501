using System.Windows.Controls;

namespace SolbeVex.StationManagerClient.Windows.UserControls
{
    /// <summary>
    /// Shows the program's version and licensee.
    /// </summary>
    public partial class AboutPanel : UserControl
    {
        public AboutPanel()
        {
            InitializeComponent();
        }
    }
}
