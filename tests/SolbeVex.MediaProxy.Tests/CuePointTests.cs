/*
 * Drives a provisioned proxy end to end and checks how posted cue points are rewritten before they
 * reach a mount's relay. Each test starts loopback relays and a ProxyRun, and registers web routes
 * that stand in for the ad lookup or now-playing services. It then provisions a station whose
 * mounts point at those routes, waits for the mount, feeds it FLV through a Source and posts cues
 * with run.Cue. Source.Until keeps sending frames while it polls, so cue points appear in the
 * relayed FLV only while the stream is flowing. The assertions read them back from the relay
 * payload and from the requests the web server recorded.
 */
using System.Linq;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// CuePointProcessor on cue points posted to the cue listener, with the lookups the stations
    /// and mounts are provisioned with.
    /// </summary>
    [Collection("Proxy")]
    public class CuePointTests
    {
        /// <summary>
        /// A recording trigger on program NEWS plus an enabled ad lookup. The NEWS ad cue must
        /// yield a recording start and the ad as the lookup answered it. The MUSIC track cue must
        /// yield a recording stop and the track, four cue points in all.
        /// </summary>
        [Fact]
        public void AdLookupAndRecordingTriggersShapeTheCuePoints()
        {
            const string triggers = "<Recording><Triggers><CuePointTrigger id=\"7\" action=\"record\"><ProgramId>NEWS</ProgramId><StopProgramId>*</StopProgramId>" +
                                    "<Duration>60</Duration><Filename>news</Filename><RemoveAds>true</RemoveAds></CuePointTrigger></Triggers></Recording>";
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                // The lookup answers with an ad cue point whose attributes replace the posted
                // ones, so the relayed ad carries cue_title Sponsor rather than the posted Break.
                run.Web.Routes["/adlookup"] = r => "<stwcue version=\"1\" xmlns=\"http://www.solbevex.com/metadata/stwcue-1.0\"><mount>DEMO</mount><cuepoint type=\"ad\">" +
                                                   "<attributes><attribute name=\"cue_title\">Sponsor</attribute><attribute name=\"ad_url\">http://127.0.0.1/banner.png</attribute></attributes></cuepoint></stwcue>";
                // The trigger XML goes inside the Mount element, just before its closing tag, and
                // the AdLookup element follows the mount inside the station.
                string mount = ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay).Replace("</Mount>", triggers + "</Mount>");
                run.Provision(ProxyRun.Station("DEMO", 101, mount + "<AdLookup Enabled=\"true\" ServiceURL=\"" + run.Web.Url + "adlookup\" />"));
                run.WaitForMount("DEMO_AAC");
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                {
                    // Cues are posted only once the relay has packets, so the mount is live when
                    // they arrive.
                    source.Until(() => relay.Packets.Count > 0, "the stream");
                    run.Cue("DEMO", "ad", "ad_type=break", "program_id=NEWS", "cue_title=Break");
                    source.Until(() => Flv.CuePoints(relay.Payload).Length == 2, "the recording start and the ad");
                    run.Cue("DEMO", "track", "program_id=MUSIC", "cue_title=Song");
                    source.Until(() => Flv.CuePoints(relay.Payload).Length == 4, "the recording stop and the track");
                }

                // The lookup is asked exactly once, with the station name in stn and the posted
                // program_id in cid.
                Assert.Equal("/adlookup?fmt=stwcue-mp&cat=sync-banner&stn=DEMO&cid=NEWS", run.Web.Seen("/adlookup").Single());
                string[] cues = Flv.CuePoints(relay.Payload);
                // Each record_ attribute traces back to the trigger: id 7, action record, Duration
                // 60, Filename news, and RemoveAds true, which is relayed as True.
                Assert.Single(cues, c => c.Is("recording", "record_action=record", "record_duration=60", "record_file_name=news", "record_remove_ads=True", "record_schedule_id=7"));
                Assert.Single(cues, c => c.Is("ad", "ad_url=http://127.0.0.1/banner.png", "cue_title=Sponsor", "program_id=NEWS"));
                // The stop cue's title joins stop, the new program and the trigger's file name:
                // stop-MUSIC-news.
                Assert.Single(cues, c => c.Is("recording", "record_action=stop", "cue_title=stop-MUSIC-news"));
                Assert.Single(cues, c => c.Is("track", "cue_title=Song"));
            }
        }

        /// <summary>
        /// Two mounts of one station, each with its own now-playing service. V1 is asked with a GET
        /// query and answers infomusic XML; V3 is sent the cue point and answers stwcue.
        /// </summary>
        [Fact]
        public void NowPlayingEnhancementAsksTheMountsService()
        {
            using (var relay1 = new Relay(true))
            using (var relay3 = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Web.Routes["/npe1"] = r => "<infomusic><Title>Enhanced</Title><ARTIST>Band</ARTIST><album>Album</album></infomusic>";
                run.Web.Routes["/npe3"] = r => "<stwcue version=\"1\" xmlns=\"http://www.solbevex.com/metadata/stwcue-1.0\"><mount>DEMO_V3</mount><cuepoint type=\"track\">" +
                                               "<attributes><attribute name=\"track_album_name\">From V3</attribute></attributes></cuepoint></stwcue>";
                run.Provision(ProxyRun.Station("DEMO", 101,
                    ProxyRun.Mount("DEMO_V1", 1001, "FLV", "mediaencoder", "NowPlayingType=\"nowplaying_v1\" NowPlayingURL=\"" + run.Web.Url + "npe1\"", relay1) +
                    ProxyRun.Mount("DEMO_V3", 1002, "FLV", "mediaencoder", "NowPlayingType=\"nowplaying_v3\" NowPlayingURL=\"" + run.Web.Url + "npe3\"", relay3)));
                run.WaitForMount("DEMO_V1");
                run.WaitForMount("DEMO_V3");
                using (Source v1 = run.Source("DEMO_V1", "application/flv"))
                using (Source v3 = run.Source("DEMO_V3", "application/flv"))
                {
                    v1.Until(() => relay1.Packets.Count > 0, "the V1 mount");
                    v3.Until(() => relay3.Packets.Count > 0, "the V3 mount");
                    run.Cue("DEMO", "track", "cue_title=Original", "track_artist_name=Someone");
                    v1.Until(() => Flv.CuePoints(relay1.Payload).Length == 1, "the V1 cue point");
                    v3.Until(() => Flv.CuePoints(relay3.Payload).Length == 1, "the V3 cue point");
                }

                // The V1 query carries the posted artist and title, the NowPlayingType, the mount
                // and the station.
                Assert.Equal("/npe1?artist=Someone&title=Original&version=nowplaying_v1&mountpoint=DEMO_V1&callsign=DEMO", run.Web.Seen("/npe1").Single());
                // Seen keeps the request body after the path, so this shows the V3 service
                // received the original cue XML.
                Assert.Contains("<attribute name=\"cue_title\">Original</attribute>", run.Web.Seen("/npe3").Single());
                // The V1 answer replaces cue_title, keeps the posted title under
                // alredor_ras_cue_title and adds the album.
                Assert.True(Flv.CuePoints(relay1.Payload)[0].Is("track", "cue_title=Enhanced", "alredor_ras_cue_title=Original", "track_album_name=Album"));
                // The V3 answer adds its attributes while the posted cue_title stays.
                Assert.True(Flv.CuePoints(relay3.Payload)[0].Is("track", "cue_title=Original", "track_album_name=From V3"));
            }
        }

        /// <summary>
        /// The first two V3 answers are large infomusic documents rather than stwcue. The cues must
        /// still be relayed, and the third one must still be enriched.
        /// </summary>
        [Fact]
        public void V3AnswersThatAreNotCuePointsLeaveTheLaterLookupsWorking()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                int answers = 0;
                // Interlocked because the web server answers each request on its own task. Answers
                // 1 and 2 are infomusic padded with 100,000 spaces; every later answer is a valid
                // stwcue.
                run.Web.Routes["/npe3"] = r => System.Threading.Interlocked.Increment(ref answers) <= 2
                    ? "<infomusic>" + new string(' ', 100000) + "</infomusic>"
                    : "<stwcue version=\"1\" xmlns=\"http://www.solbevex.com/metadata/stwcue-1.0\"><mount>DEMO_V3</mount><cuepoint type=\"track\">" +
                      "<attributes><attribute name=\"track_album_name\">From V3</attribute></attributes></cuepoint></stwcue>";
                run.Provision(ProxyRun.Station("DEMO", 101,
                    ProxyRun.Mount("DEMO_V3", 1002, "FLV", "mediaencoder", "NowPlayingType=\"nowplaying_v3\" NowPlayingURL=\"" + run.Web.Url + "npe3\"", relay)));
                run.WaitForMount("DEMO_V3");
                using (Source v3 = run.Source("DEMO_V3", "application/flv"))
                {
                    v3.Until(() => relay.Packets.Count > 0, "the V3 mount");
                    // Each cue waits for its own cue point before the next is posted, so count
                    // matches exactly how many have reached the relay.
                    for (int count = 1; count <= 3; count++)
                    {
                        run.Cue("DEMO", "track", "cue_title=Song " + count);
                        v3.Until(() => Flv.CuePoints(relay.Payload).Length == count, "cue point " + count);
                    }
                }

                // Index 2 is the third cue, the first one whose lookup got a stwcue answer.
                Assert.True(Flv.CuePoints(relay.Payload)[2].Is("track", "cue_title=Song 3", "track_album_name=From V3"));
            }
        }
    }
}
