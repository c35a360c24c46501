/*
 * Drives MediaProxyCore through the ServerAddInBase view that its host uses, and checks the
 * heartbeats it raises. The first test initializes the add-in with a package URI on the ProxyRun
 * web site and starts it. It then checks the announced client add-ins, the heartbeat, the log
 * relayed over WCF, the settings written back to the host, and the log file headers after Stop.
 * The second test occupies the stream and HTTP ports before the proxy starts, then frees them and
 * expects the heartbeat to bring the listeners back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaProxy.Config;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// The add-in as the host drives it, and the controller's heartbeat.
    /// </summary>
    [Collection("Proxy")]
    public class AddInTests
    {
        [Fact]
        public void AddInStartsLogsAnnouncesItsClientAddInsAndHeartbeats()
        {
            using (var relay = new Relay(true))
            using (var run = new ProxyRun())
            {
                var core = new MediaProxyCore();
                // Handlers are attached through the base view, as the host sees the add-in.
                ServerAddInBase view = core;
                var added = new List<ClientAddInInfo>();
                var removed = new List<ClientAddInInfo>();
                var beats = new List<AddInStatus>();
                var states = new List<string>();
                view.ClientAddInAdded += (s, e) => added.Add(e.ClientAddIn);
                view.ClientAddInRemoved += (s, e) => removed.Add(e.ClientAddIn);
                view.Heartbeat += (s, e) => { lock (beats) beats.Add(e.Status); };
                view.MountsStateHasChanged += (s, e) => { lock (states) states.Add(e.NumberOfStreamingMounts + "/" + e.TotalNumberOfMounts); };
                // The file name carries the current day in yyyy-MM-dd form, so it names the log
                // written during this run.
                string logFile = Path.Combine(AssemblyHelper.GetBaseDirectory(), "logfiles", "MP-Log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");

                // The version segment 4.4.12 of this URI reappears as the Version of the announced
                // client add-ins, and their PackageUri values sit in the same folder.
                view.Initialize(run.Host, Guid.NewGuid(), new Uri(run.Web.Url + "distfiles/mediaproxy/4.4.12/MediaProxy.alredor.gz"));
                // The interval is shortened after Initialize and before Start, so that heartbeats
                // arrive well within the waits below.
                LocalConfigManager.Instance.CurrentConfig.HeartbeatInterval = 200;
                view.Start();
                try
                {
                    // The list checks both the content and the order of the two client add-ins,
                    // with each one's user groups joined by commas.
                    Assert.Equal(new[] { "MediaProxy 4.4.12 ALREDOR-Client-Administrators,ALREDOR-Client-Users " + run.Web.Url + "distfiles/mediaproxy/4.4.12/MediaProxyUI.alredor.gz",
                                         "Profanity 4.4.12 ALREDOR-Client-Screeners " + run.Web.Url + "distfiles/mediaproxy/4.4.12/ProfanityUI.alredor.gz" },
                        added.Select(a => a.Name + " " + a.Version + " " + string.Join(",", a.UserGroups) + " " + a.PackageUri));
                    ProxyRun.WaitFor(() => { lock (beats) return beats.Count > 0; }, "a heartbeat");

                    // The log service of the announced endpoint passes the add-in's log on. It is
                    // reached at its own listening address, as 31312 may belong to another process.
                    var events = new List<string>();
                    // The log service is a private field, so reflection is used to reach its
                    // ServiceHost.
                    var logService = (LoggerService)typeof(MediaProxyCore).GetField("logService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core);
                    // Exactly one endpoint must be the server base URL for the first announced
                    // add-in's Id, followed by "LoggerService".
                    ServiceEndpoint endpoint = logService.ServiceHost.Description.Endpoints
                        .Single(e => e.Address.Uri.ToString() == WcfCommonSettings.ServerBaseUrl(added[0].Id) + "LoggerService");
                    var factory = new DuplexChannelFactory<ILoggerService>(new InstanceContext(new LogCallback(events)), WcfCommonSettings.NetTcpBinding(), endpoint.Address);
                    // The channel keeps the endpoint's logical Address but connects through its
                    // ListenUri.
                    ILoggerService client = factory.CreateChannel(endpoint.Address, endpoint.ListenUri);
                    client.Open();
                    try
                    {
                        // The provisioning has one station, DEMO, with one mount on the relay.
                        // RaiseStationsChanged makes the add-in apply it, and "0/1" means none of
                        // the one mount is streaming.
                        run.Provisioning = ProxyRun.Config(ProxyRun.Station("DEMO", 101, ProxyRun.Mount("DEMO_MP3", 1002, "MP3", "icecast", "", relay)));
                        run.Host.RaiseStationsChanged();
                        ProxyRun.WaitFor(() => { lock (states) return states.Contains("0/1"); }, "the mounts state");
                        ProxyRun.WaitFor(() => { lock (events) return events.Any(e => e.Contains("Adding station : DEMO")); }, "the log over WCF");
                    }
                    finally
                    {
                        client.Close();
                        factory.Close();
                    }
                    // After start, the add-in writes these service URLs into the host settings.
                    // Both use localhost and the run's HTTP port.
                    Assert.Equal("http://localhost:" + run.HttpPort + "/status/", run.Host.Settings["statusService"]);
                    Assert.Equal("http://localhost:" + run.HttpPort + "/stwcue/metadata/", run.Host.Settings["stwcueService"]);
                    // A started mount that streams nothing yet is a problem of the add-in.
                    ProxyRun.WaitFor(() => { lock (beats) return beats.Last() == AddInStatus.HasProblems; }, "a HasProblems heartbeat");
                }
                finally
                {
                    view.Stop();
                }
                // Stop removes the client add-ins in the reverse order of their announcement.
                Assert.Equal(added, removed.AsEnumerable().Reverse());
                // The log file is written on the appender's own thread, after Stop returns.
                ProxyRun.WaitFor(() => File.ReadAllText(logFile).Contains("<MediaProxy Terminated (4.4.12.1 Build"), "the terminated header");
                // The Started header is written earlier into the same file, so it is present once
                // the Terminated header has appeared.
                Assert.Contains("<MediaProxy Started (4.4.12.1 Build", File.ReadAllText(logFile));
            }
        }

        [Fact]
        public void HeartbeatRestartsADeadStreamServerOrCueListener()
        {
            using (var run = new ProxyRun())
            {
                // Both ports are taken when the proxy starts, so its listeners die at once.
                var stream = new TcpListener(IPAddress.Any, run.StreamPort);
                // Both sockets bind IPAddress.Any on the proxy's ports before run.Start, so both
                // of the proxy's binds fail.
                var http = new TcpListener(IPAddress.Any, run.HttpPort);
                stream.Start();
                http.Start();
                var beats = new List<AddInStatus>();
                run.Start();
                // The test asks for at least two NeedsAttention beats, which shows the listeners
                // stay down across beats while the ports are held.
                run.Controller.Heartbeat += (s, e) => { lock (beats) beats.Add(e.Status); };
                ProxyRun.WaitFor(() => { lock (beats) return beats.Count(b => b == AddInStatus.NeedsAttention) >= 2; }, "NeedsAttention heartbeats");
                Assert.True(run.Log.Has("An application is using the same TCP port as the Media Proxy (Port: " + run.StreamPort + ")"));
                Assert.True(run.Log.Has("Insufficient rights or port already in use (" + run.HttpPort + ")"));

                // Releasing the ports lets the next heartbeat restart both listeners, which it
                // reports as Healthy.
                stream.Stop();
                http.Stop();
                ProxyRun.WaitFor(() => { lock (beats) return beats.Last() == AddInStatus.Healthy; }, "a Healthy heartbeat");
                using (var client = ProxyRun.Connect(run.StreamPort))
                {
                    // A HEARTBEAT request on the restarted stream port must be answered with an
                    // XML document.
                    ProxyRun.Send(client.GetStream(), "GET /HEARTBEAT DEMO\r\n\r\n");
                    Assert.StartsWith("<?xml", ProxyRun.ReadLine(client.GetStream()));
                }
            }
        }

        /// <summary>
        /// This is the duplex callback for the logger channel. Messages arrive on WCF threads while
        /// the test reads the list under the same lock.
        /// </summary>
        private class LogCallback : ILoggerServiceCallback
        {
            private readonly List<string> events;

            public LogCallback(List<string> events)
            {
                this.events = events;
            }

            public void SendLogEvent(LogEvent e)
            {
                lock (events)
                    events.Add(e.Message);
            }
        }
    }
}
