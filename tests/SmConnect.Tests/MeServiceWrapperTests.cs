/*
 * Checks that MeServiceWrapperFactory maps encoder versions to wrapper classes. It also checks
 * that a wrapper, connected over WCF to a running MediaEncoderController, reports stations and
 * sound cards and changes a mount's device and a master volume. The class fixture supplies the
 * logger, host views, temp directory, free ports and the polling helper. The second test writes
 * the encoder's config and a group file before Start, and its finally block restores the group
 * file path and removes what it added.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Principal;
using DirectShowLib;
using DirectShowLib.StandIn;
using SmConnect.ServiceWrappers;
using SolbeVex.MediaEncoder;
using SolbeVex.MediaEncoder.Tests;
using WindowsSignIn;
using Xunit;

namespace SmConnect.Tests
{
    /// <summary>
    /// The Media Encoder's controller as its add-in runs it, with the MediaEncoder tests' fixture
    /// (provisioning stand-in with the station DEMO, mount DEMO_AAC on "Stand-in Sound Card"),
    /// its WCF services on port 31312 under its endpoint id; SmConnect's MeServiceWrapper finds
    /// them through the encoder's service finder.
    /// </summary>
    public class MeServiceWrapperTests : IClassFixture<Fixture>
    {
        private readonly Fixture fixture;

        public MeServiceWrapperTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheFactoryPicksTheWrapperOfTheEncodersVersion()
        {
            var factory = new MeServiceWrapperFactory { Logger = fixture.Logger };
            Assert.IsType<MeServiceWrapper423>(factory.Create(new Version(4, 2, 3)));
            Assert.IsType<MeServiceWrapper430>(factory.Create(new Version(4, 3, 0)));
            Assert.IsType<MeServiceWrapper430>(factory.Create(new Version(4, 4, 0, 9)));
            Assert.IsType<MeServiceWrapper441>(factory.Create(new Version(4, 4, 1)));
            Assert.IsType<MeServiceWrapper441>(factory.Create(new Version(4, 4, 9)));
            Assert.Throws<Exception>(() => factory.Create(null));
        }

        [Fact]
        public void MeServiceWrapperFindsTheStationsAndSoundCardsAndSetsThem()
        {
            // Adding a second input device means two cards are announced, which the two
            // Next(cards) calls below wait for.
            var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
            // The group file holds the bare account name, so the domain part before the backslash
            // is dropped.
            string user = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            var host = fixture.NewHost(new SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data.StationInfo("DEMO", "demo-pass"));
            // The encoder starts with no stations of its own and streams on a freshly probed port,
            // so runs do not collide on a port.
            File.WriteAllText(Path.Combine(host.Storage, "MediaEncoderConfig.xml"),
                "<VideoEncoderConfig><Stations /><StreamingIp>127.0.0.1</StreamingIp><StreamingPort>" + Fixture.FreePort() + "</StreamingPort></VideoEncoderConfig>");
            // Removed here and again in finally, so the encoder never starts with a
            // MediaEncoder.xml left in bin by an earlier run.
            File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
            SignIn.GroupFile = Path.Combine(fixture.Temp, "group");
            // Makes the current account the only member of the group in the file that the
            // encoder's sign-in reads.
            File.WriteAllText(SignIn.GroupFile, "ALREDOR-Client-Administrators:x:1000:" + user + "\n");
            var encoder = new MediaEncoderController
            {
                StationManagerSettings = new StationManagerSettings { ServerHostView = host },
                EndpointId = Guid.NewGuid(),
                ServerHostView = host,
                Logger = fixture.Logger
            };
            // The sound card of the mount DEMO_AAC, as the encoder itself has it.
            Func<string> device = () =>
            {
                var mount = encoder.StationList.FindMount("DEMO_AAC");
                // Null until the station list holds the mount and a device is assigned to it,
                // which is why callers poll with WaitFor.
                return mount == null || mount.AudioDevice == null ? null : mount.AudioDevice.Id;
            };
            // 4.4.9 selects MeServiceWrapper441, as the first test shows.
            IMeServiceWrapper me = new MeServiceWrapperFactory { Logger = fixture.Logger }.Create(new Version(4, 4, 9));
            me.Logger = fixture.Logger;
            // Events arrive on other threads; blocking collections let Next wait up to its timeout
            // for each one.
            var stations = new BlockingCollection<string>();
            var cards = new BlockingCollection<string>();
            me.StationAdded += stations.Add;
            me.SoundCardAdded += cards.Add;
            try
            {
                // The encoder must be started before Initialize, because the wrapper finds the
                // encoder's services by its endpoint id.
                encoder.Start();
                me.Initialize(new WcfSettingsFactory("127.0.0.1", user, "secret", null), encoder.EndpointId);
                me.Connect();
                Assert.Equal("DEMO", SmConnectTests.Next(stations));
                // The two card announcements are taken without checking their order; names and ids
                // are read from GetSoundCards next.
                SmConnectTests.Next(cards);
                SmConnectTests.Next(cards);
                var soundCards = me.GetSoundCards();
                string card = soundCards.Single(c => c.Name == "Stand-in Sound Card").Id;
                string line = soundCards.Single(c => c.Name == "Stand-in Line In").Id;
                // The encoder assigns the default card to DEMO_AAC asynchronously, so this polls
                // before the wrapper is asked.
                Assert.True(Fixture.WaitFor(() => device() == card));
                Assert.Equal(card, me.GetSoundCard("DEMO"));
                // An unknown station throws instead of returning null.
                Assert.Throws<InvalidOperationException>(() => me.GetSoundCard("ROCK"));

                // The change reaches the encoder's mount asynchronously, so WaitFor comes before
                // reading it back.
                me.SetSoundCard("DEMO", line);
                Assert.True(Fixture.WaitFor(() => device() == line));
                Assert.Equal(line, me.GetSoundCard("DEMO"));

                me.SetMasterVolume(line, 0.25);
                Assert.Equal(0.25, me.GetMasterVolume(line));
            }
            finally
            {
                // SignIn.GroupFile is static and shared by every test in the process, so the
                // default path is restored.
                SignIn.GroupFile = "/etc/group";
                me.Dispose();
                encoder.Stop();
                // The encoder's service finder is disposed on its own after Stop.
                encoder.ServicesManager.ServiceFinder.Dispose();
                StandInDevices.Remove(lineIn);
                File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
            }
        }
    }
}
