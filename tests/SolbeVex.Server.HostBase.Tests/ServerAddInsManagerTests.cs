/*
 * Runs ServerAddInsManager against real add-in pipeline folders and PipelineTestAddIn, and checks
 * its behaviour through what the manager exposes and through messages logged by the manager and
 * the add-in. Each test builds a manager from LoaderSettings, adds the add-in and then checks the
 * manager's lists, its events, files under the temp folder and the Recorder's log messages.
 * TestHost supplies the stations, service endpoints and settings that the add-in asks its host
 * for. xUnit creates a new instance for each test, so each test gets a fresh temp folder, host id
 * and log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Server.HostBase.Settings;
using Xunit;

namespace SolbeVex.Server.HostBase.Tests
{
    /// <summary>
    /// ServerAddInsManager with the real pipeline (the System.AddIn stand-in, the server adapters and
    /// views) and PipelineTestAddIn, built into bin/AddIns/PipelineTestAddIn-1.0.0/.
    /// </summary>
    public class ServerAddInsManagerTests : IDisposable
    {
        private const string AddInName = "PipelineTestAddIn";
        private static readonly Version AddInVersion = new Version(1, 0, 0);
        /// <summary>
        /// The base directory holds the pipeline segments (Contracts, AddInViews,
        /// AddInSideAdapters, HostSideAdapters) and AddIns/PipelineTestAddIn-1.0.0, which the
        /// second test copies and packs.
        /// </summary>
        private static readonly string PipelineRoot = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// This folder is unique to each test instance and holds the cache and AddInsData folders
        /// set in LoaderSettings, so tests never share downloaded or unloaded files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "addintests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The add-in echoes the host id in its "Started in" log line, and the first test matches
        /// it there.
        /// </summary>
        private readonly Guid hostId = Guid.NewGuid();
        private readonly TestHost host = new TestHost();
        private readonly Recorder log = new Recorder();
        private readonly ILogger logger = new InheritedContextLogger();

        /// <summary>
        /// The recorder is attached before any manager exists, so every message from loading onward
        /// can be asserted.
        /// </summary>
        public ServerAddInsManagerTests()
        {
            Directory.CreateDirectory(temp);
            logger.AddLogHandler(log);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void AddInOfThePipelineFoldersRunsInItsOwnAppDomainTalkingWithTheHostUntilRemoved()
        {
            // The infinite error timeout keeps the add-in from being reloaded while this test
            // runs.
            var manager = new ServerAddInsManager(LoaderSettings(PipelineRoot, true, Timeout.InfiniteTimeSpan), host, logger);
            var added = new List<ClientAddInInfo>();
            var removed = new List<ClientAddInInfo>();
            var mounts = new List<MountsStateEventArgs>();
            manager.ClientAddInAdded += (s, e) => added.Add(e.ClientAddIn);
            manager.ClientAddInRemoved += (s, e) => removed.Add(e.ClientAddIn);
            manager.MountsStateHasChanged += (s, e) => mounts.Add(e);

            // The test starts no listener for this URI, so success here depends on the add-in
            // already being in the pipeline folders under PipelineRoot.
            var proxy = manager.AddServerAddIn(AddInName, AddInVersion, new Uri("http://127.0.0.1:9/distfiles/PipelineTestAddIn.alredor.gz"));

            Assert.NotNull(proxy);
            Assert.Same(proxy, Assert.Single(manager.ServerAddIns));
            // The endpoint comes from TestHost.GetServiceEndpoint("stationmanager"), which maps to
            // StationService, and port 8000 from GetSetting("MediaProxy", "port").
            Assert.Contains("Started in AddIn PipelineTestAddIn 1.0.0 for host " + hostId + ": endpoint net.tcp://127.0.0.1:31312/StationService, port 8000", log.Messages);
            Assert.Equal("started", manager.GetSetting(AddInName, "state"));
            var clientAddIn = Assert.Single(added);
            Assert.Equal("PipelineTestAddInUI", clientAddIn.Name);
            Assert.Equal(new[] { "Users" }, clientAddIn.UserGroups);
            Assert.Same(clientAddIn, Assert.Single(manager.ClientAddIns));
            // One MountsStateHasChanged event is expected, reporting 1 streaming mount out of 2.
            Assert.Equal(new[] { 1, 2 }, new[] { mounts.Single().NumberOfStreamingMounts, mounts.Single().TotalNumberOfMounts });
            Assert.True(proxy.IsSupplierOfMountsState);
            Assert.StartsWith("CPU ", proxy.PerformanceSnapshot);

            // Replacing the field and then raising StationsChanged makes the add-in read the
            // stations again, and it logs each one as name;password.
            host.Stations = new[] { new StationInfo("KXYZ", "secret") };
            host.RaiseStationsChanged();
            Assert.Contains("Stations: KXYZ;secret", log.Messages);

            manager.RemoveServerAddIn(AddInName);

            Assert.Empty(manager.ServerAddIns);
            Assert.Contains("Stopped", log.Messages);
            Assert.Equal(clientAddIn.Id, Assert.Single(removed).Id);
            // After removal, the last mounts event reports a total of -1.
            Assert.Equal(-1, mounts.Last().TotalNumberOfMounts);
            // The unloaded marker is written under AddInsDataPath/<add-in name> and names the
            // add-in and its version.
            Assert.Equal("AddIn PipelineTestAddIn 1.0.0", File.ReadAllText(Path.Combine(temp, "AddInsData", AddInName, "unloaded")));
        }

        [Fact]
        public void AddInMissingFromThePipelineIsDownloadedAndAVersionThePackageLacksIsRefused()
        {
            // This root gets the four pipeline segments but no AddIns folder, so the manager has
            // to download and extract the add-in itself.
            var root = Path.Combine(temp, "root");
            foreach (var segment in new[] { "Contracts", "AddInViews", "AddInSideAdapters", "HostSideAdapters" })
            {
                Directory.CreateDirectory(Path.Combine(root, segment));
                foreach (var file in Directory.GetFiles(Path.Combine(PipelineRoot, segment)))
                    File.Copy(file, Path.Combine(root, segment, Path.GetFileName(file)));
            }

            var package = Path.Combine(temp, AddInName + ".alredor.gz");
            // Packs the contents of the built add-in folder at the root of a gzip tar, the layout
            // the manager later extracts into AddIns/PipelineTestAddIn-1.0.0.
            var tar = Process.Start(new ProcessStartInfo("tar", "-czf " + package + " -C " + Path.Combine(PipelineRoot, "AddIns", "PipelineTestAddIn-1.0.0") + " .") { UseShellExecute = false });
            tar.WaitForExit();
            Assert.Equal(0, tar.ExitCode);

            var port = FreePort();
            var uri = new Uri("http://127.0.0.1:" + port + "/distfiles/pipelinetestaddin/" + AddInName + ".alredor.gz");
            // Serve answers every path with these bytes, so the URI's path only matters for the
            // file name the manager picks.
            var listener = Serve("http://127.0.0.1:" + port + "/", File.ReadAllBytes(package));
            try
            {
                // LoadAsProcess is false here, unlike the other tests.
                var manager = new ServerAddInsManager(LoaderSettings(root, false, Timeout.InfiniteTimeSpan), host, logger);

                Assert.NotNull(manager.AddServerAddIn(AddInName, AddInVersion, uri));
                // The download is kept in the cache folder under the package's file name.
                Assert.True(File.Exists(Path.Combine(temp, "cache", AddInName + ".alredor.gz")));
                Assert.True(File.Exists(Path.Combine(root, "AddIns", "PipelineTestAddIn-1.0.0", "PipelineTestAddIn.dll")));
                Assert.Contains(log.Messages, m => m.StartsWith("Started in "));

                // The package holds version 1.0.0 only: the running 1.0.0 is stopped for 2.0.0,
                // which is then not found after its download.
                Assert.Null(manager.AddServerAddIn(AddInName, new Version(2, 0, 0), uri));
                Assert.Empty(manager.ServerAddIns);
                Assert.Contains("Stopped", log.Messages);
                // Only the last message that begins with "An error" is checked, so earlier errors
                // cannot satisfy the assertion.
                Assert.Contains("An error occured loading PipelineTestAddIn", log.Messages.Last(m => m.StartsWith("An error")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AddInFailingToInitializeIsUnloaded()
        {
            var manager = new ServerAddInsManager(LoaderSettings(PipelineRoot, true, Timeout.InfiniteTimeSpan), host, logger);

            // The "?fail" query is the only difference from the first test's URI, and with it the
            // manager is expected to return null and leave the unloaded marker.
            Assert.Null(manager.AddServerAddIn(AddInName, AddInVersion, new Uri("http://127.0.0.1:9/distfiles/PipelineTestAddIn.alredor.gz?fail")));

            Assert.Empty(manager.ServerAddIns);
            Assert.True(File.Exists(Path.Combine(temp, "AddInsData", AddInName, "unloaded")));
        }

        [Fact]
        public void AddInSilentPastTheErrorTimeoutIsReloaded()
        {
            // A one-second error timeout lets a silent add-in be reloaded within the polling
            // window.
            var manager = new ServerAddInsManager(LoaderSettings(PipelineRoot, true, TimeSpan.FromSeconds(1)), host, logger);
            Assert.NotNull(manager.AddServerAddIn(AddInName, AddInVersion, new Uri("http://127.0.0.1:9/distfiles/PipelineTestAddIn.alredor.gz")));

            // Polls for up to 300 × 100 ms = 30 s until a second "Started in" message appears.
            for (var i = 0; i < 300 && log.Messages.Count(m => m.StartsWith("Started in ")) < 2; i++)
                Thread.Sleep(100);
            // The add-in is removed before asserting, so a failed wait still unloads it.
            manager.RemoveServerAddIn(AddInName);

            Assert.Contains(log.Messages, m => m.StartsWith("Reloading PipelineTestAddIn"));
            // The count is at least 2 rather than exactly 2, because more reloads can happen
            // before RemoveServerAddIn runs.
            Assert.True(log.Messages.Count(m => m.StartsWith("Started in AddIn PipelineTestAddIn")) >= 2);
        }

        /// <summary>
        /// All settings except the pipeline root, the process mode and the error timeout are the
        /// same for every test, and the cache and data paths point into this test's temp folder.
        /// </summary>
        private ServerAddInLoaderSettings LoaderSettings(string pipelineRoot, bool loadAsProcess, TimeSpan errorTimeout)
        {
            return new ServerAddInLoaderSettings
            {
                HostId = hostId,
                AddInsBasePath = pipelineRoot,
                AddInsCachePath = temp + @"\cache\",
                AddInsDataPath = temp + @"\AddInsData",
                LoadAsProcess = loadAsProcess,
                DownloadTimeout = TimeSpan.FromSeconds(10),
                ProblemTimeout = Timeout.InfiniteTimeSpan,
                ErrorTimeout = errorTimeout
            };
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free loopback port, which is read back and
            // then released for the caller to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request with the package until stopped.
        /// </summary>
        private static HttpListener Serve(string prefix, byte[] package)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The thread is a background thread, so it cannot keep the test process alive.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks until a request arrives, and it throws once the
                        // listener is stopped, which ends the thread through the catch.
                        var context = listener.GetContext();
                        context.Response.OutputStream.Write(package, 0, package.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // Any failure while writing a response also ends the loop, so later
                        // requests get no answer.
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private class TestHost : IServerHost
        {
            /// <summary>
            /// The empty delegate lets RaiseStationsChanged run when nothing has subscribed.
            /// </summary>
            public event EventHandler StationsChanged = delegate { };

            /// <summary>
            /// Tests replace this array whole, and GetStations reads whichever array the field
            /// holds when it is called.
            /// </summary>
            public StationInfo[] Stations = new StationInfo[0];

            public IEnumerable<StationInfo> GetStations()
            {
                // Returns a lazy projection of the array rather than the array itself.
                return Stations.Select(s => s);
            }

            public string GetServiceEndpoint(string serviceName)
            {
                return "net.tcp://127.0.0.1:31312/" + (serviceName == "stationmanager" ? "StationService" : serviceName);
            }

            public string GetSetting(string addInName, string settingName)
            {
                // Only ("MediaProxy", "port") has a value, "8000", and every other pair gives
                // null.
                return addInName == "MediaProxy" && settingName == "port" ? "8000" : null;
            }

            public void RaiseStationsChanged()
            {
                StationsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps only each event's message text, in arrival order.
        /// </summary>
        private class Recorder : ILogHandler
        {
            private readonly List<string> messages = new List<string>();

            public string[] Messages
            {
                get
                {
                    // A copy is returned under the lock, so callers can enumerate it while new
                    // messages keep arriving.
                    lock (messages)
                        return messages.ToArray();
                }
            }

            public void HandleLogEvent(LogEvent e)
            {
                lock (messages)
                    messages.Add(e.Message);
            }
        }
    }
}
