using System.AddIn;
using System.Windows;
using System.Windows.Controls;
using SolbeVex.Client.AddInBase;

namespace ClientPipelineTestAddIn
{
    /// <summary>
    /// A client add-in for the client pipeline tests: its view shows the host it connects to.
    /// </summary>
    [AddIn("ClientPipelineTestAddIn", Version = "1.0.0", Publisher = "SolbeVex", Description = "Client pipeline test add-in")]
    public class ClientPipelineTestAddIn : ClientAddIn
    {
        protected override void Initialize()
        {
            Name = "ClientPipelineTestAddIn";
            PreferredTabIndex = 5;
        }

        protected override FrameworkElement CreateView()
        {
            return new TextBlock { Text = WcfClientSettings.Host };
        }
    }
}
