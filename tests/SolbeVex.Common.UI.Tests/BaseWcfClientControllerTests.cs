/*
 * Runs StationController against a live WcfServiceFinder. StationController is a
 * BaseWcfClientController subclass with add and remove callbacks for StationService only. The
 * callbacks queue notices in a BlockingCollection, and a Recorder log handler collects messages.
 * Together they show that a failing add is logged and skipped rather than stopping later notices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ApplicationControl;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;
using Xunit;

namespace SolbeVex.Common.UI.Tests
{
    /// <summary>
    /// BaseWcfClientController following the services a WcfServiceFinder on 127.0.0.1 announces.
    /// </summary>
    public class BaseWcfClientControllerTests
    {
        [Fact]
        public void ControllerFollowsTheAnnouncedServicesOfItsTypes()
        {
            var log = new Recorder();
            ILogger logger = new InheritedContextLogger();
            logger.AddLogHandler(log);
            var instanceId = Guid.NewGuid();
            // Without Settings, Initialize fails with DependencyMissingException before any finder
            // exists.
            Assert.Throws<DependencyMissingException>(() => new StationController { Logger = logger }.Initialize());

            var finder = new WcfServiceFinder();
            finder.AddEndpointId(instanceId);
            finder.StartServiceHost();
            var controller = new StationController { Logger = logger, Settings = new WcfClientSettings { Host = "127.0.0.1", InstanceId = instanceId } };
            try
            {
                // Radio1 is added before Initialize and must still be reported.
                finder.AddService("StationService", "Radio1");
                controller.Initialize();
                // The other service type has no callbacks and must be ignored. "bad" throws in
                // AddStation, yet Radio2 and the removal must still arrive in order.
                finder.AddService("AudioCaptureDeviceService", "dev1");
                finder.AddService("StationService", "bad");
                finder.AddService("StationService", "Radio2");
                finder.RemoveService("StationService", "Radio1");

                string notice;
                foreach (var expected in new[] { "+Radio1", "+Radio2", "-Radio1" })
                {
                    Assert.True(controller.Notices.TryTake(out notice, TimeSpan.FromSeconds(10)), "missing " + expected);
                    Assert.Equal(expected, notice);
                }
                Assert.False(controller.Notices.TryTake(out notice, TimeSpan.FromMilliseconds(300)));
                // The failed add is logged with its service type and path.
                Assert.Contains("Cannot add service StationService bad", log.Messages);
            }
            finally
            {
                controller.Dispose();
                finder.Dispose();
            }
        }

        private class StationController : BaseWcfClientController
        {
            public readonly BlockingCollection<string> Notices = new BlockingCollection<string>();

            public StationController()
            {
                AddServiceManagementCallbacks("StationService", AddStation, path => Notices.Add("-" + path));
            }

            private void AddStation(string path)
            {
                if (path == "bad")
                    throw new InvalidOperationException("cannot add " + path);
                Notices.Add("+" + path);
            }
        }

        private class Recorder : ILogHandler
        {
            /// <summary>
            /// Log events can come from finder threads, so reads and writes share the list's lock
            /// and callers get a copy.
            /// </summary>
            private readonly List<string> messages = new List<string>();

            public string[] Messages
            {
                get
                {
                    lock (messages)
                        return messages.ToArray();
                }
            }

            public void HandleLogEvent(LogEvent e)
            {
                lock (messages)
                    messages.Add(e.Message);
            }
        }
    }
}
