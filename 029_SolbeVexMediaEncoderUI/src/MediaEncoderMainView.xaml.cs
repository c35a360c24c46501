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
    }
}
