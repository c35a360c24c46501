using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Common.Config;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeVex.StationManager.Core.Tests
{
    /// <summary>
    /// A temp folder, a logger that keeps its messages, a config whose services point at the
    /// provisioning stand-in (bin/ProvisioningServer.exe, started on a free loopback port with the
    /// data files beside it, keeping what it receives in the temp folder) and the station DEMO.
    /// </summary>
    public class Fixture : IDisposable, ILogHandler
    {
        private readonly List<string> messages = new List<string>();
        private Process standIn;

        public Fixture()
        {
            Temp = Path.Combine(Path.GetTempPath(), "smcoretests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Temp, "received"));
            Logger = new InheritedContextLogger();
            Logger.AddLogHandler(this);
            Config = new StationManagerConfig(Logger);
        }

        public string Temp { get; private set; }
        public ILogger Logger { get; private set; }
        public StationManagerConfig Config { get; private set; }
        public string StandInUrl { get; private set; }

        public string[] Messages
        {
            get { lock (messages) return messages.ToArray(); }
        }

        public void HandleLogEvent(LogEvent e)
        {
            lock (messages) messages.Add(e.Message);
        }

        /// <summary>
        /// Starts the stand-in and points the config's services at it, as StationManagerLocal.xml does.
        /// </summary>
        public void StartStandIn(string distFolder = null)
        {
            int port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProvisioningServer.exe");
            string args = exe + " " + port + " --received " + Path.Combine(Temp, "received") + (distFolder == null ? "" : " --dist " + distFolder);
            standIn = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
            standIn.StandardOutput.ReadLine();
            StandInUrl = "http://127.0.0.1:" + port + "/";
            Config.DistFilesUri = new Uri(StandInUrl);
            // The stand-in serves each service on the path of the config's default URI.
            foreach (ServiceConfig service in Config.Services)
                service.ServiceUri = new Uri(Config.DistFilesUri, service.ServiceUri.AbsolutePath);
        }

        /// <summary>
        /// The core's controller on this config, its provisioning store in the temp folder.
        /// </summary>
        public StationManagerController NewHost()
        {
            return new StationManagerController(Config, Guid.NewGuid(),
                new WebConfigStore("ProvisioningConfigStore", new FileWriterWatcher { FilePath = Path.Combine(Temp, "prov.xml") }, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), Logger),
                new SentryAppender("StationManager"));
        }

        public StationConfig AddStation(string name, string password, int id = 0)
        {
            var station = new StationConfig(Logger) { Name = name, Password = password, Active = true, Id = id };
            Config.Stations.Add(station);
            return station;
        }

        /// <summary>
        /// The files the stand-in kept of the given kind ("sysinfo", "notification").
        /// </summary>
        public string[] Received(string kind)
        {
            return Directory.GetFiles(Path.Combine(Temp, "received"), kind + "-*").Select(File.ReadAllText).ToArray();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            for (int i = 0; i < seconds * 20; i++)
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
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (standIn != null)
            {
                standIn.Kill();
                standIn.WaitForExit();
            }
            Directory.Delete(Temp, true);
        }
    }
}
