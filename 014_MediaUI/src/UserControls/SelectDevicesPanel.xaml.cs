/*
 * Declares a non-generic user-control type tied to SelectDevicesPanelViewModel and the device
 * selection panel's code-behind, which only loads its markup.
 */
using System.Windows.Controls;
using MediaUI.ViewModels;
using SolbeVex.Common.UI.WindowControl;

namespace MediaUI.UserControls
{
    public class InnerSelectDevicesPanel : UserControlWithTypedViewModel<SelectDevicesPanelViewModel>
    {
    }

    /// <summary>
    /// Interaction logic for SelectDevicesPanel.xaml
    /// </summary>
    public partial class SelectDevicesPanel 
    {
        public SelectDevicesPanel()
        {
            InitializeComponent();
        }
    }
}
