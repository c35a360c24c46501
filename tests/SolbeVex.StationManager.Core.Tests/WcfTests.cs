/*
 * Runs the core's ComponentService and StationService over net.tcp duplex channels on a loopback
 * address unique to each test, with a Fixture supplying config, logger and temp folder. Each test
 * hosts a service through Host, connects a recording callback through Connect, and changes the
 * caller's roles mid-session by rewriting the group file that SignIn reads. Hosts and channel
 * factories are collected in opened, so Dispose can abort them before restoring the group file
 * path and deleting the temp folder. Callbacks append under locks, since they may run on other
 * threads than the test's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using SolbeVex.Common.Wcf;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Common.WCF.StationManager;
using SolbeVex.StationManagerServer;
using SolbeVex.StationManagerServer.Services;
using SolbeVex.StationManagerServer.WCF;
using StationManagerCommonLibs.WcfServices;
using WindowsSignIn;
using Xunit;

namespace SolbeVex.StationManager.Core.Tests
{
    /// <summary>
    /// The core's WCF services on a free loopback port, the caller's groups coming from a group
    /// file of the test (the Windows sign-in stand-in).
    /// </summary>
    public class WcfTests : IDisposable
    {
        /// <summary>
        /// xUnit builds the class once per test, so each test gets its own temp folder, config and
        /// stations.
        /// </summary>
        private readonly Fixture fixture = new Fixture();
        /// <summary>
        /// Written into the group file by MemberOf, so this identity is the member whose roles are
        /// checked.
        /// </summary>
        private readonly string user = WindowsIdentity.GetCurrent().Name;
        /// <summary>
        /// The Guid path segment keeps each test's endpoints apart even if a port comes up again.
        /// </summary>
        private readonly string baseAddress = "net.tcp://127.0.0.1:" + Fixture.FreePort() + "/" + Guid.NewGuid() + "/";
        private readonly List<ICommunicationObject> opened = new List<ICommunicationObject>();

        public WcfTests()
        {
            // Set before any service is hosted, so every role lookup in the test reads this file;
            // Dispose puts /etc/group back.
            SignIn.GroupFile = Path.Combine(fixture.Temp, "group");
        }

        public void Dispose()
        {
            // Abort tears hosts and factories down at once, without a graceful close that could
            // throw on a faulted channel.
            opened.ForEach(o => o.Abort());
            SignIn.GroupFile = "/etc/group";
            fixture.Dispose();
        }

        /// <summary>
        /// Replaces the whole file: the caller belongs only to ALREDOR-Client-&lt;group&gt;, while
        /// ALREDOR-Client-Users has no members. For "Users" that name appears twice, and only the
        /// second line lists the caller.
        /// </summary>
        private void MemberOf(string group)
        {
            File.WriteAllText(SignIn.GroupFile, "root:x:0:\nALREDOR-Client-Users:x:1001:\nALREDOR-Client-" + group + ":x:1002:nobody," + user + "\n");
        }

        private void Host<TService>(TService service, Type contract, string path)
        {
            var host = new ServiceHost<TService>(service);
            host.AddServiceEndpoint(contract, WcfCommonSettings.NetTcpBinding(), baseAddress + path);
            // Sends the service's exception details to the client in faults.
            host.IncludeExceptionDetailInFaults = true;
            host.Open();
            opened.Add(host);
        }

        private TContract Connect<TContract>(object callback, string path)
        {
            // The callback object inside the InstanceContext receives the service's calls back;
            // the factory goes into opened so Dispose aborts it.
            var factory = new DuplexChannelFactory<TContract>(new InstanceContext(callback), WcfCommonSettings.NetTcpBinding(), baseAddress + path);
            opened.Add(factory);
            return factory.CreateChannel();
        }

        [Fact]
        public void ComponentServiceChecksTheCallersRolesAndAnnouncesOnlyItsClientAddIns()
        {
            fixture.AddStation("DEMO", "demo-pass");
            var host = fixture.NewHost();
            var instanceId = Guid.NewGuid();
            var service = new ComponentService(new AddInsController(fixture.Config, instanceId, Guid.NewGuid(), host, fixture.Logger), fixture.Config, host, instanceId);
            service.Start();
            Host(service, typeof(IComponentService), "ComponentService");

            MemberOf("Users");
            var user = new ComponentCallback();
            var client = Connect<IComponentService>(user, "ComponentService");
            client.Open();
            // Users may read station names, and DEMO is the only station configured.
            Assert.Equal(new[] { "DEMO" }, client.GetStationNames());
            Assert.False(client.IsAdministrator());
            // The refusal comes back as a fault whose message the next line checks.
            var refused = Assert.ThrowsAny<FaultException>(() => client.ForceUpdateComponent(Guid.Empty));
            Assert.Equal("Access is denied.", refused.Message);
            Assert.True(Fixture.WaitFor(() => user.Added.Count == 1));
            // The one announced component is the core itself, named with its version and the
            // instanceId given to ComponentService.
            Assert.Equal("StationManager 4.2.2 " + instanceId, user.Added[0]);
            Assert.Equal("-1/-1", user.Status);

            // The same open session is now an administrator, so roles are checked again on each
            // call, not only at connect time.
            MemberOf("Administrators");
            Assert.True(client.IsAdministrator());
            client.ForceUpdateComponent(Guid.Empty);

            // A Screener receives a stream status but no component announcements.
            MemberOf("Screeners");
            var screener = new ComponentCallback();
            Connect<IComponentService>(screener, "ComponentService").Open();
            Assert.True(Fixture.WaitFor(() => screener.Status != null));
            Assert.Empty(screener.Added);

            // With no ALREDOR-Client role at all, even reading station names faults.
            MemberOf("Nobody");
            Assert.ThrowsAny<FaultException>(() => client.GetStationNames());
            service.Stop();
        }

        [Fact]
        public void StationServiceValidatesThroughStationAuthAndTellsCallbacksOfItsChanges()
        {
            // Needed here because ValidateStation goes through StationAuthService to the config's
            // "station-auth" endpoint.
            fixture.StartStandIn();
            fixture.AddStation("DEMO", "demo-pass", 101);
            var service = new StationService(fixture.Config)
            {
                Logger = fixture.Logger,
                StationAuthService = new StationAuthService { ProvisioningEndpoint = () => fixture.Config.GetServiceEndpoint("station-auth"), Logger = fixture.Logger }
            };
            Host(service, typeof(IStationService), "StationService");
            MemberOf("Administrators");
            var callback = new StationCallback();
            var client = Connect<IStationService>(callback, "StationService");
            client.Open();

            Assert.True(client.ValidateStation(new StationModel { Name = "DEMO", Password = "demo-pass" }));
            Assert.False(client.ValidateStation(new StationModel { Name = "DEMO", Password = "wrong" }));
            Assert.True(client.AddStation(new StationModel { Name = "ROCK", Password = "rock-pass", Active = true }));
            Assert.False(client.AddStation(new StationModel { Name = "ROCK", Password = "other" }));
            Assert.True(client.SaveStation(new StationModel { Name = "ROCK", Password = "new-pass", Active = true }));
            Assert.Equal("new-pass", client.FindStationByName("ROCK").Password);
            Assert.True(client.RemoveStation(new StationModel { Name = "ROCK" }));
            Assert.False(client.RemoveStation(new StationModel { Name = "ROCK" }));
            Assert.Equal(new[] { "DEMO" }, client.GetStations().Select(s => s.Name));

            // Four events: DEMO, announced when the callback connects, then ROCK's add, save and
            // removal. The refused duplicate add and the second removal send nothing.
            Assert.True(Fixture.WaitFor(() => callback.Events.Count == 4));
            Assert.Equal(new[] { "added DEMO", "added ROCK", "modified ROCK new-pass", "removed ROCK" }, callback.Events);

            var second = new StationCallback();
            Connect<IStationService>(second, "StationService").Open();
            Assert.True(Fixture.WaitFor(() => second.Events.Count == 1));
            // A new subscriber gets the existing station only; the first callback hears nothing
            // more within one second.
            Assert.False(Fixture.WaitFor(() => callback.Events.Count > 4, 1));

            MemberOf("Users");
            // The administrator session is now a plain user, so changes are refused.
            Assert.ThrowsAny<FaultException>(() => client.AddStation(new StationModel { Name = "JAZZ", Password = "p" }));

            // A user is told no station's password; the administrator's session still is.
            Assert.Null(client.FindStationByName("DEMO").Password);
            var userCallback = new StationCallback();
            Connect<IStationService>(userCallback, "StationService").Open();
            Assert.True(Fixture.WaitFor(() => userCallback.Events.Count == 1));
            // Changing the config directly, not through the service, still notifies every
            // connected callback.
            fixture.Config.Stations.Single(s => s.Name == "DEMO").Password = "changed-pass";
            Assert.True(Fixture.WaitFor(() => userCallback.Events.Count == 2 && callback.Events.Count == 5));
            // The password is cut from the user's copy and sent to the administrator's callback,
            // as the next check shows.
            Assert.Equal("modified DEMO ", userCallback.Events[1]);
            Assert.Equal("modified DEMO changed-pass", callback.Events[4]);
            // The refused JAZZ was never added and ROCK is gone, so only DEMO remains.
            Assert.Equal(1, fixture.Config.Stations.Count);
        }

        private class ComponentCallback : IComponentServiceCallback
        {
            public readonly List<string> Added = new List<string>();
            public string Status;

            public void OnComponentAdded(Guid instanceId, string name, Version version, Uri path)
            {
                // Formats entries as "name version instanceId", as compared in the component test.
                lock (Added) Added.Add(name + " " + version + " " + instanceId);
            }

            public void OnComponentRemoved(Guid instanceId)
            {
            }

            public void OnStreamStatusChanged(int totalMounts, int streamingMounts)
            {
                // Kept as "total/streaming"; null until the first status arrives, which is what
                // the screener check waits on.
                Status = totalMounts + "/" + streamingMounts;
            }
        }

        private class StationCallback : IStationServiceCallback
        {
            public readonly List<string> Events = new List<string>();

            public void OnStationAdded(StationModel station)
            {
                lock (Events) Events.Add("added " + station.Name);
            }

            public void OnStationModified(StationModel station)
            {
                // A password the user is not told shows up as an empty trailing field, e.g.
                // "modified DEMO ".
                lock (Events) Events.Add("modified " + station.Name + " " + station.Password);
            }

            public void OnStationRemoved(StationModel station)
            {
                lock (Events) Events.Add("removed " + station.Name);
            }
        }
    }
}
