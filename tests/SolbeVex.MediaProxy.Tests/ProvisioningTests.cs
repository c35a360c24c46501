/*
 * Exercises how the proxy applies provisioning documents: stations and mounts are added, changed
 * in place, replaced or removed, whole documents and single entries are refused, and locally
 * configured per-station values are weighed against provisioned ones. Each test provisions through
 * a ProxyRun with a relay and waits for the mounts by name. It then checks the controller's
 * stations, the mounts' routers and multiplexers, the log, the saved MediaProxy.xml and the web
 * requests the proxy made.
 */
using System;
using System.IO;
using System.Linq;
using SolbeVex.Common;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Streamers;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The provisioning poll into MediaProxy.xml and what the proxy makes of each document.
    /// </summary>
    [Collection("Proxy")]
    public class ProvisioningTests
    {
        [Fact]
        public void PollsWithTheStationsLoginsAndAddsChangesAndRemovesStationsAndMounts()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                // ROCK is known to the host before any document names it, so the first poll
                // already carries both logins.
                run.Host.Stations.Add(new Component.Server.AddIn.AddInViews.V2000.Data.StationInfo("ROCK", "rock pass"));
                // The mount is named in lower case here yet found as DEMO_MP3, while the saved
                // MediaProxy.xml keeps the document's own spelling.
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("demo_mp3", 1002, "MP3", "icecast", "", relay)));
                MountPoint mp3 = run.WaitForMount("DEMO_MP3");
                // Logins are name;password pairs joined by |, URL-encoded: %3b is ';', %7c is '|'
                // and '+' is a space.
                Assert.Equal("/api/mediaproxy?logins=DEMO%3bdemo-pass%7cROCK%3brock+pass&mpversion=4.4.12&version=1.3&guid=" + run.Host.HostId,
                    run.Web.Seen("/api/mediaproxy").First());
                Assert.Contains("demo_mp3", File.ReadAllText(Path.Combine(AssemblyHelper.GetBaseDirectory(), "MediaProxy.xml")));
                // A mount without sticky reconnection gets a plain MediaRouter.
                Assert.IsType<MediaRouter>(mp3.Router);

                // A second mount, a new password for the first, a second station.
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "Password=\"changed\"", relay) +
                                                           ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay)),
                              ProxyRun.Station("ROCK", 102, ProxyRun.Mount("ROCK_MP3", 2001, "MP3", "icecast", "", relay)));
                run.WaitForMount("ROCK_MP3");
                // A changed mount keeps its MountPoint object; the new settings are applied to it,
                // as the log line and the new password show.
                Assert.Same(mp3, run.WaitForMount("DEMO_MP3"));
                Assert.Equal(2, run.Controller.Stations.Find("DEMO").MountPointList.Count);
                Assert.True(run.Log.Has("Applying new config to Mount Point : DEMO_MP3 [1002]"));
                Assert.Equal("changed", mp3.Router.Password);

                // Sticky reconnection makes another mount of the same id; ROCK goes away.
                int rockMountsRemoved = 0;
                // Hooked before the next document so that the removal of ROCK_MP3 is counted.
                run.Controller.Stations.Find("ROCK").MountPointList.MountRemoved += m => rockMountsRemoved++;
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "ReconnectionMethod=\"sticky\"", relay)));
                // This document names only DEMO with DEMO_MP3, so ROCK and DEMO_AAC both go.
                ProxyRun.WaitFor(() => run.Controller.Stations.Count == 1 && run.Controller.Stations.FindMount("DEMO_AAC") == null, "the removals");
                MountPoint sticky = run.WaitForMount("DEMO_MP3");
                // Switching to sticky reconnection yields a new MountPoint with a
                // MultiMrMediaRouter, and the old one is stopped.
                Assert.NotSame(mp3, sticky);
                Assert.IsType<MultiMrMediaRouter>(sticky.Router);
                Assert.False(mp3.IsRunning);
                Assert.True(run.Log.Has("Removing station : ROCK [102]"));
                // Disposing the removed station clears its mount list, which reports ROCK_MP3 removed.
                ProxyRun.WaitFor(() => rockMountsRemoved == 1, "ROCK_MP3 to be removed");
            }
        }

        [Fact]
        public void InvalidDocumentsAreRefusedAndInvalidEntriesSkipped()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay)));
                run.WaitForMount("DEMO_MP3");

                // An error code refuses the whole document: the running station stays.
                run.Provisioning = "<MediaProxyConfig><Stations>" + ProxyRun.Station("ROCK", 102, ProxyRun.Mount("ROCK_MP3", 2001, "MP3", "icecast", "", relay)) +
                                   "</Stations><ErrorCode>AccountDisabled</ErrorCode></MediaProxyConfig>";
                // Raising the host's StationsChanged makes the proxy read the document set just
                // above.
                run.Host.RaiseStationsChanged();
                run.Log.WaitFor("Invalid config.");
                Assert.NotNull(run.Controller.Stations.Find("DEMO"));

                // A mount without relays is skipped, and so is a station whose mounts all are.
                string noRelays = ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", new int[0]).Replace("<MediaRelays></MediaRelays>", "");
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay) + noRelays),
                              ProxyRun.Station("ROCK", 102, noRelays.Replace("DEMO_AAC", "ROCK_AAC")));
                run.Log.WaitFor("Skipping mount DEMO_AAC. It has invalid config");
                run.Log.WaitFor("Skipping station ROCK. It has invalid config");
                Assert.Null(run.Controller.Stations.FindMount("DEMO_AAC"));
                Assert.Null(run.Controller.Stations.Find("ROCK"));
                // The valid sibling mount of the skipped DEMO_AAC still runs.
                Assert.NotNull(run.Controller.Stations.FindMount("DEMO_MP3"));
            }
        }

        [Fact]
        public void LocalConfigGivesPortsAndPerStationSettings()
        {
            // Local config for DEMO: a correction of 1500 ms, a cuepoint buffer of 250 ms and an
            // audio grouper value that is not a number.
            string stations = "<stations><station name=\"DEMO\"><cuepoint-delay-correction-ms>1500</cuepoint-delay-correction-ms>" +
                              "<cuepoint-buffer-ms>250</cuepoint-buffer-ms><audio-grouper-buffer-ms>not a number</audio-grouper-buffer-ms></station></stations>";
            using (var relay = new Relay(true))
            using (var run = new ProxyRun(stations))
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "CuepointBufferMs=\"5000\" AudioGrouperBufferMs=\"700\"", relay)));
                MountPoint mount = run.WaitForMount("DEMO_AAC");
                Assert.Equal(TimeSpan.FromMilliseconds(1500), run.Controller.Stations.Find("DEMO").CuePointDelayCorrection);
                // The local 250 ms wins over the provisioned 5000, while the unparsable local
                // grouper value leaves the provisioned 700 ms in force.
                Assert.Equal(TimeSpan.FromMilliseconds(250), mount.Multiplexer.CuepointBufferingTime);
                Assert.Equal(TimeSpan.FromMilliseconds(700), mount.Multiplexer.AudioGrouperBufferingTime);
                // The source server listens on every interface at the run's stream port; the
                // preview server uses the run's HTTP port.
                Assert.Equal("0.0.0.0:" + run.StreamPort, mount.Server.SourceServerEndpoint.ToString());
                Assert.Equal(run.HttpPort, mount.HttpPreviewServer.Port);
            }
        }
    }
}
