/*
 * Drives the tab's StationClientService against a live encoder controller. The first test waits
 * until the controller lists the DEMO station service, starts the client on the encoder's endpoint
 * id, and checks that the client mirrors the station's single mount; once the temporary group file
 * lists the current user as an administrator, a device change comes back as a mount update naming
 * the new device. The second test calls OnMountUpdated directly to check that an update with a
 * lower update id than one already seen is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using DirectShowLib;
using DirectShowLib.StandIn;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.Tests;
using SolbeVex.MediaEncoder.UI.WcfServices;
using WindowsSignIn;
using Xunit;

namespace SolbeVex.MediaEncoder.UI.Tests
{
    /// <summary>
    /// The Media Encoder tab's station client against the running Media Encoder (its controller on
    /// 127.0.0.1, provisioned with the DEMO station by the provisioning stand-in). The mediators
    /// above it hold WPF view models (brushes, images), which Mono can't load: MediaUI.Tests covers
    /// the device mediators, which load.
    /// </summary>
    [Collection("MediaEncoder")]
    public class MediaEncoderTabTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(15);
        private readonly Fixture fixture;

        public MediaEncoderTabTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheStationClientFollowsTheStationsMountsAndChangesTheirDevicesForAnAdministrator()
        {
            fixture.WriteStations(Fixture.Stations);
            var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
            var user = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            var host = fixture.NewHost(new StationInfo("DEMO", "demo-pass"));
            var client = new StationClientService { Logger = fixture.Logger };
            var updates = new BlockingCollection<MountModel>();
            // Raised from the client's callback thread; the blocking collection hands each update
            // to the test thread.
            client.MountUpdated += (s, e) => updates.Add(e.EventData);
            // The user starts as a users-group member only; the rewrite below is what makes them
            // an administrator.
            SignIn.GroupFile = Path.Combine(fixture.Temp, "group");
            File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Users:x:1001:" + user + "\n");
            try
            {
                using (var encoder = new Controller(host, fixture, Controller.LocalConfig(Fixture.FreePort())))
                {
                    // Started as the tab starts it: once the encoder has announced the station.
                    Assert.True(Fixture.WaitFor(() => encoder.Encoder.ServicesManager.StationServices.Any(s => s.Name == "DEMO")), "no station service");
                    // The wait above ensures the DEMO station service exists before the client
                    // connects to it by that name.
                    client.StartUp(new WcfClientSettings { Host = "127.0.0.1", InstanceId = encoder.Encoder.EndpointId }, "DEMO");
                    Assert.Equal("DEMO", client.Name);
                    Assert.True(Fixture.WaitFor(() => client.Mounts.Count == 1), "no mount");
                    var track = client.Mounts[0].Media.Tracks.Single();
                    Assert.Equal(new object[] { "DEMO_AAC", 1, "Stand-in Sound Card" }, new object[] { client.Mounts[0].Name, track.TrackNumber, track.DeviceName });

                    // A device change (refused but for administrators) comes back as a mount update.
                    File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Administrators:x:1000:" + user + "\n");
                    // Sent only after the group file names the user as an administrator, so the
                    // change is accepted.
                    client.SetAudioDevice("DEMO_AAC", new List<int> { 1 }, lineIn.Id.ToString());
                    MountModel updated;
                    do
                    {
                        // Updates still carrying the old device may come first, so they are
                        // skipped until one names the line-in device.
                        Assert.True(updates.TryTake(out updated, wait), "no mount update");
                    }
                    while (updated.Media.Tracks[0].DeviceName != "Stand-in Line In");
                    Assert.Equal(lineIn.Id.ToString(), updated.Media.Tracks[0].DeviceId);
                }
            }
            finally
            {
                // Restored, and the client disposed, even when an assert fails, so the
                // collection's other tests start from the system group file.
                SignIn.GroupFile = "/etc/group";
                client.Dispose();
                StandInDevices.Remove(lineIn);
            }
        }

        [Fact]
        public void AStaleMountUpdateIsDropped()
        {
            // No StartUp and no encoder: OnMountUpdated is called as the callback would call it.
            var client = new StationClientService();
            var names = new List<string>();
            client.MountUpdated += (s, e) => names.Add(e.EventData.Name);
            client.OnMountUpdated(7, new MountModel { Name = "seven" });
            // Id 5 is lower than the 7 already seen, so this update is not raised.
            client.OnMountUpdated(5, new MountModel { Name = "five" });
            // An id equal to the last one is not treated as stale: this second update with 7 is
            // raised.
            client.OnMountUpdated(7, new MountModel { Name = "seven again" });
            Assert.Equal(new[] { "seven", "seven again" }, names);
        }
    }
}
