/*
 * Restores and saves the main window's position, size and state through an attribute manager. The
 * constructor reads each saved value, falling back to a default when it is missing, and uses
 * manual placement only when both a width and a height were saved. Each overridden geometry or
 * state setter writes its new value back under a fixed attribute name and skips values that have
 * not changed. The window hosts a main panel view model as its child and disposes of it along with
 * the window.
 */
using System.Windows;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Security;
using SolbeVex.Common.UI;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.StationManagerClient.Windows.PanelViewModels;

namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
   {
   public sealed class MainWindowViewModel : EmptyWindowViewModel
      {
      #region Constructors

      public MainWindowViewModel(AttributeManager attributeManager, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
         : base(dispatcher, exceptionHandler)
         {
         #region Preconditions

         // The field must be set before the window properties below, because their setters write
         // to the attribute manager.
         Check.Precondition( attributeManager != null );

         #endregion

         // Save the attribute manager
         this.attributeManager = attributeManager;

         #region Window Properties initialization

         IsMinimizeIconVisible = true;
         IsRestoreIconVisible = true;
         IsCloseIconVisible = true;
         ResizeMode = ResizeMode.CanResize;
         SizeToContent = SizeToContent.Manual;

         // Only width and height decide the startup location; a saved left or top alone still
         // gives a centered window.
         var widthExists = attributeManager.AttributeExists( MainWindowWidthAttributeName );
         var heightExists = attributeManager.AttributeExists( MainWindowHeightAttributeName );

         // Start up location for the window
         StartupLocation = ( widthExists && heightExists ) ?
            WindowStartupLocation.Manual :
            WindowStartupLocation.CenterScreen;

         // These assignments run the overridden setters below, so any value that differs from the
         // current one is also written back to the attribute manager.
         Left = attributeManager.GetAttribute<int>( MainWindowLeftAttributeName, DEFAULT_LEFT_POSITION );
         Top = attributeManager.GetAttribute<int>( MainWindowTopAttributeName, DEFAULT_RIGHT_POSITION );
         Width = attributeManager.GetAttribute<int>( MainWindowWidthAttributeName, DEFAULT_WIDTH );
         Height = attributeManager.GetAttribute<int>( MainWindowHeightAttributeName, DEFAULT_HEIGHT );
         WindowState = attributeManager.GetAttribute<WindowState>( MainWindowStateAttributeName, WindowState.Normal );

         // Guards against a stored size too small to use: for example, a saved width of 5 is
         // replaced by 640 by 480 and the window is centered, and the new size is stored through
         // the setters.
         if( Width < 10 || Height < 10 )
            {
            Width = DEFAULT_WIDTH;
            Height = DEFAULT_HEIGHT;
            StartupLocation = WindowStartupLocation.CenterScreen;
            }

         #endregion
         }

      #endregion

      /// <summary>
      /// The getter returns null when the child is unset or is another type of view model.
      /// </summary>
      public MainPanelViewModel MainPanel
         {
         get { return ChildControlViewModel as MainPanelViewModel; }

         set { ChildControlViewModel = value; }
         }

      /// <summary>
      /// Comparing with the current state first avoids a redundant write to the attribute manager;
      /// the other geometry setters follow the same pattern.
      /// </summary>
      public override WindowState WindowState
         {
         get { return base.WindowState; }

         set
            {
            if( base.WindowState == value )
               {
               return;
               }
            base.WindowState = value;
            attributeManager.SetAttribute( MainWindowStateAttributeName, value );
            }
         }

      public override int Left
         {
         get { return base.Left; }

         set
            {
            if( base.Left == value )
               {
               return;
               }
            base.Left = value;
            attributeManager.SetAttribute( MainWindowLeftAttributeName, value );
            }
         }

      public override int Top
         {
         get { return base.Top; }

         set
            {
            if( base.Top == value )
               {
               return;
               }
            base.Top = value;
            attributeManager.SetAttribute( MainWindowTopAttributeName, value );
            }
         }

      public override int Width
         {
         get { return base.Width; }

         set
            {
            if( base.Width == value )
               {
               return;
               }
            base.Width = value;
            attributeManager.SetAttribute( MainWindowWidthAttributeName, value );
            }
         }

      public override int Height
         {
         get { return base.Height; }

         set
            {
            if( base.Height == value )
               {
               return;
               }
            base.Height = value;
            attributeManager.SetAttribute( MainWindowHeightAttributeName, value );
            }
         }

      /// <summary>
      /// The child panel is disposed only when it is a main panel view model, and before the base
      /// class cleans up.
      /// </summary>
      protected override void InternalDispose()
         {
         // Dispose of the main panel if it is set
         if( ChildControlViewModel is MainPanelViewModel )
            {
            ( (MainPanelViewModel)ChildControlViewModel ).Dispose();
            }

         base.InternalDispose();
         }

      #region Fields

      /// <summary>
      /// Keys under which the window geometry and state are stored and read back between runs.
      /// </summary>
      private const string MainWindowLeftAttributeName = "StationManagerClient.MainWindow.Left";
      private const string MainWindowTopAttributeName = "StationManagerClient.MainWindow.Top";
      private const string MainWindowWidthAttributeName = "StationManagerClient.MainWindow.Width";
      private const string MainWindowHeightAttributeName = "StationManagerClient.MainWindow.Height";
      private const string MainWindowStateAttributeName = "StationManagerClient.MainWindow.WindowState";

      /// <summary>
      /// Defaults used when no value is stored; the width and height defaults also replace sizes
      /// under 10.
      /// </summary>
      private const int DEFAULT_LEFT_POSITION = 20;
      private const int DEFAULT_RIGHT_POSITION = 20;
      private const int DEFAULT_WIDTH = 640;
      private const int DEFAULT_HEIGHT = 480;

      private readonly AttributeManager attributeManager;

      #endregion
      }
   }
