using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The service HTTP port: cue posts, the status document and the mounts' previews.
    /// </summary>
    [Collection("Proxy")]
    public class HttpTests
    {
        [Fact]
        public void CuePostsStatusAndPreviewAreServedOnTheHttpPort()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay), " MasterMount=\"1001\""));
                run.WaitForMount("DEMO_AAC");
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                {
                    // Once the relay has received packets the mount is live, so its status and
                    // preview can be read.
                    source.Until(() => relay.Packets.Count > 0, "the stream");

                    // Elements are matched by local name only, so a namespace on the status
                    // document makes no difference.
                    XElement station = XDocument.Parse(new WebClient().DownloadString("http://127.0.0.1:" + run.HttpPort + "/status/"))
                        .Descendants().Single(e => e.Name.LocalName == "station");
                    Assert.Equal("DEMO DEMO_AAC", station.Attribute("name").Value + " " + station.Attribute("masterMount").Value);
                    // One child per mount, reported as "name connected"; DEMO_AAC is the only one.
                    Assert.Equal("DEMO_AAC true", string.Join(";", station.Elements().Select(m => m.Attribute("name").Value + " " + m.Attribute("connected").Value)));

                    // The Media Encoder's audio level injection.
                    run.Cue("DEMO_AAC", "audio", "audio_level=-12.5");

                    var preview = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + run.HttpPort + "/preview/DEMO_AAC/");
                    using (WebResponse response = preview.GetResponse())
                    {
                        Assert.Equal("application/flv", response.ContentType);
                        // The header, the metadata and the AAC config, then the frames.
                        var read = Task.Run(() => ProxyRun.ReadBytes(response.GetResponseStream(), 2000));
                        // The 2000-byte read runs on a task, so this wait goes through
                        // source.Until instead of blocking in the stream read.
                        source.Until(() => read.IsCompleted, "the preview");
                        Assert.Equal(Encoding.ASCII.GetBytes("FLV"), read.Result.Take(3));
                        var tags = Flv.Tags(read.Result);
                        // The first three tag types: script data, then two audio tags, the config
                        // and the first frame.
                        Assert.Equal(new byte[] { 18, 8, 8 }, tags.Take(3).Select(t => t.Item1));
                        Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags[1].Item3);
                        Assert.Equal(new byte[] { 0xAF, 0x01 }, tags[2].Item3.Take(2));
                    }
                    // The cue can reach the relay after the preview has been read, so its arrival
                    // is awaited before the source is disposed.
                    source.Until(() => Flv.CuePoints(relay.Payload).Length == 1, "the audio cue point");
                }
                string cue = Flv.CuePoints(relay.Payload)[0];
                Assert.StartsWith("audio ", cue);
                // The relayed cue holds the posted text after the added original-type field.
                Assert.Contains("alredor_original_type=stwcue,audio_level=-12.5", cue);
            }
        }
    }
}
