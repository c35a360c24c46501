/*
 * Runs the encoder controller on the shared fixture with a one-mount DEMO station and checks three
 * audio features by their effects: the mount's normalization gain, a clipping notification file
 * kept by the provisioning process, and an HTTP POST of audio-level cue points caught by a local
 * HttpListener. Stations builds each test's provisioning document. WriteStations must run before
 * the Controller is created, so that the download picks up the new document.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MediaCommon.Audio;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    /// <summary>
    /// The audio of a mount, from the stand-in sound card's tone, with the settings its provisioning
    /// gives: volume normalization, audio-level alerts and audio-level injection.
    /// </summary>
    [Collection("MediaEncoder")]
    public class AudioTests
    {
        /// <summary>
        /// Audio-level attributes that keep injection off, appended by the tests that don't test
        /// injection.
        /// </summary>
        private const string NoInjection = "injection-enable='false' injection-samples-perpacket='10' injection-packet-ms='1000'";
        private readonly Fixture fixture;

        public AudioTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void VolumeNormalizationTurnsTheGainDownFromTheLoudnessOfALoudSource()
        {
            fixture.WriteStations(Stations("<volume-normalization enabled='true' method='r128' level='-23' />", NoInjection));
            // Local settings for DEMO: one bucket of one second, a one-second adjustment step and
            // interval, and a tolerance of 2, so gain changes show well within WaitFor's 15
            // seconds.
            var settings = "<Station Id='DEMO'><VolumeNormalization><LevelTolerance>2</LevelTolerance><BucketCount>1</BucketCount>" +
                "<BucketIntervalSec>1</BucketIntervalSec><GainAdjustStep>1</GainAdjustStep><GainAdjustIntervalSec>1</GainAdjustIntervalSec></VolumeNormalization></Station>";
            using (var controller = new Controller(fixture.NewHost(new StationInfo("DEMO", "demo-pass")), fixture, Controller.LocalConfig(Fixture.FreePort(), settings)))
            {
                Assert.True(Fixture.WaitFor(() => controller.Mount("DEMO_AAC") != null && controller.Mount("DEMO_AAC").VolumeNormalization.Enabled));
                var normalization = controller.Mount("DEMO_AAC").VolumeNormalization;
                // Passes once the current gain is at -2 or lower; the target gain must then lie
                // between -30 and -10.
                Assert.True(Fixture.WaitFor(() => normalization.CurrentGain <= -2));
                Assert.InRange(normalization.TargetGain, -30, -10);
            }
        }

        [Fact]
        public void AnAudioLevelAlertSendsAMountStatusNotification()
        {
            // The test expects the mount to read as clipping with the clipping threshold at 0.2,
            // and sets alert-timeout to 0.
            fixture.WriteStations(Stations("", "clipping-enable='true' clipping-power='0.2' alert-timeout='0' " + NoInjection));
            using (var controller = new Controller(fixture.NewHost(new StationInfo("DEMO", "demo-pass")), fixture, Controller.LocalConfig(Fixture.FreePort())))
            {
                Assert.True(Fixture.WaitFor(() => controller.Mount("DEMO_AAC") != null && controller.Mount("DEMO_AAC").AudioStatus == AudioLevelStatus.Clipping));
                var hostId = controller.Encoder.ServerHostView.HostId.ToString();
                // Notifications are found among the files kept under received by the host id and
                // the >clipping< element text; the same filter picks the one checked below.
                Assert.True(Fixture.WaitFor(() => fixture.Received("notification").Any(n => n.Contains(hostId) && n.Contains(">clipping<"))));
                var notification = fixture.Received("notification").First(n => n.Contains(hostId) && n.Contains(">clipping<"));
                Assert.Contains(">mountstatus<", notification);
                Assert.Contains(">DEMO_AAC<", notification);
            }
        }

        [Fact]
        public void AudioLevelInjectionPostsAudioCuePointsToTheStwcueService()
        {
            fixture.WriteStations(Stations("", "injection-enable='true' injection-samples-perpacket='2' injection-packet-ms='200'"));
            // The cue endpoint is a local HttpListener; its URL reaches the add-in through the
            // host setting MediaProxy/stwcueService, which GetSetting looks up as addInName + "/"
            // + settingName.
            var url = "http://127.0.0.1:" + Fixture.FreePort() + "/stwcue/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var host = fixture.NewHost(new StationInfo("DEMO", "demo-pass"));
            host.Settings["MediaProxy/stwcueService"] = url;
            try
            {
                using (new Controller(host, fixture, Controller.LocalConfig(Fixture.FreePort())))
                {
                    // GetContext blocks, so it runs on a task that the next line can give up on
                    // after 15 seconds.
                    var post = Task.Run(() => listener.GetContext());
                    Assert.True(post.Wait(TimeSpan.FromSeconds(15)), "no cue point posted");
                    var cue = (stwcue)new XmlSerializer(typeof(stwcue)).Deserialize(post.Result.Request.InputStream);
                    post.Result.Response.Close();

                    Assert.Equal(new[] { "1", "DEMO_AAC", "audio" }, new[] { cue.version, cue.mount, cue.cuepoint.type });
                    var levels = Convert.FromBase64String(cue.cuepoint.attributes["audio_levels"]);
                    // reserved, bytes per sample, samples (2), offset ms (2), channels, bits per channel
                    var reader = new BinaryReader(new MemoryStream(levels));
                    // With 2 samples per packet and 200 ms packets, the header reads 0, 2 bytes
                    // per sample, 2 samples, a 100 ms offset (200 / 2), 2 channels and 8 bits;
                    // these fields take 8 bytes.
                    Assert.Equal(new[] { 0, 2, 2, 100, 2, 8 }, new int[] { reader.ReadByte(), reader.ReadByte(), reader.ReadInt16(), reader.ReadInt16(), reader.ReadByte(), reader.ReadByte() });
                    // The level bytes follow the 8-byte header: 2 samples of 2 bytes each give 4.
                    Assert.Equal(4, levels.Length - 8);
                    Assert.All(levels.Skip(8), level => Assert.True(level > 0));
                }
            }
            finally
            {
                // Closed in finally so the port is released even when an assertion fails.
                listener.Close();
            }
        }

        /// <summary>
        /// Builds a one-station, one-mount document: volumeNormalization goes in as an element of
        /// the station, and audioLevel as attributes of audio-level after the fixed deadair and
        /// lowlevel powers.
        /// </summary>
        private static string Stations(string volumeNormalization, string audioLevel)
        {
            return "<stations><station name='DEMO' password='demo-pass' id='101' enabled='true'>" + volumeNormalization +
                "<mount name='DEMO_AAC' id='1001' enabled='true' password='demo-source' format='FLV'><encoder description='DEMO AAC'>" +
                "<audio-track track-number='1' codec='AACLC' bitrate='64000' sampling='44100' channels='2' />" +
                "<audio-level deadair-power='0.001' lowlevel-power='0.01' " + audioLevel + " /></encoder></mount></station></stations>";
        }
    }
}
