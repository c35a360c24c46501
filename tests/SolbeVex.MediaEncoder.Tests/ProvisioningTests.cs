/*
 * Feeds provisioning documents straight to ProvisioningConfig.ConfigReceivedEventHandler through
 * an XmlReader, with no network, and checks the resulting Stations list. Config, Station and Mount
 * build the documents, and mounts reads back a station's mount names in order. The order of steps
 * matters: a valid document sets up DEMO and three invalid ones must leave it unchanged. Two more
 * valid ones then change, add and remove stations and mounts.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SolbeVex.MediaEncoder.Config.Local;
using SolbeVex.MediaEncoder.Config.Provisioning;
using SolbeVex.MediaEncoder.Core;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    [Collection("MediaEncoder")]
    public class ProvisioningTests
    {
        private readonly Fixture fixture;

        public ProvisioningTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RejectsInvalidProvisioningLoggingItMaskedAndAppliesStationAndMountChanges()
        {
            var stations = new Stations();
            // Its own local config file, named by a GUID, so this test doesn't touch a host's.
            var localConfig = new LocalConfig { Logger = fixture.Logger, Path = Path.Combine(fixture.Temp, Guid.NewGuid() + ".xml") };
            localConfig.Initialize();
            var provisioning = new ProvisioningConfig { Stations = stations, MountPointFactory = new MountPointFactory { LocalConfig = localConfig } };
            provisioning.Init(Path.Combine(fixture.Temp, "MediaEncoder.xml"));
            provisioning.Logger = fixture.Logger;
            Action<string> receive = xml =>
            {
                using (var reader = XmlReader.Create(new StringReader(xml)))
                    provisioning.ConfigReceivedEventHandler(reader);
            };
            Func<string, string[]> mounts = station => stations.Find(station).MountPointList.Cast<MountPoint>().Select(m => m.Name).ToArray();
            try
            {
                // Lower-case names come back upper-cased: demo, aac and mp3 are found as DEMO, AAC
                // and MP3.
                receive(Config(Station("demo", Mount("aac", "secret-1", "AACLC"), Mount("mp3", "secret-2", "MP3"))));
                Assert.Equal(new[] { "AAC", "MP3" }, mounts("DEMO"));
                Assert.Equal("secret-1", stations.FindMount("AAC").StreamConfig.Password);
                Assert.True(stations.Find("DEMO").IsRunning);

                // An empty codec, a missing password or an error code: the whole document is
                // refused and logged with its passwords masked; the stations stay as they are.
                var refused = new[]
                {
                    Config(Station("DEMO", Mount("AAC", "secret-3", ""))),
                    Config(Station("DEMO", Mount("AAC", "", "AACLC"), Mount("MP3", "secret-4", "MP3"))),
                    Config(Station("DEMO", Mount("AAC", "secret-5", "AACLC")), "<ErrorCode>AccountDisabled</ErrorCode>")
                };
                foreach (var config in refused)
                {
                    receive(config);
                    // The refused document is the last logged message holding <mediaencoder; none
                    // of its secret- values may appear in it.
                    var logged = fixture.Messages.Last(m => m.Contains("<mediaencoder"));
                    Assert.Contains("<password>***</password>", logged);
                    Assert.DoesNotContain("secret", logged);
                }
                Assert.Equal(new[] { "AAC", "MP3" }, mounts("DEMO"));

                // DEMO's MP3 mount is dropped, AAC takes the new password, and ROCK is added.
                receive(Config(Station("DEMO", Mount("AAC", "secret-6", "AACLC")) + Station("ROCK", Mount("LIVE", "secret-7", "MP3"))));
                Assert.Equal(new[] { "AAC" }, mounts("DEMO"));
                Assert.Equal("secret-6", stations.FindMount("AAC").StreamConfig.Password);
                Assert.Equal(new[] { "LIVE" }, mounts("ROCK"));

                // A station missing from the document is removed.
                receive(Config(Station("ROCK", Mount("LIVE", "secret-7", "MP3"))));
                Assert.Null(stations.Find("DEMO"));
                Assert.NotNull(stations.Find("ROCK"));
            }
            finally
            {
                // Stations enumerates untyped, so the loop casts each item to Station; every
                // station left is disposed.
                foreach (Station station in stations)
                    station.Dispose();
            }
        }

        /// <summary>
        /// errorCode is appended after stations inside the root, as a sibling element.
        /// </summary>
        private static string Config(string stations, string errorCode = "")
        {
            return "<mediaencoder xmlns='www.solbevex.com'><stations>" + stations + "</stations>" + errorCode + "</mediaencoder>";
        }

        private static string Station(string name, params string[] mounts)
        {
            return "<station><name>" + name + "</name><mounts>" + string.Concat(mounts) + "</mounts></station>";
        }

        /// <summary>
        /// Every mount has one audio track with track number 1; only the name, password and codec
        /// vary.
        /// </summary>
        private static string Mount(string name, string password, string codec)
        {
            return "<mount><name>" + name + "</name><password>" + password + "</password><media><format>FLV</format><tracks><audio-track>" +
                "<track-number>1</track-number><codec>" + codec + "</codec><bitrate>64000</bitrate><sampling>44100</sampling><channels>2</channels>" +
                "</audio-track></tracks></media></mount>";
        }
    }
}
