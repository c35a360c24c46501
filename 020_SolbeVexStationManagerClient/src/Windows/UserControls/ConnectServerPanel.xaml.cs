using System.Windows;
using System.Windows.Controls;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

namespace SolbeVex.StationManagerClient.Windows.UserControls
{
    /// <summary>
    /// Asks for the credentials to connect with. A PasswordBox can't be bound, so each change is
    /// handed to the view model here.
    /// </summary>
    public partial class ConnectServerPanel : UserControl
    {
        public ConnectServerPanel()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((ConnectServerPanelViewModel)DataContext).Password = passwordBox.SecurePassword;
        }
    }
}
