/*
 * Checks the two relay protocol versions: how MediaRelayV1Packet and MediaRelayV2Packet frame a
 * StreamPacket, and how the V1 and V2 transports connect to a loopback Relay and turn its reply
 * into a ConnectedStatus, a packet id and a maximum size. StreamQueueTimecoded is checked for how
 * it numbers, splits, trims and resumes packets against the position a relay reports. Relay
 * accepts one connection, records the request and the first packet bytes, and hands them back
 * through a callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    public class MediaRelayTests
    {
        private static readonly byte[] Data = { 0xAA, 0xBB, 0xCC };

        [Fact]
        public void PacketsAreFramedForV1AndV2()
        {
            // For V1, id 263 is 0x0107, so 7, 1, 0, 0; length 3, 0; 40 ms is 40000 µs, 0x9C40, so
            // 0x40, 0x9C, 0, 0. V2 writes the same values big-endian, with flags 3 because this
            // packet is a header and starts a new packet.
            var packet = new StreamPacket(Data, TimeSpan.FromMilliseconds(40), true);

            // V1, little-endian: ID, 16-bit length, duration in microseconds, 0xBB
            Assert.Equal(new byte[] { 7, 1, 0, 0, 3, 0, 0x40, 0x9C, 0, 0, 0xBB, 0xAA, 0xBB, 0xCC },
                new MediaRelayV1Packet(packet, 263).Bytes);

            // V2, big-endian: ID, 32-bit length, duration in microseconds, flags (header, new packet)
            Assert.Equal(new byte[] { 0, 0, 1, 7, 0, 0, 0, 3, 0, 0, 0x9C, 0x40, 3, 0xAA, 0xBB, 0xCC },
                new MediaRelayV2Packet(packet, 263).Bytes);
            // Split at 2 bytes, the second piece holds only 0xCC.
            var tail = StreamPacket.Split(new StreamPacket(Data, TimeSpan.FromMilliseconds(40)), 2)[1];
            // A split tail is neither a header nor a new packet, so its flags byte is 0; its
            // length is 1.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0x9C, 0x40, 0, 0xCC }, new MediaRelayV2Packet(tail, 1).Bytes);
        }

        [Fact]
        public void V2TransportConnectsAndSendsPackets()
        {
            string request = null;
            byte[] received = null;
            // Relay reads 16 bytes: one V2 packet with 3 data bytes, 13 header bytes plus 3.
            using (var relay = new Relay("MR/2.0 200 OK\r\nBufferStartID: 41\r\nMaxPacketSize: 1000\r\n\r\n", 16, (r, b) => { request = r; received = b; }))
            {
                var transport = new MediaRelayV2Transport("127.0.0.1", relay.Port, EncryptionParams.None);
                // 5 and 9 are sent as BufferFirstID and BufferLastID, as the request checks below
                // show.
                ConnectionResult result = transport.Connect("LIVE", "secret", "video/x-flv", 5, 9, "MP[4.4.12.1] ME[]");
                Assert.Equal(ConnectedStatus.Connected, result.ConnectedStatus);
                // Both values come from the reply's BufferStartID and MaxPacketSize lines.
                Assert.Equal(41u, transport.CurrentPacketID);
                Assert.Equal(1000u, transport.MaxPacketLength);

                var packet = new StreamPacket(Data, TimeSpan.FromMilliseconds(40));
                transport.SendPacket(packet, 42);
                // 42 follows the 41 the relay reported and is sent; 44 would skip 43 and is
                // rejected.
                Assert.Throws<ArgumentException>(() => transport.SendPacket(packet, 44));
                // The relay task must have read the request and the 16 packet bytes before the
                // captured values are checked below.
                relay.Wait();
                transport.Close();
            }
            Assert.StartsWith("SOURCE /LIVE MR/2.0", request);
            Assert.Contains("BufferFirstID: 5", request);
            Assert.Contains("BufferLastID: 9", request);
            // The password given to Connect goes into Basic authorization with the fixed user name
            // source.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:secret")), request);
            Assert.Equal(new MediaRelayV2Packet(new StreamPacket(Data, TimeSpan.FromMilliseconds(40)), 42).Bytes, received);

            // A 403 in MR/2.0 form means another proxy holds the stream; a reply that is not
            // MR/2.0 fails.
            Assert.Equal(ConnectedStatus.OtherMediaProxyConnected, ConnectV2("MR/2.0 403 Forbidden\r\n").ConnectedStatus);
            Assert.Equal(ConnectedStatus.Failed, ConnectV2("HTTP/1.0 500 Error\r\n").ConnectedStatus);
        }

        [Fact]
        public void V1TransportConnectsAndSendsPackets()
        {
            string request = null;
            byte[] received = null;
            // V1 replies with a single line holding the last id the relay has; 14 bytes is one V1
            // packet, 11 header bytes plus 3.
            using (var relay = new Relay("7\r\n", 14, (r, b) => { request = r; received = b; }))
            {
                var transport = new MediaRelayV1Transport("127.0.0.1", relay.Port, EncryptionParams.None);
                Assert.Equal(ConnectedStatus.Connected, transport.Connect("LIVE", "secret", "audio/mpeg", 1, 7, "MP").ConnectedStatus);
                Assert.Equal(7u, transport.CurrentPacketID);
                // 8 follows the 7 from the reply.
                transport.SendPacket(new StreamPacket(Data, TimeSpan.FromMilliseconds(26)), 8);
                relay.Wait();
                transport.Close();
            }
            Assert.StartsWith("SOURCE /LIVE HTTP/1.1", request);
            Assert.Contains("bufferLastID: 7", request);
            Assert.Equal(new MediaRelayV1Packet(new StreamPacket(Data, TimeSpan.FromMilliseconds(26)), 8).Bytes, received);

            foreach (var reply in new[] { "-1\r\n", "none\r\n" })
                using (var relay = new Relay(reply, 0, (r, b) => { }))
                {
                    var transport = new MediaRelayV1Transport("127.0.0.1", relay.Port, EncryptionParams.None);
                    var status = transport.Connect("LIVE", "secret", "audio/mpeg", 1, 7, "MP").ConnectedStatus;
                    // "-1" means another proxy is connected; a reply that is not a number fails.
                    // These relays read no packet bytes.
                    Assert.Equal(reply == "-1\r\n" ? ConnectedStatus.OtherMediaProxyConnected : ConnectedStatus.Failed, status);
                    transport.Close();
                }
        }

        [Fact]
        public void TimecodedQueueNumbersSplitsAndResumes()
        {
            // MaxPacketLength 2 splits the 3-byte packet in two; ServerBufferDuration caps how
            // much unsent time is kept.
            var queue = new StreamQueueTimecoded { ServerBufferDuration = TimeSpan.FromMilliseconds(100), MaxPacketLength = 2 };
            queue.Enqueue(new StreamPacket(Data, TimeSpan.FromMilliseconds(40)));                 // IDs 1 and 2
            queue.Enqueue(new StreamPacket(new byte[] { 1 }, TimeSpan.FromMilliseconds(40)));    // 3
            uint first, last;
            queue.GetFirstAndLastID(out first, out last);
            Assert.Equal(new uint[] { 1, 3 }, new[] { first, last });
            Assert.False(queue.IsBufferFull);

            // the relay holds up to 1: sending goes on with 2, the rest of the split packet
            queue.SetFrontPos(2);
            // SetFrontPos(2) says the relay already holds id 1, so sending resumes at 2, the rest
            // of the split packet.
            var item = queue.Dequeue();
            Assert.Equal(2u, item.TimeKey);
            Assert.Equal(new byte[] { 0xCC }, item.Value.Data);
            Assert.Equal(3u, queue.Dequeue().TimeKey);

            // 160 ms unsent is more than the 100 ms buffer: full, and only what covers 100 ms is kept
            queue.ClearFrontPos();
            // Ids 4 to 7, 40 ms each and all unsent: 160 ms.
            for (int i = 0; i < 4; i++)
                queue.Enqueue(new StreamPacket(new byte[] { 1 }, TimeSpan.FromMilliseconds(40)));
            Assert.True(queue.IsBufferFull);
            queue.GetFirstAndLastID(out first, out last);
            // Only ids 5 to 7, 120 ms, are kept: 6 and 7 alone make 80 ms, short of 100.
            Assert.Equal(new uint[] { 5, 7 }, new[] { first, last });

            // a relay that is ahead (holds 100) gets only new packets, numbered on from its count
            queue.SetFrontPos(101);
            // With the relay at 101 the kept packets are renumbered to end just before it, 98 to
            // 100, and the next new one gets 101.
            queue.GetFirstAndLastID(out first, out last);
            Assert.Equal(new uint[] { 98, 100 }, new[] { first, last });
            queue.Enqueue(new StreamPacket(new byte[] { 2 }, TimeSpan.FromMilliseconds(40)));
            // Only the new packet is sent; 98 to 100 count as held by the relay.
            Assert.Equal(101u, queue.Dequeue().TimeKey);

            // a relay that is behind the held packets gets all of them
            queue.SetFrontPos(10);
            // A front position behind the held packets makes sending start again from 10.
            Assert.Equal(10u, queue.Dequeue().TimeKey);
        }

        /// <summary>
        /// Connects once against a relay that only sends the given reply and reads no packet bytes,
        /// and returns the outcome.
        /// </summary>
        private static ConnectionResult ConnectV2(string reply)
        {
            using (var relay = new Relay(reply, 0, (r, b) => { }))
            {
                var transport = new MediaRelayV2Transport("127.0.0.1", relay.Port, EncryptionParams.None);
                var result = transport.Connect("LIVE", "secret", "video/x-flv", 1, 1, "MP");
                transport.Close();
                return result;
            }
        }

        /// <summary>
        /// Loopback relay: reads the request up to its closing zero byte, sends the reply, then reads
        /// packetBytes bytes.
        /// </summary>
        private class Relay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, read back into Port after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task task;

            public Relay(string reply, int packetBytes, Action<string, byte[]> done)
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                task = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        stream.ReadTimeout = 5000;
                        var request = new MemoryStream();
                        int b;
                        // Reads until the zero byte that ends the request, or end of stream (-1);
                        // the zero itself is not kept.
                        while ((b = stream.ReadByte()) > 0)
                            request.WriteByte((byte)b);
                        byte[] replyBytes = Encoding.UTF8.GetBytes(reply);
                        stream.Write(replyBytes, 0, replyBytes.Length);
                        // With packetBytes 0 nothing is read, for tests that only check the
                        // connect reply.
                        byte[] packet = ProxyRun.ReadBytes(stream, packetBytes);
                        // Runs on the task's thread; tests read the captured values only after
                        // Wait has returned.
                        done(Encoding.UTF8.GetString(request.ToArray()), packet);
                    }
                });
            }

            public int Port { get; private set; }

            public void Wait()
            {
                // Fails the test if the whole exchange takes more than 5 seconds.
                Assert.True(task.Wait(5000));
            }

            public void Dispose()
            {
                // Only stops listening; the task that handles the connection is not awaited here.
                listener.Stop();
            }
        }
    }
}
