/*
 * Prepares the service at startup and applies Station Manager updates. ExecuteStartup must run
 * first: it unpacks any compressed packages left over, registers the local groups, then installs
 * missing prerequisite products. HandleStationManagerUpdate later downloads a package and extracts
 * it into a scratch directory under the base directory. It then raises OnServiceUpdate with that
 * directory and the base directory, and leaves the actual replacement of files to the subscriber.
 * A non-blocking lock drops update requests that arrive while one is already running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Installer;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManager.Service.Interface;
using SolbeVex.StationManagerServer.Config;

namespace SolbeVex.StationManagerServer
{
    public class UpdateManager
    {
        private readonly StationManagerConfig config;
        private readonly ILogger logger;

        /// <summary>
        /// Held only by HandleStationManagerUpdate. TryEnter makes a second concurrent request
        /// return at once instead of queuing behind the first.
        /// </summary>
        private readonly object updateLock = new object();
        /// <summary>
        /// InstallPrerequisites checks these in insertion order, and installs an entry only when
        /// its IsInstalled reports false.
        /// </summary>
        private readonly List<InstallerProduct> prerequisites = new List<InstallerProduct>();

        public UpdateManager(StationManagerConfig config, ILogger logger)
        {
            this.config = config;
            this.logger = logger;

            // V C++ 2010 Redist.
            this.prerequisites.Add(new MsiProduct
                                   {
                                       ProductName = "Visual C++ 2010 SP1 Redistributable Package (x86)",
                                       ProductCode = "{F0C3E5D1-1ADE-321E-8167-68EF0DE699A5}",
                                       ProductUrl = "http://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x86.exe",
                                       InstallArgs = "/q",
                                   });

            //V C++ 2008 SP1 Redist.
            this.prerequisites.Add(new MsiProduct
                {
                    ProductName = "Microsoft Visual C++ 2008 SP1 Redistributable Package ATL Security Update",
                    ProductCode = "{1F1C2DFC-2D24-3E06-BCB8-725134ADF989}",
                    ProductUrl = "http://download.microsoft.com/download/9/7/7/977B481A-7BA6-4E30-AC40-ED51EB2028F2/vcredist_x86.exe",
                    InstallArgs = "/q:a",
                });
        }

        /// <summary>
        /// Receives the directory of extracted update files and the application base directory.
        /// With no subscriber the extracted files stay until FinalizeUpdate deletes that directory
        /// on the next startup.
        /// </summary>
        public event ServiceUpdateHandler OnServiceUpdate;

        public void ExecuteStartup()
        {
            // Runs first, so the bin directory exists and a stale StationManagerUpdate directory
            // is removed before anything else touches them.
            FinalizeUpdate();

            // If creating a group throws, ExecuteStartup ends here and InstallPrerequisites is not
            // reached.
            CreateGroups();

            InstallPrerequisites();
        }

        /// <summary>
        /// Performs for updates for the station manager
        /// </summary>
        /// <param name="stationManagerInfo"></param>
        public void HandleStationManagerUpdate(AddInConfig stationManagerInfo)
        {
            // Some updates for the station managers can fire in quick succession (e.g shadow installs)
            // We will skip update attempts when one is already occuring
            if (!Monitor.TryEnter(this.updateLock))
            {
                return;
            }

            try
            {
                // Download and install the update
                logger.LogMessage("Service: Downloading new Media Station Manager package (" + stationManagerInfo.Version + ")", Common.Logging.LogMessageType.Info);

                // The package is always written to the same file name under bin, so each download
                // replaces the previous one.
                string basePath = AssemblyHelper.GetBaseDirectory() + "\\bin\\StationManager.alredor.gz";

                logger.LogMessage("Service: Get update from: " + stationManagerInfo.PackageUri, Common.Logging.LogMessageType.Info);
                SolbeVex.Common.UpdateHelper.DownloadUpdate(stationManagerInfo.PackageUri.ToString(), basePath, this.config.DownloadTimeout);

                // install it to a temporary location
                logger.LogMessage("Service: Installing Station Manager (" + stationManagerInfo.Version + ")", Common.Logging.LogMessageType.Info);

                string decompressedDir = AssemblyHelper.GetBaseDirectory() + "\\StationManagerUpdate";
                // Cleared first so that files from an earlier extraction can't mix with the new
                // package.
                DirectoryHelper.DeleteDir(decompressedDir);
                SolbeVex.Common.UpdateHelper.ExtractUpdate(basePath, decompressedDir);
                
                // Reached only when both download and extraction return normally. Any exception
                // skips the event and is logged below.
                this.DispatchServiceUpdate(decompressedDir, AssemblyHelper.GetBaseDirectory());
            }
            catch (Exception exception)
            {
                logger.LogMessage("Failed updating Station Manager", Common.Logging.LogMessageType.Error, exception);
            }
            finally
            {
                // Released in finally so that a failed update doesn't block every later attempt.
                Monitor.Exit(this.updateLock);
            }
        }


        /// <summary>
        /// Check if previous updates have been left and install them
        /// </summary>
        private void FinalizeUpdate()
        {
            string appDir = SolbeVex.Common.AssemblyHelper.GetBaseDirectory() + "\\";

            // Ensure bin exists
            if (!Directory.Exists(appDir + "bin"))
            {
                Directory.CreateDirectory(appDir + "bin");
            }

            // Removes any extraction left by an update that did not finish.
            DirectoryHelper.DeleteDir(appDir + "StationManagerUpdate");

            // Find any files left for update
            foreach (string file in Directory.GetFiles(appDir, "*.alredor.gz"))
            {
                // Decompress, overriding existing files
                var decompressedPath = file.Substring(0, file.Length - ".alredor.gz".Length);
                // GetFiles searches only the top level of the application directory. Each package
                // extracts next to itself with the suffix cut off, so X.alredor.gz goes to X. The
                // package is then deleted so it is not applied again on the next start. If
                // extraction throws, the package is kept and the exception leaves ExecuteStartup.
                SolbeVex.Common.UpdateHelper.ExtractUpdate(file, decompressedPath);

                File.Delete(file);
            }
        }

        /// <summary>
        /// Create any groups required for ALREDOR operation
        /// </summary>
        private void CreateGroups()
        {
            // Each group name matches a role that ComponentService demands through its
            // PrincipalPermission attributes.
            Utilities.AddGroupToLocalMachine("ALREDOR-Client-Users", "Members in this group can use ALREDOR components running on the client but are prevented from managing their configuration");
            Utilities.AddGroupToLocalMachine("ALREDOR-Client-Administrators", "Members in this group can have administrative privileges to manage the configuration of ALREDOR components running on the client");
            Utilities.AddGroupToLocalMachine("ALREDOR-Client-Screeners", "Members in this group are allowed access to the ALREDOR component handling profanity filtering on the client");
        }

        /// <summary>
        /// Install any prerequisites
        /// </summary>
        private void InstallPrerequisites()
        {
            // IF the product isn't installed, attempt to install it
            foreach (InstallerProduct product in this.prerequisites.Where(product => !product.IsInstalled))
            {
                logger.LogMessage("Service: " + product.ProductName + " not installed - downloading and installing", Common.Logging.LogMessageType.Info);

                try
                {
                    // Where is evaluated lazily, so IsInstalled is read for each product only as
                    // the loop reaches it.
                    product.Install();
                }
                catch (Exception exception)
                {
                    // A failed install is only logged. The loop moves on to the next product and
                    // startup continues.
                    logger.LogMessage("Service: Failed installing prerequisite product " + product.ProductName, Common.Logging.LogMessageType.Error, exception);
                }
            }
        }

        /// <summary>
        /// Dispatches a service update event
        /// </summary>
        /// <param name="decompressedDir">Directory of decompressed update files</param>
        /// <param name="appDir">Application directory</param>
        private void DispatchServiceUpdate(string decompressedDir, string appDir)
        {
            if (this.OnServiceUpdate != null)
            {
                this.OnServiceUpdate(decompressedDir, appDir);
            }
        }
    }
}
