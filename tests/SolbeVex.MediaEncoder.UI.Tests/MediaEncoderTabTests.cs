using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using DirectShowLib;
using DirectShowLib.StandIn;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ApplicationControl;
using SolbeVex.Common.Wcf.Settings;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;
using SolbeVex.MediaEncoder.Models;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.Tests;
using SolbeVex.MediaEncoder.UI.Factories;
using SolbeVex.MediaEncoder.UI.Mediators;
using SolbeVex.MediaEncoder.UI.ViewModels;
using SolbeVex.MediaEncoder.UI.WcfServices;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using WindowsSignIn;
using Xunit;

namespace SolbeVex.MediaEncoder.UI.Tests
{
    /// <summary>
    /// The Media Encoder tab's controller, mediators and station client against the running Media
    /// Encoder (its controller on 127.0.0.1, provisioned with the DEMO station by the provisioning
    /// stand-in). The container is joined as the add-in's App.config joins it, except for the track
    /// mediators: their view models are WPF objects, which Mono can't load, so a recording factory
    /// stands in for theirs. The UI thread is a dispatcher on a background thread.
    /// </summary>
    [Collection("MediaEncoder")]
    public class MediaEncoderTabTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(15);
        private readonly Fixture fixture;

        public MediaEncoderTabTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheTabFollowsTheStationsMountsAndTracksAndTheirDeviceChanges()
        {
            fixture.WriteStations(Fixture.Stations);
            var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
            var groups = Path.Combine(fixture.Temp, "group");
            var host = fixture.NewHost(new StationInfo("DEMO", "demo-pass"));
            BaseMediator.UiDispatcher = StartDispatcher();
            CoreClientController controller = null;
            var client = new StationClientService();
            try
            {
                using (var encoder = new Controller(host, fixture, Controller.LocalConfig(Fixture.FreePort())))
                {
                    var settings = new WcfClientSettings { Host = "127.0.0.1", InstanceId = encoder.Encoder.EndpointId };
                    var container = Container(settings);
                    controller = container.Resolve<CoreClientController>();
                    controller.Logger = fixture.Logger.GetLogger(controller);
                    controller.Settings = settings;
                    controller.Initialize();

                    var main = container.Resolve<MainViewModel>();
                    var tracks = (RecordingTrackFactory)container.Resolve<ITrackMediatorFactory>();
                    Assert.Same(controller, tracks.DeviceMediators);
                    StationViewModel station = null;
                    Assert.True(Fixture.WaitFor(() => (station = main.StationsPanelViewModel.StationControlViewModels.FirstOrDefault()) != null
                                                      && station.MountViewModels.Count == 1), "no station with its mount");
                    Assert.Equal(new[] { "DEMO", "DEMO_AAC", "0 of 1 mount currently streaming" },
                                 new[] { station.StationName, station.MountViewModels[0].Name, station.MountsStatusSummary });
                    TrackModel track;
                    Assert.True(tracks.Models.TryTake(out track, wait), "no track");
                    Assert.Equal(new object[] { 1, "Stand-in Sound Card" }, new object[] { track.TrackNumber, track.DeviceName });
                    Assert.True(Fixture.WaitFor(() => controller.GetAudioCaptureDeviceMediator(track.DeviceId) != null), "no device mediator for the track");

                    // A device change by an administrator comes back as a mount update.
                    SignIn.GroupFile = groups;
                    File.WriteAllText(groups, "ALREDOR-Client-Administrators:x:1000:" + WindowsIdentity.GetCurrent().Name.Split('\\').Last() + "\n");
                    var updates = new BlockingCollection<MountModel>();
                    client.MountUpdated += (s, e) => updates.Add(e.EventData);
                    client.StartUp(settings, "DEMO");
                    Assert.Equal("DEMO", client.Name);
                    client.SetAudioDevice("DEMO_AAC", new List<int> { 1 }, lineIn.Id.ToString());
                    MountModel updated;
                    do
                    {
                        Assert.True(updates.TryTake(out updated, wait), "no mount update");
                    }
                    while (updated.Media.Tracks[0].DeviceName != "Stand-in Line In");
                    Assert.True(Fixture.WaitFor(() => tracks.Models.ToArray().Any(t => t.DeviceId == lineIn.Id.ToString())), "the mount mediator missed the update");
                }
            }
            finally
            {
                SignIn.GroupFile = "/etc/group";
                client.Dispose();
                if (controller != null)
                    controller.Dispose();
                BaseMediator.UiDispatcher.InvokeShutdown();
                StandInDevices.Remove(lineIn);
            }
        }

        [Fact]
        public void AStaleMountUpdateIsDropped()
        {
            var client = new StationClientService();
            var names = new List<string>();
            client.MountUpdated += (s, e) => names.Add(e.EventData.Name);
            client.OnMountUpdated(7, new MountModel { Name = "seven" });
            client.OnMountUpdated(5, new MountModel { Name = "five" });
            client.OnMountUpdated(7, new MountModel { Name = "seven again" });
            Assert.Equal(new[] { "seven", "seven again" }, names);
        }

        /// <summary>
        /// The registrations of the add-in's App.config, but for the main view and the track
        /// mediator factory.
        /// </summary>
        private static IUnityContainer Container(WcfClientSettings settings)
        {
            var container = new UnityContainer();
            container.RegisterInstance(settings);
            container.RegisterType<CoreClientController>(new ContainerControlledLifetimeManager(),
                new InjectionProperty("MainViewModel", ResolutionOption.Required), new InjectionProperty("StationMediatorFactory", ResolutionOption.Required));
            container.RegisterType<IDeviceMediators, CoreClientController>();
            container.RegisterType<IStationMediatorFactory, StationMediatorFactory>(new InjectionProperty("Container", ResolutionOption.Required));
            container.RegisterType<IMountMediatorFactory, MountMediatorFactory>(new InjectionProperty("Container", ResolutionOption.Required));
            container.RegisterType<ITrackMediatorFactory, RecordingTrackFactory>(new ContainerControlledLifetimeManager(),
                new InjectionProperty("DeviceMediators", ResolutionOption.Required));
            container.RegisterType<StationMediator>(new InjectionProperty("StationService", ResolutionOption.Required),
                new InjectionProperty("StationViewModel", ResolutionOption.Required), new InjectionProperty("MountMediatorFactory", ResolutionOption.Required));
            container.RegisterType<MountMediator>(new InjectionProperty("ViewModel", ResolutionOption.Required), new InjectionProperty("TrackFactory", ResolutionOption.Required));
            container.RegisterType<MainViewModel>(new ContainerControlledLifetimeManager(),
                new InjectionProperty("StationsPanelViewModel", ResolutionOption.Required));
            return container;
        }

        private static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
            return dispatcher;
        }

        /// <summary>
        /// Keeps the track models it is given and makes no mediator, as for no model.
        /// </summary>
        private class RecordingTrackFactory : ITrackMediatorFactory
        {
            public readonly BlockingCollection<TrackModel> Models = new BlockingCollection<TrackModel>();

            public IDeviceMediators DeviceMediators { get; set; }

            public TrackMediator CreateTrackMediator(TrackModel model, MountModel mountModel, ILogger logger)
            {
                Models.Add(model);
                return null;
            }
        }
    }
}
