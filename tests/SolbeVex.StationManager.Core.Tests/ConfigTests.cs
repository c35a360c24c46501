/*
 * Checks the Station Manager configuration sources, each loading into the fixture's
 * StationManagerConfig. The tests cover the local and appliance files and writing local changes
 * back, migrating the legacy ini and override files into a new local file, and polling the
 * provisioning service with the stations' logins. Migration runs in a separate AppDomain whose
 * base folder is a copy of the test binaries in the temp folder. Provisioning is served by the
 * Fixture's provisioning server.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolbeVex.Common.Config;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config.Appliance;
using SolbeVex.StationManagerServer.Config.Local;
using SolbeVex.StationManagerServer.Config.Provisioning;
using SolbeVex.StationManagerServer.MigrationTools;
using Xunit;

namespace SolbeVex.StationManager.Core.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly Fixture fixture = new Fixture();

        public void Dispose()
        {
            fixture.Dispose();
        }

        private FileConfigStore FileStore(string name)
        {
            // Each call makes a separate store that watches the named file in the temp folder.
            return new FileConfigStore("LocalConfigStore", new FileWriterWatcher { FilePath = Path.Combine(fixture.Temp, name) }, fixture.Logger);
        }

        [Fact]
        public void LocalAndApplianceFilesAreLoadedAndLocalChangesSavedBack()
        {
            string path = Path.Combine(fixture.Temp, "StationManagerLocal.xml");
            // The file has appliance mode on, a download timeout of -1 seconds and two stations,
            // one of them marked inactive.
            File.WriteAllText(path,
                "<stationmanager-config><appliance-mode enabled=\"true\" />" +
                "<distfiles-uri>http://127.0.0.1:9/</distfiles-uri><download-timeout-sec>-1</download-timeout-sec>" +
                "<services><service name=\"events\" svcurl=\"http://127.0.0.1:9/events\" /></services>" +
                "<stations><station name=\"DEMO\" password=\"demo-pass\" /><station name=\"OFF\" password=\"p\" active=\"false\" /></stations>" +
                "</stationmanager-config>");
            var config = fixture.Config;
            // The appliance and local mappers read the same file through separate stores into the
            // one config.
            new ApplianceConfigMapper(fixture.Logger) { Store = FileStore("StationManagerLocal.xml"), Config = config }.Start();
            var local = new LocalConfigMapper(fixture.Logger) { Store = FileStore("StationManagerLocal.xml"), Config = config };
            local.Start();

            Assert.True(config.ApplianceModeEnabled);
            Assert.Equal("http://127.0.0.1:9/", config.DistFilesUri.ToString());
            // A -1 second timeout becomes TimeSpan.FromMilliseconds(-1), the infinite timeout.
            Assert.Equal(TimeSpan.FromMilliseconds(-1), config.DownloadTimeout);
            Assert.Equal("http://127.0.0.1:9/events", config.GetServiceEndpoint("events"));
            // The token is DEMO's name;password with ';' URL-encoded as %3b, and the inactive OFF
            // station does not appear in it.
            Assert.Equal("DEMO%3bdemo-pass", config.GetAuthToken());

            // Changing the config makes the local mapper save the file, which the test waits for.
            config.DistFilesUri = new Uri("http://127.0.0.1:10/");
            Assert.True(Fixture.WaitFor(() => File.ReadAllText(path).Contains("http://127.0.0.1:10/")));
            var saved = XElement.Load(path);
            // Both stations are saved, each with an explicit active attribute, including the
            // inactive one.
            Assert.Equal(new[] { "DEMO;demo-pass;true", "OFF;p;false" },
                saved.Element("stations").Elements().Select(s => s.Attribute("name").Value + ";" + s.Attribute("password").Value + ";" + s.Attribute("active").Value));
            Assert.Equal("events", saved.Element("services").Elements().Single().Attribute("name").Value);
            local.Stop();
        }

        [Fact]
        public void LegacyIniAndOverrideFileAreMigratedWhenTheLocalFileIsMissing()
        {
            // ConfigMigrator works in the folder of the core's assembly: run it from a copy in the temp folder.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(bin, "*.dll"))
                File.Copy(file, Path.Combine(fixture.Temp, Path.GetFileName(file)));
            // Only the first line is a complete tab-separated record, the second has no tabs and
            // the third has a blank name, and only DEMO is expected to survive.
            File.WriteAllText(Path.Combine(fixture.Temp, "StationManager.ini"), "DEMO\tdemo-pass\t101\t1\nbroken line\n \tnopass\t1\t1\n");
            File.WriteAllText(Path.Combine(fixture.Temp, "StationManagerConfig.xml"),
                "<Config><Params><Param Name=\"clientservicesurl\"><Values><Value>http://127.0.0.1:31380/api</Value></Values></Param>" +
                "<Param Name=\"provisioningurl\"><Values><Value>http://127.0.0.1:31380/</Value></Values></Param></Params></Config>");
            // With the temp folder as ApplicationBase, the copied assemblies load from there, so
            // the migrator reads and writes that folder.
            AppDomain domain = AppDomain.CreateDomain("migration", null, new AppDomainSetup { ApplicationBase = fixture.Temp });
            try
            {
                // DoCallBack is given a static method, so the delegate carries no instance into
                // the other domain.
                domain.DoCallBack(Migrate);
            }
            finally
            {
                // Unloading in finally releases the copied assemblies even if migration throws.
                AppDomain.Unload(domain);
            }

            var migrated = XElement.Load(Path.Combine(fixture.Temp, "StationManagerLocal.xml"));
            // The override file's provisioningurl becomes distfiles-uri.
            Assert.Equal("http://127.0.0.1:31380/", migrated.Element("distfiles-uri").Value);
            Assert.Equal("DEMO;demo-pass", string.Join("|", migrated.Element("stations").Elements().Select(s => s.Attribute("name").Value + ";" + s.Attribute("password").Value)));
            Assert.Equal(new[] { "http://127.0.0.1:31380/api/stationmanager", "http://127.0.0.1:31380/api/stationmanager-system-info",
                    "http://127.0.0.1:31380/api/stationmanager-station-auth", "http://127.0.0.1:31380/api/stationmanager-events",
                    "http://127.0.0.1:31380/services/1.0/notificationManager" },
                migrated.Element("services").Elements().Select(s => s.Attribute("svcurl").Value));
        }

        private static void Migrate()
        {
            // Static fields are separate in each AppDomain, so the migrator's logger has to be set
            // inside the migration domain.
            ConfigMigrator.Logger = new InheritedContextLogger();
            ConfigMigrator.MigrateLegacyConfig();
        }

        [Fact]
        public void ProvisioningIsPolledWithTheStationsLoginsAndApplied()
        {
            fixture.StartStandIn();
            fixture.AddStation("DEMO", "demo-pass");
            fixture.AddStation("LOCAL", "x");
            var hostId = Guid.NewGuid();
            var watcher = new FileWriterWatcher { FilePath = Path.Combine(fixture.Temp, "StationManagerProv.xml") };
            var store = new WebConfigStore("ProvisioningConfigStore", watcher, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), fixture.Logger);
            var mapper = new ProvisioningConfigMapper(fixture.Logger) { Store = store, Config = fixture.Config };
            // The controller is given the store, and the store's Url then carries the stations'
            // logins, as checked below.
            var controller = new StationManagerController(fixture.Config, hostId, store, new SentryAppender("StationManager"));

            controller.Start();
            mapper.Start();

            // The logins join each station's name;password with '|', encoded as %3b and %7c:
            // DEMO%3bdemo-pass%7cLOCAL%3bx.
            Assert.Equal(fixture.StandInUrl + "api/stationmanager?logins=DEMO%3bdemo-pass%7cLOCAL%3bx&smversion=4.2.2&version=2.0&guid=" + hostId, store.Url.OriginalString);
            // The provisioning response is expected to list four add-ins.
            Assert.True(Fixture.WaitFor(() => fixture.Config.AddIns.Count == 4));
            var encoder = fixture.Config.AddIns.Single(a => a.Name == "MediaEncoder");
            Assert.Equal(new Version(4, 4, 9), encoder.Version);
            Assert.Equal(fixture.StandInUrl + "distfiles/mediaencoder/4.4.9/MediaEncoder.alredor.gz", encoder.PackageUri.ToString());
            Assert.Equal(fixture.StandInUrl + "api/mediaproxy", controller.GetServiceEndpoint("mediaproxy"));
            var demo = fixture.Config.Stations.Single(s => s.Name == "DEMO");
            Assert.True(demo.Enabled);
            Assert.Equal(101, demo.Id);
            Assert.Equal(new[] { "DEMO_AAC", "DEMO_MP3" }, demo.Mounts.Select(m => m.Name));
            Assert.Equal(1048576, demo.Logging.MaxFileSize);
            // LOCAL was added as active but is expected to be disabled after provisioning, so
            // GetStations returns only DEMO.
            Assert.False(fixture.Config.Stations.Single(s => s.Name == "LOCAL").Enabled);
            Assert.Equal("DEMO", controller.GetStations().Single().Name);
            // The store also writes what it fetched to the watcher's file.
            Assert.True(Fixture.WaitFor(() => File.Exists(watcher.FilePath)));
            mapper.Stop();
        }
    }
}
