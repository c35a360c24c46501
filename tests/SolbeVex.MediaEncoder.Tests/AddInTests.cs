/*
 * Loads the MediaEncoder add-in through ServerAddInsManager as a separate process and follows it
 * end to end. It checks the client add-in the manager announces and a mount that connects to a
 * local TcpListener. That listener never answers, which moves the add-in status from Healthy to
 * Problem. It also checks the log file written on start and on removal. The shared Fixture
 * supplies folders, logger and messages, and the nested Host answers the add-in's station,
 * endpoint and setting queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.Server.HostBase;
using SolbeVex.Server.HostBase.Settings;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    [Collection("MediaEncoder")]
    public class AddInTests
    {
        private readonly Fixture fixture;

        public AddInTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LoadsThroughThePipelineWritesItsMeLogAndReportsAConnectingMountAsAProblem()
        {
            fixture.WriteStations(Fixture.Stations);
            // Takes the mount's SOURCE connection and never answers, so the mount stays connecting.
            var icecast = new TcpListener(IPAddress.Loopback, 0);
            icecast.Start();
            var data = Path.Combine(fixture.Temp, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "MediaEncoder"));
            // The local config points the add-in at the listener's system-chosen port.
            File.WriteAllText(Path.Combine(data, "MediaEncoder", "MediaEncoderConfig.xml"), Controller.LocalConfig(((IPEndPoint)icecast.LocalEndpoint).Port));
            // Deleted before and after the run, so each run begins without that file in bin.
            File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
            var manager = new ServerAddInsManager(new ServerAddInLoaderSettings
            {
                HostId = Guid.NewGuid(),
                AddInsBasePath = Fixture.Bin,
                AddInsCachePath = data + @"\cache\",
                AddInsDataPath = data,
                LoadAsProcess = true,
                DownloadTimeout = TimeSpan.FromSeconds(10),
                ProblemTimeout = Timeout.InfiniteTimeSpan,
                ErrorTimeout = Timeout.InfiniteTimeSpan
            }, new Host(fixture), fixture.Logger);
            var clientAddIns = new List<ClientAddInInfo>();
            manager.ClientAddInAdded += (s, e) => clientAddIns.Add(e.ClientAddIn);
            try
            {
                var proxy = manager.AddServerAddIn("MediaEncoder", new Version(4, 4, 9), new Uri(fixture.StandInUrl + "distfiles/mediaencoder/4.4.9/MediaEncoder.alredor.gz"));
                Assert.NotNull(proxy);
                var clientAddIn = Assert.Single(clientAddIns);
                // The client package URI is the server one with UI added to the file name,
                // MediaEncoder.alredor.gz becoming MediaEncoderUI.alredor.gz.
                Assert.Equal(new object[] { "MediaEncoder", new Version(4, 4, 9), new Uri(fixture.StandInUrl + "distfiles/mediaencoder/4.4.9/MediaEncoderUI.alredor.gz") },
                    new object[] { clientAddIn.Name, clientAddIn.Version, clientAddIn.PackageUri });
                Assert.Equal(new[] { "ALREDOR-Client-Administrators", "ALREDOR-Client-Users" }, clientAddIn.UserGroups);

                var source = icecast.AcceptTcpClientAsync();
                // The mount connecting shows the add-in process is running; the status change
                // follows because the listener never replies.
                Assert.True(source.Wait(TimeSpan.FromSeconds(15)), "the mount did not connect");
                Assert.True(Fixture.WaitFor(() => fixture.Messages.Contains("AddIn MediaEncoder Status changed - Last: Healthy, Current: Problem")));
                source.Result.Close();

                var log = proxy.GetLogFiles(DateTime.Today, DateTime.Today).Single();
                Assert.Equal("ME-Log-", Path.GetFileName(log).Substring(0, 7));
                Assert.Contains("<MediaEncoder Started (4.4.9.1 Build ", File.ReadAllText(log));
                manager.RemoveServerAddIn("MediaEncoder");
                // Removal must make the process write its termination line to the same file.
                Assert.True(Fixture.WaitFor(() => File.ReadAllText(log).Contains("<MediaEncoder Terminated (4.4.9.1 Build ")));
            }
            finally
            {
                // On a normal pass this runs after the add-in is already removed; after a failed
                // assertion it still unloads the process.
                manager.RemoveServerAddIn("MediaEncoder");
                icecast.Stop();
                File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
            }
        }

        private class Host : IServerHost
        {
            private readonly Fixture fixture;

            public Host(Fixture fixture)
            {
                this.fixture = fixture;
            }

            /// <summary>
            /// The empty delegate means raising the event never meets a null handler.
            /// </summary>
            public event EventHandler StationsChanged = delegate { };

            public IEnumerable<StationInfo> GetStations()
            {
                return new[] { new StationInfo("DEMO", "demo-pass") };
            }

            public string GetServiceEndpoint(string serviceName)
            {
                // Only "mediaencoder" maps to the api path; every other service name gets the
                // notification manager path.
                return fixture.StandInUrl + (serviceName == "mediaencoder" ? "api/mediaencoder" : "services/1.0/notificationManager");
            }

            public string GetSetting(string addInName, string settingName)
            {
                return null;
            }
        }
    }
}
