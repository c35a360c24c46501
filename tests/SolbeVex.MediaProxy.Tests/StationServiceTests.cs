/*
 * Hosts StationService over net.tcp at a fresh loopback port and GUID path, and calls it through a
 * channel while a group file decides the caller's roles. MemberOf rewrites that file between
 * calls, so each block of calls runs with one group. Users may read but not act, Screeners may
 * start and abort profanity filtering, Administrators may save the cuepoint delay correction, and
 * a group with no role is refused even the station list. SignIn.GroupFile is pointed at the run's
 * storage and set back in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Config;
using WindowsSignIn;
using Xunit;
using StationService = SolbeVex.MediaProxy.WCF.StationService;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The proxy's StationService over net.tcp, on a free loopback port, the caller's groups coming
    /// from a group file of the test (the Windows sign-in stand-in).
    /// </summary>
    [Collection("Proxy")]
    public class StationServiceTests
    {
        [Fact]
        public void StationServiceReportsStationsAndChecksTheCallersRoles()
        {
            // The current account's name is what MemberOf writes into the group file.
            string user = WindowsIdentity.GetCurrent().Name;
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay) +
                    "<ProfanityRemoval Enabled=\"true\" Method=\"mediaproxy\" Content=\"audio\" ReactionTime=\"2000\" Duration=\"8000\" />"));
                run.WaitForMount("DEMO_AAC");
                // A free port and a new GUID path give each run its own endpoint address.
                string address = "net.tcp://127.0.0.1:" + ProxyRun.FreePort() + "/" + Guid.NewGuid() + "/StationService";
                var host = new ServiceHost<IStationService>(new StationService(run.Controller.Stations, LocalConfigManager.Instance));
                host.AddServiceEndpoint(typeof(IStationService), WcfCommonSettings.NetTcpBinding(), address);
                host.Open();
                var factory = new ChannelFactory<IStationService>(WcfCommonSettings.NetTcpBinding(), address);
                SignIn.GroupFile = Path.Combine(run.Storage, "group");
                try
                {
                    IStationService client = factory.CreateChannel();
                    MemberOf("Users", user);
                    StationModel station = client.Stations.Single();
                    // The provisioned Duration of 8000 ms reads back as 00:00:08.
                    Assert.Equal("DEMO 101 mediaproxy 00:00:08", station.Name + " " + station.Id + " " + station.ProfanityMethod + " " + station.ProfanityDurationTime);
                    MountModel mount = station.MountPoints.Single();
                    // The preview URL is built from a wildcard host, the run's HTTP port and the
                    // mount name.
                    Assert.Equal("DEMO_AAC 0.0.0.0:" + run.StreamPort + " FLV http://*:" + run.HttpPort + "/preview/DEMO_AAC/",
                        mount.Name + " " + mount.Source.ServerEndpoint + " " + mount.Multiplexer.OutputType + " " + mount.PreviewUrl);
                    // Users are refused both calls with a FaultException.
                    Assert.Throws<FaultException>(() => client.StartProfanityFiltering("DEMO", TimeSpan.FromSeconds(5)));
                    Assert.Throws<FaultException>(() => client.SaveCuepointDelayCorrection("DEMO", TimeSpan.FromSeconds(2)));

                    MemberOf("Screeners", user);
                    client.StartProfanityFiltering("DEMO", TimeSpan.FromSeconds(5));
                    Assert.True(client.Stations.Single().IsProfanityFiltering);
                    client.AbortProfanityFiltering("DEMO");
                    // Polled rather than asserted at once, leaving the abort time to take effect.
                    ProxyRun.WaitFor(() => !client.Stations.Single().IsProfanityFiltering, "the end of the filtering");

                    MemberOf("Administrators", user);
                    client.SaveCuepointDelayCorrection("DEMO", TimeSpan.FromMilliseconds(2500));
                    Assert.Equal(TimeSpan.FromMilliseconds(2500), client.Stations.Single().CuePointDelayCorrection);
                    // The saved correction lands in config.xml in the run's storage, under the
                    // station's element, in milliseconds.
                    Assert.Contains("<station name=\"DEMO\">", File.ReadAllText(Path.Combine(run.Storage, "config.xml")));
                    Assert.Contains("<cuepoint-delay-correction-ms>2500</cuepoint-delay-correction-ms>", File.ReadAllText(Path.Combine(run.Storage, "config.xml")));

                    MemberOf("Nobody", user);
                    Assert.Throws<FaultException>(() => client.Stations);
                }
                finally
                {
                    SignIn.GroupFile = "/etc/group";
                    factory.Close();
                    host.Close();
                }
            }
        }

        private static void MemberOf(string group, string user)
        {
            // Overwrites the whole file with a root line and one group line in
            // name:password:gid:members form, so each call leaves the user in one group only.
            File.WriteAllText(SignIn.GroupFile, "root:x:0:\nALREDOR-Client-" + group + ":x:1002:nobody," + user + "\n");
        }
    }
}
