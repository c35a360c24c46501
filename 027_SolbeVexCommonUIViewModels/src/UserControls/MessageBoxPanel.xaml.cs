namespace SolbeVex.Common.UI.UserControls
{
    /// <summary>
    /// The message and buttons of a MessageBox.
    /// </summary>
    public partial class MessageBoxPanel
    {
        public MessageBoxPanel()
        {
            InitializeComponent();
        }
    }
}
