using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Security;
using SolbeVex.Common.UI;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Core;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
   {
   /// <summary>
   /// Sign-in dialog view model; every credential property passes straight through to the server
   /// data, and changes raised by that object are forwarded to the view.
   /// </summary>
   public class ConnectServerPanelViewModel : RequestCloseBaseViewModel
      {
      #region Constructors

      /// <summary>   Initializes new instance of the <see cref="ConnectServerPanelViewModel"/> class.   </summary>
      /// <param name="dispatcher">         The dispatcher to use.   </param>
      /// <param name="exceptionHandler">   The exception handler to use.   </param>
      /// <param name="serverData">         Describes the server.   </param>
      public ConnectServerPanelViewModel( Dispatcher dispatcher, ExceptionHandler exceptionHandler, ServerData serverData)
         : base( dispatcher, exceptionHandler)
         {
         // Create the ok command
         OkCommand = new RelayCommand( okCommand_Execute );

         // Create the cancel command
         CancelCommand = new RelayCommand( cancelCommand_Execute );

         #region Monitor server data properties.

         // Save the server data
         this.serverData = serverData;

         // Monitor the server data
         this.serverData.PropertyChanged += serverData_PropertyChanged;

         #endregion
         }

      #endregion

      /// <summary>   Gets the ok command.   </summary>
      /// <value> The ok command. </value>
      public ICommand OkCommand
         {
         get;
         private set;
         }

      /// <summary>   Gets the cancel command.   </summary>
      /// <value> The cancel command. </value>
      public ICommand CancelCommand
         {
         get;
         private set;
         }

      public bool RememberUserName
         {
         get { return serverData.RememberUserName; }

         set { serverData.RememberUserName = value; }
         }

      public bool RememberPassword
         {
         get { return serverData.RememberPassword; }

         set { serverData.RememberPassword = value; }
         }

      public string UserName
         {
         get { return serverData.UserName; }

         set { serverData.UserName = value; }
         }

      public SecureString Password
         {
         get { return serverData.Password; }

         set { serverData.Password = value; }
         }

      public bool HasDomain
         {
         get { return serverData.HasDomain; }

         set { serverData.HasDomain = value; }
         }

      public string DomainName
         {
         get { return serverData.DomainName; }

         set { serverData.DomainName = value; }
         }

      /// <summary>
      /// The domain name field is enabled only while the domain box is ticked; the value is
      /// re-raised when HasDomain changes.
      /// </summary>
      public bool IsDomainNameEnabled
         {
         get { return serverData.HasDomain; }
         }

      /// <summary>
      /// Remembering a password is offered only when the user name is remembered.
      /// </summary>
      public bool IsRememberPasswordEnabled
         {
         get { return serverData.RememberUserName; }
         }

      /// <summary>
      /// The handler is detached so that the server data, which may outlive this dialog, does not
      /// keep it alive.
      /// </summary>
      protected override void InternalDispose()
         {
         // Stop monitoring the server data
         serverData.PropertyChanged -= serverData_PropertyChanged;

         base.InternalDispose();
         }

      /// <summary>   Validates the server data.   </summary>
      /// <returns>   True if server data is valid, false if not.   </returns>
      private bool ValidateServerData()
         {
         if (string.IsNullOrEmpty(UserName))
            {
            DisplayErrorMessage("Please provide a username to connect to the server.", "User name is empty.");
            return false;
            }

         if (Password.IsNullOrEmpty())
            {
            DisplayErrorMessage("Please provide the password associated to the entered username to connect to the server.", "Password is empty.");
            return false;
            }

         // A domain name is required only when the domain box is ticked; otherwise an empty name
         // is accepted.
         if (HasDomain && string.IsNullOrEmpty(DomainName))
            {
            DisplayErrorMessage("A domain name must be provided when the Domain checkbox is checked.", "Domain name is empty.");
            return false;
            }
         return true;
         }

      /// <summary>
      /// Displays an error message to the end-user with the message <paramref name="message"/> and the title
      /// <paramref name="title"/>.
      /// </summary>
      /// <param name="message">  The message to display to the end-user.  </param>
      /// <param name="title">    The title to show to the end-user.        </param>
      private void DisplayErrorMessage(string message, string title)
         {
         MessageBoxViewModel.ShowMessageBox( Dispatcher, ExceptionHandler, message, title, MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.OK );
         }

      /// <summary>
      /// The dialog stays open when validation fails, letting the user correct the input.
      /// </summary>
      private void okCommand_Execute(object parameter)
         {
         // Validate the information was entered correctly
         if (ValidateServerData() == false)
            {
            return;
            }

         // User changes accepted
         DialogResult = true;

         OnCloseRequested();
         }

      private void cancelCommand_Execute(object parameter)
         {
         // User changes cancelled
         DialogResult = false;

         OnCloseRequested();
         }

      private void serverData_PropertyChanged( object sender, PropertyChangedEventArgs eventArgs )
         {
         // Find out what changed
         switch( eventArgs.PropertyName )
            {
            case "UserName" :
            case "RememberPassword":
            case "DomainName":
               RaisePropertyChanged( eventArgs.PropertyName );
               break;

            // Changing RememberUserName also changes whether the password option is enabled, so
            // both notifications are raised.
            case "RememberUserName" :
               RaisePropertyChanged( eventArgs.PropertyName );

               // Update the remember password enable
               RaisePropertyChanged( "IsRememberPasswordEnabled" );
               break;

            case "HasDomain" :
               RaisePropertyChanged( eventArgs.PropertyName );

               // Update the domain name enable
               RaisePropertyChanged( "IsDomainNameEnabled" );
               break;

            // These server data properties have no counterpart in this view, so their changes are
            // ignored on purpose.
            case "EncryptedPassword" :
            case "ActualServerAddress" :
            case "ActualDomainName" :
            case "ServerName" :
            case "ServerAddress" :
            case "IsLocalHost" :
            case "Password" :
               break;

            // Any property name not listed throws, so a new server data property must be added to
            // one of the cases above.
            default:
               throw CreateUnrecognizedPropertyException( sender, eventArgs.PropertyName );
            }
         }

      #region Fields

      private readonly ServerData serverData;

      #endregion
      }
   }
