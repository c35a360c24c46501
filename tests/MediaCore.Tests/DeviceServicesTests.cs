/*
 * Hosts a service for each default device through MediaWcfServerManager under a new instance id.
 * From the client side it then checks that the service finder announces all three services and
 * that each one answers over net.tcp. Announcements arrive through the finder's event and audio
 * peaks through a duplex callback. Both are queued in BlockingCollections, so the test thread can
 * take them with a ten-second limit. The channel factories are built before Start and used after
 * it. In finally they are aborted before the finder and the manager are disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Web;
using MediaCommon.Events;
using MediaCommon.Wcf;
using MediaCore.Devices.Audio;
using MediaCore.Devices.Video;
using MediaCore.Wcf;
using SolbeVex.Common.Wcf.Services;
using SolbeVex.Common.Wcf.Services.ServiceFinder;
using SolbeVex.Common.Wcf.Settings;
using Xunit;

namespace MediaCore.Tests
{
    /// <summary>
    /// MediaWcfServerManager hosting a service per stand-in device on net.tcp port 31312, under a
    /// fresh instance id, and announcing them through its WcfServiceFinder.
    /// </summary>
    [Collection("Devices")]
    public class DeviceServicesTests
    {
        /// <summary>
        /// This is the upper limit for each wait on an announcement or a callback packet, so a
        /// missing one fails an assert instead of hanging the test.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void HostsTheDeviceServicesAndAnnouncesThemThroughTheServiceFinder()
        {
            var instanceId = Guid.NewGuid();
            var audio = new AudioCaptureDeviceManager();
            var playback = new AudioPlaybackDeviceManager();
            var video = new VideoCaptureDeviceManager();
            // The device managers are initialized first, and the endpoint addresses and expected
            // announcements below are built from their default devices.
            audio.Initialize();
            playback.Initialize();
            video.Initialize();
            var manager = new MediaWcfServerManager
            {
                ServiceFinder = new WcfServiceFinder(),
                AudioCaptureDeviceManager = audio,
                AudioPlaybackDeviceManager = playback,
                VideoCaptureDeviceManager = video
            };
            // The services are hosted under this id, and the client base URL below is built from
            // the same id.
            manager.AddEnpointId(instanceId);
            var finder = new ClientWcfServiceFinder();
            var found = new BlockingCollection<string>();
            finder.ServiceAdded += (s, e) => found.Add(e.Type + ":" + e.Path);
            var peaks = new PeakCallback();
            var baseUrl = WcfCommonSettings.ClientBaseUrl("127.0.0.1", instanceId);
            var audioFactory = new DuplexChannelFactory<IAudioCaptureDeviceService>(new InstanceContext(peaks), WcfCommonSettings.NetTcpBinding(),
                new EndpointAddress(baseUrl + "AudioCaptureDeviceService/" + audio.GetDefaultDevice().Id));
            // The video path URL-encodes the device id and ends in a slash, while the audio paths
            // use the raw id. The announcement checked below still carries the raw video id.
            var videoFactory = new DuplexChannelFactory<IVideoDeviceService>(new InstanceContext(new VideoCallback()), WcfCommonSettings.NetTcpBinding(),
                new EndpointAddress(baseUrl + "VideoCaptureDeviceService/" + HttpUtility.UrlEncode(video.GetDefaultDevice().Id) + "/"));
            var playbackFactory = new ChannelFactory<IAudioPlaybackDeviceService>(WcfCommonSettings.NetTcpBinding(),
                baseUrl + "AudioPlaybackDeviceService/" + playback.GetDefaultDevice().Id);
            try
            {
                manager.Start();
                finder.StartUp(new WcfClientSettings { Host = "127.0.0.1", InstanceId = instanceId }, CommonServiceNames.ServiceFinder);
                var expected = new[]
                {
                    "AudioCaptureDeviceService:" + audio.GetDefaultDevice().Id,
                    "AudioPlaybackDeviceService:" + playback.GetDefaultDevice().Id,
                    "VideoCaptureDeviceService:" + video.GetDefaultDevice().Id
                };
                // Select is lazy, so the three TryTake calls and their asserts run only when
                // OrderBy enumerates the sequence inside Assert.Equal. Announcements may arrive in
                // any order, so they are sorted before the comparison, and expected is written in
                // sorted order.
                var announced = expected.Select(e =>
                {
                    string service;
                    Assert.True(found.TryTake(out service, wait), "not announced: " + e);
                    return service;
                });
                Assert.Equal(expected, announced.OrderBy(s => s));

                var capture = audioFactory.CreateChannel();
                Assert.Equal("Stand-in Sound Card", capture.Name);
                capture.Open();
                Assert.Equal(1.0, capture.CaptureSettings.Master.Volume);
                Assert.Contains(capture.InputFormatList, f => f.Sampling == 48000 && f.Channels == 1);
                Assert.False(capture.OmniaAvailable);
                // After registering, peak packets come back through PeakCallback. One packet must
                // arrive within the wait, with two channels and a single set of levels, each
                // between 32000 and 32768.
                capture.RegisterSampleGathering();
                AudioSamplesEventArgs packet;
                Assert.True(peaks.Packets.TryTake(out packet, wait));
                Assert.Equal(2, packet.Channels);
                Assert.All(packet.Samples.Single(), level => Assert.InRange(level, 32000, 32768));
                capture.UnRegisterSampleGathering();

                var camera = videoFactory.CreateChannel();
                Assert.Equal("Stand-in Camera", camera.Name);
                camera.RegisterSampleGathering();
                var jpeg = camera.VideoSample;
                // The first two bytes of the video sample must be FF D8, the JPEG start-of-image
                // marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                camera.UnRegisterSampleGathering();

                Assert.Equal("Stand-in Speakers", playbackFactory.CreateChannel().Name);
            }
            finally
            {
                // Abort closes each factory and its channels at once, without the graceful close
                // that Close would attempt.
                audioFactory.Abort();
                videoFactory.Abort();
                playbackFactory.Abort();
                finder.Dispose();
                manager.Dispose();
            }
        }

        /// <summary>
        /// This is the duplex callback of the audio capture service: it queues each peak packet for
        /// the test thread to take.
        /// </summary>
        private class PeakCallback : IAudioCaptureDeviceCallback
        {
            public readonly BlockingCollection<AudioSamplesEventArgs> Packets = new BlockingCollection<AudioSamplesEventArgs>();

            public void OnPeakSampleReceived(AudioSamplesEventArgs e)
            {
                Packets.Add(e);
            }
        }

        /// <summary>
        /// The video service contract needs a callback instance to build the duplex factory, and
        /// this test ignores its notifications.
        /// </summary>
        private class VideoCallback : IVideoDeviceServiceCallback
        {
            public void OnInputFormatChanged(MediaCommon.Video.VideoFormat inputFormat)
            {
            }

            public void OnCaptureSettingsChanged(MediaCommon.Video.VideoCaptureSettings captureSettings)
            {
            }
        }
    }
}
