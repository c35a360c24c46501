/*
 * Tests ClientAddInLoader's download-and-find path and ClientAddInsManager's add, replace and
 * remove, against a pipeline root built afresh for each test in a temp directory. The constructor
 * copies four pipeline segment folders from the output directory into temp/root and routes every
 * log message into a Recorder; Dispose deletes the whole temp tree. The loader test serves a
 * tar.gz of the built add-in from an HttpListener that counts requests, so each step can check
 * whether a download took place. The manager test records added and removed proxies and counts
 * ClientAddIns property changes through the manager's events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using SolbeVex.Client.HostBase.Core;
using SolbeVex.Client.HostBase.Core.Settings;
using SolbeVex.Client.HostBase.Core.State;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Component.Client.AddIn.HostViews;
using System.AddIn.Hosting;
using Xunit;

namespace SolbeVex.Client.HostBase.Tests
{
    /// <summary>
    /// ClientAddInLoader and ClientAddInsManager with the real client pipeline (the System.AddIn
    /// stand-in, 001/005/006 and the views) and ClientPipelineTestAddIn, built into
    /// bin/AddIns/ClientPipelineTestAddIn-1.0.0/. Mono has no WPF, so no client add-in can be
    /// activated here: the tests stop short of activation.
    /// </summary>
    public class ClientAddInsTests : IDisposable
    {
        private const string AddInName = "ClientPipelineTestAddIn";
        /// <summary>
        /// The output directory, holding the built pipeline segments and the AddIns folder the
        /// package is made from.
        /// </summary>
        private static readonly string PipelineRoot = AppDomain.CurrentDomain.BaseDirectory;

        private readonly string temp = Path.Combine(Path.GetTempPath(), "clientaddintests-" + Guid.NewGuid().ToString("N"));
        private readonly string root;
        private readonly ILogger logger = new InheritedContextLogger();
        private readonly Recorder log = new Recorder();
        private readonly ClientServerSettings serverSettings = new ClientServerSettings { Address = "127.0.0.1", UserName = "user", DomainName = "domain" };
        /// <summary>
        /// Incremented on the listener's thread with Interlocked and read by the test after each
        /// load.
        /// </summary>
        private int requests;

        public ClientAddInsTests()
        {
            root = Path.Combine(temp, "root");
            // The AddIns folder is not copied, so the store under root starts empty and only a
            // download can fill it.
            foreach (var segment in new[] { "Contracts", "AddInViews", "AddInSideAdapters", "HostSideAdapters" })
            {
                Directory.CreateDirectory(Path.Combine(root, segment));
                // Copies only the files at the top of each segment folder; subfolders are left
                // out.
                foreach (var file in Directory.GetFiles(Path.Combine(PipelineRoot, segment)))
                    File.Copy(file, Path.Combine(root, segment, Path.GetFileName(file)));
            }
            logger.AddLogHandler(log);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void LoaderDownloadsTheMissingAddInAndFindsItByNameAndVersion()
        {
            var package = Path.Combine(temp, AddInName + ".alredor.gz");
            // -C with "." packs the folder's contents without the folder itself, so unpacking puts
            // the add-in's files straight into the target folder.
            var tar = Process.Start(new ProcessStartInfo("tar", "-czf " + package + " -C " + Path.Combine(PipelineRoot, "AddIns", AddInName + "-1.0.0") + " .") { UseShellExecute = false });
            tar.WaitForExit();
            Assert.Equal(0, tar.ExitCode);
            var uri = new Uri("http://127.0.0.1:" + FreePort() + "/distfiles/clientpipelinetestaddin/" + AddInName + ".alredor.gz");
            var listener = Serve(uri, File.ReadAllBytes(package));
            try
            {
                // Missing and without a package to download: refused at once.
                var loader = new ClientAddInLoader(AddInSettings(AddInName, new Version(1, 0, 0), null), LoaderSettings(), logger);
                // With no DownloadUri the missing add-in fails at once, and requests stays 0.
                Assert.Equal("Failed to load AddIn ClientPipelineTestAddIn 1.0.0", Assert.Throws<Exception>(() => loader.LoadClientAddIn(serverSettings, null)).Message);
                Assert.Equal(0, requests);

                // Asked for 2.0.0, the package (which holds 1.0.0) is downloaded and unpacked into
                // the store, whose add-in is then refused for its version.
                loader = new ClientAddInLoader(AddInSettings(AddInName, new Version(2, 0, 0), uri), LoaderSettings(), logger);
                Assert.Equal("Failed to load AddIn ClientPipelineTestAddIn 2.0.0", Assert.Throws<Exception>(() => loader.LoadClientAddIn(serverSettings, null)).Message);
                Assert.Equal(1, requests);
                // The package is kept under temp/cache and unpacked into a folder named for the
                // requested 2.0.0, although its add-in says 1.0.0.
                Assert.True(File.Exists(Path.Combine(temp, "cache", AddInName + ".alredor.gz")));
                Assert.True(File.Exists(Path.Combine(root, "AddIns", AddInName + "-2.0.0", AddInName + ".dll")));
                // The store finds exactly one add-in, reporting the version built into it rather
                // than the folder's.
                var token = Assert.Single(AddInStore.FindAddIns(typeof(ClientAddInView), root));
                Assert.Equal(new[] { AddInName, "1.0.0" }, new[] { token.Name, token.Version });
                // A failed load leaves the loader Idle, not in a loading state.
                Assert.Equal(ClientAddInLoaderState.Idle, loader.State);

                // A name leading out of the store's folders is refused before any download.
                loader = new ClientAddInLoader(AddInSettings("../../Escape", new Version(1, 0, 0), uri), LoaderSettings(), logger);
                // The path check comes before the download: requests stays 1 and nothing appears
                // next to the temp folder.
                Assert.Equal("Invalid path for AddIn ../../Escape 1.0.0", Assert.Throws<Exception>(() => loader.LoadClientAddIn(serverSettings, null)).Message);
                Assert.Equal(1, requests);
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Escape.alredor.gz")));
            }
            finally
            {
                // Stop makes the pending GetContext throw, which ends the server thread.
                listener.Stop();
            }
        }

        [Fact]
        public void ManagerAddsReplacesAndRemovesItsAddIns()
        {
            var attributeManager = new AttributeManager(Path.Combine(temp, "config.xml"), logger, new ExceptionHandler(logger));
            // The dispatcher on the background thread acts as the manager's UI thread.
            var manager = new ClientAddInsManager(attributeManager, StartDispatcher(), LoaderSettings(), logger) { ServerSettings = serverSettings };
            var added = new List<ClientAddInProxy>();
            var removed = new List<ClientAddInProxy>();
            var changes = 0;
            manager.ClientAddInAdded += (s, e) => added.Add(e.ClientAddIn);
            manager.ClientAddInRemoved += (s, e) => removed.Add(e.ClientAddIn);
            // Only ClientAddInsProperty notifications are counted; other property names add 0.
            manager.PropertyChanged += (s, e) => changes += e.PropertyName == ClientAddInsManager.ClientAddInsProperty ? 1 : 0;
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            manager.AddClientAddIn(first, "FirstUI", new Version(1, 0, 0), null, true);
            manager.AddClientAddIn(second, "SecondUI", new Version(2, 0, 0), null, false);

            Assert.Equal(new[] { "FirstUI 1.0.0", "SecondUI 2.0.0" }, added.Select(p => p.DisplayName));
            Assert.Equal(added.OrderBy(p => p.Name), manager.ClientAddIns.OrderBy(p => p.Name));
            // Neither is in the store and neither has a package to download.
            Assert.True(SpinWait.SpinUntil(() => added.All(p => p.State == ClientAddInState.Error), 10000));
            Assert.Equal(-1, added[0].PreferredTabIndex);
            Assert.Empty(added[0].ContextMenuItems);

            // The same id again replaces the add-in.
            manager.AddClientAddIn(first, "FirstUI", new Version(1, 1, 0), null, true);
            Assert.Same(added[0], Assert.Single(removed));
            Assert.Equal(ClientAddInState.Unloaded, added[0].State);
            Assert.Equal(new[] { "FirstUI 1.1.0", "SecondUI 2.0.0" }, manager.ClientAddIns.Select(p => p.DisplayName).OrderBy(n => n));

            manager.RemoveClientAddIn(second);
            Assert.Equal(new[] { first }, manager.ClientAddIns.Select(p => p.ClientAddInGuid));
            manager.RemoveAllClientAddIns();

            Assert.Empty(manager.ClientAddIns);
            // Every added proxy was removed exactly once: first by the replacement, second by
            // RemoveClientAddIn, the 1.1.0 one by RemoveAllClientAddIns.
            Assert.Equal(added, removed.OrderBy(p => added.IndexOf(p)));
            Assert.All(added, p => Assert.Equal(ClientAddInState.Unloaded, p.State));
            // 6 matches one notification for each of the three additions and three removals.
            Assert.Equal(6, changes);
            Assert.Contains(log.Messages, m => m.StartsWith("An error occurred loading client add-in SecondUI 2.0.0"));
        }

        private ClientAddInSettings AddInSettings(string name, Version version, Uri downloadUri)
        {
            // A new guid each time, and the caller is always treated as an administrator.
            return new ClientAddInSettings { AddInGuid = Guid.NewGuid(), AddInName = name, AddInVersion = version, DownloadUri = downloadUri, IsAdministrator = () => true };
        }

        private ClientAddInLoaderSettings LoaderSettings()
        {
            return new ClientAddInLoaderSettings { AddInsBasePath = root, AddInsCachePath = temp + @"\cache", DownloadTimeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// The UI thread's stand-in: a dispatcher running on a background thread.
        /// </summary>
        private static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
            return dispatcher;
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; it is released on Stop, so it is only
            // likely to be free when used.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request with the package until stopped, counting them.
        /// </summary>
        private HttpListener Serve(Uri uri, byte[] package)
        {
            var listener = new HttpListener();
            // The prefix covers the whole host and port, so every path on it is answered.
            listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(() =>
            {
                // The loop also ends when GetContext throws after Stop, through the catch.
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        Interlocked.Increment(ref requests);
                        // Every request gets the same bytes, whatever its path.
                        context.Response.OutputStream.Write(package, 0, package.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private class Recorder : ILogHandler
        {
            private readonly List<string> messages = new List<string>();

            public string[] Messages
            {
                get
                {
                    // Log events can come from loader threads, so the list is copied to an array
                    // under the same lock that Add takes.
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
