/*
 * Runs AddInsController on the pipeline in the test's base directory, with packages served by the
 * Fixture's provisioning server. Pack builds a package under the temp dist folder, the server is
 * started with that folder, and adding an AddInConfig to the fixture's config after Start is what
 * drives the controller to download, load or refuse it. Client add-in announcements are collected
 * as "added X" and "removed X" strings, and station manager version changes are routed into an
 * UpdateManager. Files the controller installs under the base directory are deleted by each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolbeVex.Component.Server.AddIn.HostViews.Data;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Config;
using Xunit;

namespace SolbeVex.StationManager.Core.Tests
{
    /// <summary>
    /// AddInsController on the pipeline of bin/, with packages served by the provisioning stand-in.
    /// </summary>
    public class AddInsTests : IDisposable
    {
        /// <summary>
        /// The trailing slash is trimmed so the path compares equal to the application folder that
        /// UpdateManager reports.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        private readonly Fixture fixture = new Fixture();
        private readonly AddInsController controller;
        private readonly List<string> announced = new List<string>();

        public AddInsTests()
        {
            var host = fixture.NewHost();
            // The controller is built before any add-in is listed, and each test calls Start
            // before adding AddInConfig entries.
            controller = new AddInsController(fixture.Config, Guid.NewGuid(), Guid.NewGuid(), host, fixture.Logger);
            controller.ClientAddInAdded += (s, e) => { lock (announced) announced.Add("added " + e.ClientAddIn.Name); };
            controller.ClientAddInRemoved += (s, e) => { lock (announced) announced.Add("removed " + e.ClientAddIn.Name); };
        }

        public void Dispose()
        {
            // The controller is stopped before the fixture kills the provisioning server and
            // deletes the temp folder.
            controller.Stop();
            fixture.Dispose();
        }

        private AddInConfig AddIn(string name, string version, string packageUri)
        {
            var addIn = new AddInConfig(fixture.Logger) { Name = name, Version = new Version(version), PackageUri = new Uri(packageUri) };
            // The controller is expected to react to this list change after Start without any
            // further call.
            fixture.Config.AddIns.Add(addIn);
            return addIn;
        }

        /// <summary>
        /// Packs bin/TestPackages/&lt;name&gt;/ as the stand-in's distfiles/&lt;folder&gt;/&lt;version&gt;/&lt;package&gt;.alredor.gz.
        /// </summary>
        private void Pack(string from, string folder, string version, string package)
        {
            // For example, ("coretestaddin", "4.0.0", "CoreTestAddIn") writes
            // Temp/dist/coretestaddin/4.0.0/CoreTestAddIn.alredor.gz, which is served at
            // distfiles/coretestaddin/4.0.0/CoreTestAddIn.alredor.gz.
            string dist = Path.Combine(fixture.Temp, "dist", folder, version);
            Directory.CreateDirectory(dist);
            // tar's exit code is not checked, so a failed pack only shows up later as a missing
            // download.
            Process.Start("tar", "-czf " + Path.Combine(dist, package + ".alredor.gz") + " -C " + from + " .").WaitForExit();
        }

        [Fact]
        public void ListedServerAddInIsDownloadedLoadedThroughThePipelineAndItsClientAddInAnnounced()
        {
            Pack(Path.Combine(BaseDirectory, "TestPackages", "CoreTestAddIn"), "coretestaddin", "4.0.0", "CoreTestAddIn");
            // The package must exist before the server starts, because the server is handed the
            // dist folder when it starts.
            fixture.StartStandIn(Path.Combine(fixture.Temp, "dist"));
            controller.Start();
            try
            {
                var addIn = AddIn("CoreTestAddIn", "4.0.0", fixture.StandInUrl + "distfiles/coretestaddin/4.0.0/CoreTestAddIn.alredor.gz");
                // PipelineTestAddIn 1.0.0 is not packed, and the test expects it to be refused as
                // a downgrade rather than downloaded.
                AddIn("PipelineTestAddIn", "1.0.0", fixture.StandInUrl + "distfiles/pipelinetestaddin/1.0.0/PipelineTestAddIn.alredor.gz");

                Assert.True(Fixture.WaitFor(() => announced.Count == 2));
                // StationManager's client add-in is announced first, ahead of the downloaded
                // add-in's client.
                Assert.Equal(new[] { "added StationManager", "added CoreTestAddInUI" }, announced);
                Assert.Equal(new[] { "StationManager", "CoreTestAddInUI" }, controller.ClientAddIns.Select(c => c.Name));
                Assert.True(File.Exists(Path.Combine(BaseDirectory, "AddIns", "CoreTestAddIn-4.0.0", "CoreTestAddIn.dll")));
                Assert.Contains("Cannot downgrade PipelineTestAddIn to version 1.0.0", fixture.Messages);

                fixture.Config.AddIns.Remove(addIn);
                Assert.True(Fixture.WaitFor(() => announced.Count == 3));
                Assert.Equal("removed CoreTestAddInUI", announced[2]);
            }
            finally
            {
                // The controller installs into the base directory and its bin folder, outside the
                // temp folder, so these files are removed here.
                Directory.Delete(Path.Combine(BaseDirectory, "AddIns", "CoreTestAddIn-4.0.0"), true);
                Directory.Delete(Path.Combine(BaseDirectory, "AddInsData", "CoreTestAddIn"), true);
                File.Delete(Path.Combine(BaseDirectory, "bin", "CoreTestAddIn.alredor.gz"));
            }
        }

        [Fact]
        public void NewerStationManagerIsDownloadedAndExtractedForTheServiceToUpdate()
        {
            Directory.CreateDirectory(Path.Combine(fixture.Temp, "update"));
            // The package holds only this marker file, so the extracted folder can be identified
            // by its content.
            File.WriteAllText(Path.Combine(fixture.Temp, "update", "Update.txt"), "4.3.0");
            Pack(Path.Combine(fixture.Temp, "update"), "stationmanager", "4.3.0", "StationManager");
            fixture.StartStandIn(Path.Combine(fixture.Temp, "dist"));
            var updates = new UpdateManager(fixture.Config, fixture.Logger);
            string[] update = null;
            updates.OnServiceUpdate += (decompressedDir, appDir) => update = new[] { decompressedDir, appDir };
            // The controller's version event is the only link to the UpdateManager, and it is
            // wired before Start.
            controller.StationManagerVersionChanged += (s, e) => updates.HandleStationManagerUpdate(e.EventData);

            controller.Start();
            // 4.2.2 is the smversion the controller reports in the provisioning URL checked in
            // ConfigTests, and only 4.3.0 is packed.
            AddIn("StationManager", "4.2.2", fixture.StandInUrl + "distfiles/stationmanager/4.2.2/StationManager.alredor.gz");
            AddIn("StationManager", "4.3.0", fixture.StandInUrl + "distfiles/stationmanager/4.3.0/StationManager.alredor.gz");

            Assert.True(Fixture.WaitFor(() => update != null));
            try
            {
                Assert.Equal(BaseDirectory, update[1]);
                // Backslashes in the reported folder are replaced so the path resolves with
                // forward slashes.
                Assert.Equal("4.3.0", File.ReadAllText(Path.Combine(update[0].Replace('\\', '/'), "Update.txt")));
            }
            finally
            {
                Directory.Delete(update[0].Replace('\\', '/'), true);
                File.Delete(Path.Combine(BaseDirectory, "bin", "StationManager.alredor.gz"));
            }
        }
    }
}
