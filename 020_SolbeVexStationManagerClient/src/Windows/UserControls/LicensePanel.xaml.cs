/*
 * Loads the licence agreement into the rich text box whenever a LicensePanelViewModel becomes the
 * panel's data context.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

namespace SolbeVex.StationManagerClient.Windows.UserControls
{
    /// <summary>
    /// Shows the licence agreement (the view model's RTF document) and its buttons.
    /// </summary>
    public partial class LicensePanel : UserControl
    {
        public LicensePanel()
        {
            InitializeComponent();
            // Subscribed in the constructor, so that a data context set at any later point still
            // loads the document.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = e.NewValue as LicensePanelViewModel;
            // A null or other data context leaves the shown document unchanged.
            if (viewModel == null)
            {
                return;
            }
            var document = licenseText.Document;
            // The range spans the whole document, so loading replaces any earlier content with the
            // RTF bytes.
            new TextRange(document.ContentStart, document.ContentEnd).Load(new MemoryStream(viewModel.LicenseDocument), DataFormats.Rtf);
        }
    }
}
