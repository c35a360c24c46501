/*
 * Downloads a newer StationManager client package and hands it to the admin helper process for
 * installation. ComponentClientService calls CheckForUpdate with versions reported by the server.
 * When a download finishes, the handler records its version and, if AskForUpdate approves,
 * ApplyClientUpdates extracts the package and launches the helper bundled in it. Initialize must
 * run after the path properties and DownloadHandler are set, and before any other call. If no
 * package is present, ApplyClientUpdates cleans the temporary folders instead and, if a staged
 * executable remains, triggers the finalize step.
 */
using System;
using System.IO;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Network;

namespace StationManagerCommonLibs.StationManagerClient
{
    public class ClientUpdater
    {
        private const string UPDATE_PACKAGE = @"StationManagerClient.alredor.gz";
        private const string UPDATE_FOLDER = @"Update";
        private const string UPDATE_UNPACK_FOLDER = @"TmpStationManagerClient";

        private string updatePath;
        private string updateFile;
        /// <summary>
        /// Version being downloaded or already downloaded. It is null before the first request and
        /// after a failed download.
        /// </summary>
        private Version cachedVersion;

        #region Properties

        public ILogger Logger { get; set; }

        public Version CurrentVersion { get; set; }

        public string ProgramPath { get; set; }

        public string ProgramDataPath { get; set; }

        public IDownloadHandler<Version> DownloadHandler { get; set; }

        public StationManagerAdminHelperProxy AdminHelper { get; set; }

        public Func<bool> AskForUpdate { get; set; }

        #endregion

        #region Public Methods

        public void Initialize()
        {
            // Calling Initialize twice subscribes the event handlers twice.
            updatePath = Path.Combine(ProgramDataPath, UPDATE_FOLDER);
            updateFile = Path.Combine(updatePath, UPDATE_PACKAGE);

            DownloadHandler.ItemDownloaded += OnItemDownloaded;
            DownloadHandler.ItemDownloadFailed += OnItemDownloadFailed;
        }

        /// <summary>
        /// Example: current 2.1, cached null and new 2.3 start a download and cache 2.3 at once. A
        /// second call with 2.3 stops at the cached check, even while that download is still
        /// running. A later call with 2.4 calls Cancel with 2.3 and downloads 2.4 to the same file.
        /// </summary>
        public void CheckForUpdate(Version newVersion, Uri packageUrl)
        {
            if (CurrentVersion >= newVersion)
            {
                Logger.LogMessage(string.Format("Version up to date. Current:{0} New:{1}", CurrentVersion, newVersion));
                return;
            }

            // A null cachedVersion compares as older, so the first request passes this check.
            if (cachedVersion >= newVersion)
            {
                Logger.LogMessage(string.Format("Cached version is newer than the requested version. Cached:{0}, New:{1}", cachedVersion, newVersion));
                return;
            }

            DownloadHandler.Cancel(cachedVersion);

            cachedVersion = newVersion;
            Logger.LogMessage(string.Format("Downloading new StationManager Client. Version:{0}, Url:{1}", newVersion, packageUrl));
            DownloadHandler.Add(newVersion, packageUrl, updateFile);
        }        

        public void ApplyClientUpdates()
        {
            if (!File.Exists(updateFile))
            {
                FinalizeUpdate();
                return;
            }

            var unpackPath = Path.Combine(ProgramDataPath, UPDATE_UNPACK_FOLDER);

            try
            {
                UpdateHelper.ExtractUpdate(updateFile, unpackPath);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Cannot extract: {0}", updateFile, ex);
                return;
            }
            finally
            {
                // The package is removed whether or not extraction succeeded, so a failed
                // extraction needs a fresh download.
                File.Delete(updateFile);
            }

            // Runs the helper from the unpacked package rather than the installed AdminHelper,
            // with the proxy's default unlimited wait.
            var updatedAdminHelper = new StationManagerAdminHelperProxy(Path.Combine(unpackPath, "StationManagerAdminHelper.exe")) {
                Logger = Logger.GetLogger(typeof(StationManagerAdminHelperProxy).Name)
            };

            // The unpack folder is the update source, ProgramPath the main folder and
            // ProgramDataPath the common folder. The helper derives its backup folder name from
            // the unpack folder.
            updatedAdminHelper.UpdateFiles(unpackPath, ProgramPath, ProgramDataPath);

            // If we get here then StationManagerAdminHelper has failed! 
            throw new Exception("Updater process failed!");
        }

        #endregion

        #region Private Methods

        private void OnItemDownloaded(object sender, DownloadItemEventArgs<Version> e)
        {
            Logger.LogMessage(string.Format("Successfully downloaded Station Manager Client ({0})", e.Item));

            cachedVersion = e.Item;

            // AskForUpdate must be set. Declining leaves the package at updateFile for the next
            // ApplyClientUpdates.
            if (AskForUpdate())
            {
                ApplyClientUpdates();
            }
        }

        private void OnItemDownloadFailed(object sender, DownloadItemEventArgs<Version> e)
        {            
            Logger.LogMessage(string.Format("Failed downloading Station Manager Client ({0})", e.Item), LogMessageType.Error, e.Exception);

            // Clearing the cache lets the next CheckForUpdate with the same version retry the
            // download.
            cachedVersion = null;
        }

        /// <summary>
        /// Removes the temporary folders on every call. The rest runs only while
        /// StationManagerUpdate.exe is still staged in ProgramPath.
        /// </summary>
        private void FinalizeUpdate()
        {
            var clientHelperPath = Path.Combine(ProgramDataPath, "TmpStationManagerAdminHelper");
            var clientUpdatePath = Path.Combine(ProgramDataPath, UPDATE_UNPACK_FOLDER);
            var clientBackupPath = Path.Combine(ProgramDataPath, "TmpStationManagerClientBackup");

            // Delete unpacked folder
            DirectoryHelper.DeleteDir(clientUpdatePath);
            DirectoryHelper.DeleteDir(clientHelperPath);
            DirectoryHelper.DeleteDir(clientBackupPath);

            string updateApp = Path.Combine(ProgramPath, "StationManagerUpdate.exe");

            if (!File.Exists(updateApp))
            {
                return;
            }

            // Deletes only files at the top level of ProgramDataPath; subfolders such as Update
            // stay.
            foreach (string file in Directory.GetFiles(ProgramDataPath))
            {
                File.Delete(file);
            }

            // Uses the installed helper from the AdminHelper property, not one from the package.
            AdminHelper.FinalizeUpdate(ProgramPath);

            // If we get here then StationManagerAdminHelper has failed! 
            throw new Exception("Update process failed while finalizing update!");
        }

        #endregion
    }
}
