/*
 * Runs the real StationManagerAdminHelper.exe from the test output folder through ClientUpdater
 * and StationManagerAdminHelperProxy. Each test gets its own temp program folder (main) and common
 * folder. The two update tests lay out files as an update leaves them and call ApplyClientUpdates.
 * They then check the folders and the started.txt marker that AdminHelperTestClient.exe writes
 * when started. Error events from the logger are collected so each test can assert there were
 * none, or exactly one. Dispose deletes the whole temp tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Network;
using SolbeVex.Common.Security;
using StationManagerCommonLibs.StationManagerClient;
using Xunit;

namespace StationManagerAdminHelper.Tests
{
    /// <summary>
    /// StationManagerAdminHelper.exe run as the client runs it: through 025's ClientUpdater and
    /// StationManagerAdminHelperProxy, on a temp program folder (main) and common folder.
    /// </summary>
    public class AdminHelperTests : IDisposable, ILogHandler
    {
        /// <summary>
        /// The test output folder, where the helper, SolbeVex.Common.dll and
        /// AdminHelperTestClient.exe are copied from.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Helper = Path.Combine(Bin, "StationManagerAdminHelper.exe");

        private readonly string temp = Path.Combine(Path.GetTempPath(), "adminhelpertests-" + Guid.NewGuid().ToString("N"));
        private readonly string main;
        private readonly string common;
        /// <summary>
        /// Only Error events are kept, under a lock.
        /// </summary>
        private readonly List<LogEvent> errors = new List<LogEvent>();
        private readonly ILogger logger = new InheritedContextLogger();

        public AdminHelperTests()
        {
            main = Directory.CreateDirectory(Path.Combine(temp, "main")).FullName;
            common = Directory.CreateDirectory(Path.Combine(temp, "common")).FullName;
            logger.AddLogHandler(this);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        public void HandleLogEvent(LogEvent e)
        {
            if (e.MessageType == LogMessageType.Error)
            {
                lock (errors) errors.Add(e);
            }
        }

        /// <summary>
        /// Points the updater at this test's folders and a real helper proxy; Initialize runs
        /// before the caller's ApplyClientUpdates.
        /// </summary>
        private ClientUpdater NewUpdater()
        {
            var updater = new ClientUpdater
            {
                Logger = logger,
                CurrentVersion = new Version(4, 1),
                ProgramPath = main,
                ProgramDataPath = common,
                DownloadHandler = new DownloadHandler<Version>(),
                AdminHelper = new StationManagerAdminHelperProxy(Helper) { Logger = logger }
            };
            updater.Initialize();
            return updater;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms (about 10 s) for the marker, then waits 100 ms more so
        /// its content is complete. If the marker never appears, ReadAllText throws
        /// FileNotFoundException.
        /// </summary>
        private static string WaitForClientStart(string folder)
        {
            string marker = Path.Combine(folder, "started.txt");
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            return File.ReadAllText(marker);
        }

        [Fact]
        public void Update_UnpacksPackage_MovesAddInFoldersToCommon_ReplacesAndStartsClient()
        {
            // The package holds the helper, its library, the test client as
            // StationManagerUpdate.exe, a new readme and an AddInViews folder.
            string package = Directory.CreateDirectory(Path.Combine(temp, "package")).FullName;
            foreach (string file in new[] { "StationManagerAdminHelper.exe", "SolbeVex.Common.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(package, file));
            }
            File.Copy(Path.Combine(Bin, "AdminHelperTestClient.exe"), Path.Combine(package, "StationManagerUpdate.exe"));
            File.WriteAllText(Path.Combine(package, "readme.txt"), "new");
            Directory.CreateDirectory(Path.Combine(package, "AddInViews"));
            File.WriteAllText(Path.Combine(package, "AddInViews", "view.dll"), "view");
            File.WriteAllText(Path.Combine(main, "readme.txt"), "old");
            Directory.CreateDirectory(Path.Combine(common, "Update"));
            string packageFile = Path.Combine(common, "Update", "StationManagerClient.alredor.gz");
            // tar packs the package folder's contents into the .gz under common\Update.
            // WaitForExit ensures the archive is complete before the update runs.
            using (var tar = Process.Start(new ProcessStartInfo("tar", "-czf \"" + packageFile + "\" -C \"" + package + "\" .") { UseShellExecute = false }))
            {
                tar.WaitForExit();
            }

            var e = Assert.Throws<Exception>(() => NewUpdater().ApplyClientUpdates());

            // The helper ran to its end: the client it replaced is started, so the updater's own
            // process would have been ended before the throw.
            Assert.Equal("Updater process failed!", e.Message);
            Assert.Equal(main, WaitForClientStart(main));
            // The package is consumed, the old readme is replaced, and StationManager.exe exists
            // while StationManagerUpdate.exe does not.
            Assert.False(File.Exists(packageFile));
            Assert.Equal("new", File.ReadAllText(Path.Combine(main, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(main, "StationManager.exe")));
            Assert.False(File.Exists(Path.Combine(main, "StationManagerUpdate.exe")));
            // AddInViews ends up under the common folder and no longer under main.
            Assert.Equal("view", File.ReadAllText(Path.Combine(common, "AddInViews", "view.dll")));
            Assert.False(Directory.Exists(Path.Combine(main, "AddInViews")));
            Assert.Empty(errors);
        }

        [Fact]
        public void FinalizeUpdate_ReplacesClient_CleansAddInFoldersAndTempFolders_ExitsWithSuccess()
        {
            // Only StationManagerUpdate.exe is placed in main, with no package, so the run takes
            // the finalizing path.
            File.Copy(Path.Combine(Bin, "AdminHelperTestClient.exe"), Path.Combine(main, "StationManagerUpdate.exe"));
            Directory.CreateDirectory(Path.Combine(main, "Contracts"));
            File.WriteAllText(Path.Combine(main, "Contracts", "old.dll"), "old");
            Directory.CreateDirectory(Path.Combine(common, "TmpStationManagerClient"));
            File.WriteAllText(Path.Combine(common, "leftover.txt"), "x");

            var e = Assert.Throws<Exception>(() => NewUpdater().ApplyClientUpdates());

            // The finalizing path throws with its own message, distinct from the full update's.
            Assert.Equal("Update process failed while finalizing update!", e.Message);
            Assert.Equal(main, WaitForClientStart(main));
            Assert.True(File.Exists(Path.Combine(main, "StationManager.exe")));
            Assert.False(File.Exists(Path.Combine(main, "StationManagerUpdate.exe")));
            // Finalizing removes the Contracts folder from main, and both TmpStationManagerClient
            // and the loose file from common.
            Assert.False(Directory.Exists(Path.Combine(main, "Contracts")));
            Assert.False(Directory.Exists(Path.Combine(common, "TmpStationManagerClient")));
            Assert.False(File.Exists(Path.Combine(common, "leftover.txt")));
            Assert.Empty(errors);
        }

        [Fact]
        public void SaveRegistryKey_WritesValueUnderLocalMachineSoftwareSolbeVex()
        {
            // Mono keeps LocalMachine in files under MONO_REGISTRY_PATH; the helper inherits it.
            string previous = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // The helper is a child process and inherits this variable. Restoring it in finally
            // keeps later tests on the previous registry location.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(temp, "registry"));
            try
            {
                // Quotes and a trailing backslash check that the value survives being passed on
                // the helper's command line.
                new StationManagerAdminHelperProxy(Helper) { Logger = logger }.SaveRegistryKey("EulaVersion", "2 \"beta\" C:\\");

                // Read back in this process, which uses the same MONO_REGISTRY_PATH.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolbeVex"))
                {
                    Assert.Equal("2 \"beta\" C:\\", key.GetValue("EulaVersion"));
                }
                Assert.Empty(errors);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", previous);
            }
        }

        [Fact]
        public void ServiceCommands_WithoutWindowsSignIn_FailAndAreLoggedWithoutPassword()
        {
            // Under Mono the helper's Impersonator finds no advapi32 (LogonUser): it exits with an
            // error before reaching the service control manager.
            var proxy = new StationManagerAdminHelperProxy(Helper) { Logger = logger };
            // The password is passed already encrypted.
            var credentials = new UserCredentials { Username = "admin", Domain = "localhost", EncryptedPassword = "secret".Encrypt() };

            // The failure doesn't throw; it is reported as a single logged error.
            proxy.RestartService(credentials, "localhost");

            LogEvent error = Assert.Single(errors);
            // The logged command line keeps every argument except the password, which is replaced
            // by ***.
            Assert.Equal("StationManagerAdminHelper: Failed while executing command: -restart -address \"localhost\" -username \"admin\" -domain \"localhost\" -password \"***\"", error.Message);
        }
    }
}
