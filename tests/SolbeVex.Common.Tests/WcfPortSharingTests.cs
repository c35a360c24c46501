using System;
using System.Collections.Concurrent;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using Xunit;

namespace SolbeVex.Common.Tests
{
    /// <summary>
    /// Two hosts on the code's fixed port 31312, as the Station Manager core and its add-ins open
    /// them: this test needs that port free of other processes. It runs apart from WcfTests: under Mono a
    /// client channel whose open fails after connecting stays "Opening" for good, so WcfTests' client
    /// that starts before its service must not find this test's listener on the port.
    /// </summary>
    [Collection("net.tcp port 31312")]
    public class WcfPortSharingTests
    {
        [Fact]
        public void TwoServiceHostsShareTheNetTcpPort()
        {
            var instanceId = Guid.NewGuid();
            var settings = WcfTests.Settings(instanceId);
            var service = new LoggerService();
            var finder = new WcfServiceFinder();
            var collector = new WcfTests.Collector();
            var loggerClient = new LoggerClientService { LogHandler = collector };
            var finderClient = new ClientWcfServiceFinder();
            var notices = new BlockingCollection<string>();
            finderClient.ServiceAdded += (s, e) => notices.Add(e.Type + ":" + e.Path);
            try
            {
                service.AddEndpointId(instanceId);
                service.StartServiceHost();
                finder.AddEndpointId(instanceId);
                finder.StartServiceHost();
                loggerClient.StartUp(settings, CommonServiceNames.LoggerService);
                finderClient.StartUp(settings, CommonServiceNames.ServiceFinder);

                service.HandleLogEvent(new LogEvent("shared port", LogMessageType.Info, null, null, DateTime.Now, null, 1, 1, 1));
                finder.AddService("StationService", "Radio1");

                LogEvent received;
                Assert.True(collector.Events.TryTake(out received, TimeSpan.FromSeconds(10)));
                Assert.Equal("shared port", received.Message);
                string notice;
                Assert.True(notices.TryTake(out notice, TimeSpan.FromSeconds(10)));
                Assert.Equal("StationService:Radio1", notice);
            }
            finally
            {
                loggerClient.Dispose();
                finderClient.Dispose();
                finder.Dispose();
                service.Dispose();
            }
        }
    }
}
