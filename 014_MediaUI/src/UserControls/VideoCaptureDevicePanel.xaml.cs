/*
 * Declares a non-generic user-control type tied to VideoCaptureDeviceViewModel and the video
 * capture panel's code-behind, whose constructor only loads its markup.
 */
using System.Windows.Controls;
using MediaUI.ViewModels;
using SolbeVex.Common.UI.WindowControl;

namespace MediaUI.UserControls
{
    public class InnerVideoCaptureDevicePanel : UserControlWithTypedViewModel<VideoCaptureDeviceViewModel>
    {
    }

    /// <summary>
    /// Interaction logic for VideoCaptureDevicePanel.xaml
    /// </summary>
    public partial class VideoCaptureDevicePanel
    {
        public VideoCaptureDevicePanel()
        {
            InitializeComponent();
        }
    }
}
