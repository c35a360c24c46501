/*
 * Runs IcecastStream against a loopback TcpListener that serves as the Icecast server side: it
 * reads the request header lines, answers with a status line and reads the streamed bytes. Data
 * goes into a FifoStream, from which IcecastStream sends blocks of BufferSize bytes. The Stopped
 * event sets a ManualResetEvent that the tests wait on. The tests cover sending and reconnecting,
 * a refused password, and the watchdog for a stream that gets no data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MediaCommon.Streamer;
using MediaCore.Streamer;
using SolbeVex.Common.IO.Streams;
using Xunit;

namespace MediaCore.Tests
{
    /// <summary>
    /// IcecastStream against an Icecast-like SOURCE server on a free loopback port.
    /// </summary>
    public class IcecastStreamTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back from
        /// LocalEndpoint after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly FifoStream input = new FifoStream { ReadTimeout = 100 };
        private readonly IcecastStream icecast;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public IcecastStreamTests()
        {
            listener.Start();
            icecast = new IcecastStream(input)
            {
                BufferSize = 4,
                MountName = "live",
                Password = "pw",
                ServerHost = "127.0.0.1",
                ServerPort = ((IPEndPoint)listener.LocalEndpoint).Port,
                ContentType = "application/flv",
                UserAgent = "ME[test]",
                Timeout = TimeSpan.FromSeconds(10)
            };
            icecast.Stopped += (s, e) => stopped.Set();
        }

        public void Dispose()
        {
            icecast.Dispose();
            listener.Stop();
        }

        [Fact]
        public void StreamsToTheMountWithItsPasswordAndConnectsAgainWhenRestarted()
        {
            icecast.Start();
            using (var source = Accept("200 OK"))
            {
                Assert.Equal("SOURCE /live HTTP/1.1", source.Request[0]);
                // The credentials go out as Basic authorization, with the user name source and the
                // configured password.
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("source:pw")), source.Request);
                Assert.Contains("Content-Type: application/flv", source.Request);

                // With BufferSize 4, nine bytes make two full blocks, so only the first eight
                // reach the server.
                Write(1, 2, 3, 4, 5, 6, 7, 8, 9);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, source.Read(8));
                WaitFor(() => icecast.BytesSent == 8);
                Assert.Equal(ConnectionStatus.Connected, icecast.ConnectionStatus);

                // The server goes away: a later block fails and the stream stops.
                source.Close();
                // Writes keep coming for up to 200 rounds of 50 ms, about ten seconds, because the
                // failure shows only when a block is sent on the closed socket. The loop ends as
                // soon as Stopped fires.
                for (var i = 0; i < 200 && !stopped.WaitOne(50); i++)
                {
                    Write(10, 11, 12, 13);
                }

                Assert.True(stopped.WaitOne(0));
                Assert.Equal(ConnectionStatus.Terminated, icecast.ConnectionStatus);
            }

            // Started again, as the encoder does on Stopped, it sends a new SOURCE request.
            input.Read(new byte[input.Length], 0, (int)input.Length);
            stopped.Reset();
            icecast.Start();
            using (var source = Accept("200 OK"))
            {
                Assert.Equal("SOURCE /live HTTP/1.1", source.Request[0]);
                Write(20, 21, 22, 23);
                Assert.Equal(new byte[] { 20, 21, 22, 23 }, source.Read(4));
            }
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndNothingIsSent()
        {
            icecast.Password = "wrong";
            icecast.Start();
            using (var source = Accept("401 Unauthorized"))
            {
                Assert.True(stopped.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal(ConnectionStatus.CannotConnect, icecast.ConnectionStatus);
                Assert.Equal(0, icecast.BytesSent);
            }
        }

        [Fact]
        public void TheWatchdogStopsAStreamThatGetsNoData()
        {
            // No data is written, so after 500 ms the watchdog stops the stream. A read of 0 bytes
            // on the server side shows that the stream closed its connection.
            icecast.Timeout = TimeSpan.FromMilliseconds(500);
            icecast.Start();
            using (var source = Accept("200 OK"))
            {
                Assert.True(stopped.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.False(icecast.IsRunning);
                Assert.Equal(ConnectionStatus.Terminated, icecast.ConnectionStatus);
                Assert.Equal(0, source.Stream.Read(new byte[1], 0, 1));
            }
        }

        private void Write(params byte[] data)
        {
            input.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Polls up to 100 times every 50 ms, about five seconds, and returns without failing
        /// either way.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits up to ten seconds for IcecastStream to connect. SourceConnection reads the whole
        /// request before the status is answered.
        /// </summary>
        private SourceConnection Accept(string status)
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(TimeSpan.FromSeconds(10)), "no connection");
            var connection = new SourceConnection(accept.Result);
            connection.Answer(status);
            return connection;
        }

        private class SourceConnection : IDisposable
        {
            private readonly TcpClient client;

            public SourceConnection(TcpClient client)
            {
                this.client = client;
                // Reads time out after ten seconds, so a missing request or missing data fails the
                // test instead of hanging it.
                client.ReceiveTimeout = 10000;
                Stream = client.GetStream();
                Request = new List<string>();
                string line;
                // Header lines are collected up to the blank line that ends them. A closed
                // connection also gives an empty line and ends the loop.
                while ((line = ReadLine()).Length > 0)
                {
                    Request.Add(line);
                }
            }

            public NetworkStream Stream { get; private set; }

            public List<string> Request { get; private set; }

            public void Answer(string status)
            {
                var answer = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\n\r\n");
                Stream.Write(answer, 0, answer.Length);
            }

            public byte[] Read(int count)
            {
                var data = new byte[count];
                // A network read may return fewer bytes than asked for, so this loops until count
                // bytes have arrived. A read of 0 means the peer closed the connection.
                for (var read = 0; read < count;)
                {
                    var n = Stream.Read(data, read, count - read);
                    Assert.True(n > 0, "connection closed");
                    read += n;
                }

                return data;
            }

            public void Close()
            {
                client.Close();
            }

            public void Dispose()
            {
                client.Close();
            }

            /// <summary>
            /// Reads one byte at a time so that no bytes after the headers are taken from Stream.
            /// Carriage returns are dropped, and a line ends at a line feed or at end of stream.
            /// </summary>
            private string ReadLine()
            {
                var line = new StringBuilder();
                int b;
                while ((b = Stream.ReadByte()) >= 0 && b != '\n')
                {
                    if (b != '\r')
                    {
                        line.Append((char)b);
                    }
                }

                return line.ToString();
            }
        }
    }
}
