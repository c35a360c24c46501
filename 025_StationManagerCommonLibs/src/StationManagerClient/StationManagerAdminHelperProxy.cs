/*
 * Runs an external helper executable with one command-line switch per operation: saving a registry
 * key, starting, stopping or restarting a service, and applying or finalizing an update. Each
 * public method builds a quoted argument string and passes it to RunAdminHelper. RunAdminHelper
 * waits for the process within Timeout and only logs a timeout or a non-zero exit code, so callers
 * are not told about failures. Logged arguments have their password value masked.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SolbeVex.Common.Logging.Logger;

namespace StationManagerCommonLibs.StationManagerClient
{
    public class StationManagerAdminHelperProxy
    {
        private readonly string helperPath;

        private const string commonArguments = "-address \"{0}\" -username \"{1}\" -domain \"{2}\" -password \"{3}\"";

        public StationManagerAdminHelperProxy(string helperPath)
        {
            this.helperPath = helperPath;
            // A value of -1 milliseconds makes WaitForExit wait without a time limit.
            Timeout = TimeSpan.FromMilliseconds(-1);
        }

        public ILogger Logger { get; set; }
        public TimeSpan Timeout { get; set; }

        public void SaveRegistryKey(string keyName, string keyValue)
        {
            string args = string.Format("-saveregistrykey \"{0}\" \"{1}\"", EscapeArgument(keyName), EscapeArgument(keyValue));
            RunAdminHelper(args);
        }
        
        public void StartService(UserCredentials credentials, string serviceAddress)
        {
            string args = BuildCommonArguments("start", credentials, serviceAddress);
            RunAdminHelper(args);
        }

        public void StopService(UserCredentials credentials, string serviceAddress)
        {
            string args = BuildCommonArguments("stop", credentials, serviceAddress);
            RunAdminHelper(args);
        }

        public void RestartService(UserCredentials credentials, string serviceAddress)
        {
            string args = BuildCommonArguments("restart", credentials, serviceAddress);
            RunAdminHelper(args);
        }

        public void UpdateFiles(string updateFolder, string mainFolder, string commonFolder)
        {
            // The helper receives the folders in a different order from the parameters: main
            // folder, common folder, then update folder.
            string args = string.Format("-update \"{0}\" \"{1}\" \"{2}\"", EscapeArgument(mainFolder), EscapeArgument(commonFolder), EscapeArgument(updateFolder));
            RunAdminHelper(args);
        }

        public void FinalizeUpdate(string mainFolder)
        {
            string args = string.Format("-finalizeupdate \"{0}\"", EscapeArgument(mainFolder));
            RunAdminHelper(args);
        }

        private void RunAdminHelper(string arguments)
        {
            using (Process process = new Process())
            {
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = helperPath;
                process.StartInfo.Arguments = arguments;

                process.Start();
                // On timeout the process is killed and the method returns without reading
                // ExitCode.
                if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
                {
                    Logger.LogMessage("StationManagerAdminHelper: Timed out while executing command: " + HidePassword(arguments),
                                       SolbeVex.Common.Logging.LogMessageType.Error);
                    process.Kill();
                    return;
                }
                if (process.ExitCode != 0)
                {
                    Logger.LogMessage("StationManagerAdminHelper: Failed while executing command: " + HidePassword(arguments),
                                       SolbeVex.Common.Logging.LogMessageType.Error);
                }
            }
        }

        /// <summary>
        /// With null credentials the user, domain and password are sent as empty quoted strings.
        /// For example, command "stop" gives -stop -address "host" -username "" -domain ""
        /// -password "". A null address is formatted as an empty string.
        /// </summary>
        private string BuildCommonArguments(string command, UserCredentials credentials, string serviceAddress)
        {
            return string.Format("-" + command + " -address \"{0}\" -username \"{1}\" -domain \"{2}\" -password \"{3}\"",
                EscapeArgument(serviceAddress),
                credentials == null ? "" : EscapeArgument(credentials.Username),
                credentials == null ? "" : EscapeArgument(credentials.Domain),
                credentials == null ? "" : EscapeArgument(credentials.EncryptedPassword));
        }

        /// <summary>
        /// Escapes a value for placement inside double quotes under the Windows command-line
        /// parsing rules. Backslashes are counted and written only when the next character is
        /// known. Before a quote they are doubled plus one, so a\"b becomes a\\\"b. Before any
        /// other character they stay as they are. At the end they are doubled, so C:\dir\ becomes
        /// C:\dir\\, because the caller adds the closing quote. Null and empty values are returned
        /// unchanged.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            return builder.ToString();
        }

        private static string HidePassword(string arguments)
        {
            // Matches the quoted password, including escaped characters inside it, and replaces it
            // with asterisks so log lines do not carry it.
            return Regex.Replace(arguments, @"-password ""(?:\\.|[^""\\])*""", @"-password ""***""");
        }
    }

    /// <summary>
    /// Holds the values passed to the helper's start, stop and restart commands; the password is
    /// forwarded as given, without transformation here.
    /// </summary>
    public class UserCredentials
    {
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }
        public string Domain { get; set; }

    }
}
