/*
 * Sets up what every test in the MediaEncoder collection shares. xunit builds one Fixture for the
 * collection and, with parallelization off, runs its tests one at a time. Before any test,
 * ResolveAddIn makes a temp folder, copies the add-in files into it and resolves the add-in
 * assembly from that copy. The constructor then checks that net.tcp port 31312 is free, writes the
 * default stations document and starts ProvisioningServer.exe under mono. NewHost gives each test
 * a host view pointing at that process, and Dispose kills the process and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognizes ModuleInitializerAttribute by its full name, so this declaration
    /// lets [ModuleInitializer] on ResolveAddIn take effect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace SolbeVex.MediaEncoder.Tests
{
    /// <summary>
    /// Test classes marked [Collection("MediaEncoder")] get this same Fixture instance through
    /// their constructors.
    /// </summary>
    [CollectionDefinition("MediaEncoder")]
    public class MediaEncoderCollection : ICollectionFixture<Fixture>
    {
    }

    /// <summary>
    /// A temp folder; the add-in assembly, loaded from a copy in &lt;temp&gt;/AddIns/MediaEncoder-4.4.9/
    /// (so the files it reads two folders up are the temp folder's); a logger that keeps its
    /// messages; the provisioning stand-in (bin/ProvisioningServer.exe) on a free loopback port,
    /// answering from &lt;temp&gt;/data/stations.xml and keeping what it receives in &lt;temp&gt;/received.
    /// </summary>
    public class Fixture : IDisposable, ILogHandler
    {
        /// <summary>
        /// Default provisioning document: DEMO with one AAC mount and ROCK with an HE-AAC audio and
        /// H.264 video mount, with all audio-level alerts, normalization and injection off.
        /// </summary>
        public const string Stations = @"<stations>
  <station name='DEMO' password='demo-pass' id='101' enabled='true'>
    <volume-normalization enabled='false' method='' level='0' />
    <mount name='DEMO_AAC' id='1001' enabled='true' password='demo-source' format='FLV'>
      <encoder description='DEMO AAC'>
        <audio-track track-number='1' codec='AACLC' bitrate='64000' sampling='44100' channels='2' />
        <audio-level deadair-enable='false' deadair-power='0.001' lowlevel-enable='false' lowlevel-power='0.01' clipping-enable='false' clipping-power='0.99' alert-timeout='30' injection-enable='false' injection-samples-perpacket='1024' injection-packet-ms='100' />
      </encoder>
    </mount>
  </station>
  <station name='ROCK' password='rock-pass' id='102' enabled='true'>
    <mount name='ROCK_VIDEO' id='2001' enabled='true' password='rock-source' format='FLV'>
      <encoder description='ROCK video'>
        <audio-track track-number='1' codec='HEAACV1' bitrate='48000' sampling='44100' channels='2' />
        <video-track track-number='2' codec='H264BASE' bitrate='500000' framerate='25' width='640' height='360' aspect-ratio='16:9' keyframe-interval='50' />
        <audio-level deadair-enable='false' deadair-power='0.001' lowlevel-enable='false' lowlevel-power='0.01' clipping-enable='false' clipping-power='0.99' alert-timeout='30' injection-enable='false' injection-samples-perpacket='1024' injection-packet-ms='100' />
      </encoder>
    </mount>
  </station>
</stations>";

        private readonly List<string> messages = new List<string>();
        private readonly Process standIn;
        /// <summary>
        /// Set by ResolveAddIn before the constructor runs; the constructor copies it into Temp.
        /// </summary>
        private static string temp;
        private static string addInCopy;

        public Fixture()
        {
            // The encoder's WCF services take net.tcp port 31312 (WcfCommonSettings); held by another
            // process, the add-in's start would fail, and its failure ends the process.
            var probe = new TcpListener(IPAddress.Any, 31312);
            try
            {
                probe.Start();
            }
            catch (SocketException e)
            {
                // The add-in copy already lies in temp, so the folder is removed before the
                // failure is reported.
                Directory.Delete(temp, true);
                throw new InvalidOperationException("Port 31312 is held by another process", e);
            }
            finally
            {
                // Stops the probe in every case so the port is free again for the encoder.
                probe.Stop();
            }

            Temp = temp;
            Directory.CreateDirectory(Path.Combine(Temp, "received"));
            Directory.CreateDirectory(Path.Combine(Temp, "data"));
            // Every test starts from the default stations; tests that need others rewrite the
            // file.
            WriteStations(Stations);

            Logger = new InheritedContextLogger();
            Logger.AddLogHandler(this);

            var port = FreePort();
            // The process gets its port, the folder it answers from and the folder it writes
            // received files to.
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "ProvisioningServer.exe") + " " + port +
                " --data " + Path.Combine(Temp, "data") + " --received " + Path.Combine(Temp, "received")) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process writes its first line, which is taken as the sign that it
            // is listening; reading it needs RedirectStandardOutput.
            standIn.StandardOutput.ReadLine();
            StandInUrl = "http://127.0.0.1:" + port + "/";
        }

        public static string Bin
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string Temp { get; private set; }

        public ILogger Logger { get; private set; }

        public string StandInUrl { get; private set; }

        /// <summary>
        /// The messages logged, each followed by its exception on a new line if it has one.
        /// </summary>
        public string[] Messages
        {
            // Returns a copy so callers can search it while logging goes on.
            get { lock (messages) return messages.ToArray(); }
        }

        public void HandleLogEvent(LogEvent e)
        {
            // Locked because log events can arrive from the encoder's own threads while a test
            // reads Messages.
            lock (messages) messages.Add(e.ExceptionText == null ? e.Message : e.Message + "\n" + e.ExceptionText);
        }

        public void WriteStations(string xml)
        {
            File.WriteAllText(Path.Combine(Temp, "data", "stations.xml"), xml);
        }

        /// <summary>
        /// The files the stand-in kept of the given kind ("notification").
        /// </summary>
        public string[] Received(string kind)
        {
            // Reads in full each file named kind-* in the received folder; tests pick files by
            // content, not by order.
            return Directory.GetFiles(Path.Combine(Temp, "received"), kind + "-*").Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// A host view whose services are the stand-in's and whose storage is a new temp folder.
        /// </summary>
        public HostView NewHost(params StationInfo[] stations)
        {
            // A fresh storage folder per host keeps each test's local config apart.
            var host = new HostView { Storage = Path.Combine(Temp, Guid.NewGuid().ToString("N")), Stations = stations };
            Directory.CreateDirectory(host.Storage);
            host.Endpoints["mediaencoder"] = StandInUrl + "api/mediaencoder";
            host.Endpoints["notification"] = StandInUrl + "services/1.0/notificationManager";
            return host;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 50 ms: 15 seconds give 300 tries, then one last check, so a condition
            // that turns true during the final sleep still counts; seconds of 0 checks once.
            for (var i = 0; i < seconds * 20; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the caller.
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waits for the process to exit so that it no longer holds its files in temp when the
            // folder is deleted.
            standIn.Kill();
            standIn.WaitForExit();
            Directory.Delete(Temp, true);
        }

        /// <summary>
        /// Runs when this assembly is loaded, before xunit looks at its tests.
        /// </summary>
        [ModuleInitializer]
        internal static void ResolveAddIn()
        {
            temp = Path.Combine(Path.GetTempPath(), "metests-" + Guid.NewGuid().ToString("N"));
            var copyFolder = Path.Combine(temp, "AddIns", "MediaEncoder-4.4.9");
            Directory.CreateDirectory(copyFolder);
            // Copies every file of the add-in folder, so its dependencies sit beside the copied
            // assembly.
            foreach (var file in Directory.GetFiles(Path.Combine(Bin, "AddIns", "MediaEncoder-4.4.9")))
                File.Copy(file, Path.Combine(copyFolder, Path.GetFileName(file)));
            addInCopy = Path.Combine(copyFolder, "SolbeVex.MediaEncoder.dll");
            // Only requests for SolbeVex.MediaEncoder are answered, from the copy; returning null
            // leaves other names to the rest of assembly resolution.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == "SolbeVex.MediaEncoder" ? Assembly.LoadFrom(addInCopy) : null;
        }
    }

    /// <summary>
    /// What the Station Manager shows an add-in of itself.
    /// </summary>
    public class HostView : ServerHostView
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly Dictionary<string, string> Endpoints = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public string Storage;
        public StationInfo[] Stations;

        /// <summary>
        /// Starts with an empty handler so RaiseStationsChanged works with no subscriber.
        /// </summary>
        public override event EventHandler<EventArgs> StationsChanged = delegate { };

        public override Guid HostId
        {
            get { return Id; }
        }

        public override string StorageDirectory
        {
            get { return Storage; }
        }

        public override string GetSetting(string addInName, string settingName)
        {
            string value;
            // Keys are addInName/settingName; a missing key gives null.
            Settings.TryGetValue(addInName + "/" + settingName, out value);
            return value;
        }

        public override void SaveSetting(string settingName, string value)
        {
            // Stored under settingName as given, with no add-in prefix.
            Settings[settingName] = value;
        }

        public override IEnumerable<StationInfo> GetStations()
        {
            return Stations;
        }

        public override string GetServiceEndpoint(string serviceName)
        {
            // Throws KeyNotFoundException for a service that neither NewHost nor a test has set.
            return Endpoints[serviceName];
        }

        public void RaiseStationsChanged()
        {
            StationsChanged(this, EventArgs.Empty);
        }
    }
}
