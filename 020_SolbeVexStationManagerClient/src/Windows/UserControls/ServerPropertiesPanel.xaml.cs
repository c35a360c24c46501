using System.Windows;
using System.Windows.Controls;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

namespace SolbeVex.StationManagerClient.Windows.UserControls
{
    /// <summary>
    /// Edits a server's settings. A PasswordBox can't be bound, so each change is handed to the
    /// view model here; left untouched, the stored password stays.
    /// </summary>
    public partial class ServerPropertiesPanel : UserControl
    {
        public ServerPropertiesPanel()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((ServerPropertiesPanelViewModel)DataContext).Password = passwordBox.SecurePassword;
        }
    }
}
