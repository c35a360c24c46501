/*
 * Tests the RTMP layer end to end. AMF0 values are written and read back, and an encoder session
 * runs against RtmpServer from handshake to published audio. RtmpProtocol is shown to reassemble
 * interleaved chunk streams, acknowledge by window size and write long messages in chunks. Send
 * builds raw chunks by hand so the byte layout stays under the test's control, Amf encodes or
 * decodes command payloads, and DuplexStream feeds fixed input to the protocol while capturing
 * what it writes. The encoder test assembles its mount, station and Stations list in memory rather
 * than through provisioning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Listeners;
using SolbeVex.MediaProxy.Processors;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    public class RtmpTests
    {
        [Fact]
        public void Amf0WriterAndReaderRoundTrip()
        {
            var command = new KeyValueQueue<object>();
            command.Add("app", "LIVE");
            command.Add("fpad", false);
            command.Add("audioCodecs", 3191.0);
            var metaData = new KeyValueQueue<object>();
            metaData.Add("encoder", "Lavf");
            // The command goes as an AMF0 object, the metadata as an associative (ECMA) array, and
            // the nested list as a strict array.
            var values = new ArrayList { "connect", 1.0, new AnonymousObject(command), null, new AssociativeArray(metaData), new ArrayList { 2.0, "x" } };

            byte[] bytes = new ActionMessageFormat().WriteValueTypes(values);

            // AMF0 strings: marker 2, 16-bit length, UTF-8; object keys carry no marker; 00 00 09 ends an object
            Assert.Equal(new byte[] { 2, 0, 7, (byte)'c', (byte)'o', (byte)'n', (byte)'n', (byte)'e', (byte)'c', (byte)'t', 0, 0x3F, 0xF0, 0, 0, 0, 0, 0, 0, 3, 0, 3, (byte)'a', (byte)'p', (byte)'p', 2, 0, 4 },
                bytes.Take(28).ToArray());
            // The command object's end marker, then 05 for null and 08 opening the associative
            // array with a 32-bit count of 1.
            Assert.Contains("00-00-09-05-08-00-00-00-01", BitConverter.ToString(bytes));

            ArrayList read = new ActionMessageFormat().GetValueTypes(bytes);
            Assert.Equal(6, read.Count);
            Assert.Equal("connect", read[0]);
            Assert.Equal(1.0, read[1]);
            var readCommand = ((AnonymousObject)read[2]).Properties;
            Assert.Equal("LIVE", readCommand["app"]);
            // Booleans and numbers come back typed as bool and double, so they compare equal to
            // the written values.
            Assert.Equal(false, readCommand["fpad"]);
            Assert.Equal(3191.0, readCommand["audioCodecs"]);
            Assert.Null(read[3]);
            Assert.Equal("Lavf", ((AssociativeArray)read[4]).Properties["encoder"]);
            Assert.Equal(new object[] { 2.0, "x" }, ((ArrayList)read[5]).ToArray());

            // An XML document carries a 32-bit length, so the value after it is read back too
            var xml = new XmlDocument();
            xml.LoadXml("<cue title=\"Song\" />");
            read = new ActionMessageFormat().GetValueTypes(Amf(xml, "after"));
            Assert.Equal(xml.OuterXml, ((XmlDocument)read[0]).OuterXml);
            Assert.Equal("after", read[1]);
        }

        [Fact]
        public void EncoderPublishesToMountOverRtmp()
        {
            int port = ProxyRun.FreePort();
            var logger = new NullLogger();
            // The mount is named LIVE while the client connects with app live, so the server's
            // lookup of the app among its stations' mounts ignores case.
            var mount = new MountPoint(1, "LIVE", false, logger) { StopTimeout = TimeSpan.FromSeconds(1) };
            mount.Initialize();
            mount.Multiplexer = new FlvMediaMultiplexer { Logger = logger, Name = mount.Name };
            mount.Multiplexer.Initialize();
            mount.Router.ActiveReconnectionTimeoutMs = mount.Router.PassiveReconnectionTimeoutMs = 1000;
            mount.Server.EncoderType = EncoderType.RTMP;
            var station = new Station("STATION", logger);
            station.Initialize();
            station.MountPointList.Add(mount);
            var stations = new Stations { Logger = logger };
            stations.Add(station);

            var metaData = new List<StreamEvent>();
            var frames = new List<IMediaFrame>();
            var gotFrames = new ManualResetEvent(false);
            mount.Processor.OnMetaDataReceived += e => metaData.Add(e);
            // Signalled at the second frame; three audio messages are sent, but only two frames
            // are awaited.
            mount.Processor.OnMediaFrameReceived += f => { frames.Add(f); if (frames.Count == 2) gotFrames.Set(); };
            mount.Start();

            var server = new RtmpServer(port, stations) { Logger = logger, StopTimeout = TimeSpan.FromSeconds(1) };
            server.Start();
            try
            {
                using (var client = ProxyRun.Connect(port))
                {
                    var stream = client.GetStream();
                    // Handshake: C0 is version 3 and C1 is 1536 random bytes; the reply is S0, S1
                    // and S2, where S2 must echo C1.
                    var c1 = new byte[1536];
                    new Random().NextBytes(c1);
                    stream.Write(new byte[] { 3 }, 0, 1);
                    stream.Write(c1, 0, c1.Length);
                    byte[] s0s1s2 = ProxyRun.ReadBytes(stream, 1 + 2 * 1536);
                    Assert.Equal(3, s0s1s2[0]);
                    Assert.Equal(c1, s0s1s2.Skip(1 + 1536).ToArray());
                    // C2 echoes S1, the 1536 bytes after S0.
                    stream.Write(s0s1s2, 1, 1536);

                    // connect is longer than the 128-byte default chunk size, so it comes in two chunks
                    var command = new KeyValueQueue<object>();
                    command.Add("app", "live");
                    command.Add("type", "nonprivate");
                    command.Add("flashVer", "FMLE/3.0 (compatible; FMSc/1.0)");
                    command.Add("tcUrl", "rtmp://127.0.0.1:" + port + "/live");
                    // Timestamp 0, chunk stream 3, type 20 (AMF0 command) on message stream 0.
                    Send(stream, 0, 3, 20, 0, Amf("connect", 1.0, new AnonymousObject(command)), 128);
                    var reader = new RtmpProtocol(new RtmpRawTransport(stream));
                    // Replies are read through RtmpProtocol on the same socket; the info object of
                    // a _result sits at index 3, after the name, the transaction id and the
                    // properties.
                    ArrayList reply = Amf(reader.Read());
                    Assert.Equal("_result", reply[0]);
                    Assert.Equal("NetConnection.Connect.Success", ((AnonymousObject)reply[3]).Properties["code"]);

                    // Type 1 is set chunk size with the big-endian value 0x00001000, which is why
                    // the later messages are cut at 4096.
                    Send(stream, 0, 2, 1, 0, new byte[] { 0, 0, 16, 0 }, 128);       // chunk size 4096
                    Send(stream, 0, 3, 20, 0, Amf("createStream", 2.0, null), 4096);
                    reply = Amf(reader.Read());
                    // Transaction 2 is answered with a null and message stream id 1, which publish
                    // then uses.
                    Assert.Equal(new object[] { "_result", 2.0, null, 1.0 }, reply.ToArray());
                    Assert.Equal(ContentType.ApplicationFCS, mount.Processor.ContentType);

                    // publish travels on chunk stream 8 and message stream 1 with transaction 3;
                    // two replies follow, onStatus and then _result.
                    Send(stream, 0, 8, 20, 1, Amf("publish", 3.0, null, "live", "live"), 4096);
                    reply = Amf(reader.Read());
                    Assert.Equal("onStatus", reply[0]);
                    Assert.Equal("NetStream.Publish.Start", ((AnonymousObject)reply[3]).Properties["code"]);
                    Assert.Equal("_result", Amf(reader.Read())[0]);

                    var onMetaData = new KeyValueQueue<object>();
                    onMetaData.Add("audiocodecid", 2.0);
                    // A type 18 data message; the processor reports it as onMetaData, so the
                    // @setDataFrame wrapper does not reach the event.
                    Send(stream, 0, 4, 18, 1, Amf("@setDataFrame", "onMetaData", new AssociativeArray(onMetaData)), 4096);

                    // MP3 audio at 0, 26 and 52 ms: a type 0 chunk, then type 2 chunks with the delta
                    var audio = new byte[] { 0x2F, 0xFF, 0xFB, 0x90, 0x00 };
                    Send(stream, 0, 6, 8, 1, audio, 4096);
                    // 0x86 is format 2 on chunk stream 6: only a 3-byte delta of 26 follows, and
                    // the length and type are taken from the previous message on that chunk
                    // stream.
                    stream.Write(new byte[] { 0x86, 0, 0, 26 }, 0, 4);
                    stream.Write(audio, 0, audio.Length);
                    stream.Write(new byte[] { 0x86, 0, 0, 26 }, 0, 4);
                    stream.Write(audio, 0, audio.Length);

                    Assert.True(gotFrames.WaitOne(5000));
                    Assert.Equal(new[] { 0.0, 26.0 }, frames.Select(f => f.DecodeTimestamp.TotalMilliseconds).ToArray());
                    // The first frame's duration, 26 ms, equals the gap to the second frame's
                    // timestamp.
                    Assert.Equal(TimeSpan.FromMilliseconds(26), frames[0].Duration);
                    Assert.Equal("onMetaData", metaData.Single().CuePointTypeText);
                    Assert.Equal(2.0, metaData.Single().AmfMixedArray["audiocodecid"]);
                }

                // a connect to a mount that does not exist is closed
                using (var client = ProxyRun.Connect(port))
                {
                    var stream = client.GetStream();
                    // The handshake is completed with a zeroed C1 and C2; the server's reply is
                    // read and discarded.
                    stream.Write(Handshake(3), 0, 1537);
                    ProxyRun.ReadBytes(stream, 1 + 2 * 1536);
                    stream.Write(new byte[1536], 0, 1536);
                    var command = new KeyValueQueue<object>();
                    command.Add("app", "NOPE");
                    Send(stream, 0, 3, 20, 0, Amf("connect", 1.0, new AnonymousObject(command)), 128);
                    // A read of 0 bytes means the server closed the connection on the unknown app.
                    Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                server.Stop();
                mount.Stop();
            }
        }

        [Fact]
        public void ChunkStreamIsReassembled()
        {
            var input = new MemoryStream();
            byte[] a = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            // message A (csid 4, 1000 ms) is cut by message B (csid 5) between its chunks
            input.Write(new byte[] { 0x04, 0, 3, 0xE8, 0, 0, 200, 8, 1, 0, 0, 0 }, 0, 12);
            // The first 128 bytes, the default chunk size, end this chunk of A.
            input.Write(a, 0, 128);
            // B is a whole 3-byte type 9 message at 5 ms, so it is returned first, before A is
            // complete.
            input.Write(new byte[] { 0x05, 0, 0, 5, 0, 0, 3, 9, 1, 0, 0, 0, 7, 8, 9 }, 0, 15);
            // 0xC4 is a type 3 chunk on chunk stream 4, carrying A's remaining 72 bytes.
            input.Write(new byte[] { 0xC4 }, 0, 1);
            input.Write(a, 128, 72);
            // chunk size 4096; then A again with delta 20 (type 2) and as a new message in a type 3 chunk
            input.Write(new byte[] { 0x02, 0, 0, 0, 0, 0, 4, 1, 0, 0, 0, 0, 0, 0, 16, 0 }, 0, 16);
            // 0x84 is type 2 on chunk stream 4 with delta 20, giving 1020 ms; with 4096-byte
            // chunks all 200 bytes fit in one chunk.
            input.Write(new byte[] { 0x84, 0, 0, 20 }, 0, 4);
            input.Write(a, 0, 200);
            // A type 3 chunk starting a new message reapplies the last delta: 1020 + 20 = 1040.
            input.Write(new byte[] { 0xC4 }, 0, 1);
            input.Write(a, 0, 200);
            // window of 100 bytes: the next message makes the reader acknowledge
            input.Write(new byte[] { 0x02, 0, 0, 0, 0, 0, 4, 5, 0, 0, 0, 0, 0, 0, 0, 100 }, 0, 16);
            // 5000-byte invoke with an extended timestamp, repeated in its type 3 chunk
            byte[] big = new byte[5000];
            new Random().NextBytes(big);
            // Type 0 on chunk stream 6 with timestamp 0xFFFFFF, meaning the real one follows the
            // header: length 0x1388 = 5000, type 20, stream id 1, then 0x01000000.
            input.Write(new byte[] { 0x06, 0xFF, 0xFF, 0xFF, 0, 0x13, 0x88, 20, 0, 0, 0, 0, 1, 0, 0, 0 }, 0, 16);
            input.Write(big, 0, 4096);
            // The type 3 continuation repeats the 4-byte extended timestamp before the last 904 =
            // 5000 - 4096 bytes.
            input.Write(new byte[] { 0xC6, 1, 0, 0, 0 }, 0, 5);
            input.Write(big, 4096, 904);

            var output = new MemoryStream();
            var protocol = new RtmpProtocol(new RtmpRawTransport(new DuplexStream(input.ToArray(), output)));

            // Five reads give five messages: the chunk size and window messages are consumed
            // inside the protocol and not returned.
            var packets = Enumerable.Range(0, 5).Select(i => protocol.Read()).ToList();
            Assert.Equal(new uint[] { 5, 1000, 1020, 1040, 0x1000000 }, packets.Select(p => p.TimeStamp).ToArray());
            Assert.Equal(new[] { 9, 8, 8, 8, 20 }, packets.Select(p => p.PacketType).ToArray());
            Assert.Equal(new byte[] { 7, 8, 9 }, packets[0].Payload);
            Assert.Equal(a, packets[3].Payload);
            Assert.Equal(big, packets[4].Payload);
            // The message stream id is read little-endian from 1, 0, 0, 0.
            Assert.Equal(1, packets[1].StreamNumber);

            // the acknowledgement: control chunk stream 2, type 3, sequence number = bytes read
            byte[] ack = output.ToArray();
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0, 0, 4, 3, 0, 0, 0, 0 }, ack.Take(12).ToArray());
            // The sequence number counts every byte read, so it equals the length of the whole
            // input.
            Assert.Equal(input.Length, (ack[12] << 24) | (ack[13] << 16) | (ack[14] << 8) | ack[15]);

            // written with an extended timestamp in 128-byte chunks, read back whole
            output.SetLength(0);
            protocol.Write(new RtmpPacket(0x1000001, 20, 1, big));
            // A fresh reader at the default chunk size must rebuild both the payload and the
            // extended timestamp.
            var back = new RtmpProtocol(new RtmpRawTransport(new DuplexStream(output.ToArray(), new MemoryStream()))).Read();
            Assert.Equal(0x1000001u, back.TimeStamp);
            Assert.Equal(big, back.Payload);

            // A C0 of version 6 makes InitServer throw IOException.
            var wrongVersion = new RtmpProtocol(new RtmpRawTransport(new DuplexStream(Handshake(6), new MemoryStream())));
            Assert.Throws<IOException>(() => wrongVersion.InitServer());
        }

        /// <summary>
        /// Builds C0 with the given version followed by a zeroed C1.
        /// </summary>
        private static byte[] Handshake(byte version)
        {
            var c0c1 = new byte[1 + 1536];
            c0c1[0] = version;
            return c0c1;
        }

        internal static byte[] Amf(params object[] values)
        {
            return new ActionMessageFormat().WriteValueTypes(new ArrayList(values));
        }

        internal static ArrayList Amf(RtmpPacket packet)
        {
            // Only AMF0 command messages, type 20, are decoded; any other type fails the test.
            Assert.Equal(20, packet.PacketType);
            return new ActionMessageFormat().GetValueTypes(packet.Payload);
        }

        /// <summary>
        /// Writes one message as a type 0 chunk and type 3 chunks of chunkSize.
        /// </summary>
        internal static void Send(Stream stream, uint timeStamp, int chunkStream, int type, int streamId, byte[] payload, int chunkSize)
        {
            var chunks = new MemoryStream();
            // A fmt 0 basic header in one byte, so chunkStream has to lie in 2..63; then the
            // timestamp and the payload length as 24-bit big-endian values, and the type byte.
            chunks.Write(new byte[] { (byte)chunkStream, (byte)(timeStamp >> 16), (byte)(timeStamp >> 8), (byte)timeStamp,
                (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length, (byte)type }, 0, 8);
            // BitConverter writes the message stream id in the machine's byte order, which on
            // little-endian machines matches RTMP's little-endian field.
            chunks.Write(BitConverter.GetBytes(streamId), 0, 4);
            // Each chunk after the first gets a one-byte type 3 header, 0xC0 | chunkStream, and an
            // empty payload writes the header alone. For example, 300 bytes at a chunk size of 128
            // give chunks of 128, 128 and 44.
            for (int offset = 0; offset < payload.Length; offset += chunkSize)
            {
                if (offset > 0)
                    chunks.WriteByte((byte)(0xC0 | chunkStream));
                chunks.Write(payload, offset, Math.Min(chunkSize, payload.Length - offset));
            }
            stream.Write(chunks.ToArray(), 0, (int)chunks.Length);
        }

        /// <summary>
        /// Reads from fixed bytes and writes to another stream.
        /// </summary>
        private class DuplexStream : Stream
        {
            private readonly MemoryStream input;
            private readonly Stream output;

            public DuplexStream(byte[] input, Stream output)
            {
                this.input = new MemoryStream(input);
                this.output = output;
            }

            public override int Read(byte[] buffer, int offset, int count) { return input.Read(buffer, offset, count); }
            public override void Write(byte[] buffer, int offset, int count) { output.Write(buffer, offset, count); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
