using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.UI;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
   {
   /// <summary>   View model class for the License control.   </summary>
   public class LicensePanelViewModel : RequestCloseBaseViewModel
      {
      /// <summary>   Initializes new instance of the <see cref="LicensePanelViewModel"/> class.   </summary>
      /// <param name="dispatcher">         The dispatcher.   </param>
      /// <param name="exceptionHandler">   The exception handler.   </param>
      public LicensePanelViewModel( Dispatcher dispatcher, ExceptionHandler exceptionHandler)
         : base( dispatcher, exceptionHandler)
         {
         // Create the agree command
         AgreeCommand = new RelayCommand( ExecuteAgreeCommand );

         // Create the disagree command
         DisagreeCommand = new RelayCommand( ExecuteDisagreeCommand );

         // Create the ok command
         OkCommand = new RelayCommand( ExecuteOKCommand );

         // The licence file is read from the current working directory when the panel is built; a
         // missing file makes the constructor throw.
         using( var licenseFile = new FileStream( "license.rtf", FileMode.Open, FileAccess.Read ) )
            {
            // The whole file is loaded into memory; the length cast to int limits it to under 2
            // GB.
            LicenseDocument = new byte[ licenseFile.Length ];
            licenseFile.Read( LicenseDocument, 0, (int)licenseFile.Length );
            }
         }

      /// <summary>   Gets the agree command.   </summary>
      /// <value> The agree command. </value>
      public ICommand AgreeCommand
         {
         get;
         private set;
         }

      /// <summary>   Gets the disagree command.   </summary>
      /// <value> The disagree command. </value>
      public ICommand DisagreeCommand
         {
         get;
         private set;
         }

      /// <summary>   Gets the ok command.   </summary>
      /// <value> The ok command. </value>
      public ICommand OkCommand
         {
         get;
         private set;
         }

      public byte[] LicenseDocument
         {
         get;
         private set;
         }

      /// <summary>
      /// True by default, which shows Agree and Disagree; false shows only OK, for viewing an
      /// already accepted licence.
      /// </summary>
      public bool ShowConfirmation
         {
         get { return showConfirmation; }

         // AgreeDisagreeVisibility and OkVisibility derive from this flag, but only
         // ShowConfirmation itself is raised here.
         set
            {
            if( showConfirmation == value )
               {
               return;
               }
            showConfirmation = value;
            RaisePropertyChanged( "ShowConfirmation" );
            }
         }

      public Visibility AgreeDisagreeVisibility
         {
         get { return showConfirmation ? Visibility.Visible : Visibility.Collapsed; }
         }

      public Visibility OkVisibility
         {
         get { return showConfirmation ? Visibility.Collapsed : Visibility.Visible; }
         }

      /// <summary>   Executes the agree command.  </summary>
      /// <param name="parameter">   Not used.   </param>
      private void ExecuteAgreeCommand( object parameter )
         {
         DialogResult = true;

         OnCloseRequested();
         }

      /// <summary>   Executed when the user clicks the disagree.   </summary>
      /// <param name="parameter">   Not used.   </param>
      private void ExecuteDisagreeCommand( object parameter )
         {
         var message = "If you disagree to the license agreement, the application will quit." + Environment.NewLine +
                       Environment.NewLine + "Are you sure you disagree?";
         // Disagreeing needs an explicit Yes; the default button is No, and any other answer keeps
         // the dialog open.
         if( MessageBoxViewModel.ShowMessageBox(Dispatcher, ExceptionHandler, 
                                                message, "License Agreement", MessageBoxImage.Exclamation,
                                                MessageBoxButton.YesNo, MessageBoxResult.No ) != MessageBoxResult.Yes )
            {
            return;
            }

         // A false dialog result means the licence was refused, which the message above says ends
         // the application.
         DialogResult = false;

         OnCloseRequested();
         }

      /// <summary>   Executes the OK command described by <paramref name="parameter"> </paramref>.   </summary>
      /// <param name="parameter">   Not used.   </param>
      private void ExecuteOKCommand( object parameter )
         {
         DialogResult = true;

         OnCloseRequested();
         }
      private bool showConfirmation = true;
      }
   }
