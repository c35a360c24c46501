using System.Windows.Controls;
using System.Windows.Input;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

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

      /// <summary>   The find box shows its hint text while it hasn't the keyboard focus.   </summary>
      private void OnFindStationByNameFocusChanged( object sender, KeyboardFocusChangedEventArgs e )
         {
         var textBox = (TextBox)sender;
         ( (ServerNavigatorPanelViewModel)textBox.DataContext ).IsFindStationByNameFocused = e.NewFocus == textBox;
         }
      }
   }
