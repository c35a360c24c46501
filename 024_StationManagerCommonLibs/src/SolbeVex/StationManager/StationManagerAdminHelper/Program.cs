/*
 * Runs as a separate helper process that performs privileged StationManager tasks chosen by
 * command-line switch: applying a staged client update, finalizing one, writing a machine-wide
 * registry value, or stopping and starting the Windows service under impersonated credentials.
 * Main checks -update, -finalizeupdate and -saveregistrykey in that order and falls back to
 * service control, so only the first matching mode runs. Every handler returns true on failure.
 * Main turns that into exit code 1, and success into 0, which the calling proxy treats as an error
 * when nonzero. The update paths kill running StationManager processes, swap files and relaunch
 * the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Security;

namespace SolbeVex.StationManager.StationManagerAdminHelper
{
    internal class Program
    {
        /// <summary>
        /// Executable that the update paths overwrite and relaunch from the main folder.
        /// </summary>
        private const string STATION_MANAGER_APP = "StationManager.exe";
        private const string APP_REGISTRY_PATH = @"SOFTWARE\SolbeVex";
        /// <summary>
        /// Subfolder names moved from the update folder into the common folder during -update and
        /// removed from the main folder during -finalizeupdate.
        /// </summary>
        private static readonly string[] addInFolders = { "AddInSideAdapters", "AddInViews", "Contracts", "HostSideAdapters" };
        /// <summary>
        /// Upper bound for each stop or start wait on the service; exceeding it makes that step
        /// count as failed.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(90);

        private static int Main(string[] args)
        {
            var arg = new Common.Arguments(args);
            bool success;

            // Positions 0, 1 and 2 hold the main, common and update folders, the order
            // StationManagerAdminHelperProxy.UpdateFiles writes them.
            if (arg.ArgumentExists("update"))
            {
                string mainFolder = arg.GetArgumentValue("update", 0);
                string commonFolder = arg.GetArgumentValue("update", 1);
                string updateFolder = arg.GetArgumentValue("update", 2);

                success = UpdateFiles(updateFolder, mainFolder, commonFolder);
            }
            else if (arg.ArgumentExists("finalizeupdate"))
            {
                string mainFolder = arg.GetArgumentValue("finalizeupdate");
                success = FinalizeUpdate(mainFolder);
            }
            else if (arg.ArgumentExists("saveregistrykey"))
            {
                string keyName = arg.GetArgumentValue("saveregistrykey", 0);
                string keyValue = arg.GetArgumentValue("saveregistrykey", 1);

                success = SaveRegistryKey(keyName, keyValue);
            }
            else
            {
                // Restart sets both flags, so ControlService stops the service and then starts it
                // again. Absent credential switches default to empty strings.
                bool stop = arg.ArgumentExists("stop");
                bool restart = arg.ArgumentExists("restart");
                bool start = arg.ArgumentExists("start");

                string serviceUsername = arg.GetArgumentValueOrDefault("username", string.Empty);
                string serviceEncryptedPassword = arg.GetArgumentValueOrDefault("password", string.Empty);
                string serviceDomain = arg.GetArgumentValueOrDefault("domain", string.Empty);
                string serviceAddress = arg.GetArgumentValueOrDefault("address", string.Empty);
                success = ControlService(
                    serviceUsername, serviceEncryptedPassword.DecryptSecure(), serviceDomain, serviceAddress, stop | restart, start | restart
                    );
            }
            // Despite its name, success holds each handler's failure flag, so a completed
            // operation exits with 0 and a failed one with 1.
            return success ? 1 : 0;
        }

        /// <summary>
        /// Kills the running client, moves the add-in folders into the common folder, copies the
        /// rest into the main folder and relaunches the client. Returns true on failure. The backup
        /// path is plain string concatenation, so an update folder X\Tmp gives X\TmpBackup with no
        /// separator. ClientUpdater later deletes that same folder name.
        /// </summary>
        private static bool UpdateFiles(string updateFolder, string mainFolder, string commonFolder)
        {
            bool failed = false;
            string backup = updateFolder + "Backup";
            try
            {
                // The return value is ignored, so the update continues even if a process did not
                // exit.
                KillProcessByName("StationManager");
                foreach (string folder in addInFolders)
                {
                    string oldPath = updateFolder + "\\" + folder;
                    string newPath = commonFolder + "\\" + folder;

                    if (Directory.Exists(oldPath))
                    {
                        // The folder is copied and then deleted, so it ends up only under the
                        // common folder. Folders absent from the package are left as they are.
                        DirectoryHelper.CopyDirectory(oldPath, newPath);
                        DirectoryHelper.DeleteDir(oldPath);
                    }
                }

                DirectoryHelper.CopyRefFiles(updateFolder, updateFolder, mainFolder);
                // Replaces StationManager.exe only if the package staged StationManagerUpdate.exe
                // into the main folder.
                UpdateStationManagerClient(mainFolder);
                StartStationManagerClient(mainFolder);
            }
            catch (Exception)
            {
                // Restore old Station Manager
                try
                {
                    // Errors during the restore are swallowed, so the method still returns its
                    // failure flag instead of throwing.
                    DirectoryHelper.CopyRefFiles(backup, backup, mainFolder);
                }
                catch
                {
                }

                failed = true;
            }

            return failed;
        }

        /// <summary>
        /// Retries the whole sequence up to 10 times, and each attempt waits at least 5 seconds
        /// inside KillProcessByName. Returns false after the first attempt that completes and true
        /// once all ten have thrown.
        /// </summary>
        private static bool FinalizeUpdate(string mainFolder)
        {
            int tries = 0;

            do
            {
                try
                {
                    KillProcessByName("StationManager");
                    UpdateStationManagerClient(mainFolder);

                    // Clean-up
                    foreach (string folder in addInFolders)
                    {
                        var oldPath = mainFolder + "\\" + folder;
                        if (Directory.Exists(oldPath))
                        {
                            DirectoryHelper.SafeDelete(oldPath);
                        }
                    }

                    StartStationManagerClient(mainFolder);
                    return false;
                }
                catch (Exception)
                {
                    tries++;
                }
            } while (tries < 10);
            return true;
        }

        /// <summary>
        /// Does nothing when StationManagerUpdate.exe is absent, so calls made after a completed
        /// swap have no effect.
        /// </summary>
        private static void UpdateStationManagerClient(string mainFolder)
        {
            var updateApp = Path.Combine(mainFolder, "StationManagerUpdate.exe");
            var app = Path.Combine(mainFolder, STATION_MANAGER_APP);
            if (File.Exists(updateApp))
            {
                // The staged file overwrites the current executable and is deleted only after the
                // copy has succeeded.
                File.Copy(updateApp, app, true);
                File.Delete(updateApp);
            }
        }

        /// <summary>
        /// Launches the client with the main folder as its working directory and does not wait for
        /// it.
        /// </summary>
        private static void StartStationManagerClient(string mainFolder)
        {
            var startInfo = new ProcessStartInfo { FileName = Path.Combine(mainFolder, STATION_MANAGER_APP), WorkingDirectory = mainFolder };
            var process = new Process { StartInfo = startInfo };
            process.Start();
        }

        /// <summary>
        /// Creates or opens HKLM\SOFTWARE\SolbeVex and stores the value as a string. Returns false,
        /// the success flag, once the value is written; an exception propagates out of Main.
        /// </summary>
        private static bool SaveRegistryKey(string keyName, string keyValue)
        {
            var parentKey = Registry.LocalMachine;
            var key = parentKey.CreateSubKey(APP_REGISTRY_PATH);
            key.SetValue(keyName, keyValue);
            return false;
        }

        /// <summary>
        /// Runs the stop step and then the start step under the given Windows account, and skips
        /// each one when the service is already in the target state. A failing step is recorded but
        /// does not prevent the next one. Returns true on failure, like the other handlers.
        /// </summary>
        private static bool ControlService(string username, System.Security.SecureString password, string domain, string address, bool stop, bool start)
        {
            var success = true;
            using (new Impersonator(username, password, domain))
            {
                // The service name is fixed, and the address selects a local or remote machine as
                // ServiceHelper decides.
                var helper = new ServiceHelper(address, "SolbeVex Station Manager", timeout);

                if (stop && !helper.IsStopped())
                {
                    try
                    {
                        helper.Stop();
                    }
                    catch (Exception)
                    {
                        success = false;
                    }
                }
                if (start && !helper.IsStarted())
                {
                    try
                    {
                        helper.Start();
                    }
                    catch (Exception)
                    {
                        success = false;
                    }
                }
            }
            return !success;
        }

        /// <summary>
        /// Asks each matching process to close its main window and waits 5 seconds. If it is still
        /// running, the method kills it and waits up to 30 seconds more. The trailing 5-second
        /// sleep runs even when no process matched. Returns false if any killed process has not
        /// exited, though callers ignore the result.
        /// </summary>
        private static bool KillProcessByName(string processName)
        {
            var success = true;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                    success &= process.WaitForExit(30000);
                }
            }
            System.Threading.Thread.Sleep(5000);
            return success;
        }
    }
}
