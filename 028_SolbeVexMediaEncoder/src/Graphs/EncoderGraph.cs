namespace SolbeVex.MediaEncoder.Graphs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DirectShowLib;
    using global::MediaCommon.Audio;
    using global::MediaCommon.Streamer;
    using global::MediaCore;
    using global::MediaCore.Devices;
    using global::MediaCore.Devices.Audio;
    using global::MediaCore.Devices.Video;
    using global::MediaCore.Filters.Custom;
    using global::MediaCore.Filters.On2;
    using global::MediaCore.Graphs;
    using SolbeVex.Common.Events;
    using SolbeVex.Common.Logging;
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaEncoder.Audio.ToneDetection;
    using SolbeVex.MediaEncoder.Config;
    using SolbeVex.MediaEncoder.Config.Local;
    using SolbeVex.MediaEncoder.Config.Provisioning;
    using SolbeVex.MediaEncoder.Graphs.EncoderTrack;
    using SolbeVex.MediaEncoder.Graphs.Muxer;
    using SolbeVex.MediaEncoder.Graphs.Streamer;

    /// <summary>
    /// Encoder graph.
    /// </summary>
    public class EncoderGraph : GraphBase
    {
        /// <summary>
        /// The channel count of a mono signal.
        /// </summary>
        private const int MONO = 1;
        
        /// <summary>
        /// The list of encoding tracks.
        /// </summary>
        private readonly List<IEncoderTrack<TrackConfig>> tracks = new List<IEncoderTrack<TrackConfig>>();

        /// <summary>
        /// Muxer.
        /// </summary>
        private IMuxerSegment muxer;

        /// <summary>
        /// Streamer.
        /// </summary>
        private IStreamerSegment streamer;

        /// <summary>
        /// Direct show volume filter.
        /// </summary>
        private IBaseFilter volumeFilter;

        /// <summary>
        /// Direct show mixer filter.
        /// </summary>
        private IBaseFilter mixerFilter;

        /// <summary>
        /// Has video flag.
        /// </summary>
        private bool hasVideo;
            
        /// <summary>
        /// Has audio flag.
        /// </summary>
        private bool hasAudio;

        /// <summary>
        /// The tone detection factory.
        /// </summary>
        private readonly TwoWindowsToneDetectorFactory toneDetectorFactory = new TwoWindowsToneDetectorFactory();

        /// <summary>
        /// The tone detection.
        /// </summary>
        private TwoWindowsToneDetector toneDetector;

        /// <summary>
        /// The encoding stream parameters.
        /// </summary>
        private StreamParams streamParams;

        /// <summary>
        /// Initializes a new instance of the <see cref="EncoderGraph"/> class.
        /// </summary>
        public EncoderGraph()
        {
        }

        /// <summary>
        /// Occurs when a restart is required.
        /// </summary>
        public event EventHandler RestartRequired = delegate { };

        /// <summary>
        /// Occurs when the status changed.
        /// </summary>
        public event EventHandler StatusChanged = delegate { };

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets or sets the audio capture device.
        /// </summary>
        /// <value>The audio device.</value>
        public IAudioCaptureDevice AudioDevice { get; set; }

        /// <summary>
        /// Gets or sets the video capture device.
        /// </summary>
        /// <value>The video device.</value>
        public IVideoCaptureDevice VideoDevice { get; set; }

        /// <summary>
        /// Gets or sets the track factory.
        /// </summary>
        /// <value>The track factory.</value>
        public TrackFactory TrackFactory { get; set; }

        /// <summary>
        /// Gets or sets the tone detection config.
        /// </summary>
        /// <value>The tone detection config.</value>
        public ToneDetectionConfiguration ToneDetectionConfig { get; set; }

        /// <summary>
        /// Gets the connection status.
        /// </summary>
        /// <value>The connection status.</value>
        public ConnectionStatus ConnectionStatus
        {
            get
            {
                // Reports Disconnected until Initialize has created the streamer, after Dispose,
                // and whenever Initialize stopped early because no track could be created.
                return streamer != null ? streamer.ConnectionStatus : ConnectionStatus.Disconnected;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this encoder is streaming.
        /// </summary>
        /// <value><c>true</c> if this encoder is streaming; otherwise, <c>false</c>.</value>
        public bool IsStreaming
        {
            get
            {
                // False under the same conditions as ConnectionStatus: no streamer exists before
                // Initialize, after Dispose, or when no track was created.
                return streamer != null && streamer.IsStreaming;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is volume filter enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is volume filter enabled; otherwise, <c>false</c>.</value>
        public bool IsVolumeFilterEnabled { get; set; }

        /// <summary>
        /// Gets or sets the local config.
        /// </summary>
        /// <value>The local config.</value>
        public ILocalConfig LocalConfig { get; set; }

        /// <summary>
        /// Initializes the specified track configs.
        /// </summary>
        /// <param name="trackConfigs">The track configs.</param>
        /// <param name="streamConfig">The stream config.</param>
        public void Initialize(IEnumerable<TrackConfig> trackConfigs, StreamConfig streamConfig)
        {
            // verify that we have a tracks configuration
            if (trackConfigs == null)
            {
                // Only the configs are required. A null AudioDevice or VideoDevice just leaves
                // that medium out of the graph.
                throw new ArgumentNullException("trackConfigs");
            }

            // Initialize the DirectShow wrappers
            DirectShowFiltersLib.Initialize();
            On2Lib.Initialize();

            // Get audio channels
            var audioConfig = trackConfigs.FirstOrDefault(c => c is AudioTrackConfig) as AudioTrackConfig;
            // Audio needs both a device and an audio config. Only the first audio config decides
            // whether the mono mixer is inserted.
            hasAudio = AudioDevice != null && audioConfig != null;
            hasVideo = VideoDevice != null && trackConfigs.Any(c => c is VideoTrackConfig);
            if (hasAudio)
            {
                var interFilters = new List<FilterDescr>();
                // Filters are rendered in the order they are added, so the chain is device, mixer,
                // volume, tee. The mixer is only added for a one-channel config.
                if (audioConfig.Channels == MONO)
                {
                    mixerFilter = (IBaseFilter)new MixerFilter();
                    interFilters.Add(new FilterDescr
                    {
                        Filter = mixerFilter,
                        Name = "Mixer Filter"
                    });
                }

                // Must be set before Initialize. Otherwise volumeFilter stays null and SetGain
                // does nothing for the life of the graph.
                if (IsVolumeFilterEnabled)
                {
                    volumeFilter = (IBaseFilter)new VolumeFilter();
                    interFilters.Add(new FilterDescr
                    {
                        Filter = volumeFilter,
                        Name = "Volume Filter"
                    });
                }

                // The returned tee is the shared branch point that every audio track connects to,
                // so several encoders can read one capture.
                TrackFactory.AudioSource = CreateSourceSegment(AudioDevice, MediaType.Audio, interFilters);
            }

            if (hasVideo)
            {
                // Video has no intermediate filters; the device renders straight into its tee.
                TrackFactory.VideoSource = CreateSourceSegment(VideoDevice, MediaType.Video, new List<FilterDescr>());
            }

            // Set after the source segments exist and before CreateTrack, so tracks see the
            // sources and add their filters to this same graph.
            TrackFactory.GraphBuilder = graphBuilder;
            TrackFactory.CaptureGraphBuilder = captureGraphBuilder;

            // Create the tracks
            foreach (var trackConfig in trackConfigs)
            {
                // A track is listed before its Initialize runs, so it is still disposed later if
                // Initialize throws.
                try
                {
                    var track = TrackFactory.CreateTrack(trackConfig);
                    tracks.Add(track);
                    track.Initialize();
                }
                catch (MissingDeviceException ex)
                {
                    // Only a missing device is tolerated, and then the loop moves on to the next
                    // config. Any other exception leaves Initialize with a partly built graph,
                    // which Dispose tears down.
                    Logger.LogMessage("Cannot create track {0} due to missing capture device", LogMessageType.Warning, ex);
                }
            }

            // Check if we have encoders initialized otherwise do not start the graph
            if (tracks.Count == 0)
            {
                // With no tracks, the muxer and streamer are never created, the devices are not
                // connected and StatusChanged is not raised.
                return;
            }

            // Create mux
            muxer = CreateMuxer();
            // Metadata must be added by CreateMuxer before this call, because Initialize copies it
            // into the FLV mux. Initialize must also run before ConnectTracks, which uses the mux
            // and its input filter.
            muxer.Initialize();
            muxer.ConnectTracks(tracks);

            // Create sender
            streamer = CreateStreamer(streamConfig);
            // Must be set before streamer.Initialize reads it; 0 keeps the streamer's own default.
            streamer.BufferSize = LocalConfig.StreamerBufferSize;
            // Handlers are attached before Initialize, which starts streaming and can change
            // status right away.
            streamer.IsStreamingChanged += OnStreamingChanged;
            streamer.ConnectionStatusChanged += OnConnectionStatusChanged;
            streamer.RestartRequired += OnRestartRequired;
            // Must be assigned before Initialize, which renders the mux output into the stream
            // filter.
            streamer.InputFilter = muxer.OutputFilter;
            streamer.Initialize();

            // Connect the capture device to the graph
            if (hasAudio)
            {
                // Devices are connected only after the whole chain down to the streamer exists.
                AudioDevice.ConnectGraph(this);
            }

            if (hasVideo)
            {
                VideoDevice.ConnectGraph(this);
            }

            // Alert subscriber that status has changed
            StatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Disconnect device from graph
            if (hasAudio)
            {
                // Each removal is guarded on its own, so a failing audio device does not stop
                // video removal or the rest of the teardown.
                try
                {
                    AudioDevice.RemoveFromGraph(this);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("Cannot disconnect audio device", LogMessageType.Warning, ex);
                }
            }

            if (hasVideo)
            {
                try
                {
                    VideoDevice.RemoveFromGraph(this);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("Cannot disconnect video device", LogMessageType.Warning, ex);
                }
            }

            // Dispose tone detector
            if (toneDetector != null)
            {
                // Detached first, so a late detection cannot reach the muxer that is disposed
                // below.
                toneDetector.Detected -= OnToneDetected;
                toneDetector = null;
            }

            // Dispose each individual track
            foreach (var track in tracks)
            {
                // Tracks are released before the muxer and streamer they feed, working from
                // upstream to downstream.
                track.Dispose();
            }
            
            // Clear the tracks
            tracks.Clear();

            // Dispose mux
            if (muxer != null)
            {
                muxer.Dispose();
                muxer = null;
            }

            // Dispose streamer
            if (streamer != null)
            {
                // Handlers are removed before disposal, so events raised while the streamer shuts
                // down don't reach this graph's subscribers.
                streamer.IsStreamingChanged -= OnStreamingChanged;
                streamer.ConnectionStatusChanged -= OnConnectionStatusChanged;
                streamer.RestartRequired -= OnRestartRequired;
                streamer.Dispose();
                streamer = null;
            }

            // Runs last, after every segment has released its filters.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts the graph.
        /// </summary>
        public override void Start()
        {
            // Start bridges
            base.Start();

            // This checks the device rather than hasAudio/hasVideo, so a bridge starts even when
            // no track uses that device.
            if (AudioDevice != null)
            {
                AudioDevice.StartBridge();
            }

            if (VideoDevice != null)
            {
                VideoDevice.StartBridge();
            }

            // Tone detection - outputs silence start/end ticks
            var firstAudioTrack = GetFirstAudioTrack();
            // Without an audio track there is no tone detection, and streamParams stays null.
            if (firstAudioTrack == null)
            {
                return;
            }

            streamParams = GetStreamConfig(firstAudioTrack);
            toneDetector = toneDetectorFactory.Create(ToneDetectionConfig, streamParams);
            // The factory can return null; detection then stays off and OnCaptureSampleReceived
            // drops every sample.
            if (toneDetector == null)
            {
                return;
            }

            toneDetector.Initialize();
            toneDetector.Detected += OnToneDetected;
        }

        /// <summary>
        /// Called when the tone is detected.
        /// </summary>
        /// <param name="tone">The tone.</param>
        private void OnToneDetected(Tone tone)
        {
            // The detector reports positions in samples, while the muxer expects time, so both
            // ends are converted to ticks.
            muxer.OnToneDetected(TimeSpan.FromTicks(SamplesToTicks(tone.Start)), TimeSpan.FromTicks(SamplesToTicks(tone.End)));
        }

        /// <summary>
        /// Converts the samples to ticks.
        /// </summary>
        /// <param name="samples">The samples.</param>
        /// <returns>Ticks.</returns>
        private long SamplesToTicks(long samples)
        {
            // Falls back to 44100 Hz when no stream params exist. Example: 88200 samples at 44100
            // Hz gives 20,000,000 ticks, which is 2 s. Double math avoids the long overflow of
            // samples * 10^7; the cast truncates toward zero.
            var sampleRate = streamParams == null ? 44100 : streamParams.SampleRate;
            return (long)((samples * 10000000.0) / (double)sampleRate);
        }

        /// <summary>
        /// Called when the the capture sample is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnCaptureSampleReceived(object sender, EventArgs<SampleData> e)
        {
            // Samples that arrive before Start creates a detector, or after Dispose clears it, are
            // ignored.
            if (toneDetector == null)
            {
                return;
            }

            toneDetector.Process(e.EventData);
        }

        /// <summary>
        /// Gets the first audio track.
        /// </summary>
        /// <returns>The audio track.</returns>
        private IEncoderTrack<TrackConfig> GetFirstAudioTrack()
        {
            if (tracks == null)
            {
                return null;
            }

            // Picks the first audio track by list order, which follows the order of the configs.
            return tracks.FirstOrDefault(t => t.Config is AudioTrackConfig);
        }

        /// <summary>
        /// Sets the gain.
        /// </summary>
        /// <param name="gain">The gain in dB.</param>
        public void SetGain(double gain)
        {
            // Does nothing when the volume filter was not enabled at Initialize, or when the graph
            // has no audio.
            if (volumeFilter == null)
            {
                return;
            }

            // The gain arrives in dB, but the filter takes a linear ratio.
            var volume = AudioUtils.ToRatio(gain);
            ((IVolumeFilter)volumeFilter).SetVolume(volume);
        }

        /// <summary>
        /// Gets the stream config.
        /// </summary>
        /// <param name="audioTrack">The audio track.</param>
        /// <returns>The stream params</returns>
        private StreamParams GetStreamConfig(IEncoderTrack<TrackConfig> audioTrack)
        {
            if (audioTrack == null)
            {
                return null;
            }

            var audioConfig = audioTrack.Config as AudioTrackConfig;
            if (audioConfig == null)
            {
                return null;
            }

            // The detector always reads 2 bytes per sample per channel, whatever the capture
            // format.
            return new StreamParams
            {
                SampleRate = audioConfig.Sampling,
                Channels = audioConfig.Channels,
                BytesInSamplePerChannel = 2
            };
        }

        /// <summary>
        /// Creates the source segment.
        /// </summary>
        /// <param name="device">The capture device.</param>
        /// <param name="mediaType">Type of the media.</param>
        /// <param name="interFilters">The intermediate filters.</param>
        /// <returns>Tee filter.</returns>
        private IBaseFilter CreateSourceSegment(IDevice device, Guid mediaType, IEnumerable<FilterDescr> interFilters)
        {
            // With no device there is no source segment, and the track factory gets a null source.
            if (device == null)
            {
                return null;
            }

            // Create the tee filter
            IBaseFilter tee = (IBaseFilter)new InfTee();

            // Add device to graph
            IBaseFilter deviceFilter = device.AddToGraph(this);

            // Add the filters to the filter chain
            List<FilterDescr> filters = new List<FilterDescr>(interFilters); 
            // The tee is always last, so every track branches off after the mixer and volume
            // filters.
            filters.Add(new FilterDescr { Filter = tee, Name = device.Name + " Tee" });
            // Every filter must be in the graph before RenderFilters connects it. The device
            // filter was already added by AddToGraph.
            InsertFilters(filters);

            // Render the pipeline
            RenderFilters(mediaType, new FilterDescr { Filter = deviceFilter, Name = "Capture Device" }, filters);

            return tee;
        }

        /// <summary>
        /// Inserts the filters.
        /// </summary>
        /// <param name="chain">The filter chain.</param>
        private void InsertFilters(IEnumerable<FilterDescr> chain)
        {
            foreach (FilterDescr filterDescr in chain)
            {
                // Throws on the first failing HRESULT; filters added before it stay in the graph.
                var hr = graphBuilder.AddFilter(filterDescr.Filter, filterDescr.Name);
                DirectShowException.ThrowExceptionForHR(String.Format("Error inserting {0}", filterDescr.Name), hr);
            }
        }

        /// <summary>
        /// Renders the filters.
        /// </summary>
        /// <param name="mediaType">Type of the media.</param>
        /// <param name="source">The source filter description.</param>
        /// <param name="chain">The filters going downstream.</param>
        private void RenderFilters(Guid mediaType, FilterDescr source, IEnumerable<FilterDescr> chain)
        {
            var prev = source;            
            foreach (FilterDescr filterDecr in chain)
            {
                // Links each filter to the previous one, limited to mediaType. An empty chain
                // connects nothing.
                var hr = captureGraphBuilder.RenderStream(null, mediaType, prev.Filter, null, filterDecr.Filter);
                DirectShowException.ThrowExceptionForHR(String.Format("Error connecting {0} filter to {1} filter", prev.Name, filterDecr.Name), hr);
                prev = filterDecr;
            }
        }

        /// <summary>
        /// Creates the muxer.
        /// </summary>
        /// <returns>The muxer.</returns>
        private IMuxerSegment CreateMuxer()
        {
            IMuxerSegment mux = new FlvMuxer();
            mux.GraphBuilder = graphBuilder;
            mux.CaptureGraphBuilder = captureGraphBuilder;

            // Add global meta data
            mux.AddMetaData("encoder", "media encoder 4.4.9.1");
            // Dictionary.Add in the muxer throws on a duplicate key, so each key may be added only
            // once, and only before muxer.Initialize.
            mux.AddMetaData("encoderMachineName", Environment.MachineName);

            // Add audio device meta data
            if (hasAudio)
            {
                // hasAudio and hasVideo are set in Initialize before CreateMuxer runs, so device
                // metadata appears only for connected devices.
                mux.AddMetaData("audiodevice", AudioDevice.Name);
                mux.AddMetaData("audiodeviceid", AudioDevice.Id);
            }

            // Add video device meta data
            if (hasVideo)
            {
                mux.AddMetaData("videodevice", VideoDevice.Name);
                mux.AddMetaData("videodeviceid", VideoDevice.Id);
            }

            return mux;
        }

        /// <summary>
        /// Creates the streamer.
        /// </summary>
        /// <param name="streamConfig">The streaming config.</param>
        /// <returns>The streamer.</returns>
        private IStreamerSegment CreateStreamer(StreamConfig streamConfig)
        {
            IStreamerSegment stream = new IcecastStreamer();
            // Logger must be set before Initialize, which logs the buffer size.
            stream.Logger = Logger.GetLogger(stream);
            stream.GraphBuilder = graphBuilder;
            stream.CaptureGraphBuilder = captureGraphBuilder;
            stream.Config = streamConfig;
            return stream;
        }

        /// <summary>
        /// Called when a finalization restart is required.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnRestartRequired(object sender, EventArgs e)
        {
            // Re-raised with this graph as the sender, so subscribers never see the streamer.
            RestartRequired(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when connection status changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            StatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// OnStreamingChanged event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void OnStreamingChanged(object sender, EventArgs e)
        {
            StatusChanged(this, EventArgs.Empty);
        }
    }
}
