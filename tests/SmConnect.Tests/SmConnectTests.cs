/*
 * Runs SmWrapperClient, SmClient and MpServiceWrapper against Station Manager and Media Proxy
 * services hosted in this process, with one station, DEMO, in a shared StationManagerConfig. The
 * constructor writes the group file and builds that config. Each test hosts only what it needs
 * through HostComponentService or HostStationService, which store what they open in fields.
 * Dispose closes those, kills the provisioning process, restores the group file path and deletes
 * the temp directory. Client events land in BlockingCollections and Next takes from them with a
 * timeout, so a missing event fails the test instead of hanging it. The assembly attribute stops
 * tests running in parallel, since they share a port and the static SignIn.GroupFile.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using SmConnect;
using SmConnect.Exceptions;
using SmConnect.ServiceWrappers;
using SmWrapper;
using SolbeVex.Common.Config;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.MediaProxy.Config;
using SolbeVex.MediaProxy.Core;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.Services;
using SolbeVex.StationManagerServer.WCF;
using StationManagerCommonLibs.WcfServices;
using WindowsSignIn;
using Xunit;
using MpStationService = SolbeVex.MediaProxy.WCF.StationService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmConnect.Tests
{
    /// <summary>
    /// SmConnect and SmWrapper against the Station Manager core's ComponentService and
    /// StationService and the Media Proxy's StationService, hosted here on net.tcp port 31312
    /// under their instance ids as the service hosts them (so the port must be free of other
    /// processes). The caller's groups come from a group file of the test (the Windows sign-in
    /// stand-in), which makes the current user an administrator.
    /// </summary>
    public class SmConnectTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait: Next, SpinUntil and the SmWrapperClient calls that wait for station
        /// changes.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The full DOMAIN\name form; the group file takes only the part after the backslash, while
        /// Connect gets the full form.
        /// </summary>
        private readonly string user = WindowsIdentity.GetCurrent().Name;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory, which
        /// Dispose deletes.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "smconnecttests-" + Guid.NewGuid().ToString("N"));
        private readonly ILogger logger = new InheritedContextLogger();
        private readonly StationManagerConfig config;
        /// <summary>
        /// The service fields stay null until a test hosts them; Dispose skips the null ones.
        /// </summary>
        private ServiceHost<ComponentService> componentHost;
        private StationService stationService;
        private Process standIn;

        public SmConnectTests()
        {
            Directory.CreateDirectory(temp);
            SignIn.GroupFile = Path.Combine(temp, "group");
            // Two members, nobody and the current account, so the sign-in check finds the caller
            // in the group.
            File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Administrators:x:1002:nobody," + user.Split('\\').Last() + "\n");
            config = new StationManagerConfig(logger.GetLogger());
            // Stations not in this list are unknown to the hosted services; ROCK is added and
            // removed by a test.
            config.Stations.Add(new StationConfig(logger.GetLogger()) { Name = "DEMO", Password = "demo-pass", Active = true, Id = 101 });
        }

        public void Dispose()
        {
            // Abort closes the host at once, without waiting for client sessions to end as Close
            // would.
            if (componentHost != null)
                componentHost.Abort();
            if (stationService != null)
                stationService.Dispose();
            if (standIn != null)
            {
                // WaitForExit after Kill ensures the process has exited before its --received
                // directory is deleted below.
                standIn.Kill();
                standIn.WaitForExit();
            }
            SignIn.GroupFile = "/etc/group";
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// The core's ComponentService as StationManagerCore opens it, the Station Manager itself
        /// (instance Guid.Empty) being its only component.
        /// </summary>
        private void HostComponentService()
        {
            // The controller keeps provisioning config in prov.xml inside temp and serves as the
            // host for both the AddInsController and the ComponentService.
            var host = new StationManagerController(config, Guid.NewGuid(),
                new WebConfigStore("ProvisioningConfigStore", new FileWriterWatcher { FilePath = Path.Combine(temp, "prov.xml") }, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), logger),
                new SentryAppender("StationManager"));
            var service = new ComponentService(new AddInsController(config, Guid.Empty, Guid.NewGuid(), host, logger), config, host, Guid.Empty);
            service.Start();
            componentHost = new ServiceHost<ComponentService>(service);
            // Addressed by ServerBaseUrl(Guid.Empty), the instance id under which clients look for
            // the Station Manager.
            componentHost.AddServiceEndpoint(typeof(IComponentService), WcfCommonSettings.NetTcpBinding(), WcfCommonSettings.ServerBaseUrl(Guid.Empty) + "ComponentService");
            componentHost.Open();
        }

        /// <summary>
        /// The core's StationService, validating stations through the provisioning stand-in
        /// (bin/ProvisioningServer.exe: DEMO / demo-pass).
        /// </summary>
        private void HostStationService()
        {
            int port = SolbeVex.MediaEncoder.Tests.Fixture.FreePort();
            // Passes the port and the temp directory; the process's stdout is redirected so the
            // next line can read it.
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProvisioningServer.exe") + " " + port + " --received " + temp)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process writes its first line, so validation requests do not reach
            // the process before it has written anything.
            standIn.StandardOutput.ReadLine();
            // Single throws unless the config has exactly one station-auth service.
            config.Services.Single(s => s.Name == "station-auth").ServiceUri = new Uri("http://127.0.0.1:" + port + "/api/stationmanager-station-auth");
            stationService = new StationService(config)
            {
                Logger = logger,
                StationAuthService = new StationAuthService { ProvisioningEndpoint = () => config.GetServiceEndpoint("station-auth"), Logger = logger }
            };
            stationService.AddEndpointId(Guid.Empty);
            stationService.StartServiceHost();
        }

        /// <summary>
        /// Returns the first item within Wait; on timeout TryTake returns false and the assertion
        /// fails with "nothing came".
        /// </summary>
        internal static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, Wait), "nothing came");
            return item;
        }

        [Fact]
        public void SmWrapperConnectsAndWaitsForTheStationChangesItAsksFor()
        {
            HostComponentService();
            HostStationService();
            using (var wrapper = new SmWrapperClient(logger, Wait))
            {
                // Before Connect, no component is loaded, so AddStation throws instead of
                // returning false.
                var refused = Assert.Throws<ComponentNotLoadedException>(() => wrapper.AddStation("ROCK", "rock-pass", true));
                Assert.Equal("Component Station Manager is not loaded", refused.Message);

                Assert.True(wrapper.Connect("127.0.0.1", user, "secret"));
                // StationManager is filled in asynchronously after Connect; SpinUntil only waits,
                // so on timeout the next line throws on null.
                SpinWait.SpinUntil(() => wrapper.StationManager != null, Wait);
                Assert.True(wrapper.StationManager.ValidateStation("DEMO", "demo-pass"));
                Assert.False(wrapper.StationManager.ValidateStation("DEMO", "wrong"));

                // Each call returns true only after the station change it asked for has arrived,
                // so the shared config can be checked straight away.
                Assert.True(wrapper.AddStation("ROCK", "rock-pass", true));
                Assert.True(wrapper.ModifyStation("ROCK", "new-pass", false));
                StationConfig rock = config.Stations.Single(s => s.Name == "ROCK");
                Assert.Equal("new-pass", rock.Password);
                Assert.False(rock.Active);
                Assert.True(wrapper.RemoveStation("ROCK"));
                // Refused by the service: nothing to wait for.
                Assert.False(wrapper.RemoveStation("ROCK"));
                Assert.Equal(new[] { "DEMO" }, config.Stations.Select(s => s.Name));
            }
        }

        [Fact]
        public void SmClientKeepsTryingUntilTheServiceIsUpAndHearsItsComponentsComeAndGo()
        {
            // Each collection keeps events in the order the client raised them, which the asserts
            // on states rely on.
            var states = new BlockingCollection<ConnectionState>();
            var added = new BlockingCollection<SmServiceWrapper>();
            var removed = new BlockingCollection<Guid>();
            var messages = new Messages();
            logger.AddLogHandler(messages);
            var client = new SmClient { Logger = logger };
            client.ConnectionStateChanged += states.Add;
            client.SmServiceAdded += added.Add;
            client.ServiceRemoved += removed.Add;
            try
            {
                // No service is hosted yet, so the client reports Connecting, logs the channel
                // failure as an error and keeps retrying.
                client.Connect("127.0.0.1", user, "secret");
                Assert.Equal(ConnectionState.Connecting, Next(states));
                Assert.Equal("Failed creating new Channel.", Next(messages.Logged));

                // Once the service is up, a retry succeeds and the client reports Connected and
                // announces the Station Manager.
                HostComponentService();
                Assert.Equal(ConnectionState.Connected, Next(states));
                SmServiceWrapper stationManager = Next(added);
                Assert.Equal(Guid.Empty, stationManager.InstanceId);
                Assert.Equal(new Version(4, 2, 2), stationManager.Version);
            }
            finally
            {
                client.Dispose();
                // Every wrapper the client announced is disposed too, so the removal and
                // disconnect events below can arrive.
                added.ToList().ForEach(sm => sm.Dispose());
            }
            // Runs only if the try block passed; the removal and the two final states come from
            // disposing the client.
            Assert.Equal(Guid.Empty, Next(removed));
            Assert.Equal(new[] { ConnectionState.Disconnecting, ConnectionState.Disconnected }, new[] { Next(states), Next(states) });
        }

        private class Messages : ILogHandler
        {
            public readonly BlockingCollection<string> Logged = new BlockingCollection<string>();

            public void HandleLogEvent(LogEvent e)
            {
                // Only errors are kept, so the first Next(messages.Logged) sees the first error,
                // not informational lines.
                if (e.MessageType == LogMessageType.Error)
                    Logged.Add(e.Message);
            }
        }

        [Fact]
        public void MpServiceWrapperFollowsTheProxysStationsAndSavesTheCuePointDelay()
        {
            // The singleton is pointed at a config file in temp and loaded before the proxy
            // service reads it.
            LocalConfigManager.Instance.Logger = logger;
            LocalConfigManager.Instance.PathToGlobalConfig = Path.Combine(temp, "config.xml");
            LocalConfigManager.Instance.LoadConfig();
            var stations = new Stations { Logger = logger };
            var demo = new Station("DEMO", logger);
            // Initialized before it joins the collection the service watches.
            demo.Initialize();
            stations.Add(demo);
            var proxyId = Guid.NewGuid();
            var service = new MpStationService(stations, LocalConfigManager.Instance);
            service.AddEndpointId(proxyId);
            service.StartServiceHost();
            var mp = new MpServiceWrapper(new Version(4, 4, 12)) { Logger = logger };
            var added = new BlockingCollection<string>();
            var removed = new BlockingCollection<string>();
            mp.StationAdded += added.Add;
            mp.StationRemoved += removed.Add;
            try
            {
                mp.Initialize(new WcfSettingsFactory("127.0.0.1", user, "secret", null), proxyId);
                Assert.Equal("DEMO", Next(added));
                StationStatus status = mp.GetStationStatus("DEMO");
                // A new station has no mounts, none streaming, and no cue point delay.
                Assert.Equal(new object[] { "DEMO", 0, 0, TimeSpan.Zero }, new object[] { status.Name, status.TotalMounts, status.StreamingMounts, status.CuepointDelay });
                Assert.Throws<InvalidOperationException>(() => mp.GetStationStatus("ROCK"));

                mp.SetCuepointDelay("DEMO", TimeSpan.FromMilliseconds(2500));
                // The delay is both readable through the manager and written to the config file,
                // which now names DEMO.
                Assert.Equal(TimeSpan.FromMilliseconds(2500), LocalConfigManager.Instance.GetCuePointDelayCorrection("DEMO"));
                Assert.Contains("DEMO", File.ReadAllText(LocalConfigManager.Instance.PathToGlobalConfig));

                // Removing the station from the collection is what makes the wrapper raise
                // StationRemoved.
                stations.Remove(demo);
                Assert.Equal("DEMO", Next(removed));
            }
            finally
            {
                mp.Dispose();
                service.Dispose();
                demo.Dispose();
            }
        }
    }
}
