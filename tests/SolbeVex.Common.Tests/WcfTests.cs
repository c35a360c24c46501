/*
 * Tests the WCF layer over net.tcp. ErrorHandlerHelper must see service exceptions while the
 * client still gets their fault detail. LoggerService must push log events to a
 * LoggerClientService, and WcfServiceFinder must announce added and removed services. A client
 * started before its service must connect once the host opens. Events arrive on WCF threads, so
 * they are queued in BlockingCollections and awaited with timeouts, and every host or client is
 * disposed or aborted in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Attributes;
using SolbeVex.Common.Wcf.Helpers;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Services.Logging;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;
using Xunit;

namespace SolbeVex.Common.Tests
{
    /// <summary>
    /// The services listen where the code puts them, net.tcp port 31312 under a fresh instance id;
    /// the tests of this class run one after another, each host closed before the next opens.
    /// </summary>
    [Collection("net.tcp port 31312")]
    public class WcfTests
    {
        /// <summary>
        /// Queues each received log event so a test can wait for it from its own thread.
        /// </summary>
        internal class Collector : ILogHandler
        {
            public readonly BlockingCollection<LogEvent> Events = new BlockingCollection<LogEvent>();

            public void HandleLogEvent(LogEvent e)
            {
                Events.Add(e);
            }
        }

        /// <summary>
        /// The LoggerService, counting the opens and heartbeats it gets.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class CountingLoggerService : LoggerService, ILoggerService
        {
            /// <summary>
            /// ConcurrencyMode.Multiple lets calls update these counters at the same time, hence
            /// the Interlocked increments.
            /// </summary>
            public int Opens;
            public int Pulses;

            /// <summary>
            /// Listing ILoggerService again on this class maps the contract's Open and CheckPulse
            /// to these new methods, so calls through the contract reach them instead of the base
            /// ones.
            /// </summary>
            public new void Open()
            {
                Interlocked.Increment(ref Opens);
                base.Open();
            }

            public new void CheckPulse()
            {
                // The heartbeat is only counted; the base CheckPulse is not called.
                Interlocked.Increment(ref Pulses);
            }
        }

        [ServiceContract]
        public interface IFailing
        {
            [OperationContract]
            void Fail();
        }

        [ErrorHandlerBehavior]
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class FailingService : IFailing
        {
            public void Fail()
            {
                throw new InvalidOperationException("no station");
            }
        }

        internal static WcfClientSettings Settings(Guid instanceId)
        {
            return new WcfClientSettings { Host = "127.0.0.1", InstanceId = instanceId };
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, and returns silently on timeout,
            // so callers assert the condition afterwards.
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
        }

        [Fact]
        public void ServiceErrorsReachErrorHandlerHelperAndTheClientGetsTheirDetail()
        {
            // This host takes a free port of its own, apart from the services on the shared port.
            var address = "net.tcp://127.0.0.1:" + TestHttpSite.FreePort() + "/Failing";

            var errors = new BlockingCollection<string>();
            EventHandler<Events.EventArgs<Exception>> onError = (s, e) => errors.Add(s + ": " + e.EventData.Message);
            // OnError is static, so the handler is removed in finally to keep later tests from
            // feeding this collection.
            ErrorHandlerHelper.OnError += onError;
            var host = new ServiceHost<FailingService>(new FailingService());
            host.AddServiceEndpoint(typeof(IFailing), WcfCommonSettings.NetTcpBinding(), address);
            // With exception detail included, the client sees the original message through
            // FaultException<ExceptionDetail>.
            host.IncludeExceptionDetailInFaults = true;
            host.Open();
            var factory = new ChannelFactory<IFailing>(WcfCommonSettings.NetTcpBinding(), address);
            try
            {
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => factory.CreateChannel().Fail());
                Assert.Equal("no station", fault.Detail.Message);

                string error;
                Assert.True(errors.TryTake(out error, TimeSpan.FromSeconds(10)));
                // The sender's text matches the service type's full name, and the message is the
                // exception's own.
                Assert.Equal(typeof(FailingService) + ": no station", error);
            }
            finally
            {
                ErrorHandlerHelper.OnError -= onError;
                // Abort never throws, so cleanup cannot hide a failed assertion behind a faulted
                // channel.
                factory.Abort();
                host.Abort();
            }
        }

        [Fact]
        public void LoggerServicePushesLogEventsToItsClients()
        {
            var instanceId = Guid.NewGuid();
            var service = new LoggerService();
            service.AddEndpointId(instanceId);
            service.StartServiceHost();
            var collector = new Collector();
            var client = new LoggerClientService { LogHandler = collector };
            try
            {
                client.StartUp(Settings(instanceId), CommonServiceNames.LoggerService);

                var logger = new InheritedContextLogger();
                logger.AddLogHandler(service);
                // The {0} placeholder is filled with "busy", and the name passed to GetLogger
                // arrives in the event's Context under "Name".
                logger.GetLogger("MountPoint", "live").LogMessage("Connection refused - {0}", LogMessageType.WARNING, "busy");

                LogEvent received;
                Assert.True(collector.Events.TryTake(out received, TimeSpan.FromSeconds(10)));
                Assert.Equal("Connection refused - busy", received.Message);
                Assert.Equal(LogMessageType.Warning, received.MessageType);
                Assert.Equal("live", received.Context["Name"]);
            }
            finally
            {
                client.Dispose();
                service.Dispose();
            }
        }

        [Fact]
        public void ServiceFinderTellsItsClientsOfServicesAddedAndRemoved()
        {
            var instanceId = Guid.NewGuid();
            var finder = new WcfServiceFinder();
            finder.AddEndpointId(instanceId);
            finder.StartServiceHost();
            var notices = new BlockingCollection<string>();
            var client = new ClientWcfServiceFinder();
            client.ServiceAdded += (s, e) => notices.Add("+" + e.Type + ":" + e.Path);
            client.ServiceRemoved += (s, e) => notices.Add("-" + e.Type + ":" + e.Path);
            try
            {
                finder.AddService("StationService", "Radio1");
                // The client starts after Radio1 was added, yet the expected notices begin with
                // it, so services already present are announced on connect.
                client.StartUp(Settings(instanceId), CommonServiceNames.ServiceFinder);

                finder.AddService("AudioCaptureDeviceService", "dev1");
                // Removing an unknown service must produce no notice, and the 300 ms take at the
                // end confirms nothing extra came.
                finder.RemoveService("NoSuchService", "x");
                finder.RemoveService("AudioCaptureDeviceService", "dev1");

                string notice;
                foreach (var expected in new[] { "+StationService:Radio1", "+AudioCaptureDeviceService:dev1", "-AudioCaptureDeviceService:dev1" })
                {
                    Assert.True(notices.TryTake(out notice, TimeSpan.FromSeconds(10)), "missing " + expected);
                    Assert.Equal(expected, notice);
                }
                Assert.False(notices.TryTake(out notice, TimeSpan.FromMilliseconds(300)));
            }
            finally
            {
                client.Dispose();
                finder.Dispose();
            }
        }

        [Fact]
        public void ClientProxyReconnectsOnceTheServerIsUpAndSendsItsHeartbeat()
        {
            var instanceId = Guid.NewGuid();
            var collector = new Collector();
            var client = new LoggerClientService { LogHandler = collector };
            var service = new CountingLoggerService();
            try
            {
                // Nothing listens yet: the first channel fails and the heartbeat keeps trying.
                client.StartUp(Settings(instanceId), CommonServiceNames.LoggerService);

                service.AddEndpointId(instanceId);
                service.StartServiceHost();

                // Exactly one Open shows the client opened once when the host appeared, and at
                // least two pulses show the heartbeat goes on after that.
                WaitFor(() => service.Opens == 1 && service.Pulses >= 2);
                Assert.Equal(1, service.Opens);
                Assert.True(service.Pulses >= 2);

                service.HandleLogEvent(new LogEvent("after reconnect", LogMessageType.Info, null, null, DateTime.Now, null, 1, 1, 1));
                LogEvent received;
                Assert.True(collector.Events.TryTake(out received, TimeSpan.FromSeconds(10)));
                Assert.Equal("after reconnect", received.Message);
            }
            finally
            {
                client.Dispose();
                service.Dispose();
            }
        }
    }
}
