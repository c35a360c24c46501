/*
 * Covers each way a source reaches a provisioned mount and checks what the proxy forwards to a V2
 * Relay. The proxy is fed as a Media Encoder over an Icecast SOURCE, as a Shoutcast encoder on its
 * own ports and as an RTMP publisher; it also pulls from a Windows Media encoder and takes
 * metadata posted over the stream port. Each test provisions a station through ProxyRun, sends
 * data until the relay shows the expected packets, then inspects the relay's requests, packet ids
 * and FLV tags. Post, Mms and FreePortPair are small helpers for one-shot raw requests, framed
 * encoder packets and adjacent free ports.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolbeVex.Common.Collections;
using SolbeVex.MediaProxy.Format;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// Sources reaching the provisioned mounts the ways the proxy takes them, relayed to a V2 relay.
    /// </summary>
    [Collection("Proxy")]
    public class IngestTests
    {
        /// <summary>
        /// A Media Encoder FLV source is forwarded as consecutive relay packets, and the relay
        /// request carries the mount password.
        /// </summary>
        [Fact]
        public void MediaEncoderSourceIsRelayedAsFlvWithTheMountPassword()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay)));
                run.WaitForMount("DEMO_AAC");
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                    source.Until(() => Flv.Tags(relay.Payload).Count(t => t.Item1 == 8) > 10, "relayed audio");

                string request = relay.Requests[0];
                Assert.StartsWith("SOURCE /DEMO_AAC MR/2.0\r\nBufferFirstID: ", request);
                Assert.Contains("User-Agent: MP[4.4.12.1] ME[4.4.9.1]\r\nContent-Type: application/flv\r\n", request);
                // The relay is authorized as user source with the password ProxyRun.Mount derives
                // for the mount, demo_aac-secret.
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:demo_aac-secret")), request);
                var ids = relay.Packets.Select(p => p.Key).ToList();
                // Packet ids run 1, 2, 3 and so on, with no gap or repeat across everything the
                // relay received.
                Assert.Equal(Enumerable.Range(1, ids.Count).Select(i => (uint)i), ids);
                byte[] output = relay.Payload;
                Assert.Equal(Flv.Header.Take(3), output.Take(3));
                var tags = Flv.Tags(output);
                // The first audio tag is the AAC config tag that Flv.Aac writes at the start of
                // the stream.
                Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags.First(t => t.Item1 == 8).Item3);
                // The fifth audio tag is frame 3: tag 0 is the config and frames 0 to 3 follow.
                // Flv.Aac fills frame i's data with byte i, so the third byte here is 3.
                Assert.Equal(new byte[] { 0xAF, 0x01, 3 }, tags.Where(t => t.Item1 == 8).ElementAt(4).Item3.Take(3));
            }
        }

        [Fact]
        public void RelayThatConnectsAfterTheMountStartedGetsTheHeadersFirst()
        {
            // A free port with nothing listening on it, so the proxy's relay connection fails
            // until the Relay below opens it.
            int port = ProxyRun.FreePort();
            using (var run = new ProxyRun())
            {
                // A one-second buffer: the relay is down until the router has dropped packets.
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", port).Replace("SafetySec=\"5\"", "SafetySec=\"1\"")));
                run.WaitForMount("DEMO_AAC");
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                {
                    // Matches a log line that names this relay with a count of at least 2 before
                    // the slash: 2 to 9, or any number of two or more digits.
                    var dropped = new Regex(@"Media Relay 127\.0\.0\.1:" + port + @" \(([2-9]|\d\d+)/");
                    source.Until(() => run.Log.Events.Any(e => e.Message != null && dropped.IsMatch(e.Message)), "dropped packets");
                    using (var relay = new Relay(true, port: port))
                    {
                        // A router that falls behind the one-second buffer reconnects, and each connection starts at packet 1.
                        Func<byte[]> lastConnection = () => { var packets = relay.Packets; return packets.Skip(packets.FindLastIndex(p => p.Key == 1)).SelectMany(p => p.Value).ToArray(); };
                        byte[] output = null;
                        source.Until(() => Flv.Tags(output = lastConnection()).Count(t => t.Item1 == 8) > 3, "relayed audio");
                        Assert.Equal(Flv.Header.Take(3), output.Take(3));
                        var tags = Flv.Tags(output);
                        // A late connection first gets the stream's headers: the onMetaData script
                        // tag, then the AAC config.
                        Assert.Equal("onMetaData", new ActionMessageFormat().GetValueTypes(tags[0].Item3)[0]);
                        Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags[1].Item3);
                        // Then the frames the buffer still held, the first ones long gone.
                        Assert.Equal(new byte[] { 0xAF, 0x01 }, tags[2].Item3.Take(2));
                        // Frame i is filled with byte i, so a non-zero byte shows the buffer no
                        // longer starts at frame 0.
                        Assert.NotEqual(0, tags[2].Item3[2]);
                    }
                }
            }
        }

        /// <summary>
        /// Metadata posted four ways over the stream port each becomes one cue point. The two
        /// updates without the right password are refused with 401 and add none.
        /// </summary>
        [Fact]
        public void CuePointPostsAndMetadataUpdatesReachTheStream()
        {
            // The categorizer maps Ando types to category names: SONG to NowPlaying, COMMERCIAL to
            // Ads, and anything else to unknown.
            const string categorizer = "<AndoXmlCategorizer defaultCategoryName=\"unknown\"><Category name=\"NowPlaying\"><Type>SONG</Type></Category>" +
                                       "<Category name=\"Ads\"><Type>COMMERCIAL</Type></Category></AndoXmlCategorizer>";
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_AAC", 1001, "FLV", "mediaencoder", "", relay) + categorizer));
                run.WaitForMount("DEMO_AAC");
                using (Source source = run.Source("DEMO_AAC", "application/flv"))
                {
                    source.Until(() => relay.Packets.Count > 0, "the stream");

                    Post(run, "SOURCE /STDXML HTTP/1.0\r\n\r\n<stdxml><int_Station>DEMO</int_Station><int_Type>NowPlaying</int_Type><int_MetaType>Meta</int_MetaType><Title>One</Title></stdxml>");
                    Post(run, "SOURCE /ANDOXML HTTP/1.0\r\n\r\n<nowplaying><station>DEMO</station><title>Two</title><artist>Band</artist><type>song</type></nowplaying>");
                    Post(run, "SOURCE /CUEPOINTXML HTTP/1.0\r\n\r\n<NowPlaying><Station>DEMO</Station><Title>Three</Title><Type>COMMERCIAL</Type></NowPlaying>");
                    // An updinfo sent with the mount's source authorization. The song Artist-Four
                    // is split at the dash into artist and title.
                    Post(run, "GET /admin/metadata?mode=updinfo&mount=DEMO_AAC&song=Artist-Four HTTP/1.0\r\n" + ProxyRun.SourceAuthorization("demo_aac-secret") + "\r\n\r\n");
                    // Without the mount's password an update is refused.
                    Post(run, "GET /admin/metadata?mode=updinfo&mount=DEMO_AAC&song=Artist-Five HTTP/1.0\r\n\r\n", "HTTP/1.0 401 Unauthorized");
                    // A wrong password is refused as well.
                    Post(run, "GET /admin/metadata?mode=updinfo&mount=DEMO_AAC&song=Artist-Six&pass HTTP/1.0\r\n" + ProxyRun.SourceAuthorization("wrong") + "\r\n\r\n", "HTTP/1.0 401 Unauthorized");
                    source.Until(() => Flv.CuePoints(relay.Payload).Length == 4, "four cue points");
                }

                // Ando cue points go out in the Ando shape, the others as they came.
                string[] cues = Flv.CuePoints(relay.Payload);
                // STDXML comes out as a track cue point, ANDOXML of type song as NowPlaying,
                // CUEPOINTXML COMMERCIAL as Ads, and updinfo as a track with cue_title and
                // track_artist_name.
                Assert.Single(cues, c => c.StartsWith("track ") && c.Contains("Title=One"));
                Assert.Single(cues, c => c.StartsWith("NowPlaying ") && c.Contains("Artist=Band") && c.Contains("Title=Two"));
                Assert.Single(cues, c => c.StartsWith("Ads ") && c.Contains("Title=Three") && c.Contains("Type=COMMERCIAL"));
                Assert.Single(cues, c => c.StartsWith("track ") && c.Contains("cue_title=Four") && c.Contains("track_artist_name=Artist"));
            }
        }

        /// <summary>
        /// An Icecast MP3 source, a refused source, a listener and a heartbeat request all go
        /// through the one stream port.
        /// </summary>
        [Fact]
        public void IcecastSourceHeartbeatAndListenersShareTheStreamPort()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay)));
                run.WaitForMount("DEMO_MP3");
                using (Source source = run.Source("DEMO_MP3", "audio/mpeg"))
                {
                    source.Until(() => relay.Packets.Count > 5, "relayed frames");
                    // The first relay packet is exactly one 417-byte frame, so this MP3 source is
                    // relayed frame by frame.
                    Assert.Equal(ProxyRun.Mp3(1), relay.Packets[0].Value);

                    // A source without the mount's password is refused.
                    Post(run, "SOURCE /DEMO_MP3 HTTP/1.1\r\nContent-Type: audio/mpeg\r\n" + ProxyRun.SourceAuthorization("wrong") + "\r\n\r\n", "HTTP/1.0 401 Unauthorized");

                    using (var listener = ProxyRun.Connect(run.StreamPort))
                    {
                        var listening = listener.GetStream();
                        // The mount is requested in lower case. The response headers are skipped
                        // up to the blank line, where ReadLine returns an empty string.
                        ProxyRun.Send(listening, "GET /demo_mp3 HTTP/1.0\r\n\r\n");
                        Assert.Equal("HTTP/1.0 200 OK", ProxyRun.ReadLine(listening));
                        while (ProxyRun.ReadLine(listening).Length > 0)
                        {
                        }
                        // Until keeps the source sending while it waits, so the listener has data
                        // to receive.
                        source.Until(() => listener.Available >= 4, "the listener");
                        var heard = new byte[4];
                        Assert.Equal(4, listening.Read(heard, 0, 4));
                        Assert.Equal(ProxyRun.Mp3(1).Take(4), heard);
                    }
                }

                using (var client = ProxyRun.Connect(run.StreamPort))
                {
                    // The heartbeat request names the station and a sequence number. The reply
                    // echoes the number and lists the mount with a non-zero heartbeat.
                    ProxyRun.Send(client.GetStream(), "GET /HEARTBEAT DEMO seq:7\r\n\r\n");
                    string reply = ProxyRun.ReadLine(client.GetStream());
                    Assert.Contains("<sequence-number>7</sequence-number><mountpoint><name>DEMO_MP3</name><heartbeat>", reply);
                    Assert.DoesNotContain("<heartbeat>0<", reply);
                }
            }
        }

        /// <summary>
        /// A Shoutcast encoder sends its source on EncoderPort + 1 after a password line, and its
        /// metadata on EncoderPort through admin.cgi.
        /// </summary>
        [Fact]
        public void ShoutcastSourceAndMetadataUseTheMountsEncoderPorts()
        {
            // The source uses EncoderPort + 1, so both ports must be free.
            int port = FreePortPair();
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_SC", 1003, "FLV", "shoutcast", "EncoderPort=\"" + port + "\"", relay)));
                run.WaitForMount("DEMO_SC");
                using (var refused = ProxyRun.Connect(port + 1))
                {
                    ProxyRun.Send(refused.GetStream(), "password\r\n");
                    // A wrong password line is answered with invalid password. The right one gets
                    // OK2, after which the stream headers follow.
                    Assert.Equal("invalid password", ProxyRun.ReadLine(refused.GetStream()));
                }
                using (var source = new Source(ProxyRun.Connect(port + 1), false))
                {
                    ProxyRun.Send(source.Stream, "demo_sc-secret\r\n");
                    Assert.Equal("OK2", ProxyRun.ReadLine(source.Stream));
                    ProxyRun.Send(source.Stream, "content-type:audio/mpeg\r\nicy-name:test\r\n\r\n");
                    source.Until(() => relay.Packets.Count > 0, "the stream");

                    using (var metadata = ProxyRun.Connect(port))
                    {
                        ProxyRun.Send(metadata.GetStream(), "GET /admin.cgi?pass=password&mode=updinfo&song=Artist-Wrong HTTP/1.0\r\n\r\n");
                        Assert.Equal("HTTP/1.0 401 Unauthorized", ProxyRun.ReadLine(metadata.GetStream()));
                    }
                    using (var metadata = ProxyRun.Connect(port))
                    {
                        ProxyRun.Send(metadata.GetStream(), "GET /admin.cgi?pass=demo_sc-secret&mode=updinfo&song=Artist-Song HTTP/1.0\r\n\r\n");
                        Assert.Equal("HTTP/1.0 200 OK", ProxyRun.ReadLine(metadata.GetStream()));
                    }
                    source.Until(() => Flv.CuePoints(relay.Payload).Length == 1, "the cue point");
                }
                // MP3 frames are grouped into tags of more than 1400 bytes.
                var audio = Flv.Tags(relay.Payload).First(t => t.Item1 == 8);
                // The high four bits of an FLV audio tag's first byte hold the sound format, here
                // 2.
                Assert.Equal(2, audio.Item3[0] >> 4);
                // One format byte plus four 417-byte frames gives 1 + 1668 = 1669 bytes. Three
                // frames would be only 1251, so four is the first count above 1400.
                Assert.Equal(1 + 4 * 417, audio.Item3.Length);
                Assert.Contains("track_artist_name=Artist", Flv.CuePoints(relay.Payload)[0]);
            }
        }

        /// <summary>
        /// An RTMP client handshakes, connects to app demo_rtmp, creates a stream, publishes, and
        /// sends MP3 audio messages that the proxy relays as FLV.
        /// </summary>
        [Fact]
        public void RtmpEncoderPublishesThroughTheController()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_RTMP", 1004, "FLV", "rtmp", "", relay)));
                run.WaitForMount("DEMO_RTMP");
                Assert.True(run.Controller.RtmpEnabled);
                using (var client = ProxyRun.Connect(run.RtmpPort))
                {
                    var stream = client.GetStream();
                    // C0 is the version byte 3, and C1 is 1536 zero bytes.
                    stream.Write(new byte[1537].Select((b, i) => i == 0 ? (byte)3 : b).ToArray(), 0, 1537);
                    // S0, S1 and S2 arrive together as 1 + 2 × 1536 = 3073 bytes. S1, read from
                    // offset 1, is echoed back as C2.
                    byte[] s0s1s2 = ProxyRun.ReadBytes(stream, 1 + 2 * 1536);
                    stream.Write(s0s1s2, 1, 1536);
                    var command = new KeyValueQueue<object>();
                    command.Add("app", "demo_rtmp");
                    RtmpTests.Send(stream, 0, 3, 20, 0, RtmpTests.Amf("connect", 1.0, new AnonymousObject(command)), 128);
                    var reader = new RtmpProtocol(new RtmpRawTransport(stream));
                    Assert.Equal("_result", RtmpTests.Amf(reader.Read())[0]);
                    // The four bytes are 4096 big-endian (16 × 256), the same 4096 passed to every
                    // later Send call.
                    RtmpTests.Send(stream, 0, 2, 1, 0, new byte[] { 0, 0, 16, 0 }, 128);
                    RtmpTests.Send(stream, 0, 3, 20, 0, RtmpTests.Amf("createStream", 2.0, null), 4096);
                    reader.Read();
                    RtmpTests.Send(stream, 0, 8, 20, 1, RtmpTests.Amf("publish", 3.0, null, "demo_rtmp", "live"), 4096);
                    Assert.Equal("onStatus", RtmpTests.Amf(reader.Read())[0]);
                    byte[] frame = new byte[] { 0x2F }.Concat(ProxyRun.Mp3(1)).ToArray();
                    // Sends 80 frames, each with the one-byte prefix, stepping i * 26 to match the
                    // 26 ms length of each frame.
                    for (uint i = 0; i < 80; i++)
                        RtmpTests.Send(stream, i * 26, 6, 8, 1, frame, 4096);
                    ProxyRun.WaitFor(() => Flv.Tags(relay.Payload).Count(t => t.Item1 == 8) > 5, "relayed audio");
                }
                Assert.Contains("Content-Type: application/flv", relay.Requests[0]);
                // The relayed audio tag holds the prefix byte, then the first MP3 frame header
                // bytes that ProxyRun.Mp3 writes.
                Assert.Equal(new byte[] { 0x2F, 0xFF, 0xFB, 0x90 }, Flv.Tags(relay.Payload).First(t => t.Item1 == 8).Item3.Take(4));
            }
        }

        [Fact]
        public void RtmpServerStartsFromTheProvisioningFileThatTheLastRunLeft()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                // The file next to the assembly is applied as the controller starts, before the
                // first download.
                run.Provisioning = ProxyRun.Config(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_RTMP", 1004, "FLV", "rtmp", "", relay)));
                File.WriteAllText(Path.Combine(SolbeVex.Common.AssemblyHelper.GetBaseDirectory(), "MediaProxy.xml"), run.Provisioning);
                run.Start();
                run.WaitForMount("DEMO_RTMP");
                // Connecting shows the RTMP listener is open.
                ProxyRun.Connect(run.RtmpPort).Close();
            }
        }

        /// <summary>
        /// The proxy connects out to a fake Windows Media encoder on EncoderPort, sends a GET as
        /// NSPlayer, and relays the framed header and data packets.
        /// </summary>
        [Fact]
        public void WindowsMediaEncoderIsPulledFromItsPort()
        {
            var encoder = new TcpListener(IPAddress.Loopback, 0);
            encoder.Start();
            string request = null;
            var extension = new byte[] { 1, 0, 0, 0, 0, 0x0C, 0x00, 0x20 };
            // The header frame holds 8 + 50 = 58 bytes after its 4-byte prefix, so the prefix is
            // '$', 'H', 58, 0.
            byte[] header = Mms('H', extension, Enumerable.Repeat((byte)9, 50).ToArray());
            // The fake encoder runs on its own task. It records the request headers, answers 200
            // with the framed content type, writes the header packet and 30 data packets, then
            // holds the connection open for 3 seconds.
            Task served = Task.Run(() =>
            {
                using (var client = encoder.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var lines = new StringBuilder();
                    for (string line; (line = ProxyRun.ReadLine(stream)).Length > 0;)
                        lines.AppendLine(line);
                    request = lines.ToString();
                    ProxyRun.Send(stream, "HTTP/1.0 200 OK\r\nContent-Type: application/x-mms-framed\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    for (uint i = 0; i < 30; i++)
                    {
                        // Each data payload is 5 + 4 + 2 + 40 = 51 bytes: i * 100 and 100 as
                        // little-endian integers, then 40 bytes of i.
                        byte[] data = Mms('D', extension, new byte[] { 0x82, 0, 0, 0, 0x5D }.Concat(BitConverter.GetBytes(i * 100)).Concat(BitConverter.GetBytes((ushort)100))
                            .Concat(Enumerable.Repeat((byte)i, 40)).ToArray());
                        stream.Write(data, 0, data.Length);
                    }
                    Thread.Sleep(3000);
                }
            });
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                int port = ((IPEndPoint)encoder.LocalEndpoint).Port;
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_WMA", 1005, "WMA9", "mediaencoder", "EncoderPort=\"" + port + "\"", relay)));
                // There is no WaitForMount here; the test waits on relayed packets instead. Those
                // only arrive after the encoder task has stored request.
                ProxyRun.WaitFor(() => relay.Packets.Count > 3, "relayed packets");
                Assert.StartsWith("GET / HTTP/1.0", request);
                Assert.Contains("User-Agent: NSPlayer", request);
                Assert.Contains("Content-Type: application/x-mms-framed", relay.Requests[0]);
                // The header packet is relayed whole, prefix included, as the first packet.
                Assert.Equal(header, relay.Packets[0].Value);
            }
            encoder.Stop();
        }

        /// <summary>
        /// Sends one request per connection on the stream port and compares only the first reply
        /// line, which must be 200 OK unless told otherwise.
        /// </summary>
        private static void Post(ProxyRun run, string request, string reply = "HTTP/1.0 200 OK")
        {
            using (var client = ProxyRun.Connect(run.StreamPort))
            {
                ProxyRun.Send(client.GetStream(), request);
                Assert.Equal(reply, ProxyRun.ReadLine(client.GetStream()));
            }
        }

        /// <summary>
        /// Frames an encoder packet as '$', the type letter, the combined extension and payload
        /// length as two little-endian bytes, then the extension and payload. Only the low 16 bits
        /// of the length are written.
        /// </summary>
        private static byte[] Mms(char type, byte[] extension, byte[] payload)
        {
            int length = extension.Length + payload.Length;
            return new[] { (byte)'$', (byte)type, (byte)length, (byte)(length >> 8) }.Concat(extension).Concat(payload).ToArray();
        }

        /// <summary>
        /// Retries until it finds a free port whose next port can also be bound on every interface,
        /// since Shoutcast uses the pair.
        /// </summary>
        private static int FreePortPair()
        {
            while (true)
            {
                int port = ProxyRun.FreePort();
                var next = new TcpListener(IPAddress.Any, port + 1);
                try
                {
                    next.Start();
                    next.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
