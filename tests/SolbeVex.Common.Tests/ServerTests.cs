/*
 * Runs three server types against real local sockets. HttpServer answers from its ClientConnected
 * handler and survives a stop and restart. TcpServer picks its own port and closes connections
 * past MaxConnections, and HttpDataListener raises converted POST bodies. Results that arrive on
 * server threads come back through a BlockingCollection, and each server is stopped in a finally
 * block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolbeVex.Common.Converters;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Server;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class ServerTests
    {
        private class StreamToText : IConverter<Stream, string>
        {
            /// <summary>
            /// Reads the whole body as text with StreamReader's default UTF-8 decoding.
            /// </summary>
            public string Convert(Stream data)
            {
                return new StreamReader(data).ReadToEnd();
            }
        }

        [Fact]
        public void HttpServerAnswersEachRequestFromItsClientConnectedHandler()
        {
            var prefix = "http://127.0.0.1:" + TestHttpSite.FreePort() + "/";
            var server = new HttpServer();
            server.AddConnectionPrefix(prefix);
            server.ClientConnected += (s, e) =>
            {
                // The reply echoes only the request path, so each assertion shows which request
                // this handler answered.
                var body = Encoding.UTF8.GetBytes("pong " + e.EventData.Request.Url.AbsolutePath);
                e.EventData.Response.OutputStream.Write(body, 0, body.Length);
            };
            server.Start();
            try
            {
                using (var client = new WebClient())
                {
                    Assert.Equal("pong /ping", client.DownloadString(prefix + "ping"));
                    Assert.Equal("pong /again", client.DownloadString(prefix + "again"));
                }
            }
            finally
            {
                server.Stop();
            }
            Assert.False(server.IsRunning);

            // Starting again on the same prefix must work after Stop, not only on a fresh
            // instance.
            server.Start();
            try
            {
                using (var client = new WebClient())
                    Assert.Equal("pong /restarted", client.DownloadString(prefix + "restarted"));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TcpServerServesClientsOnThePortItBoundAndClosesThoseOverTheLimit()
        {
            var release = new ManualResetEvent(false);
            // Port 0 lets the system choose a free port, which the server writes back, as the
            // assertion after Start checks.
            var server = new TcpServer { Port = 0, MaxConnections = 1 };
            server.ClientConnected += (s, e) =>
            {
                var stream = e.EventData.GetStream();
                var line = new StreamReader(stream).ReadLine();
                var reply = Encoding.ASCII.GetBytes("echo " + line + "\n");
                stream.Write(reply, 0, reply.Length);
                // Holding the handler keeps the first connection counted against the limit of 1
                // until release is set or 5 seconds pass.
                release.WaitOne(5000);
            };
            server.Start();
            try
            {
                Assert.NotEqual(0, server.Port);
                using (var first = new TcpClient("127.0.0.1", server.Port))
                {
                    var stream = first.GetStream();
                    stream.Write(Encoding.ASCII.GetBytes("hello\n"), 0, 6);
                    Assert.Equal("echo hello", new StreamReader(stream).ReadLine());

                    using (var second = new TcpClient("127.0.0.1", server.Port))
                    {
                        second.ReceiveTimeout = 5000;
                        // TCP accepts the second connection and the server then closes it, so Read
                        // returns 0 for an orderly end; the receive timeout turns a hang into an
                        // exception instead.
                        Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
                    }
                }
            }
            finally
            {
                // Setting release first lets the blocked handler return before Stop runs.
                release.Set();
                server.Stop();
            }
        }

        [Fact]
        public void HttpDataListenerRaisesTheConvertedBodyOfEachPostOnly()
        {
            var prefix = "http://127.0.0.1:" + TestHttpSite.FreePort() + "/cue/";
            var listener = new HttpDataListener<string>(new StreamToText()) { Logger = new NullLogger() };
            listener.AddConnectionPrefix(prefix);
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            listener.DataRecieved += (s, e) => received.Add(e.EventData);
            listener.Start();
            try
            {
                using (var client = new WebClient())
                {
                    // WebClient sends a GET here and a POST for UploadString. Only the POST may
                    // reach DataRecieved, and the empty 200 ms take below confirms that.
                    client.DownloadString(prefix);
                    client.UploadString(prefix, "<cue>1</cue>");
                }

                string data;
                Assert.True(received.TryTake(out data, 5000));
                Assert.Equal("<cue>1</cue>", data);
                Assert.False(received.TryTake(out data, 200));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
