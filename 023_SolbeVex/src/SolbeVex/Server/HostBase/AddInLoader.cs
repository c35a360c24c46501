/*
 * Finds and activates add-ins of contract type T in a System.AddIn pipeline store rooted at
 * AddInsBasePath, fetching a missing package from a download URI at most once. Initialize rebuilds
 * the store cache for the root that Load later searches. Load looks the add-in up by name and
 * exact version. On a miss it downloads and extracts the package into the AddIns subfolder,
 * updates the store and looks again. Unload shuts down what Load activated.
 */
namespace SolbeVex.Server.HostBase
{
    using SolbeVex.Common;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Logging.Logger;
    using System;
    using System.AddIn.Hosting;
    using System.IO;
    using System.Linq;

    public class AddInLoader<T> where T : class
    {
        #region Properties

        /// <summary>
        /// Pipeline root given to AddInStore; extracted packages go to its AddIns subfolder.
        /// </summary>
        public string AddInsBasePath { get; set; }
        /// <summary>
        /// Folder that receives downloaded packages, joined with a literal backslash rather than
        /// Path.Combine.
        /// </summary>
        public string AddInsCachePath { get; set; }
        /// <summary>
        /// When true, each activation gets its own external AddInProcess, and Unload shuts that
        /// process down. Otherwise the add-in runs in a new application domain of the host process,
        /// and its controller is shut down.
        /// </summary>
        public bool LoadAsProcess { get; set; }
        public TimeSpan DownloadTimeout { get; set; }
        public ILogger Logger { get; set; }

        #endregion

        #region Public Methods

        public void Initialize()
        {
            AddInStore.Rebuild(AddInsBasePath);
        }

        /// <summary>
        /// At most two store lookups happen. With a non-null downloadUri, a first miss triggers one
        /// download and sets hasTriedDownload, and a second miss throws. With a null downloadUri,
        /// the first miss throws at once. Any failure, including an unparseable version string in
        /// the store, rebuilds the store cache and is rethrown.
        /// </summary>
        public T Load(string name, Version version, Uri downloadUri)
        {
            T addIn = null;

            try
            {
                var hasTriedDownload = false;
                while (addIn == null)
                {
                    addIn = LoadAddInFromAddInStore(name, version);

                    if (addIn != null)
                        break;

                    if (downloadUri == null || hasTriedDownload)
                    {
                        throw new Exception("Failed to load AddIn " + name + " " + version);
                    }

                    DownloadAddInFromProvisionning(name, version, downloadUri);

                    hasTriedDownload = true;
                }
            }
            catch
            {
                AddInStore.Rebuild(AddInsBasePath);

                if (addIn != null)
                    Unload(addIn);

                throw;
            }

            return addIn;
        }

        /// <summary>
        /// Shutdown failures are logged and not rethrown.
        /// </summary>
        public void Unload(T addIn)
        {
            try
            {
                Logger.LogMessage("Shutting down AddInController", LogMessageType.Debug);

                // NEED TO DO EXPLICIT SHUTDOWN OF ADD-IN PROCESS
                var addInController = AddInController.GetAddInController(addIn);
                if (LoadAsProcess)
                    addInController.AddInEnvironment.Process.Shutdown();
                else
                    addInController.Shutdown();
            }
            catch (Exception e)
            {
                Logger.LogMessage("Failed to properly shutdown AddInController", LogMessageType.Error, e);
            }
        }

        #endregion

        #region Private Methods

        private T LoadAddInFromAddInStore(string name, Version version)
        {
            Logger.LogMessage("Loading AddIn {0} {1} from AddIn Store...", LogMessageType.Debug, name, version);
            var addInTokens = AddInStore.FindAddIns(typeof(T), this.AddInsBasePath);
            if (addInTokens.Count == 0)
            {
                Logger.LogMessage("Load of AddIn {0} {1} from AddIn Store failed because no AddIn with this type could be found in the store.", LogMessageType.Debug, name, version);
                return null;
            }

            // The name match ignores case, but the version must be equal. A token with version
            // "1.2" does not match Version 1.2.0, because the unset build component differs.
            // Tokens without a version are skipped.
            var addInToken =
                addInTokens.FirstOrDefault(t =>
                                           t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                                           t.Version != null && new Version(t.Version) == version);

            if (addInToken == null)
            {
                Logger.LogMessage("Load of AddIn {0} {1} from AddIn Store failed because no AddIn with this name (case-insensitive) could be found in the store.", LogMessageType.Debug, name, version);
                return null;
            }

            var addIn = LoadAsProcess ? addInToken.Activate<T>(new AddInProcess(), AddInSecurityLevel.FullTrust) : addInToken.Activate<T>(AddInSecurityLevel.FullTrust);
            Logger.LogMessage("Load of AddIn {0} {1} from AddIn Store complete.", LogMessageType.Debug, name, version);
            return addIn;
        }

        /// <summary>
        /// For example, name Foo and version 1.2 extract to &lt;base&gt;\AddIns\Foo-1.2\, and the
        /// store is then updated for &lt;base&gt;\AddIns so Load's retry can find it. Download
        /// errors propagate. Extraction errors are only logged, and the method returns without
        /// updating the store.
        /// </summary>
        private void DownloadAddInFromProvisionning(string name, Version version, Uri downloadUri)
        {
            var updatePackageName = name + ".alredor.gz";
            var updatePackageFullPath = AddInsCachePath + @"\" + updatePackageName;
            var newAddInDirectory = AddInsBasePath + @"\AddIns\" + name + "-" + version + @"\";

            Logger.LogMessage("Downloading package from provisionning for AddIn {0} {1} from {2} to {3} ...", LogMessageType.Debug, name, version, downloadUri, updatePackageFullPath);
            UpdateHelper.DownloadUpdate(downloadUri.ToString(), updatePackageFullPath, DownloadTimeout);
            Logger.LogMessage("Download of AddIn {0} {1} complete.", LogMessageType.Debug, name, version);

            Logger.LogMessage("Uncompressing AddIn {0} {1} to {2} ...", LogMessageType.Debug, name, version, newAddInDirectory);
            try
            {
                UpdateHelper.ExtractUpdate(updatePackageFullPath, newAddInDirectory);
            }
            catch (Exception e)
            {
                Logger.LogMessage("Uncompression of AddIn {0} {1} failed.", LogMessageType.Warning, e, name, version);

                return;
            }

            Logger.LogMessage("Uncompression of AddIn {0} {1} complete.", LogMessageType.Debug, name, version);

            AddInStore.UpdateAddIns(Path.Combine(this.AddInsBasePath, "AddIns"));
        }

        #endregion
    }
}
