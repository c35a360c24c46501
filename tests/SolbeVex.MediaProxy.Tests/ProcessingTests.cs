/*
 * Checks that an FLV mount with profanity removal swaps the source's audio for a clip served by
 * the test web server, and then returns to the source's own audio. The test serves a synthetic
 * clip and provisions the mount. It waits for the multiplexer to report the clip ready, starts and
 * aborts the filtering on the station, and then inspects the tags the relay received. Replacement
 * frames are told apart from source frames only by payload length: 23 bytes against 22.
 */
using System;
using System.Linq;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Core;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The FLV chain's media replacer, fed by the profanity-media service.
    /// </summary>
    [Collection("Proxy")]
    public class ProcessingTests
    {
        [Fact]
        public void ProfanityFilteringReplacesTheAudioWithTheServedMedia()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                // The replacement clip: AAC frames of 21 bytes (the source's have 20).
                run.Web.Files["/distfiles/profanity/NoVideo_AAC-44100HzStereo.flv"] = Flv.Header.Concat(Flv.Tag(8, 0, new byte[] { 0xAF, 0x00, 0x12, 0x10 }))
                    .Concat(Enumerable.Range(0, 50).SelectMany(i => Flv.Tag(8, (uint)(i * 23), new byte[] { 0xAF, 0x01 }.Concat(Enumerable.Repeat((byte)0xEE, 21)).ToArray()))).ToArray();
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay) +
                    "<ProfanityRemoval Enabled=\"true\" Method=\"mediaproxy\" Content=\"audio\" ReactionTime=\"0\" Duration=\"60000\" />"));
                MountPoint mount = run.WaitForMount("DEMO_AAC");
                Station station = run.Controller.Stations.Find("DEMO");
                // 23 is the replacement's 2 + 21 bytes; the source's frames carry 2 + 20 = 22, as
                // the last assertion checks.
                Func<Tuple<byte, uint, byte[]>, bool> isReplacement = t => t.Item1 == 8 && t.Item3.Length == 23;
                Func<bool> replaced = () => Flv.Tags(relay.Payload).Any(isReplacement);
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                {
                    // The clip must be fetched and ready before filtering starts, or there would
                    // be nothing to swap in.
                    source.Until(() => mount.Multiplexer.MediaReplacementStatus == MediaReplacementStatus.ReplacementFileReady, "the replacement media");
                    Assert.False(replaced());
                    station.StartProfanityFiltering(TimeSpan.Zero);
                    source.Until(replaced, "replaced audio");
                    station.AbortProfanityFiltering();
                    // Counting from the abort and waiting for over 20 more packets makes sure the
                    // relay holds output from after the switch back.
                    int count = relay.Packets.Count;
                    source.Until(() => relay.Packets.Count > count + 20, "more audio");
                }

                Assert.Equal(new[] { "/distfiles/profanity/NoVideo_AAC-44100HzStereo.flv" }, run.Web.Seen("/distfiles/profanity/"));
                var tags = Flv.Tags(relay.Payload);
                // Back from the replacement, the stream's own audio follows its header again.
                int last = tags.FindLastIndex(t => isReplacement(t));
                // Past the last replacement tag, the first audio tag must carry the source's
                // header payload.
                Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags.Skip(last + 1).First(t => t.Item1 == 8).Item3);
                Assert.Equal(22, tags.Last(t => t.Item1 == 8).Item3.Length);
            }
        }
    }
}
