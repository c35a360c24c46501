/*
 * Connects a client Server to a real ComponentService hosted over net.tcp on loopback, then checks
 * what the client learns and how it tears down. The server side is built by hand: a config with
 * one active station, a controller, the ComponentService and a ServiceHost on a free port. The
 * client side comes from ClientFixture. Sign-in succeeds because a group file names the current
 * user as a member of the client users group. The finally block disposes the manager before
 * aborting the host and stopping the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using SolbeVex.Common.Config;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Security;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.StationManagerClient.Core;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.WCF;
using StationManagerCommonLibs.WcfServices;
using WindowsSignIn;
using Xunit;

namespace StationManager.Client.Tests
{
    /// <summary>
    /// A Server of the client connecting to the core's ComponentService (station DEMO), the
    /// caller being a member of the group file written here (the Windows sign-in stand-in).
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        private readonly ClientFixture fixture = new ClientFixture();

        public void Dispose()
        {
            // SignIn.GroupFile is static, so it is put back for whatever runs next in this
            // process.
            SignIn.GroupFile = "/etc/group";
            fixture.Dispose();
        }

        [Fact]
        public void ServerConnectsAnnouncesItsClientAddInAndStationsAndDisconnects()
        {
            SignIn.GroupFile = Path.Combine(fixture.Temp, "group");
            // Group file line in name:x:gid:members form, with the current Windows identity as the
            // only member.
            File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Users:x:1001:" + WindowsIdentity.GetCurrent().Name + "\n");
            var config = new StationManagerConfig(fixture.Logger) { DistFilesUri = new Uri("http://127.0.0.1:" + FreePort() + "/") };
            // The only station, named DEMO; the client is later expected to report exactly this
            // name.
            config.Stations.Add(new StationConfig(fixture.Logger) { Name = "DEMO", Password = "demo-pass", Active = true });
            var host = new StationManagerController(config, Guid.NewGuid(),
                new WebConfigStore("ProvisioningConfigStore", new FileWriterWatcher { FilePath = Path.Combine(fixture.Temp, "prov.xml") }, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), fixture.Logger),
                new SentryAppender("StationManager"));
            var instanceId = Guid.NewGuid();
            // The same instanceId goes to the AddInsController and to the service; the client
            // reports it back as server.HostId.
            var service = new ComponentService(new AddInsController(config, instanceId, Guid.NewGuid(), host, fixture.Logger), config, host, instanceId);
            service.Start();
            // The client always adds port 31312 to the server's address; an address ending in a
            // free port and a path segment puts the service on that free port instead.
            var address = "127.0.0.1:" + FreePort() + "/sm";
            var serviceHost = new ServiceHost<ComponentService>(service);
            // The endpoint is ClientBaseUrl for the address plus "ComponentService", the same
            // shape the client builds when it connects.
            serviceHost.AddServiceEndpoint(typeof(IComponentService), WcfCommonSettings.NetTcpBinding(),
                                           WcfCommonSettings.ClientBaseUrl(address, Guid.Empty) + "ComponentService");
            serviceHost.Open();
            var manager = fixture.NewManager();
            var server = fixture.NewServer("Studio", address);
            manager.AddServer(server, refreshViews: true);
            try
            {
                // With no user name or password stored yet, Connect throws instead of trying to
                // connect.
                Assert.Throws<InvalidOperationException>(() => server.Connect());
                server.ServerData.RememberUserName = true;
                server.ServerData.UserName = "operator";
                server.ServerData.RememberPassword = true;
                server.ServerData.Password = "pass".ToSecureString();

                server.Connect();
                // Connecting is asynchronous, so the test polls the state for up to 15 seconds.
                Assert.True(SpinWait.SpinUntil(() => server.ConnectionState == ConnectionState.Connected, 15000));
                // The connected handler sets these after ConnectionState has turned Connected.
                Assert.True(SpinWait.SpinUntil(() => server.IsComponentServiceConnected && server.StationNames.Length > 0, 5000));
                Assert.Equal(instanceId, server.HostId);
                Assert.False(server.IsAdministrator);
                Assert.Equal(new[] { "DEMO" }, server.StationNames);
                // Station lookups go through the manager: DEMO finds only this server, and an
                // unknown name finds none.
                Assert.Same(server, Assert.Single(manager.GetServersWithStationName("DEMO")));
                Assert.Empty(manager.GetServersWithStationName("ROCK"));
                // The service's StationManager component becomes the StationManagerUI client add-in.
                Assert.True(SpinWait.SpinUntil(() => server.ClientAddIns.Length > 0, 5000));
                Assert.Equal("StationManagerUI", Assert.Single(server.ClientAddIns).Name);
                Assert.Equal(StreamingState.Unknown, server.StreamingState);
                Assert.True(SpinWait.SpinUntil(() => fixture.Messages.Any(m => m.StartsWith("Version up to date. Current:4.1.9.1 New:4.0.0")), 10000));

                // The service state can't be read here (no Windows service control): Unknown,
                // and the failing poll is logged once.
                Assert.True(SpinWait.SpinUntil(() => fixture.Messages.Any(m => m.StartsWith("An exception occurred querying Service status")), 5000));
                // The 2.5 s pause lets further status polls happen, so the next asserts show the
                // state stays Unknown and the failure is logged only once.
                Thread.Sleep(2500);
                Assert.Equal(ServiceState.Unknown, server.ServiceState);
                Assert.Single(fixture.Messages, m => m.StartsWith("An exception occurred querying Service status"));

                server.Disconnect();
                // Disconnect completes synchronously: both states and the add-in list are already
                // reset when it returns.
                Assert.Equal(ConnectionState.Disconnected, server.ConnectionState);
                Assert.Equal(ServiceState.Disconnected, server.ServiceState);
                Assert.Empty(server.ClientAddIns);
            }
            finally
            {
                manager.Dispose();
                serviceHost.Abort();
                service.Stop();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port; the listener is stopped at once
        /// so the port can be reused by the caller.
        /// </summary>
        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
