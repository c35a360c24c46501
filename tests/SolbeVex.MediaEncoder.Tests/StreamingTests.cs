/*
 * Streams the DEMO_AAC mount to a local TcpListener. The test reads the Icecast SOURCE request,
 * answers 200 and expects FLV data, then checks the mount's device, connection state and
 * heartbeat. It then adds the ROCK station to the host and raises StationsChanged. ROCK_VIDEO is
 * expected to take default devices, fail on its H.264 track and turn the heartbeat to Error.
 * ReadRequest reads the request header byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DirectShowLib;
using DirectShowLib.StandIn;
using MediaCommon.Streamer;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using Xunit;

namespace SolbeVex.MediaEncoder.Tests
{
    [Collection("MediaEncoder")]
    public class StreamingTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(15);
        private readonly Fixture fixture;

        public StreamingTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StreamsEachMountFromItsDeviceToIcecastAndAnH264MountFailsAtTheLicenceCheck()
        {
            fixture.WriteStations(Fixture.Stations);
            // A static setting, so the 200 ms QoS interval stays in place for later tests.
            GlobalConfig.QosIntervalMs = 200;
            // Registers an extra audio input device, removed again in finally.
            var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
            var icecast = new TcpListener(IPAddress.Loopback, 0);
            icecast.Start();
            var host = fixture.NewHost(new StationInfo("DEMO", "demo-pass"));
            // Names the new device as DEMO's default audio device in the local config.
            var stations = "<Station Id='DEMO' AudioDeviceId='" + lineIn.Id + "' />";
            try
            {
                // The listener's port is the streaming port, so the mounts connect to it.
                using (var controller = new Controller(host, fixture, Controller.LocalConfig(((IPEndPoint)icecast.LocalEndpoint).Port, stations)))
                {
                    // DEMO_AAC takes its station's default device and streams over Icecast SOURCE.
                    var accept = icecast.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(wait), "no SOURCE connection");
                    using (var source = accept.Result)
                    {
                        var request = ReadRequest(source.GetStream());
                        Assert.Equal("SOURCE /DEMO_AAC HTTP/1.1", request[0]);
                        // The Basic credentials are source and the mount password from the
                        // stations document.
                        Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("source:demo-source")), request);
                        var ok = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
                        source.GetStream().Write(ok, 0, ok.Length);
                        var flv = new byte[3];
                        source.ReceiveTimeout = 10000;
                        // Waits up to 10 seconds for the first bytes; an FLV stream starts with
                        // the letters FLV.
                        Assert.Equal(3, source.GetStream().Read(flv, 0, 3));
                        Assert.Equal("FLV", Encoding.ASCII.GetString(flv));

                        var demo = controller.Mount("DEMO_AAC");
                        Assert.Equal("Stand-in Line In", demo.AudioDevice.Name);
                        Assert.True(Fixture.WaitFor(() => demo.ConnectionStatus == ConnectionStatus.Connected && demo.IsStreaming));
                        Assert.False(demo.ErrorOccured);
                        AddInStatus status;
                        // Drains the queued heartbeats and drops one more, so the one asserted is
                        // produced after the mount was seen streaming.
                        while (controller.Heartbeats.TryTake(out status))
                        {
                        }
                        controller.Heartbeats.Take();
                        Assert.Equal(AddInStatus.Healthy, controller.Heartbeats.Take());

                        // A new station of the host is fetched at once; with no device configured
                        // its mount takes the managers' defaults, and the H.264 track is refused.
                        host.Stations = new[] { new StationInfo("DEMO", "demo-pass"), new StationInfo("ROCK", "rock-pass") };
                        host.RaiseStationsChanged();
                        Assert.True(Fixture.WaitFor(() => controller.Mount("ROCK_VIDEO") != null && controller.Mount("ROCK_VIDEO").ErrorOccured));
                        var rock = controller.Mount("ROCK_VIDEO");
                        Assert.Equal("Stand-in Sound Card", rock.AudioDevice.Name);
                        Assert.Equal("Stand-in Camera", rock.VideoDevice.Name);
                        Assert.Contains(fixture.Messages, m => m.StartsWith("Failed building encoding graph") && m.Contains("The LEAD H.264 encoder module is locked"));
                        // Each poll takes the next heartbeat, blocking until one comes, until an
                        // Error status shows.
                        Assert.True(Fixture.WaitFor(() => controller.Heartbeats.Take() == AddInStatus.Error));
                    }
                }
            }
            finally
            {
                icecast.Stop();
                StandInDevices.Remove(lineIn);
            }
        }

        private static List<string> ReadRequest(NetworkStream stream)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            int b;
            // Reading one byte at a time stops at the blank line without consuming anything after
            // it; \r is dropped so CRLF and LF both end a line, and the end of the stream ends
            // reading.
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    if (line.Length == 0)
                        break;
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else if (b != '\r')
                {
                    // Each byte becomes one char, which suits ASCII header lines.
                    line.Append((char)b);
                }
            }
            return lines;
        }
    }
}
