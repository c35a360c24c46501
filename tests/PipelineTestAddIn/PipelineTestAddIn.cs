/*
 * A server add-in that the host drives in a fixed order: Initialize stores the host view, id and
 * package source, and Start then uses them. Start reads a setting, the host id, an endpoint and a
 * port, and logs them. It then raises, in this order, a client add-in announcement, the mounts
 * state and one Healthy heartbeat. Every log line, including the one for each station change, goes
 * out through RaiseMessageLogged, so the host sees this add-in only through events.
 */
using System;
using System.AddIn;
using System.IO;
using System.Linq;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;

namespace PipelineTestAddIn
{
    /// <summary>
    /// A server add-in for the pipeline tests: it logs what it reads from its host, announces a
    /// client add-in and its mounts, reports Healthy once, and leaves a file named "unloaded" in its
    /// storage directory when its AppDomain is unloaded. A package source ending in "?fail" makes
    /// Initialize fail.
    /// </summary>
    [AddIn("PipelineTestAddIn", Version = "1.0.0", Publisher = "SolbeVex", Description = "Pipeline test add-in")]
    public class PipelineTestAddIn : ServerAddInBase
    {
        /// <summary>
        /// Set only by Initialize; Start and the StationsChanged handler dereference it, so calling
        /// Start first throws a NullReferenceException.
        /// </summary>
        private ServerHostView host;
        private Uri packageSource;

        public override Guid InstanceId { get; protected set; }

        public override bool IsSupplierOfMountsState { get; protected set; }

        public override void Initialize(ServerHostView serverView, Guid id, Uri packageSource)
        {
            host = serverView;
            InstanceId = id;
            this.packageSource = packageSource;

            // Read once here so that the unload handler writes to this saved path instead of
            // calling the host while the domain unloads.
            var storageDirectory = host.StorageDirectory;
            // Registered before the failure check below, so even an add-in whose Initialize throws
            // leaves the "unloaded" file when its domain goes.
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                if (Directory.Exists(storageDirectory))
                    File.WriteAllText(Path.Combine(storageDirectory, "unloaded"), AppDomain.CurrentDomain.FriendlyName);
            };

            // Uri.Query keeps the leading '?', so "pkg?fail" matches, while "pkg?fail=1" does not.
            if (packageSource.Query == "?fail")
                throw new InvalidOperationException("Initialize fails as the package source asks");

            // Each change logs every station as name;password, comma-separated, for example
            // "Stations: DEMO;demo-pass".
            host.StationsChanged += (s, e) => Log("Stations: " + string.Join(",", host.GetStations().Select(station => station.Name + ";" + station.Password)));
        }

        public override void Start()
        {
            host.SaveSetting("state", "started");
            Log("Started in " + AppDomain.CurrentDomain.FriendlyName + " for host " + host.HostId + ": endpoint " + host.GetServiceEndpoint("stationmanager") + ", port " + host.GetSetting("MediaProxy", "port"));

            RaiseClientAddInAdded(new ClientAddInInfoEventArgs(new ClientAddInInfo(InstanceId, "PipelineTestAddInUI", new Version(1, 0, 0), packageSource, new[] { "Users" })));
            // Set before the event is raised, so a handler that checks the flag on the event
            // already sees true.
            IsSupplierOfMountsState = true;
            RaiseMountsStateHasChanged(new MountsStateEventArgs(1, 2));
            RaiseHeartbeat(new AddInStatusEventArgs(AddInStatus.Healthy));
        }

        public override void Stop()
        {
            Log("Stopped");
        }

        public override string[] GetLogFiles(DateTime start, DateTime end)
        {
            return new string[0];
        }

        /// <summary>
        /// Always Information level with local time, and null for the other two fields.
        /// </summary>
        private void Log(string message)
        {
            RaiseMessageLogged(new LogMessageEventArgs(message, LogMessageType.Information, null, DateTime.Now, null));
        }
    }
}
