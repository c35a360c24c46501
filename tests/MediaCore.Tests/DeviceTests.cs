/*
 * Exercises the audio capture, audio playback and video capture device managers over the devices
 * of StandInDevices. The tests cover device listing and plug events, capture volume through the
 * mixer settings, a capture device feeding an AAC encoder, FLV muxer and stream writer graph, and
 * camera frame-rate selection. Device events are queued in BlockingCollections and taken with a
 * ten-second limit, so a missing event fails an assert instead of blocking. The microphone and
 * volume tests undo their changes to the shared devices in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using DirectShowLib;
using DirectShowLib.StandIn;
using MediaCommon.Audio;
using MediaCommon.Events;
using MediaCommon.Video;
using MediaCore.Devices.Audio;
using MediaCore.Devices.Video;
using MediaCore.Filters.Custom;
using MediaCore.Graphs;
using MediaCore.Multiplexer.Flv;
using SolbeVex.Common.IO.Streams;
using Xunit;

namespace MediaCore.Tests
{
    /// <summary>
    /// The device managers and capture devices over the DirectShow stand-in's devices (a sound
    /// card with a 1 kHz tone at half of full scale, a camera and speakers).
    /// </summary>
    [Collection("Devices")]
    public class DeviceTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void ManagersListTheDevicesAndReportThosePluggedInAndOut()
        {
            // Only the audio manager gets a 100 ms UpdateInterval, and only its added and removed
            // events are awaited below.
            using (var audio = new AudioCaptureDeviceManager { UpdateInterval = TimeSpan.FromMilliseconds(100) })
            using (var video = new VideoCaptureDeviceManager())
            using (var playback = new AudioPlaybackDeviceManager())
            {
                var added = new BlockingCollection<string>();
                var removed = new BlockingCollection<string>();
                // The handlers are attached before Initialize, so the sound card that is already
                // present is reported as added and is the first event taken.
                audio.DeviceAdded += (s, e) => added.Add(e.Device.Name);
                audio.DeviceRemoved += (s, e) => removed.Add(e.Device.Name);
                audio.Initialize();
                video.Initialize();
                playback.Initialize();

                string first;
                Assert.True(added.TryTake(out first, wait));
                Assert.Equal("Stand-in Sound Card", first);
                Assert.Equal(new[] { "Stand-in Sound Card" }, audio.GetDeviceList().Select(d => d.Name));
                Assert.Equal("Stand-in Camera", video.GetDefaultDevice().Name);
                var speakers = playback.GetDefaultDevice();
                Assert.Equal("Stand-in Speakers", speakers.Name);
                Assert.Same(speakers, playback.GetDevice(speakers.Id));
                Assert.Equal(speakers.Id.ToLowerInvariant(), speakers.Id);

                // Adding a microphone must raise DeviceAdded and bring the list to two devices.
                // The microphone is removed in finally so that a failed assert does not leave it
                // behind, and its removal must then raise DeviceRemoved while the default device
                // stays the sound card.
                var microphone = StandInDevices.Add(FilterCategory.AudioInputDevice, "USB Microphone");
                try
                {
                    string name;
                    Assert.True(added.TryTake(out name, wait));
                    Assert.Equal("USB Microphone", name);
                    Assert.Equal(2, audio.GetDeviceList().Count);
                }
                finally
                {
                    StandInDevices.Remove(microphone);
                }

                string gone;
                Assert.True(removed.TryTake(out gone, wait));
                Assert.Equal("USB Microphone", gone);
                Assert.Equal("Stand-in Sound Card", audio.GetDefaultDevice().Name);
            }
        }

        [Fact]
        public void ACaptureDeviceDeliversItsToneAsItsMixerSetsIt()
        {
            using (var manager = new AudioCaptureDeviceManager())
            {
                manager.Initialize();
                var device = manager.GetDefaultDevice();
                var peaks = new BlockingCollection<int>();
                // Each buffer becomes its peak level. The tone at half of full scale peaks near
                // 16384, hence the range 16000 to 16400.
                EventHandler<SampleEventArgs<AudioFormat>> onSample = (s, e) => peaks.Add(Peak(e));
                device.SampleReceived += onSample;
                try
                {
                    int peak;
                    Assert.True(peaks.TryTake(out peak, wait));
                    Assert.InRange(peak, 16000, 16400);

                    var settings = device.CaptureSettings;
                    Assert.Equal(1.0, settings.Master.Volume);
                    Assert.Equal(new[] { "Line In", "Microphone" }, settings.Lines.Select(l => l.Name));
                    // The volume is changed on the settings object and takes effect by assigning
                    // that object back to CaptureSettings.
                    settings.Master.Volume = 0.5;
                    device.CaptureSettings = settings;

                    Assert.Equal(0.5, device.CaptureSettings.Master.Volume);
                    // Buffers captured before the change still peak near 16384, so they are
                    // skipped until one at or below 8200 arrives, since half volume gives about
                    // 8192. If the wait runs out, peak keeps the last value taken and the range
                    // assert fails.
                    while (peaks.TryTake(out peak, wait) && peak > 8200)
                    {
                    }

                    Assert.InRange(peak, 8000, 8200);
                }
                finally
                {
                    // Full volume is restored because DeviceServicesTests, in the same collection,
                    // expects a Master volume of 1.0.
                    device.SampleReceived -= onSample;
                    var settings = device.CaptureSettings;
                    settings.Master.Volume = 1.0;
                    device.CaptureSettings = settings;
                }
            }
        }

        [Fact]
        public void ACaptureDeviceFeedsAnEncoderGraphThroughItsBridge()
        {
            using (var manager = new AudioCaptureDeviceManager())
            {
                manager.Initialize();
                var device = manager.GetDefaultDevice();
                var output = new MemoryStream();
                var graph = new EncoderGraph();
                // The chain runs source, AAC encoder, FLV mux, then stream filter writing into
                // output. Each pair is joined by Render.
                var source = device.AddToGraph(graph);
                var encoder = graph.Add(new AacEncoderFilter());
                var mux = graph.Add(new MuxFilter());
                ((IMuxFilter)mux).SetMuxer(new DirectShowFlvMux());
                var stream = graph.Add(new StreamFilter());
                ((IStreamFilter)stream).SetStream(new ManagedStreamWrapper(output));
                graph.Render(source, encoder);
                graph.Render(encoder, mux);
                graph.Render(mux, stream);

                // The device is connected, the graph is started and then the bridge is started.
                // After about a second of capture, the device is taken out of the graph before the
                // graph is disposed.
                device.ConnectGraph(graph);
                graph.Start();
                device.StartBridge();
                System.Threading.Thread.Sleep(1000);
                device.RemoveFromGraph(graph);
                graph.Dispose();

                var tags = FlvReader.Read(output.ToArray(), true, false);
                // Tags from index 2 on must exist, and each must hold 2 + 17640 bytes.
                Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags[1].Data);
                var frames = tags.Skip(2).ToList();
                Assert.NotEmpty(frames);
                Assert.All(frames, t => Assert.Equal(2 + 17640, t.Data.Length));
            }
        }

        [Fact]
        public void ACameraKeepsItsOwnFrameRateWhenTheSelectedOneIsRefused()
        {
            using (var manager = new VideoCaptureDeviceManager())
            {
                manager.Initialize();
                var camera = manager.GetDefaultDevice();

                // The camera takes 5 to 30 fps, so 100 fps is refused and its own rate kept.
                var format = camera.InputFormats.Single(f => f.Width == 640 && f.Height == 480);
                format.FrameRate = 100;
                camera.SelectedInputFormat = format;
                var frames = new BlockingCollection<VideoFormat>();
                camera.SampleReceived += (s, e) => frames.Add(e.Format);

                VideoFormat frame;
                Assert.True(frames.TryTake(out frame, wait));
                Assert.Equal(new[] { 640, 480 }, new[] { frame.Width, frame.Height });
                // With precision 0 both rates are rounded to whole numbers before comparing, so
                // 29.97 would also pass.
                Assert.Equal(30, frame.FrameRate, 0);
            }
        }

        /// <summary>
        /// Returns the largest absolute value among 16-bit little-endian samples. Each low byte is
        /// joined with its high byte and cast to short for the sign. For example, bytes 00 C0 give
        /// 0xC000, which is -16384, so a level of 16384.
        /// </summary>
        private static int Peak(SampleEventArgs<AudioFormat> e)
        {
            var peak = 0;
            for (var offset = 0; offset < e.DataLength; offset += 2)
            {
                peak = Math.Max(peak, Math.Abs((int)(short)(e.Data[offset] | e.Data[offset + 1] << 8)));
            }

            return peak;
        }

        /// <summary>A render graph put together as the Media Encoder's encoder graph does.</summary>
        private class EncoderGraph : GraphBase
        {
            /// <summary>
            /// Adds the filter under its type name and returns it as IBaseFilter. A failing HRESULT
            /// is thrown as an exception.
            /// </summary>
            public IBaseFilter Add(object filter)
            {
                DsError.ThrowExceptionForHR(graphBuilder.AddFilter((IBaseFilter)filter, filter.GetType().Name));
                return (IBaseFilter)filter;
            }

            /// <summary>
            /// With no category, media type or compressor, RenderStream connects source to sink,
            /// and the capture graph builder places filters between them where needed.
            /// </summary>
            public void Render(IBaseFilter source, IBaseFilter sink)
            {
                DsError.ThrowExceptionForHR(captureGraphBuilder.RenderStream(null, null, source, null, sink));
            }
        }
    }
}
