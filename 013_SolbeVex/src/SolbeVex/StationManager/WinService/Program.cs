/*
 * Entry point of the Windows service process. It registers a last-chance exception handler, then
 * exits early if a library beside the executable has a version below 2.0. After that it either
 * runs the service from a console or hands it to the service control manager. The handler writes
 * the exception message chain and stack trace to the Application event log and then ends the
 * process.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System;

namespace SolbeVex.StationManager.WinService
{
    class Program
    {
        public static void VerifyVersion()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "StationManagerService.dll";
            if (File.Exists(path))
            {
                // A version below 2.0 ends the process with exit code 0; a missing file lets
                // startup continue.
                if (AssemblyName.GetAssemblyName(path).Version < new Version(2, 0))
                {
                    Environment.Exit(0);
                }
            }
        }

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            VerifyVersion();

            var service = new WinService();
            // In a user session, Start and Stop are called directly with a key press between them;
            // otherwise ServiceBase.Run blocks until the service stops.
            if (Environment.UserInteractive)
            {
                service.Start(args);
                Console.WriteLine("Press any key to exit.");
                Console.ReadKey();
                service.Stop();
            }
            else
            {
                ServiceBase.Run(service);
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = e.ExceptionObject as Exception;
                if (exception != null)
                {
                    // The event source joins the product name with the exception's Source, so
                    // exceptions from different sources are logged under different event sources.
                    var source = string.Format("{0} ({1})",
                        Application.ProductName, exception.Source);

                    // Creating an event source can throw, for example without enough rights; any
                    // such failure falls into the catch below and nothing is logged.
                    if (!EventLog.SourceExists(source))
                    {
                        EventLog.CreateEventSource(source, "Application");
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine("An application error occurred. Please contact SolbeVex support team with the following information:" + Environment.NewLine);
                    sb.AppendLine(GetExceptionMessage(exception) + Environment.NewLine);
                    sb.AppendLine("Stack Trace:");
                    sb.AppendLine(exception.StackTrace);

                    var log = new EventLog { Source = source };
                    log.WriteEntry(sb.ToString(), EventLogEntryType.Error);
                }
            }
            catch
            {
                // it probably isn't a good idea to throw another error here!
            }
            finally
            {
                // The process always exits with code -1, whether logging succeeded or not.
                Environment.Exit(-1);
            }
        }

        private static string GetExceptionMessage(Exception ex)
        {
            // Example: an exception "A" whose inner exception is "B", which wraps "C", gives "A [
            // B ] [ C ]".
            var innerMessage = new StringBuilder(ex.Message);
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                innerMessage.Append(" [ ");
                innerMessage.Append(ex.Message);
                innerMessage.Append(" ]");
            }

            return innerMessage.ToString();
        }
    }
}
