/*
 * Declares a non-generic user-control type tied to AudioCaptureDeviceViewModel and the code-behind
 * for the audio device settings panel, whose constructor only loads its markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using MediaUI.ViewModels;
using SolbeVex.Common.UI.WindowControl;

namespace MediaUI.UserControls
{
    public class InnerAudioDeviceSettingsPanel : UserControlWithTypedViewModel<AudioCaptureDeviceViewModel>
    {
    }

    /// <summary>
    /// Interaction logic for AudioDeviceSettingsPanel.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class AudioDeviceSettingsPanel
    {
        public AudioDeviceSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
