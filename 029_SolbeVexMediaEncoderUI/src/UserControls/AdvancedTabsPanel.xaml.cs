/*
 * Code-behind for the advanced tabs panel; it only loads the XAML content.
 */
using System.Windows.Controls;

namespace SolbeVex.MediaEncoder.UI.UserControls
{
    public partial class AdvancedTabsPanel : UserControl
    {
        public AdvancedTabsPanel()
        {
            InitializeComponent();
        }
    }
}
