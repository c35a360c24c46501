/*
 * Code-behind for the track control; it only loads the XAML content.
 */
using System.Windows.Controls;

namespace SolbeVex.MediaEncoder.UI.UserControls
{
    public partial class TrackControl : UserControl
    {
        public TrackControl()
        {
            InitializeComponent();
        }
    }
}
