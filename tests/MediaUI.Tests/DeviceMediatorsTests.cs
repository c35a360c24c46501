using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DirectShowLib;
using DirectShowLib.StandIn;
using MediaCore.Devices.Audio;
using MediaCore.Wcf;
using MediaUI.Mediators;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.ApplicationControl;
using SolbeVex.Common.UI.Utils;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;
using Xunit;

namespace MediaUI.Tests
{
    /// <summary>
    /// CoreDeviceController and the audio capture device mediator against the stand-in sound card's
    /// device service, hosted by MediaCore's MediaWcfServerManager on 127.0.0.1 under a fresh
    /// instance id. The UI thread is a dispatcher on a background thread.
    /// </summary>
    public class DeviceMediatorsTests
    {
        [Fact]
        public void TheAnnouncedCaptureDeviceIsBoundAndItsFormatsAreGroupedByChannels()
        {
            var instanceId = Guid.NewGuid();
            var audio = new AudioCaptureDeviceManager { UpdateInterval = TimeSpan.FromMilliseconds(200) };
            audio.Initialize();
            var device = audio.GetDefaultDevice();
            var server = new MediaWcfServerManager { ServiceFinder = new WcfServiceFinder(), AudioCaptureDeviceManager = audio };
            server.AddEnpointId(instanceId);
            BaseMediator.UiDispatcher = StartDispatcher();
            var controller = new CoreDeviceController
            {
                Logger = new InheritedContextLogger(),
                Settings = new WcfClientSettings { Host = "127.0.0.1", InstanceId = instanceId }
            };
            try
            {
                server.Start();
                controller.Initialize();
                Assert.True(WaitFor(() => controller.AudioCaptureMediators.Count == 1), "no capture device mediator");
                var mediator = controller.AudioCaptureMediators[0];
                var viewModel = mediator.ViewModel;
                Assert.Equal(new[] { device.Id, "Stand-in Sound Card" }, new[] { mediator.Id, viewModel.Name });

                // Formats are loaded when sampling starts: 16-bit PCM, mono or stereo, at four rates.
                // The device has no format of its own until one is set, so nothing is selected.
                mediator.RegisterSampleGathering();
                Assert.Equal(new[] { 1, 2 }, viewModel.Channels);
                Assert.Equal(new[] { 11025, 22050, 44100, 48000 }, viewModel.SampleRates);
                Assert.Equal(new[] { 0, 0 }, new[] { viewModel.SelectedChannels, viewModel.SelectedSampleRate });
                Assert.True(WaitFor(() => viewModel.OutputSample != null && viewModel.OutputSample.Count == 2), "no peak sample");

                // A rate alone selects no format; with the channels it goes to the device, and so does
                // each later choice.
                BaseMediator.UiDispatcher.Dispatch(() => viewModel.SelectedSampleRate = 48000);
                BaseMediator.UiDispatcher.Dispatch(() => viewModel.SelectedChannels = 1);
                Assert.True(WaitFor(() => Format(device) == "1/48000"), "mono 48 kHz not applied");
                BaseMediator.UiDispatcher.Dispatch(() => viewModel.SelectedSampleRate = 22050);
                Assert.True(WaitFor(() => Format(device) == "1/22050"), "22 kHz not applied");

                // Sampling again reloads the formats with the device's own preselected.
                mediator.UnRegisterSampleGathering();
                BaseMediator.UiDispatcher.Dispatch(() => { viewModel.SetSelectedChannels(0); viewModel.SetSelectedSampleRate(0); });
                mediator.RegisterSampleGathering();
                Assert.Equal(new[] { 1, 22050 }, new[] { viewModel.SelectedChannels, viewModel.SelectedSampleRate });
                mediator.UnRegisterSampleGathering();

                // The mixer lines are synced both ways: the user's change wins over the device's.
                mediator.StartDeviceSync();
                Assert.True(WaitFor(() => viewModel.MasterMixerControlViewModel.AudioLineName != null), "no master line");
                BaseMediator.UiDispatcher.Dispatch(() => viewModel.MasterMixerControlViewModel.Volume = 0.25);
                Assert.True(WaitFor(() => device.CaptureSettings.Master.Volume == 0.25), "volume not applied");
                mediator.StopDeviceSync();

                // A device plugged in gets its mediator; unplugged, it loses it.
                var lineIn = StandInDevices.Add(FilterCategory.AudioInputDevice, "Stand-in Line In");
                Assert.True(WaitFor(() => controller.AudioCaptureMediators.Any(m => m.ViewModel.Name == "Stand-in Line In")), "no mediator for the new device");
                StandInDevices.Remove(lineIn);
                Assert.True(WaitFor(() => controller.AudioCaptureMediators.Count == 1), "the mediator of the unplugged device stays");
                Assert.Same(mediator, controller.AudioCaptureMediators[0]);
            }
            finally
            {
                controller.Dispose();
                server.Dispose();
                BaseMediator.UiDispatcher.InvokeShutdown();
            }
        }

        private static string Format(IAudioCaptureDevice device)
        {
            var format = device.SelectedInputFormat;
            return format == null ? null : format.Channels + "/" + format.Sampling;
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

        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
