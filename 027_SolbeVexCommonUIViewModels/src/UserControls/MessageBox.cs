namespace SolbeVex.Common.UI.UserControls
{
    /// <summary>
    /// The message box window: an EmptyWindow showing a MessageBoxPanel, its DataContext a
    /// MessageBoxViewModel.
    /// </summary>
    public class MessageBox : EmptyWindow
    {
        public MessageBox()
            : base(new MessageBoxPanel())
        {
        }
    }
}
