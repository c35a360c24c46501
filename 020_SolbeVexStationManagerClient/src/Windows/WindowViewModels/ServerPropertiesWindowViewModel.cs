/*
 * Hosts a server properties panel view model as the window's child, in a fixed-size window that
 * sizes itself to its content. When the window view model is disposed, it disposes of the panel
 * first.
 */
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.UI;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
   {
   public class ServerPropertiesWindowViewModel : EmptyWindowViewModel
      {
      #region Constructors

      public ServerPropertiesWindowViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
         : base(dispatcher, exceptionHandler)
         {
         IsMinimizeIconVisible = true;
         IsRestoreIconVisible = true;
         IsCloseIconVisible = true;
         ResizeMode = ResizeMode.NoResize;
         SizeToContent = SizeToContent.WidthAndHeight;
         }

      #endregion

      /// <summary>
      /// The getter returns null when the child is unset or is not a server properties panel view
      /// model.
      /// </summary>
      public ServerPropertiesPanelViewModel ServerPropertiesPanel
         {
         get { return ChildControlViewModel as ServerPropertiesPanelViewModel; }

         set { ChildControlViewModel = value; }
         }

      /// <summary>
      /// Only a child of the expected type is disposed here; any other child is left to the base
      /// class.
      /// </summary>
      protected override void InternalDispose()
         {
         // Dispose of the server properties panel if it is set
         if( ChildControlViewModel is ServerPropertiesPanelViewModel )
            {
            ( (ServerPropertiesPanelViewModel)ChildControlViewModel ).Dispose();
            }

         base.InternalDispose();
         }
      }
   }
