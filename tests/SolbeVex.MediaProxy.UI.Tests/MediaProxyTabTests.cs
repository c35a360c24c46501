using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Tests;
using SolbeVex.MediaProxy.UI.Managers;
using SolbeVex.MediaProxy.UI.Models;
using SolbeVex.MediaProxy.UI.ViewModels;
using SolbeVex.MediaProxy.UI.ViewModels.AdvancedPanels;
using WindowsSignIn;
using Xunit;

namespace SolbeVex.MediaProxy.UI.Tests
{
    /// <summary>
    /// The Media Proxy tab's station manager, models and view models against the running Media
    /// Proxy (its controller, provisioned by a loopback web server, serving its StationService on
    /// 127.0.0.1 under its endpoint id), the caller's groups coming from a group file of the test.
    /// </summary>
    [Collection("Proxy")]
    public class MediaProxyTabTests
    {
        [Fact]
        public void TheTabMirrorsTheProxysStationsAndMountsAndSavesTheCuePointDelayCorrection()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay)));
                run.WaitForMount("DEMO_AAC");
                SignIn.GroupFile = Path.Combine(run.Storage, "group");
                File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Users:x:1002:" + WindowsIdentity.GetCurrent().Name + "\n" +
                                                    "ALREDOR-Client-Administrators:x:1003:" + WindowsIdentity.GetCurrent().Name + "\n");
                var services = new WcfServicesManager { StationClientService = new StationClientService() };
                var log = new Log();
                var manager = new StationManager { Logger = new InheritedContextLogger(), StationClientService = services.StationClientService };
                manager.Logger.AddLogHandler(log);
                var general = new GeneralPanelViewModel(manager);
                try
                {
                    manager.Initialize();
                    services.StartUp(new WcfClientSettings { Host = "127.0.0.1", InstanceId = run.EndpointId });
                    Station station = null;
                    ProxyRun.WaitFor(() => (station = manager.FindStation("DEMO")) != null && station.MountExists("DEMO_AAC"), "the DEMO station", 40);
                    Mount mount = station.FindMount("DEMO_AAC");
                    Assert.Equal(new object[] { run.StreamPort, "FLV", true },
                                 new object[] { mount.MediaSource.ServerEndPoint.Port, mount.MediaMultiplexer.OutputType, mount.Online });

                    // The mount's row and the advanced panels follow the selected mount.
                    var row = new MountControlViewModel(mount);
                    Assert.Equal(new[] { "DEMO_AAC", run.StreamPort.ToString(), "FLV" }, new[] { row.MountName, row.SourceServerEndpointPort, row.MultiplexerOutputType });
                    manager.SelectedMount = mount;
                    Assert.Same(mount, general.Mount);

                    // The station's options save the cue-point delay correction through the service.
                    var options = new StationOptionsControlViewModel(manager, station, () => { });
                    options.CuePointDelayCorrectionMs = 2500;
                    options.SaveOptionsCommand.Execute(null);
                    ProxyRun.WaitFor(() => mount.MediaMultiplexer.CuePointCorrectionDelay == 2500, "the new delay correction");

                    // The row follows the mount's later changes, such as a new ad lookup service.
                    string adLookup = run.Web.Url + "adlookup";
                    run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay) +
                                                               "<AdLookup Enabled=\"true\" ServiceURL=\"" + adLookup + "\" />"));
                    ProxyRun.WaitFor(() => mount.MediaMultiplexer.AdLookupUrl == adLookup, "the ad lookup service");
                    Thread.Sleep(1500);
                    Assert.False(log.Has("An error occured"), string.Join("\n", log.Events.Select(e => e.Message + " " + e.ExceptionText)));

                    // A mount the proxy no longer has goes, a new one comes; so does a station.
                    run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "mediaencoder", "", relay)));
                    ProxyRun.WaitFor(() => station.MountExists("DEMO_MP3") && !station.MountExists("DEMO_AAC"), "the new mount", 40);
                    run.Provision(ProxyRun.Station("ROCK", 102, ProxyRun.Mount("ROCK_MP3", 2001, "MP3", "mediaencoder", "", relay)));
                    ProxyRun.WaitFor(() => manager.Stations.Select(s => s.StationName).SequenceEqual(new[] { "ROCK" }), "the station's removal", 40);
                    row.Dispose();
                }
                finally
                {
                    SignIn.GroupFile = "/etc/group";
                    general.Dispose();
                    manager.Shutdown();
                    services.Shutdown();
                }
            }
        }
    }
}
