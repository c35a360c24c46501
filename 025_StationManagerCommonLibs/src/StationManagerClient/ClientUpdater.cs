/*
 * Downloads a newer client package in the background and installs it through a separate helper
 * process. CheckForUpdate compares the offered version against CurrentVersion and the version
 * already cached or being downloaded, then queues a download. The download handler's events update
 * that cached version; on success, AskForUpdate decides whether ApplyClientUpdates runs now.
 * ApplyClientUpdates extracts the package and runs the helper that ships inside it; with no
 * package on disk it cleans up temporary folders from an earlier update instead. Initialize must
 * run first, because it computes the package path and subscribes to the handler's events.
 */
using System;
using System.IO;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Network;

namespace StationManagerCommonLibs.StationManagerClient
{
    public class ClientUpdater
    {
        private const string UPDATE_PACKAGE = "StationManagerClient.alredor.gz";
        private const string UPDATE_FOLDER = "Update";
        private const string UPDATE_UNPACK_FOLDER = "TmpStationManagerClient";
        
        public ILogger Logger { get; set; }

        public Version CurrentVersion { get; set; }

        public string ProgramPath { get; set; }
        public string ProgramDataPath { get; set; }

        public IDownloadHandler<Version> DownloadHandler { get; set; }
        public StationManagerAdminHelperProxy AdminHelper { get; set; }

        public Func<bool> AskForUpdate { get; set; }

        private string updatePath;
        private string updateFile;

        /// <summary>
        /// Version queued or already downloaded. It is set before the download finishes, so
        /// repeated offers of the same version are ignored while one is pending.
        /// </summary>
        private Version cachedVersion;

        public void Initialize()
        {
            updatePath = Path.Combine(ProgramDataPath, UPDATE_FOLDER);
            updateFile = Path.Combine(updatePath, UPDATE_PACKAGE);
            
            DownloadHandler.ItemDownloaded += OnItemDownloaded;
            DownloadHandler.ItemDownloadFailed += OnItemDownloadFailed;
        }

        public void CheckForUpdate(Version newVersion, Uri packageUrl)
        {
            if (CurrentVersion >= newVersion)
            {
                Logger.LogMessage(string.Format("Version up to date. Current:{0} New:{1}", CurrentVersion, newVersion));
                return;
            }
            // A null cachedVersion compares lower than any version, so the first offer always gets
            // past this check.
            if (cachedVersion >= newVersion)
            {
                Logger.LogMessage(string.Format("Cached version is newer than the requested version. Cached:{0}, New:{1}", cachedVersion, newVersion));
                return;
            }

            // Cancels the older pending download before queueing the newer one. For example, with
            // 2.1 cached and 2.2 offered, 2.1 is cancelled and 2.2 is downloaded; a later offer of
            // 2.1 or 2.2 is then skipped.
            DownloadHandler.Cancel(cachedVersion);

            cachedVersion = newVersion;

            Logger.LogMessage(string.Format("Downloading new StationManager Client. Version:{0}, Url:{1}", newVersion, packageUrl));
            DownloadHandler.Add(newVersion, packageUrl, updateFile);
        }

        private void OnItemDownloaded(object sender, DownloadItemEventArgs<Version> e)
        {
            Logger.LogMessage(string.Format("Successfully downloaded Station Manager Client ({0})", e.Item));
            cachedVersion = e.Item;

            // AskForUpdate must be set; a false result leaves the package on disk for a later
            // ApplyClientUpdates call.
            if (AskForUpdate())
                ApplyClientUpdates();
        }

        private void OnItemDownloadFailed(object sender, DownloadItemEventArgs<Version> e)
        {
            Logger.LogMessage(string.Format("Failed downloading Station Manager Client ({0})", e.Item), SolbeVex.Common.Logging.LogMessageType.Error, e.Exception);
            // Clearing the cached version lets the same version be offered and downloaded again.
            cachedVersion = null;
        }

        public void ApplyClientUpdates()
        {
            if (!File.Exists(updateFile))
            {
                FinalizeUpdate();
                return; // We never downloaded a package, so everything is up-to-date
            }
            var updateDir = Path.Combine(ProgramDataPath, UPDATE_UNPACK_FOLDER);
            try
            {
                UpdateHelper.ExtractUpdate(updateFile, updateDir);
            }
            catch (Exception exception)
            {
                Logger.LogMessage("Cannot extract: {0}", updateFile, exception);
                return;
            }
            finally
            {
                // The package is deleted whether or not extraction succeeded, so a bad package is
                // not retried from disk.
                File.Delete(updateFile);
            }

            // The helper is started from the freshly extracted folder, so the update runs with the
            // helper that ships in the new package.
            var helper = new StationManagerAdminHelperProxy(Path.Combine(updateDir, "StationManagerAdminHelper.exe")) 
            {
                Logger = Logger.GetLogger(typeof(StationManagerAdminHelperProxy).Name)
            };
            helper.UpdateFiles(updateDir, ProgramPath, ProgramDataPath);

            // Any return from UpdateFiles is reported as a failure by throwing.
            throw new Exception("Updater process failed!");
        }

        private void FinalizeUpdate()
        {
            var tmpHelperFolder = Path.Combine(ProgramDataPath, "TmpStationManagerAdminHelper");
            var tmpUpdateFolder = Path.Combine(ProgramDataPath, UPDATE_UNPACK_FOLDER);
            var tmpMainFolder = Path.Combine(ProgramDataPath, "TmpStationManagerClientBackup");

            DirectoryHelper.DeleteDir(tmpUpdateFolder); // Remove the temporary update folder
            DirectoryHelper.DeleteDir(tmpHelperFolder); // Remove the helper folder
            DirectoryHelper.DeleteDir(tmpMainFolder);   // Remove the backup folder

            if (!File.Exists(Path.Combine(ProgramPath, "StationManagerUpdate.exe")))
                return;

            // Directory.GetFiles lists only top-level files, so subfolders of ProgramDataPath are
            // left in place.
            foreach (var file in Directory.GetFiles(ProgramDataPath))
                File.Delete(file);

            // AdminHelper must be set by this point; as with UpdateFiles, a return from it ends in
            // the exception below.
            AdminHelper.FinalizeUpdate(ProgramPath);

            throw new Exception("Update process failed while finalizing update!");
        }
    }
}
