/*
 * Each test provisions a station whose mounts point at loopback Relay listeners, waits for the
 * mount, and streams into it until a condition on the relay side holds. It then checks the
 * requests the relays received, the proxy log or the router's state. The TLS test creates a
 * self-signed certificate with openssl and trusts it in the user's Mono store, removing it again
 * in a finally block. Run starts an external program and fails the test unless it exits with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SolbeVex.MediaProxy.Core;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// MediaRouter and MultiMrMediaRouter sending a mount's stream to its provisioned relays.
    /// </summary>
    [Collection("Proxy")]
    public class RouterTests
    {
        /// <summary>
        /// Opens an audio/mpeg source on the mount and waits through it until the condition holds,
        /// using the text in the timeout message. Disposing the source at the end means each call
        /// opens a new source connection.
        /// </summary>
        private static void Stream(ProxyRun run, string mount, Func<bool> until)
        {
            using (Source source = run.Source(mount, "audio/mpeg"))
                source.Until(until, mount + " to be relayed");
        }

        [Fact]
        public void V1RelayIsReconnectedAfterItDropsTheConnection()
        {
            // The false flag goes with the mrpv1 protocol set on the mount below; in the TLS test
            // false is likewise paired with mrpv1tls, and those requests start with an HTTP/1.1
            // line.
            using (var relay = new Relay(false))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "MediaRelayProtocol=\"mrpv1\"", relay)));
                run.WaitForMount("DEMO_MP3");
                Stream(run, "DEMO_MP3", () =>
                {
                    // The drop happens only once, after more than 20 packets on the first
                    // connection. The condition then needs a second connection and more than 60
                    // packets in total, so data must keep arriving after the reconnect.
                    if (relay.Packets.Count > 20 && relay.Connections == 1)
                        relay.DropConnections();
                    return relay.Connections == 2 && relay.Packets.Count > 60;
                });
                // The router connects while the source's first packets come in, so the last ID it holds varies.
                Assert.StartsWith("SOURCE /DEMO_MP3 HTTP/1.1\r\nbufferFirstID: 1\r\nbufferLastID: ", relay.Requests[0]);
                // The expected header is the Base64 of the UTF-8 user:password pair that the relay
                // must receive on its first request.
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:demo_mp3-secret")), relay.Requests[0]);
                // The relay held nothing, so the router starts again from the first packet it keeps.
                Assert.Contains("bufferFirstID: 1\r\n", relay.Requests[1]);
                Assert.True(run.Log.Has("Connection error: "));
                // The last packet the relay got must carry the payload ProxyRun.Mp3(1), so the
                // reconnected stream still delivers the source's data.
                Assert.Equal(ProxyRun.Mp3(1), relay.Packets.Last().Value);
            }
        }

        [Fact]
        public void MountIsDownWhileItsRelayIsGone()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay)));
                MountPoint mount = run.WaitForMount("DEMO_MP3");
                using (Source source = run.Source("DEMO_MP3", "audio/mpeg"))
                {
                    // Waiting for both an up mount and relayed packets first makes the later check
                    // a real up-to-down change.
                    source.Until(() => mount.IsUp && relay.Packets.Count > 0, "DEMO_MP3 to be relayed");
                    // The relay stops listening and drops the proxy: sending fails and reconnecting too.
                    relay.Dispose();
                    source.Until(() => !mount.IsUp, "DEMO_MP3 to go down");
                }
            }
        }

        [Fact]
        public void MainModeGoesBackToThePrimaryRelayWhileStickyModeStays()
        {
            // Nothing listens on these free ports yet, so each mount first fails on its primary
            // and falls back to its secondary relay.
            int primaryPort = ProxyRun.FreePort(), stickyPrimaryPort = ProxyRun.FreePort();
            using (var secondary = new Relay(true))
            using (var stickySecondary = new Relay(true))
            using (var run = new ProxyRun())
            {
                // The primaries are down at first.
                run.Provision(ProxyRun.Station("DEMO", 101,
                    ProxyRun.Mount("DEMO_MAIN", 1002, "MP3", "icecast", "", primaryPort, secondary.Port) +
                    ProxyRun.Mount("DEMO_STICKY", 1003, "MP3", "icecast", "ReconnectionMethod=\"sticky\"", stickyPrimaryPort, stickySecondary.Port)));
                MountPoint main = run.WaitForMount("DEMO_MAIN");
                run.WaitForMount("DEMO_STICKY");
                Stream(run, "DEMO_MAIN", () => secondary.Packets.Count > 0);
                Stream(run, "DEMO_STICKY", () => stickySecondary.Packets.Count > 0);
                // Relays now start on the primary ports while the secondaries keep running.
                using (var primary = new Relay(true, port: primaryPort))
                using (var stickyPrimary = new Relay(true, port: stickyPrimaryPort))
                {
                    // In the default mode the router moves back to the primary once it accepts,
                    // and the log records the timer finding the higher relay free.
                    Stream(run, "DEMO_MAIN", () => primary.Packets.Count > 0);
                    Assert.Equal("127.0.0.1:" + primaryPort, main.Router.CurrentMediaRelayInfo);
                    Assert.True(run.Log.Has("Timer: Found free higher MR: 127.0.0.1:" + primaryPort));

                    // The sticky mount keeps sending to its secondary past 40 packets without ever
                    // connecting to its primary.
                    Stream(run, "DEMO_STICKY", () => stickySecondary.Packets.Count > 40);
                    Assert.Equal(0, stickyPrimary.Connections);
                }
            }
        }

        [Fact]
        public void TlsTransportsSpeakOverSslStream()
        {
            // A fresh GUID-named temp folder keeps the key and certificate files of parallel or
            // repeated runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "mptests-tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The proxy checks the relay's certificate like any client: for the test the relay's
            // self-signed one is trusted in this user's Mono store while it runs.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=127.0.0.1", folder);
            // Packs the key and certificate into cert.pfx with password x, which X509Certificate2
            // loads below.
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", folder);
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            // The file is named after openssl's subject hash plus ".0", the name the Trust folder
            // is looked up by.
            string trusted = Path.Combine(trust, Run("openssl", "x509 -hash -noout -in cert.pem", folder).Trim() + ".0");
            Directory.CreateDirectory(trust);
            File.Copy(Path.Combine(folder, "cert.pem"), trusted, true);
            try
            {
                var certificate = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "x");
                using (var v1 = new Relay(false, certificate))
                using (var v2 = new Relay(true, certificate))
                using (var run = new ProxyRun())
                {
                    run.Provision(ProxyRun.Station("DEMO", 101,
                        ProxyRun.Mount("DEMO_V1", 1002, "MP3", "icecast", "MediaRelayProtocol=\"mrpv1tls\"", v1) +
                        ProxyRun.Mount("DEMO_V2", 1003, "MP3", "icecast", "MediaRelayProtocol=\"mrpv2tls\"", v2)));
                    run.WaitForMount("DEMO_V1");
                    run.WaitForMount("DEMO_V2");
                    Stream(run, "DEMO_V1", () => v1.Packets.Count > 5);
                    Stream(run, "DEMO_V2", () => v2.Packets.Count > 5);
                    Assert.StartsWith("SOURCE /DEMO_V1 HTTP/1.1\r\n", v1.Requests[0]);
                    Assert.StartsWith("SOURCE /DEMO_V2 MR/2.0\r\n", v2.Requests[0]);
                }
            }
            finally
            {
                // Runs even when a step fails, so the trusted certificate never outlives the test.
                File.Delete(trusted);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RelayConnectionErrorsMakeTheProbeAskThePublicServers()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                run.Provision(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay)));
                run.WaitForMount("DEMO_MP3");
                Stream(run, "DEMO_MP3", () =>
                {
                    // Every check drops the relay's connections again, so sending keeps failing
                    // until the log shows the Internet check.
                    relay.DropConnections();
                    return run.Log.Has("Verifying MediaProxy has access to a valid Internet connection");
                });
                // The probe must have fetched "/" from the loopback web server, which answers
                // NotFound as the next log line shows.
                Assert.Contains("/", run.Web.Seen("/"));
                run.Log.WaitFor("HTTP GET Query result for http://127.0.0.1:" + run.Web.Port + "/ : NotFound");
                // The relay traceroute is logged later, so this wait gets a longer limit of 30.
                run.Log.WaitFor("Tracert MR 127.0.0.1:", 30);
            }
        }

        private static string Run(string program, string arguments, string folder)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot block the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Any non-zero exit fails the test before its output is used.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
