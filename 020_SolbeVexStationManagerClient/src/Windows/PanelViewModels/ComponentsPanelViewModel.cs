using System;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerClient.Core;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
   {
   /// <summary>
   /// Shows the add-in components of whichever server the server manager currently has selected,
   /// and follows selection changes.
   /// </summary>
   public class ComponentsPanelViewModel : Client.HostBase.ViewModels.ClientAddInsPanelViewModel
      {
      #region Constructors

      /// <summary>   Initializes new instance of the <see cref="ComponentsPanelViewModel"/> class.   </summary>
      /// <param name="serverManager">      Describes the server manager to use.   </param>
      /// <param name="logger">             The logger to use.   </param>
      /// <param name="dispatcher">         The dispatcher to use.   </param>
      /// <param name="exceptionHandler">   The exception handler to use.   </param>
      public ComponentsPanelViewModel( ServerManager serverManager, ILogger logger, Dispatcher dispatcher, ExceptionHandler exceptionHandler )
         : base( logger, dispatcher, exceptionHandler )
         {
         // Save the server manager
         this.serverManager = serverManager;

         // Listen to any changes in the selected server
         serverManager.SelectedServerChanged += OnSelectedServerChanged;

         // Initialize the selected server
         SelectedServer = serverManager.SelectedServer;
         }

      #endregion

      /// <summary>   Sets the selected server.   </summary>
      /// <value> The selected server. </value>
      private Server SelectedServer
         {
         set
            {
            // Setting the same server again is ignored, so the add-ins manager is not reset
            // needlessly.
            if( selectedServer == value )
               {
               return;
               }
            selectedServer = value;
            // A null server clears the add-ins manager shown by the base panel.
            SetSelectedClientAddInsManager( selectedServer != null ? selectedServer.ClientAddInsManager : null );
            }
         }

      /// <summary>
      /// The handler is removed before the selection is cleared, so no selection change can arrive
      /// during or after disposal.
      /// </summary>
      protected override void InternalDispose()
         {
         // Remove the listener
         serverManager.SelectedServerChanged -= OnSelectedServerChanged;

         // Clear the selected server
         SelectedServer = null;

         // Dispose the base
         base.InternalDispose();
         }

      private void OnSelectedServerChanged( object sender, EventArgs eventArgs )
         {
         // The sender is assumed to be the server manager; any other sender type throws an invalid
         // cast.
         var serverManager = (ServerManager)sender;
         SelectedServer = serverManager.SelectedServer;
         }

      #region Fields

      /// <summary> Information describing the selected server . </summary>
      private Server selectedServer;

      /// <summary> The server manager . </summary>
      private ServerManager serverManager;

      #endregion
      }
   }
