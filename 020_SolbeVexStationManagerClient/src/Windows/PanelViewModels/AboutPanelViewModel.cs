using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Threading;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.UI;
using SolbeVex.Common.UI.Commands;
using SolbeVex.Common.UI.ViewModels;

namespace SolbeVex.StationManagerClient.Windows.PanelViewModels
   {
   /// <summary>   View model for the 'About' panel.   </summary>
   public class AboutPanelViewModel : RequestCloseBaseViewModel  
      {
      /// <summary>   Initializes new instance of the <see cref="AboutPanelViewModel"/> class.   </summary>
      /// <param name="dispatcher">         The dispatcher. </param>
      /// <param name="exceptionHandler">   The exception handler. </param>
      public AboutPanelViewModel( Dispatcher dispatcher, ExceptionHandler exceptionHandler )
         : base( dispatcher, exceptionHandler)
         {
         // Create the OK command
         OkButtonCommand = new RelayCommand( ExecuteOKButtonCommand );
         }

      /// <summary>   Gets the OK button command. </summary>
      /// <value> The OK button command. </value>
      public ICommand OkButtonCommand
         {
         get;
         private set;
         }

      /// <summary>   Gets the version. </summary>
      /// <value> The version. </value>
      public string Version
         {
         get
            {
            // The version is read from the file named by this type's module name, so it depends on
            // that file being found under that name.
            var versionInfo = FileVersionInfo.GetVersionInfo(GetType().Module.Name);
            return versionInfo.FileVersion + " (" + GetBuildDate() + ")";
            }
         }

      /// <summary>   Gets the licensee. </summary>
      /// <value> The licensee. </value>
      public string Licensee
         {
         get
            {
            var versionInfo = FileVersionInfo.GetVersionInfo(GetType().Module.Name);
            return  versionInfo.CompanyName + Environment.NewLine + versionInfo.ProductName;
            }
         }

      /// <summary>   Gets the build date.   </summary>
      /// <returns>   The build date.   </returns>
      private static DateTime GetBuildDate()
         {
         var buildDate = new DateTime(2000, 1, 1);
         var version = Assembly.GetExecutingAssembly().GetName().Version;
         buildDate = buildDate.AddDays(version.Build);
         buildDate = buildDate.AddSeconds(version.Revision * 2);
         // One hour is added when daylight saving is in effect now, not at the build date, so the
         // shown time can differ by an hour depending on when the box is opened.
         if (TimeZone.IsDaylightSavingTime(DateTime.Now, TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
            {
            buildDate = buildDate.AddHours(1);
            }
         return buildDate;
         }

      /// <summary>   Executes the OK button command described by parameter. </summary>
      /// <param name="parameter">   The parameter. </param>
      private void ExecuteOKButtonCommand(object parameter)
         {
         OnCloseRequested();
         }
      }
   }
