/*
 * Turns StationManager operations into command lines for the StationManagerAdminHelper executable
 * and runs it as a hidden child process, waiting up to Timeout. Switch names and argument order
 * match what the helper's Main reads. Outcomes are only logged: a timeout kills the helper, and a
 * nonzero exit code is reported as an error. Nothing is thrown or returned to the caller.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace StationManagerCommonLibs.StationManagerClient
{
    public class StationManagerAdminHelperProxy
    {
        private readonly string helperPath;

        private const string commonArguments = "-address \"{0}\" -username \"{1}\" -domain \"{2}\" -password \"{3}\"";

        public ILogger Logger { get; set; }

        public System.TimeSpan Timeout { get; set; }

        public StationManagerAdminHelperProxy(string helperPath)
        {
            this.helperPath = helperPath;
            // Negative one millisecond makes WaitForExit wait indefinitely.
            Timeout = System.TimeSpan.FromMilliseconds(-1);
        }

        public void SaveRegistryKey(string keyName, string keyValue)
        {
            var arguments = string.Format("-saveregistrykey {0} {1}", Quote(keyName), Quote(keyValue));
            RunAdminHelper(arguments);
        }

        public void StartService(UserCredentials credentials, string serviceAddress)
        {
            var arguments = BuildCommonArguments("start", credentials, serviceAddress);
            RunAdminHelper(arguments);
        }

        public void StopService(UserCredentials credentials, string serviceAddress)
        {
            var arguments = BuildCommonArguments("stop", credentials, serviceAddress);
            RunAdminHelper(arguments);
        }

        public void RestartService(UserCredentials credentials, string serviceAddress)
        {
            var arguments = BuildCommonArguments("restart", credentials, serviceAddress);
            RunAdminHelper(arguments);
        }

        public void UpdateFiles(string updateFolder, string mainFolder, string commonFolder)
        {
            // The main, common, update order matches the helper's argument positions 0, 1 and 2,
            // not this method's parameter order.
            var arguments = string.Format("-update {0} {1} {2}", Quote(mainFolder), Quote(commonFolder), Quote(updateFolder));
            RunAdminHelper(arguments);
        }

        public void FinalizeUpdate(string mainFolder)
        {
            var arguments = string.Format("-finalizeupdate {0}", Quote(mainFolder));
            RunAdminHelper(arguments);
        }

        private void RunAdminHelper(string arguments)
        {
            using (var process = new Process())
            {
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = helperPath;
                process.StartInfo.Arguments = arguments;
                process.Start();

                var success = process.WaitForExit((int)Timeout.TotalMilliseconds);
                if (!success)
                {
                    Logger.LogMessage("StationManagerAdminHelper: Timed out while executing command: " + HidePassword(arguments), LogMessageType.Error);
                    // The exit code is not examined after a kill.
                    process.Kill();
                    return;
                }

                if (process.ExitCode != 0)
                {
                    Logger.LogMessage("StationManagerAdminHelper: Failed while executing command: " + HidePassword(arguments), LogMessageType.Error);
                }
            }
        }

        /// <summary>
        /// Null credentials become empty strings. The password goes last and is still encrypted;
        /// the helper decrypts it. Example: command start, address host1 and null credentials give
        /// -start -address "host1" -username "" -domain "" -password "".
        /// </summary>
        private string BuildCommonArguments(string command, UserCredentials credentials, string serviceAddress)
        {
            return string
                .Format("-" + command + " -address {0} -username {1} -domain {2} -password {3}",
                    Quote(serviceAddress), Quote(credentials == null ? "" : credentials.Username),
                    Quote(credentials == null ? "" : credentials.Domain), Quote(credentials == null ? "" : credentials.EncryptedPassword));
        }

        /// <summary>
        /// Quotes one value by the Windows command-line parsing rules. Backslashes before a quote
        /// are doubled and the quote is escaped. Trailing backslashes are doubled so they do not
        /// escape the closing quote. Null becomes "". Example: C:\Dir\ becomes "C:\Dir\\" and a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Cuts everything from the first -password switch onward, which BuildCommonArguments
        /// always places last. Commands without that switch are returned unchanged.
        /// </summary>
        private static string HidePassword(string arguments)
        {
            var index = arguments.IndexOf(" -password ", System.StringComparison.Ordinal);
            return index < 0 ? arguments : arguments.Substring(0, index) + " -password ***";
        }
    }

    /// <summary>
    /// Holds the password in the encrypted form that the helper expects on its -password switch.
    /// </summary>
    public class UserCredentials
    {
        public string Username { get; set; }

        public string EncryptedPassword { get; set; }

        public string Domain { get; set; }
    }
}
