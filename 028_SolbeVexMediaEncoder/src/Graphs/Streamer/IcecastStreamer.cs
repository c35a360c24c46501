namespace SolbeVex.MediaEncoder.Graphs.Streamer
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using DirectShowLib;
    using global::MediaCommon.Streamer;
    using global::MediaCore;
    using SolbeVex.Common;
    using SolbeVex.Common.IO.Streams;
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaEncoder.Config;

    /// <summary>
    /// Direct show icecast streamer.
    /// </summary>
    public class IcecastStreamer : GraphSegment, IStreamerSegment
    {
        /// <summary>
        /// The managed stream wrapper. Tells direct show how to read our stream.
        /// </summary>
        private ManagedStreamWrapper streamWrapper;

        /// <summary>
        /// The stream filter.
        /// </summary>
        private IBaseFilter streamFilter;

        /// <summary>
        /// The icecast streamer.
        /// </summary>
        private MediaCore.Streamer.IcecastStream icecast;

        /// <summary>
        /// Initializes a new instance of the <see cref="IcecastStreamer"/> class.
        /// </summary>
        public IcecastStreamer()
        {
        }

        /// <summary>
        /// Occurs when connection status changed.
        /// </summary>
        public event EventHandler ConnectionStatusChanged = delegate { };

        /// <summary>
        /// Occurs when streaming changes.
        /// </summary>
        public event EventHandler IsStreamingChanged = delegate { };

        /// <summary>
        /// Occurs when a restart is required.
        /// </summary>
        public event EventHandler RestartRequired = delegate { };

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Gets the connection status.
        /// </summary>
        /// <value>The connection status.</value>
        public ConnectionStatus ConnectionStatus
        {
            get
            {
                // Valid only after Initialize has created icecast; EncoderGraph reads it only once
                // the streamer is initialized.
                return icecast.ConnectionStatus;
            }
        }

        /// <summary>
        /// Gets or sets the buffer size.
        /// </summary>
        /// <value>The buffer size.</value>
        public uint BufferSize { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is streaming.
        /// </summary>
        /// <value><c>true</c> if this instance is streaming; otherwise, <c>false</c>.</value>
        public bool IsStreaming
        {
            get
            {
                return icecast.IsStreaming;
            }
        }

        /// <summary>
        /// Gets or sets the config.
        /// </summary>
        /// <value>The config.</value>
        public StreamConfig Config { get; set; }

        /// <summary>
        /// Gets or sets the input filter.
        /// </summary>
        /// <value>The input filter.</value>
        public IBaseFilter InputFilter { get; set; }

        /// <summary>
        /// Gets the stream monitor.
        /// </summary>
        /// <value>The stream monitor.</value>
        public StreamMonitor StreamMonitor { get; private set; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Add the stream filter to the graph
            streamFilter = (IBaseFilter)new MediaCore.Filters.Custom.StreamFilter();
            // The stream filter must be in the graph before the mux output can be rendered into
            // it.
            AddFilter(streamFilter, "Stream Filter");
            var customStreamFilter = (MediaCore.Filters.Custom.IStreamFilter)streamFilter;

            // FifoStream is a stream implementation suited for streaming/tcp
            Stream s = new FifoStream
            {
                ReadTimeout = 250
            };
            
            // Monitor the data going through our stream
            StreamMonitor = new StreamMonitor(s);

            // Wrap our stream so that Icecast can connect to our lead filter
            icecast = new MediaCore.Streamer.IcecastStream(StreamMonitor);
            // A BufferSize of 0 keeps the icecast stream's default.
            if (BufferSize != 0)
            {
                icecast.BufferSize = BufferSize;
            }

            // Logs the effective size, which is either the default or the configured value.
            Logger.LogMessage("Icecast buffer size: {0}", icecast.BufferSize);

            // Set thread logger name 
            icecast.Name = Config.MountName;

            // Set specific logger
            icecast.Logger = Logger.GetLogger(icecast);

            // Apply configuration
            icecast.MountName = Config.MountName;
            // All connection settings are copied before Start, which uses them to connect.
            icecast.Password = Config.Password;
            icecast.ServerHost = Config.ServerHost;
            icecast.ServerPort = Config.ServerPort;
            // Matches the FLV bytes produced by the muxer upstream.
            icecast.ContentType = "application/flv";
            // The build version is embedded in the user agent sent to the server.
            icecast.UserAgent = String.Format("ME[{0}]", AssemblyHelper.GetBuildVersion());

            // Bind events
            icecast.PropertyChanged += IcecastPropertyChanged;
            // Stopped is turned into RestartRequired, which EncoderGraph forwards to its own
            // subscribers.
            icecast.Stopped += OnIcecastStopped;

            // Connect stream to DS
            streamWrapper = new ManagedStreamWrapper(StreamMonitor);
            // The stream filter writes muxed bytes into the same StreamMonitor that icecast reads.
            // Data therefore flows from the mux through the stream filter and the FIFO to icecast.
            customStreamFilter.SetStream(streamWrapper);

            // Connect our managed stream wrapper to icecast
            var hr = CaptureGraphBuilder.RenderStream(null, null, InputFilter, null, streamFilter);
            // InputFilter must be assigned before Initialize; it is the filter whose output is
            // connected here.
            DirectShowException.ThrowExceptionForHR("Error connecting mux filter to stream filter", hr);

            // This triggers the underlying stream to be polled
            icecast.Start();
        }

        /// <summary>
        /// Called when http streaming stopped.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnIcecastStopped(object sender, EventArgs e)
        {
            RestartRequired(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Handlers are detached before disposal, so shutdown events don't raise
            // RestartRequired or status changes.
            icecast.PropertyChanged -= IcecastPropertyChanged;
            icecast.Stopped -= OnIcecastStopped;
            icecast.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Event raised when the http streaming properties changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void IcecastPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Alert subscribers that the is streaming state changed
            if (e.PropertyName == "IsStreaming")
            {
                // Properties are matched by name; any other property change is ignored.
                IsStreamingChanged(this, EventArgs.Empty);
            }
            else if (e.PropertyName == "ConnectionStatus")
            {
                ConnectionStatusChanged(this, EventArgs.Empty);
            }
        }
    }
}
