/*
 * Loads and unloads one System.AddIn client add-in, acting as a small state machine guarded by
 * stateLock. A load or unload moves State from Idle to Loading or Unloading and creates an event
 * that WaitCompletion can block on. In a finally block it always returns to Idle and signals that
 * event. Abort only flips a busy loader to Aborting; the work notices through CheckAbort
 * checkpoints, which throw OperationCanceledException. Loading tries the local add-in store first,
 * then downloads and extracts a package when nothing matches and a download URI exists, and
 * finally initializes the add-in with server credentials and the host view.
 */
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Client.HostBase.Core.State;
using SolbeVex.Common;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Security;
using SolbeVex.Component.Client.AddIn.HostViews;
using SolbeVex.Component.Client.AddIn.HostViews.Data;
using System;
using System.AddIn.Hosting;
using System.IO;
using System.Linq;
using System.Threading;

namespace SolbeVex.Client.HostBase.Core
{
    public class ClientAddInLoader
    {
        private readonly ClientAddInSettings addInSettings;
        private readonly ClientAddInLoaderSettings addInLoaderSettings;
        private readonly ILogger logger;
        /// <summary>
        /// Non-null only while a load or unload runs; a fresh event is created at each start and
        /// the field is cleared in the finally block.
        /// </summary>
        private AutoResetEvent taskCompleteEvent;

        /// <summary>
        /// Guards State and taskCompleteEvent together.
        /// </summary>
        private object stateLock = new object();

        public ClientAddInLoader(ClientAddInSettings addInSettings, ClientAddInLoaderSettings addInLoaderSettings, ILogger logger)
        {
            this.addInSettings       = addInSettings;
            this.addInLoaderSettings = addInLoaderSettings;
            this.logger              = logger;
            this.State               = ClientAddInLoaderState.Idle;
        }

        public ClientAddInLoaderState State { get; private set; }

        public ClientAddInView LoadClientAddIn(ClientServerSettings serverSettings, ClientHostBase hostView)
        {
            lock (this.stateLock)
            {
                // Only one operation runs at a time: a second load or unload while busy or
                // aborting throws instead of queuing.
                if (this.State != ClientAddInLoaderState.Idle)
                {
                    throw new InvalidOperationException("The ClientAddInLoader must be idle before loading a client addin.");
                }

                this.State = ClientAddInLoaderState.Loading;
                this.taskCompleteEvent = new AutoResetEvent(false);
            }

            try
            {
                CheckAbort();
                var clientAddInView = LoadAddIn();
                // The inner try covers only the steps after activation. A failure there disposes
                // the view and shuts down its controller before rethrowing; a failure inside
                // LoadAddIn has no view to clean up.
                try
                {
                    CheckAbort();
                    var addInContext = BuildAddInContext(serverSettings);
                    InitializeAddIn(clientAddInView, addInContext, hostView);
                }
                catch
                {
                    DisposeClientAddInView(clientAddInView, this.addInSettings.AddInName, this.addInSettings.AddInVersion);
                    ShutdownAddInController(clientAddInView, this.addInSettings.AddInName, this.addInSettings.AddInVersion);
                    throw;
                }

                return clientAddInView;
            }
            finally
            {
                // Reached on success, failure and cancellation alike, so an aborted load still
                // ends Idle and signals the event a WaitCompletion caller may be blocked on.
                lock (this.stateLock)
                {
                    this.State = ClientAddInLoaderState.Idle;
                    this.taskCompleteEvent.Set();
                    this.taskCompleteEvent = null;
                }
            }
        }

        public void UnloadClientAddIn(ClientAddInView clientAddInView)
        {
            lock (this.stateLock)
            {
                if (this.State != ClientAddInLoaderState.Idle)
                {
                    throw new InvalidOperationException("The ClientAddInLoader must be idle before loading a client addin.");
                }

                this.State = ClientAddInLoaderState.Unloading;
                this.taskCompleteEvent = new AutoResetEvent(false);
            }

            try
            {
                DisposeClientAddInView(clientAddInView, this.addInSettings.AddInName, this.addInSettings.AddInVersion);
                // An abort requested during disposal skips the controller shutdown and surfaces as
                // OperationCanceledException.
                CheckAbort();

                ShutdownAddInController(clientAddInView, this.addInSettings.AddInName, this.addInSettings.AddInVersion);
            }
            finally
            {
                lock (this.stateLock)
                {
                    this.State = ClientAddInLoaderState.Idle;
                    this.taskCompleteEvent.Set();
                    this.taskCompleteEvent = null;
                }
            }
        }

        public void Abort()
        {
            lock (this.stateLock)
            {
                // Aborting an idle loader does nothing. Otherwise only the flag changes, and the
                // running operation stops at its next CheckAbort call.
                if (this.State == ClientAddInLoaderState.Idle)
                {
                    return;
                }

                this.State = ClientAddInLoaderState.Aborting;
            }
        }

        public void WaitCompletion()
        {
            // Minus one millisecond is the infinite timeout for WaitOne.
            WaitCompletion(TimeSpan.FromMilliseconds(-1));
        }

        public void WaitCompletion(TimeSpan timeout)
        {
            AutoResetEvent taskCompleteEvent;

            // The event is copied under the lock because the finally block sets the field to null;
            // waiting on the copy avoids reading the field after it is cleared. When no operation
            // runs, the copy is null and the method returns at once. The WaitOne result is
            // ignored, so a timeout simply returns.
            lock (this.stateLock)
            {
                taskCompleteEvent = this.taskCompleteEvent;
            }

            if (taskCompleteEvent != null)
            {
                taskCompleteEvent.WaitOne(timeout);
            }
        }

        private AddInSettings BuildAddInContext(ClientServerSettings serverSettings)
        {
            // Built at each load, so IsAdministrator is evaluated now rather than when the add-in
            // was registered; a null password is passed on as null instead of being encrypted.
            return new AddInSettings(
                this.addInSettings.AddInGuid,
                serverSettings.Address,
                serverSettings.UserName,
                ((serverSettings.Password) != null) ? serverSettings.Password.Encrypt() : null,
                serverSettings.DomainName,
                this.addInSettings.IsAdministrator()
            );
        }

        private void CheckAbort()
        {
            lock (this.stateLock)
            {
                if (this.State == ClientAddInLoaderState.Aborting)
                {
                    throw new OperationCanceledException();
                }
            }
        }

        private ClientAddInView LoadAddIn()
        {
            // The store is searched first. A download is attempted only when the store has no
            // match, and the store is then searched exactly once more.
            var clientAddInView = LoadAddInFromAddInStore(this.addInSettings.AddInName, this.addInSettings.AddInVersion);

            if (clientAddInView == null)
            {
                // Without a download URI there is no fallback, so a missing add-in fails
                // immediately.
                if (this.addInSettings.DownloadUri == null)
                {
                    throw new Exception("Failed to load AddIn " + this.addInSettings.AddInName + " " + this.addInSettings.AddInVersion);
                }

                DownloadAddInFromProvisionning(this.addInSettings.AddInName,
                                               this.addInSettings.AddInVersion,
                                               this.addInSettings.DownloadUri);

                clientAddInView = LoadAddInFromAddInStore(this.addInSettings.AddInName, this.addInSettings.AddInVersion);

                if (clientAddInView == null)
                {
                    throw new Exception("Failed to load AddIn " + this.addInSettings.AddInName + " " + this.addInSettings.AddInVersion);
                }
            }

            return clientAddInView;
        }

        private ClientAddInView LoadAddInFromAddInStore(string name, Version version)
        {
            logger.LogMessage(string.Format("Loading AddIn {0} {1} from AddIn Store...", name, version), Common.Logging.LogMessageType.Info);

            // Rebuilds the pipeline and add-in cache under the base path so that packages
            // extracted by a download become visible to FindAddIns.
            AddInStore.Rebuild(this.addInLoaderSettings.AddInsBasePath);

            CheckAbort();

            var addInTokens = AddInStore.FindAddIns(typeof(ClientAddInView), this.addInLoaderSettings.AddInsBasePath);

            if (!addInTokens.Any())
            {
                logger.LogMessage(string.Format("Load of AddIn {0} {1} from AddIn Store failed.", name, version), Common.Logging.LogMessageType.Info);
                return null;
            }

            CheckAbort();

            // Keeps tokens whose name and version match exactly; tokens with no version are
            // excluded before their version string is parsed.
            var clientAddInTokens = addInTokens.Where(t => t.Name == name && t.Version != null && new Version(t.Version) == version).ToArray();

            // The index is advanced inside the condition below. Each match is activated in turn:
            // the first non-legacy one is returned, and a legacy one is returned only if it is the
            // last match, with earlier legacy activations shut down. For matches [legacy A, legacy
            // B, modern C], A and B are activated and shut down, then C is returned; for [legacy
            // A, legacy B], A is shut down and B returned.
            for (var index = 0; index < clientAddInTokens.Length;)
            {
                CheckAbort();

                var component = clientAddInTokens[index].Activate<ClientAddInView>(AddInSecurityLevel.FullTrust);

                if ((++index == clientAddInTokens.Length) || !component.IsLegacy)
                {
                    logger.LogMessage(string.Format("Load of AddIn {0} {1} from AddIn Store complete.", name, version), Common.Logging.LogMessageType.Info);

                    return component;
                }

                AddInController.GetAddInController(component).Shutdown();
            }

            // Reached only when no token matched the name and version.
            logger.LogMessage(string.Format("Load of AddIn {0} {1} from AddIn Store failed.", name, version), Common.Logging.LogMessageType.Info);

            return null;
        }

        private void DownloadAddInFromProvisionning(string name, Version version, Uri downloadUri)
        {
            // The package is cached under the cache path and extracted below AddIns in the base
            // path, into a folder named from the add-in's name and version.
            string zipFileName  = name + ".alredor.gz";
            string downloadPath = this.addInLoaderSettings.AddInsCachePath + @"\" + zipFileName;
            string unzipPath    = this.addInLoaderSettings.AddInsBasePath + @"\AddIns\" + name + "-" + version + @"\";

            // Both paths embed the add-in name, so each is checked to resolve inside its root
            // folder before anything is written.
            EnsureInsideFolder(downloadPath, this.addInLoaderSettings.AddInsCachePath + @"\", name, version);
            EnsureInsideFolder(unzipPath, this.addInLoaderSettings.AddInsBasePath + @"\AddIns\", name, version);

            logger.LogMessage(string.Format("Downloading package from provisionning for AddIn {0} {1} from {2} to {3} ...", name, version, downloadUri, downloadPath), Common.Logging.LogMessageType.Info);

            UpdateHelper.DownloadUpdate(downloadUri.ToString(), downloadPath, this.addInLoaderSettings.DownloadTimeout);

            logger.LogMessage(string.Format("Download of AddIn {0} {1} complete.", name, version), Common.Logging.LogMessageType.Info);
            // Abort is checked once the download finishes, so an abort requested during the
            // download stops the work before extraction.
            CheckAbort();

            logger.LogMessage(string.Format("Uncompressing AddIn {0} {1} to {2} ...", name, version, unzipPath), Common.Logging.LogMessageType.Info);
            UpdateHelper.ExtractUpdate(downloadPath, unzipPath);

            logger.LogMessage(string.Format("Uncompression of AddIn {0} {1} complete.", name, version), Common.Logging.LogMessageType.Info);
        }

        private static void EnsureInsideFolder(string path, string folder, string name, Version version)
        {
            // GetFullPath normalizes both paths, so segments such as .. are resolved before
            // comparing.
            var fullFolder = Path.GetFullPath(folder);

            // A trailing separator makes the prefix test match whole folder names; without it, a
            // folder C:\Cache would accept C:\Cache2\file.
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(path);

            // Prefix check ignoring case; the length test also rejects a path equal to the folder
            // itself. For folder C:\Cache\ and name ..\x, the download path
            // C:\Cache\..\x.alredor.gz resolves to C:\x.alredor.gz and throws.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= fullFolder.Length)
            {
                throw new Exception("Invalid path for AddIn " + name + " " + version);
            }
        }

        private void InitializeAddIn(ClientAddInView component, AddInSettings addInSettings, ClientHostBase hostBase)
        {
            logger.LogMessage("Initializing AddIn " + component.DisplayName + "...", Common.Logging.LogMessageType.Verbose);

            component.Initialize(addInSettings, hostBase);

            logger.LogMessage("Initialization of AddIn " + component.DisplayName + " complete.", Common.Logging.LogMessageType.Verbose);
        }

        private void DisposeClientAddInView(ClientAddInView clientAddInView, string name, Version version)
        {
            // Errors are logged rather than thrown, so LoadClientAddIn's cleanup can still shut
            // down the controller and then rethrow the original exception.
            try
            {
                logger.LogMessage(string.Format("Unloading AddIn {0} {1}...", name, version), Common.Logging.LogMessageType.Info);

                clientAddInView.Dispose();

                logger.LogMessage(string.Format("Unload of AddIn {0} {1} complete.", name, version), Common.Logging.LogMessageType.Info);
            }
            catch (Exception exception)
            {
                logger.LogMessage(string.Format("An exception occurred disposing AddIn {0} {1}: {2}", name, version, exception.Message), Common.Logging.LogMessageType.Error);
            }
        }

        private void ShutdownAddInController(ClientAddInView clientAddInView, string name, Version version)
        {
            // Also logs and swallows failures, so a failed controller shutdown does not replace
            // the exception the caller is propagating.
            try
            {
                logger.LogMessage("Shutting down AddInController of AddIn " + name + " " + version + "...", Common.Logging.LogMessageType.Info);

                var addInController = AddInController.GetAddInController(clientAddInView);
                addInController.Shutdown();

                logger.LogMessage("Shutdown of AddInController for " + name + " " + version + " complete.", Common.Logging.LogMessageType.Info);
            }
            catch (Exception exception)
            {
                logger.LogMessage(string.Format("Failed to properly shutdown AddInController of AddIn {0} {1}, exception = {2}", name, version, exception.Message), Common.Logging.LogMessageType.Error);
            }
        }
    }
}
