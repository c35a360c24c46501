using System.Windows.Controls;

namespace SolbeVex.StationManagerClient.Windows.UserControls
   {
   /// <summary>   Interaction logic for the main panel user control.   </summary>
   public partial class MainPanel : UserControl
      {
      /// <summary>   Default constructor.   </summary>
      public MainPanel()
         {
         // Loads the XAML-defined content of this control.
         InitializeComponent();
         }
      }
   }
