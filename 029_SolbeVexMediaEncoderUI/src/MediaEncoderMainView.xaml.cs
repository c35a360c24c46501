using SolbeVex.Common.UI.WindowControl;
using SolbeVex.MediaEncoder.UI.ViewModels;

namespace SolbeVex.MediaEncoder.UI
{
    /// <summary>
    /// Closes the generic base over MainViewModel so the XAML partial class derives from a
    /// non-generic type.
    /// </summary>
    public class MediaEncoderMainViewInner : UserControlWithTypedViewModel<MainViewModel> {}

    public partial class MediaEncoderMainView : MediaEncoderMainViewInner
    {
        #region Constructor

        public MediaEncoderMainView()
        {
            InitializeComponent();
        }

        #endregion 

        /// <summary>
        /// Dragging the bar above the advanced tabs resizes them; the height goes to the view
        /// model through its binding, and from there to the host.
        /// </summary>
        private void OnAdvancedTabsPanelResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            advancedTabsHost.Height = System.Math.Max(0, advancedTabsHost.Height - e.VerticalChange);
        }
    }
}
