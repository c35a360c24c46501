/*
 * Tests the station manager core's services against a fixture that starts a local endpoint and
 * records what each named service receives. Each test builds one service from the fixture's config
 * and logger and drives it. It then waits on fixture.Received until the expected messages arrive
 * and parses them as XML. xUnit makes a new instance per test, so each test gets its own Fixture,
 * started in the constructor and disposed in Dispose. The two log-upload tests share the
 * notification proxy factory.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.SysInfo;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config;
using SolbeVex.StationManagerServer.Services;
using SolbeVex.StationManagerServer.Services.SysInfo;
using StationManagerCommonLibs.NotificationServices;
using StationManagerCommonLibs.Services;
using Xunit;

namespace SolbeVex.StationManager.Core.Tests
{
    public class ServicesTests : IDisposable
    {
        private readonly Fixture fixture = new Fixture();

        public ServicesTests()
        {
            // Must run before any test reads an endpoint from fixture.Config, since every service
            // here talks to it.
            fixture.StartStandIn();
        }

        public void Dispose()
        {
            fixture.Dispose();
        }

        /// <summary>
        /// Binding and Endpoint are lambdas, so the notification address is looked up in
        /// fixture.Config when a proxy is made, not when the factory is built.
        /// </summary>
        private WcfProxyFactory<NotificationServiceChannel> NotificationProxy()
        {
            return new WcfProxyFactory<NotificationServiceChannel>
            {
                Binding = () => new BasicHttpBinding { TransferMode = TransferMode.StreamedRequest },
                Endpoint = () => new Uri(fixture.Config.GetServiceEndpoint("notification"))
            };
        }

        [Fact]
        public void UploadRawLogFilesEventSendsTheStationsLogsThroughTheNotificationService()
        {
            var demo = fixture.AddStation("DEMO", "demo-pass", 101);
            // 1000 bytes is the cap that the last assertion checks against each decoded
            // attachment.
            demo.Logging.MaxFileSize = 1000;
            var logs = new LogFileAppender { PrefixFilename = "SM", LogFolder = Path.Combine(fixture.Temp, "logfiles") };
            Directory.CreateDirectory(logs.LogFolder);
            // 500 lines, each with a fresh GUID, make a file too large for one part; the test
            // expects a second part named with Part1.
            File.WriteAllLines(Path.Combine(logs.LogFolder, "SM-Log-2024-01-01.txt"), Enumerable.Range(1, 500).Select(i => "line " + i + " " + Guid.NewGuid()));
            var host = fixture.NewHost();
            var hostId = Guid.NewGuid();
            var notifications = NotificationProxy();
            // A 100 ms polling period keeps the wait below short; the uploader gets every
            // collaborator it needs, including the log folder's appender.
            var events = new EventService
            {
                Config = fixture.Config,
                Logger = fixture.Logger,
                PollingPeriod = TimeSpan.FromMilliseconds(100),
                LogUploader = new LogUploader
                {
                    Config = fixture.Config, Logger = fixture.Logger, LogFileAppender = logs,
                    AddInsController = new AddInsController(fixture.Config, Guid.NewGuid(), hostId, host, fixture.Logger),
                    NotificationDispatcher = new NotificationDispatcher { NotificationService = notifications, HostId = hostId }
                }
            };

            events.Start();
            // At least two notifications are needed, one per part of the file.
            Assert.True(Fixture.WaitFor(() => fixture.Received("notification").Length >= 2));
            events.Stop();
            events.Dispose();

            // The notification element is found by local name anywhere in each received body, so
            // the envelope and its namespaces don't matter.
            var sent = fixture.Received("notification").Select(XElement.Parse).Select(n => n.Descendants().First(e => e.Name.LocalName == "notification")).ToList();
            Assert.All(sent, n => Assert.Equal("DEMO", n.Element("station").Value));
            Assert.All(sent, n => Assert.Equal(hostId.ToString(), n.Element("nodeId").Value));
            Assert.Equal("line 1 ", sent[0].Element("message").Value.Substring(0, 7));
            // Part names are the log's file name with .txt replaced by .gz, and the second part
            // adds .Part1 before the extension.
            Assert.Contains(sent, n => n.Element("properties").Elements("entry").Any(p => p.Element("value").Value == "SM-Log-2024-01-01.gz"));
            Assert.Contains(sent, n => n.Element("properties").Elements("entry").Any(p => p.Element("value").Value == "SM-Log-2024-01-01.Part1.gz"));
            // Attachments are Base64, so the size is checked on the decoded bytes against
            // MaxFileSize.
            Assert.All(sent, n => Assert.True(Convert.FromBase64String(n.Element("attachment").Value).Length <= 1000));
        }

        [Fact]
        public void ALogLineLongerThanTheMaximumSizeIsStillSentInPartsUnderIt()
        {
            var demo = fixture.AddStation("DEMO", "demo-pass", 101);
            demo.Logging.MaxFileSize = 1000;
            var path = Path.Combine(fixture.Temp, "SM-Log-2024-01-01.txt");
            // The first line is 200 GUIDs of 32 characters each, which is 6400 characters and well
            // over the 1000-byte cap, followed by two short lines.
            File.WriteAllLines(path, new[] { string.Concat(Enumerable.Range(0, 200).Select(i => Guid.NewGuid().ToString("N"))), "short 1", "short 2" });
            var uploader = new LogUploader
            {
                Config = fixture.Config, Logger = fixture.Logger,
                NotificationDispatcher = new NotificationDispatcher { NotificationService = NotificationProxy(), HostId = Guid.NewGuid() }
            };

            // SendFile is called directly, without EventService, LogFileAppender or
            // AddInsController; only the dispatcher and config are set.
            uploader.SendFile(path, "DEMO", demo.Logging);
            // Notifications arrive asynchronously, so the test waits until at least two have been
            // recorded.
            Assert.True(Fixture.WaitFor(() => fixture.Received("notification").Length >= 2));

            var sent = fixture.Received("notification").Select(XElement.Parse).Select(n => n.Descendants().First(e => e.Name.LocalName == "notification"));
            Assert.All(sent, n => Assert.True(Convert.FromBase64String(n.Element("attachment").Value).Length <= 1000));
        }

        [Fact]
        public void SysInfoIsPostedWithTheComponentsAndStations()
        {
            fixture.AddStation("DEMO", "demo-pass", 101);
            // The add-in is named MediaProxy, but the posted component type is expected in lower
            // case.
            fixture.Config.AddIns.Add(new AddInConfig(fixture.Logger) { Name = "MediaProxy", Version = new Version(4, 4, 12) });
            var hostId = Guid.NewGuid();
            var sysInfo = new SysInfoService
            {
                Config = fixture.Config,
                HostId = hostId,
                Logger = fixture.Logger,
                StationManagerInfoFactory = new StationManagerInfoFactory<StationManagerServerInfo>()
            };

            sysInfo.Start();
            // Exactly one post is expected; a second would make the wait fail.
            Assert.True(Fixture.WaitFor(() => fixture.Received("sysinfo").Length == 1));
            sysInfo.Dispose();

            var info = XElement.Parse(fixture.Received("sysinfo")[0]);
            Assert.Equal("station-manager-info", info.Name.LocalName);
            // Components are joined as type;version with "|", so a second component would break
            // this equality.
            Assert.Equal("mediaproxy;4.4.12", string.Join("|", info.Element("components").Elements().Select(c => c.Attribute("type").Value + ";" + c.Attribute("version").Value)));
            // The station id is the number given to AddStation, and Single requires that there be
            // just one station.
            Assert.Equal("101", info.Element("stations").Elements().Single().Attribute("id").Value);
        }

        [Fact]
        public void StationAuthAcceptsOnlyAKnownNameAndPassword()
        {
            // ProvisioningEndpoint is a lambda, so the address is read when ValidateStation runs.
            var auth = new StationAuthService { ProvisioningEndpoint = () => fixture.Config.GetServiceEndpoint("station-auth"), Logger = fixture.Logger };

            // The correct pair is accepted, and the same name with any other password is rejected.
            Assert.True(auth.ValidateStation("DEMO", "demo-pass"));
            Assert.False(auth.ValidateStation("DEMO", "wrong"));
        }
    }
}
