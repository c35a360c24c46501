/*
 * Keeps the panel's context menu on the same data context as the panel by copying each new data
 * context value onto it whenever the panel's own data context changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolbeVex.Client.HostBase.UserControls
{
    public partial class ClientAddInPanel
    {
        #region Constructors (1)

        public ClientAddInPanel()
        {
            InitializeComponent();

            // Only changes after this subscription are copied; a data context set before it is not
            // passed to the menu.
            DataContextChanged += OnDataContextChanged;
        }

        #endregion

        #region Private Event Handlers (1)

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ContextMenu.DataContext = e.NewValue;
        }

        #endregion
    }
}
