/*
 * Tests Config.GetArgumentMap, which merges a Params file with command-line switches, and
 * RemoteHost, which runs an IService in its own AppDomain. The map tests show several rules.
 * Switch names are matched without regard to case and stored in lower case. Values after a switch
 * belong to it. Command-line entries replace file entries of the same name. A missing file leaves
 * only the command line. In the remote-host test, Listener and DomainService derive from
 * MarshalByRefObject, so the calls and the event cross the domain boundary.
 */
using System;
using System.IO;
using SolbeVex.Common2.Remoting;
using SolbeVex.StationManager.Service.Interface;
using SolbeVex.StationManager.WinService;
using Xunit;

namespace StationManager.WinService.Tests
{
    public class WinServiceStartTests
    {
        [Fact]
        public void ArgumentMapPutsTheCommandLineOverTheFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path,
                "<Config><Params>" +
                "<Param Name=\"noqos\"><Values /></Param>" +
                "<Param Name=\"port\"><Values><Value>1</Value></Values></Param>" +
                "</Params></Config>");
            try
            {
                // "skipped" comes before any switch and gets no key. The later -port 4 doesn't
                // change the "2", "3" taken from -Port, and the file's value 1 is replaced.
                var map = Config.GetArgumentMap(path, new[] { "skipped", "-Port", "2", "3", "-port", "4" });

                Assert.Equal(new[] { "2", "3" }, map["port"]);
                // A file parameter with an empty Values element stays in the map with no values.
                Assert.Empty(map["noqos"]);
                Assert.Equal(2, map.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ArgumentMapWithoutAFileHoldsOnlyTheCommandLine()
        {
            // A path with a fresh GUID, so the file does not exist.
            var map = Config.GetArgumentMap(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), new[] { "-noqos" });

            Assert.Equal(new[] { "noqos" }, map.Keys);
        }

        [Fact]
        public void RemoteHostRunsTheServiceInItsOwnDomainAndUnloadsIt()
        {
            var listener = new Listener();
            var host = new RemoteHost<IService>(typeof(DomainService).Assembly.FullName, typeof(DomainService).FullName);
            // The event is raised inside the other domain, and calling back into this one works
            // because Listener is marshaled by reference.
            host.Instance.OnServiceUpdate += listener.Update;
            host.Instance.Initialize(Guid.Empty, new string[0]);
            host.Instance.Start();

            // The event text carries the other domain's name, which the host's ToString also
            // returns.
            Assert.Equal("from " + host.Instance + "|app", listener.Received);
            Assert.NotEqual(AppDomain.CurrentDomain.FriendlyName, host.Instance.ToString());

            host.Dispose();
            // After Dispose the domain is unloaded, so any call through the proxy throws.
            Assert.Throws<AppDomainUnloadedException>(() => host.Instance.Start());
        }

        public class Listener : MarshalByRefObject
        {
            public string Received;

            public void Update(string decompressedDir, string appDir)
            {
                Received = decompressedDir + "|" + appDir;
            }
        }

        public class DomainService : MarshalByRefObject, IService
        {
            public event ServiceActivityHandler OnServiceActivity;
            public event ServiceUpdateHandler OnServiceUpdate;

            public void Initialize(Guid instanceId, string[] args) { }

            public void Start()
            {
                // The event is raised without a null check, so a handler must be subscribed before
                // Start.
                OnServiceUpdate("from " + AppDomain.CurrentDomain.FriendlyName, "app");
            }

            public void Stop() { }

            public override string ToString()
            {
                return AppDomain.CurrentDomain.FriendlyName;
            }
        }
    }
}
