namespace SolbeVex.Common.UI.UserControls
{
    /// <summary>
    /// Shows a LoggerViewModel's log lines.
    /// </summary>
    public partial class LoggerView
    {
        public LoggerView()
        {
            InitializeComponent();
        }
    }
}
