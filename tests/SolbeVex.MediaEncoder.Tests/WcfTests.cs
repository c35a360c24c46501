using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using DirectShowLib;
using DirectShowLib.StandIn;
using MediaCommon.Wcf;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaEncoder.Models.Audio;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.WCF;
using WindowsSignIn;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    /// <summary>
    /// The encoder's WCF services on net.tcp port 31312 under its endpoint id, as clients find them.
    /// </summary>
    [Collection("MediaEncoder")]
    public class WcfTests
    {
        /// <summary>
        /// Upper bound for each single wait on an announcement or a mount update, not for the whole
        /// test.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(15);
        private readonly Fixture fixture;

        public WcfTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheStationServiceAndTheDeviceServicesAreFoundAndDeviceChangesNeedTheAdministratorsRole()
        {
            fixture.WriteStations(Fixture.Stations);
            var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
            var groups = Path.Combine(fixture.Temp, "group");
            // Takes the account name without any "DOMAIN\" prefix, since the group file lines
            // below list bare user names.
            var user = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            var host = fixture.NewHost(new StationInfo("DEMO", "demo-pass"));
            var finder = new ClientWcfServiceFinder();
            var found = new BlockingCollection<string>();
            // Subscribed before StartUp so no announcement is missed; each one is stored as
            // "Type:Path", the form the checks below search and split on.
            finder.ServiceAdded += (s, e) => found.Add(e.Type + ":" + e.Path);
            var callback = new Callback();
            // Declared outside the try so the finally can abort it if an assert fails after it has
            // been created.
            DuplexChannelFactory<IStationService> stationFactory = null;
            try
            {
                using (var controller = new Controller(host, fixture, Controller.LocalConfig(Fixture.FreePort())))
                {
                    var settings = new WcfClientSettings { Host = "127.0.0.1", InstanceId = controller.Encoder.EndpointId };
                    finder.StartUp(settings, CommonServiceNames.ServiceFinder);
                    var services = new List<string>();
                    string service;
                    // Stops as soon as the station service is seen, or when 15 seconds pass with
                    // no new announcement; the device services must already be among those
                    // collected by then, as the checks below require.
                    while (!services.Contains("StationService:DEMO") && found.TryTake(out service, wait))
                        services.Add(service);
                    foreach (var type in new[] { "AudioCaptureDeviceService:", "AudioPlaybackDeviceService:", "VideoCaptureDeviceService:" })
                        Assert.Contains(services, s => s.StartsWith(type));
                    // The part after the colon is the path that addresses this one playback device
                    // service in the URL below.
                    var speakers = services.First(s => s.StartsWith("AudioPlaybackDeviceService:")).Split(':')[1];
                    var playback = new ChannelFactory<IAudioPlaybackDeviceService>(WcfCommonSettings.NetTcpBinding(),
                        WcfCommonSettings.ClientBaseUrl("127.0.0.1", settings.InstanceId) + "AudioPlaybackDeviceService/" + speakers);
                    Assert.Equal("Stand-in Speakers", playback.CreateChannel().Name);
                    // Abort rather than Close: the single property read was all that was needed
                    // from this channel.
                    playback.Abort();

                    // The service's own address: under Mono the clients' trailing "/" does not match it.
                    stationFactory = new DuplexChannelFactory<IStationService>(new InstanceContext(callback), WcfCommonSettings.NetTcpBinding(),
                        WcfCommonSettings.ClientBaseUrl("127.0.0.1", settings.InstanceId) + "StationService/DEMO");
                    // The callback instance receives the station's mount notifications on this
                    // channel.
                    var station = stationFactory.CreateChannel();
                    station.Open();
                    Assert.Equal("DEMO", station.Name);
                    // Mounts fill in asynchronously after Open, so the count is polled rather than
                    // read once.
                    Assert.True(Fixture.WaitFor(() => station.Mounts.Count == 1));
                    var track = (AudioTrackModel)station.Mounts[0].Media.Tracks.Single();
                    Assert.Equal(new object[] { "DEMO_AAC", "AACLC", 44100, "Stand-in Sound Card" }, new object[] { station.Mounts[0].Name, track.Codec, track.Sampling, track.DeviceName });

                    SignIn.GroupFile = groups;
                    // Lines follow the "name:x:gid:members" layout; here the user belongs only to
                    // the users group.
                    File.WriteAllText(groups, "ALREDOR-Client-Users:x:1001:" + user + "\n");
                    var refused = Assert.ThrowsAny<FaultException>(() => station.SetAudioDevice("DEMO_AAC", new List<int> { 1 }, lineIn.Id.ToString()));
                    Assert.Equal("Access is denied.", refused.Message);

                    File.WriteAllText(groups, "ALREDOR-Client-Administrators:x:1000:" + user + "\n");
                    // The same call as above; only the rewritten group file, which now lists the
                    // user as an administrator, lets it through.
                    station.SetAudioDevice("DEMO_AAC", new List<int> { 1 }, lineIn.Id.ToString());
                    MountModel updated;
                    do
                    {
                        // Earlier updates may still show the old device, so updates are drained
                        // until one names the line-in device; each take fails the test after 15
                        // seconds with nothing.
                        Assert.True(callback.Updated.TryTake(out updated, wait), "no mount update");
                    }
                    while (updated.Media.Tracks[0].DeviceName != "Stand-in Line In");
                    Assert.Equal(lineIn.Id.ToString(), updated.Media.Tracks[0].DeviceId);
                    // The chosen device id must also have been written to the host's
                    // MediaEncoderConfig.xml.
                    Assert.Contains(lineIn.Id.ToString(), File.ReadAllText(Path.Combine(host.Storage, "MediaEncoderConfig.xml")));
                    station.Close();
                }
            }
            finally
            {
                // Restores the system path even on failure, so later tests in the "MediaEncoder"
                // collection do not read the temporary file.
                SignIn.GroupFile = "/etc/group";
                if (stationFactory != null)
                    stationFactory.Abort();
                finder.Dispose();
                StandInDevices.Remove(lineIn);
            }
        }

        /// <summary>
        /// Multiple concurrency with no synchronization context lets WCF deliver callbacks on its
        /// own threads while the test thread is blocked in TryTake.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Callback : IStationServiceCallback
        {
            /// <summary>
            /// Filled by OnMountUpdated on WCF threads and drained by the test; created and deleted
            /// notifications are ignored.
            /// </summary>
            public readonly BlockingCollection<MountModel> Updated = new BlockingCollection<MountModel>();

            public void OnMountCreated(MountModel mount)
            {
            }

            public void OnMountUpdated(int updateId, MountModel mount)
            {
                Updated.Add(mount);
            }

            public void OnMountDeleted(MountModel mount)
            {
            }
        }
    }
}
