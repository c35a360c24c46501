/*
 * Starts a MediaEncoderController on a given host view after writing its local config into the
 * host's storage, and records each heartbeat status in a blocking queue. On dispose it stops the
 * controller and removes the provisioning download from the bin folder, so the next test downloads
 * afresh.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;

namespace SolbeVex.MediaEncoder.Tests
{
    /// <summary>
    /// The add-in's controller as MediaEncoderServerAddIn runs it, on a host view of the fixture,
    /// with the local config MediaEncoderConfig.xml written first.
    /// </summary>
    internal sealed class Controller : IDisposable
    {
        public readonly MediaEncoderController Encoder;
        /// <summary>
        /// Tests Take from this queue, which blocks until the next heartbeat arrives.
        /// </summary>
        public readonly BlockingCollection<AddInStatus> Heartbeats = new BlockingCollection<AddInStatus>();

        public Controller(HostView host, Fixture fixture, string localConfig)
        {
            File.WriteAllText(Path.Combine(host.Storage, "MediaEncoderConfig.xml"), localConfig);
            // The provisioning download of an earlier run would be read first.
            File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
            Encoder = new MediaEncoderController
            {
                StationManagerSettings = new StationManagerSettings { ServerHostView = host },
                EndpointId = Guid.NewGuid(),
                ServerHostView = host
            };
            // Subscribed before Start so heartbeats from the start on are recorded.
            Encoder.StatusMonitor.Heartbeat += (s, e) => Heartbeats.Add(e.Status);
            Encoder.Logger = fixture.Logger.GetLogger(Encoder);
            Encoder.Start();
        }

        public Core.MountPoint Mount(string name)
        {
            return Encoder.StationList.FindMount(name);
        }

        public void Dispose()
        {
            Encoder.Stop();
            Encoder.ServicesManager.ServiceFinder.Dispose();
            File.Delete(Path.Combine(Fixture.Bin, "MediaEncoder.xml"));
        }

        public static string LocalConfig(int streamingPort, string stations = "")
        {
            // The streaming port is where the mounts connect to stream; tests pass a free port or
            // a listening socket's port.
            return "<VideoEncoderConfig><Stations>" + stations + "</Stations><StreamingIp>127.0.0.1</StreamingIp><StreamingPort>" + streamingPort + "</StreamingPort></VideoEncoderConfig>";
        }
    }
}
