using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Listeners;
using SolbeVex.MediaProxy.Processors;
using SolbeVex.MediaProxy.Streamers;

using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using System.IO;

namespace SolbeVex.MediaProxy.Core
{
    /// <summary>
    /// Represents a mount point.
    /// </summary>
    public class MountPoint: IDisposable
    {
        /// <summary>
        /// Upper bound on waiting for timeoutLock in Start, Stop, Restart and SourceConnected. If
        /// the wait runs past it, the failure is caught and logged by the caller instead of
        /// blocking the thread.
        /// </summary>
        readonly TimeSpan maxLockTime = TimeSpan.FromSeconds(10);
        readonly TimeoutLock timeoutLock = new TimeoutLock();

        bool enabled;
        CuePointFormatType cuepointType;
        bool isDisposed;
        bool isModified;
        bool isMuxStreaming;
        /// <summary>
        /// Volatile because isRunning is read without the lock by event handlers on other threads
        /// (SourceStarted, SourceStopped, OnWatchdogTriggered). It is written only under
        /// timeoutLock.
        /// </summary>
        volatile bool isRunning;
        /// <summary>
        /// Volatile because StartRouter reads isSuspended from multiplexer callbacks while the
        /// setter may run on another thread.
        /// </summary>
        volatile bool isSuspended;
        MediaMultiplexer multiplexer;
        string name;
        string nowPlayingUrl;
        string nowPlayingVersion;
        bool online;
        RawPreviewServer previewServer;
        List<CuePointTriggerConfig> triggers;
		ILogger logger;
		
		/// <summary>
        /// Occurs when the mount gets updated and needs to get saved.
        /// </summary>
        public event Action<MountPoint> MountModified = (a) => { };

        /// <summary>
        /// Occurs when the mount gets started.
        /// </summary>
        public event Action<MountPoint, DateTime> MountStarted = (a, b) => { };

        /// <summary>
        /// Occurs when the mount gets stopped.
        /// </summary>
        public event Action<MountPoint, DateTime> MountStopped = (a, b) => { };
		
		#region Publics

		#region Constructors

		public MountPoint(int id, string name, bool useMultipleMr, ILogger logger)
        {
            this.triggers = new List<CuePointTriggerConfig>();
            this.Server = new MediaServer();
            this.Processor = new MediaProcessor();
            this.Throttle = new MediaThrottle();
            // The router type is fixed for the lifetime of the mount; Router has no public setter.
            this.Router = useMultipleMr ? (BaseMediaRouter) new MultiMrMediaRouter() : new MediaRouter();
            this.HttpPreviewServer = new HttpPreviewServer();

            this.Name = name;
            this.Logger = logger;

            // Event wiring forms the pipeline: server connection, then processor, then throttle,
            // then multiplexer (attached later through Multiplexer), then router and previews.
            // Every component's OnModified funnels into OnMountModified.
            this.Server.OnSourceConnected += new Action<Protocol, ContentType>(SourceConnected);
            this.Server.OnModified += new Action(OnMountModified);

            this.Processor.OnMediaFrameReceived += new Action<IMediaFrame>(this.Throttle.MediaFrameArrived);
            this.Processor.OnSourceStarted += new Action(SourceStarted);
            this.Processor.OnSourceStopped += new Action(SourceStopped);
            this.Processor.OnModified += new Action(this.OnMountModified);

            this.Throttle.OnThrottleStarted += new Action(ThrottleStarted);
            this.Throttle.OnThrottleStopped += new Action(ThrottleStopped);
            this.Throttle.OnModified += new Action(this.OnMountModified);

            this.Router.OnModified += new Action(this.OnMountModified);

            // The mount starts stopped; nothing flows until Start is called and the server accepts
            // a source.
            this.isRunning = false;
            this.isSuspended = false;
            this.isModified = false;
            this.Id = id;
        }
        #endregion

        #region IDisposable Imlicitation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent: the flag is set before any unwiring, so a second call does nothing. Only the
        /// disposing path detaches handlers; the components themselves are not stopped here.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (this.isDisposed) return;
            this.isDisposed = true;

            if (!disposing) return;

            // Assigning null goes through the Multiplexer setter, which detaches every handler
            // tied to the current multiplexer.
            this.Multiplexer = null;

            // Unsubscribing with a new delegate works because delegate equality compares target
            // and method. This mirrors the constructor wiring one for one.
            this.Server.OnSourceConnected -= new Action<Protocol, ContentType>(SourceConnected);
            this.Server.OnModified -= new Action(OnMountModified);

            this.Processor.OnMediaFrameReceived -= new Action<IMediaFrame>(this.Throttle.MediaFrameArrived);
            this.Processor.OnSourceStarted -= new Action(SourceStarted);
            this.Processor.OnSourceStopped -= new Action(SourceStopped);
            this.Processor.OnModified -= new Action(this.OnMountModified);

            this.Throttle.OnThrottleStarted -= new Action(this.ThrottleStarted);
            this.Throttle.OnThrottleStopped -= new Action(this.ThrottleStopped);
            this.Throttle.OnModified -= new Action(this.OnMountModified);

            this.Router.OnModified -= new Action(this.OnMountModified);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the ID of the mount.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the logger deletegate for logging messages.
        /// </summary>
        public ILogger Logger
        {
            get { return logger; }
            set 
			{
                logger = value;
                // The logger must be non-null. Setting Logger tags it with the current Name, so
                // assigning Name later does not update the context.
                logger.Context["Mount"] = Name;
            }
        }

        /// <summary>
        /// Gets or sets the name of the Mount.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                // Assigning an equal name is a no-op and raises no MountModified event. A real
                // change propagates to every component so their logs and previews use the new
                // name.
                if (name == value) return;
                name = value;
                
                this.Server.Name = value;
                this.Processor.Name = value;
                this.Throttle.Name = value;
                HttpPreviewServer.MountPointName = value;
                Router.Name = value;

                OnMountModified();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the mount is enabled or disabled.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                if (this.enabled == value) return;
                this.enabled = value;
                OnMountModified();
            }
        }

        /// <summary>
        /// Gets or sets the cue point type of this mount.
        /// </summary>
        public CuePointFormatType CuepointType
        {
            get { return cuepointType; }
            set
            {
                if (cuepointType == value) return;
                cuepointType = value;
                OnMountModified();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the mount is online or offline.
        /// </summary>
        public bool Online
        {
            get { return this.online; }
            set 
			{
                if (this.online == value) return;
                Logger.LogMessage("MountPoint: New Online status. Old: {0} New: {1}", LogMessageType.Warn, online ? "Online" : "Offline", value ? "Online" : "Offline");

                this.online = value;
                OnMountModified();
            }
        }

        /// <summary>
        /// Gets the now playing engine api version.
        /// </summary>
        public NpeVersion NpeVersion
        {
            get 
			{
                // With no URL the version string is ignored, so NowPlayingEnabled is false even
                // when a known version is set.
                if (string.IsNullOrEmpty(NowPlayingUrl)) return NpeVersion.None;
                
				// Matching is exact and case-sensitive. Any other string, including null, maps to
				// None.
				switch (NowPlayingVersion)
				{
					case "nowplaying_v1": return NpeVersion.V1;
					case "nowplaying_v2": return NpeVersion.V2;
					case "nowplaying_v3": return NpeVersion.V3;
					default:    		  return NpeVersion.None;
				}
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Now Playing Engine is enabled or not.
        /// </summary>
        public bool NowPlayingEnabled
        {
            get { return !string.IsNullOrEmpty(NowPlayingUrl) && NpeVersion != NpeVersion.None; }
        }

        /// <summary>
        /// Gets or sets the now playing api version of this mount.
        /// </summary>
        public string NowPlayingVersion
        {
            get { return nowPlayingVersion; }
            set
            {
                if (nowPlayingVersion == value) return;
                nowPlayingVersion = value;
                OnMountModified();
            }
        }

        /// <summary>
        /// Gets or sets the now playing url of the mount.
        /// </summary>
        public string NowPlayingUrl
        {
            get { return nowPlayingUrl; }
            set
            {
                if (nowPlayingUrl == value) return;
                nowPlayingUrl = value;
                OnMountModified();
            }
        }

        /// <summary>
        /// Gets or sets the local path where the profanity audio is found.
        /// </summary>
        public string ProfanityMediaLocalPath { get; set; }

        /// <summary>
        /// Gets or sets the remote url from distfiles where the profanity audio can be found.
        /// </summary>
        public string ProfanityMediaRemoteUrl { get; set; }

        /// <summary>
        /// Gets or Sets the Active Trigger, which is used to replace audio in stream
        /// </summary>
        public CuePointTriggerConfig ActiveTrigger { get; set; }

        /// <summary>
        /// Gets or sets the trigger list of this mount.
        /// </summary>
        public List<CuePointTriggerConfig> Triggers
        {
            get { return triggers; }
            set 
			{
                // Compared by reference only, so assigning a different list with identical content
                // still logs and replaces. Unlike the other setters, no MountModified event is
                // raised. Neither the value nor the current list may be null, because both are
                // enumerated.
                if (this.triggers == value) return;

                Logger.LogMessage("{0}: Applying new Trigger List. Old:", GetType().Name);

                // dump old values
                foreach (var old_trigger in this.triggers)
                {
                    Logger.LogMessage("ID: {0} action: {1} ProgramId: {2} Duration: {3} Filename: {4} RemoveAds: {5}",
                                          old_trigger.Id,
                                          old_trigger.action,
                                          old_trigger.ProgramId,
                                          old_trigger.Duration,
                                          old_trigger.Filename,
                                          old_trigger.RemoveAds
                        );
                }

                Logger.LogMessage("{0}: New:", GetType().Name);

                // dump new values
                foreach (var new_trigger in value)
                {
                    Logger.LogMessage("ID: {0} action: {1} ProgramId: {2} Duration: {3} Filename: {4} RemoveAds: {5}",
                                          new_trigger.Id,
                                          new_trigger.action,
                                          new_trigger.ProgramId,
                                          new_trigger.Duration,
                                          new_trigger.Filename,
                                          new_trigger.RemoveAds
                        );
                }

                this.triggers = value;
            }
        }

        /// <summary>
        /// Gets the IP based mount listener for this mount.
        /// </summary>
        public MediaServer Server { get; private set; }

        /// <summary>
        /// Gets the media processor of this mount.
        /// </summary>
        public MediaProcessor Processor { get; private set; }

        /// <summary>
        /// Gets the throttle processor for this mount.
        /// </summary>
        public MediaThrottle Throttle{ get; private set; }

        /// <summary>
        /// Gets the multiplexer for this mount.
        /// </summary>
        public MediaMultiplexer Multiplexer
        {
            get { return this.multiplexer; }
            set 
			{
                // The old multiplexer is fully detached before the new one is attached, so frames
                // never reach two multiplexers at once.
                if (multiplexer == value) return;
                
				if (multiplexer != null)
				{
					Processor.OnMetaDataReceived -= new Action<StreamEvent>(multiplexer.SetMetaDataHeader);
                    Processor.OnAudioHeaderReceived -= new Action<IAudioFrame>(multiplexer.SetAudioHeader);
                    Processor.OnVideoHeaderReceived -= new Action<IVideoFrame>(multiplexer.SetVideoHeader);
                    Throttle.OnMediaFrameReceived -= new Action<long, IMediaFrame>(multiplexer.MediaFrameArrived);
                    // The outgoing multiplexer gets this mount's StopTimeout, the same value
                    // Initialize gives the other components.
                    multiplexer.StopTimeout = StopTimeout;
                    multiplexer.OnMultiplexedPacketReady -= this.OnMultiplexedPacketReady;
                    multiplexer.OnPreviewPacketReady -= this.OnPreviewPacketReady;
                    multiplexer.OnStarted -= this.MultiplexerStarted;
                    multiplexer.OnModified -= this.OnMountModified;
                    multiplexer.OnWatchdogTriggered -= new Action(OnWatchdogTriggered);
				}

                multiplexer = value;

                if (multiplexer == null) return;

                // If FlvMediaMultiplexer is being used, set the Profanity Settings
                if (multiplexer is FlvMediaMultiplexer)
                {
                      FlvMediaMultiplexer flvMux = multiplexer as FlvMediaMultiplexer;
                      flvMux.MediaReplacementFolder = ProfanityMediaLocalPath;
                      flvMux.DistfilesProfanityRemovalMediaPath = ProfanityMediaRemoteUrl;
                }

                multiplexer.OnWatchdogTriggered += new Action(OnWatchdogTriggered);
                Processor.OnMetaDataReceived += new Action<StreamEvent>(multiplexer.SetMetaDataHeader);
                Processor.OnAudioHeaderReceived += new Action<IAudioFrame>(multiplexer.SetAudioHeader);
                Processor.OnVideoHeaderReceived += new Action<IVideoFrame>(multiplexer.SetVideoHeader);
                Throttle.OnMediaFrameReceived += new Action<long, IMediaFrame>(multiplexer.MediaFrameArrived);
                multiplexer.OnMultiplexedPacketReady += new Action<StreamPacket>(this.OnMultiplexedPacketReady);
                multiplexer.OnPreviewPacketReady += new Action<StreamPacket>(this.OnPreviewPacketReady);
                multiplexer.OnStarted += new Action(this.MultiplexerStarted);
                multiplexer.OnModified += new Action(this.OnMountModified);
            }
        }
		
		/// <summary>
        /// Gets or sets the internet probe for this mount.
        /// </summary>
        public InternetProbe InternetProbe { get; set; }

        /// <summary>
        /// Gets the preview stream for this mount.
        /// </summary>
        public HttpPreviewServer HttpPreviewServer { get; private set; }

        /// <summary>
        /// Gets the router for this mount.
        /// </summary>
        public BaseMediaRouter Router { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this mount is running or not.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this mount is suspended or not.
        /// </summary>
        public bool IsSuspended
        {
            get { return isSuspended; }
            set
            {
                if (isSuspended == value) return;
                isSuspended = value;
                Logger.LogMessage("IsSuspended changed: {0}", LogMessageType.Debug, isSuspended);
                // Suspending only stops and starts the router. Source, processor, throttle and
                // multiplexer keep running, so packets keep arriving at a stopped router.
                if (isSuspended)
                    StopRouter();
                else
                    StartRouter();
            }
        }

        /// <summary>
        /// Gets the employment status of the mount point
        /// When a mount point is transfering its clients to another mount, it is considered down as it relies on the other mount
        /// to keep streaming while clients are transfering to the other one.
        /// </summary>
        public bool IsUp
        {
            // Reflects the router state only, not whether a source is connected.
            get { return Router.IsUp; }
        }

        /// <summary>
        /// Gets whether the mount point is being updated (ie. config change applied) from the Management Agent or not.
        /// If a MP is being updated, configuration changes coming from the Management Agent will not be fired.
        /// </summary>
        public bool IsUpdating { get; private set; }

        /// <summary>
        /// Gets the sendlocallogs start date and end date
        /// </summary>
        public DateTime SendLocalLogsStartDateTime { get; private set; }
        public DateTime SendLocalLogsEndDateTime { get; private set; }

        /// <summary>
        /// Used to tell the mount to send the local logs to distwatch.
        /// </summary>
        public bool SendLocalLogsRequest { get; set; }

        /// <summary>
        /// Gets or sets after how much time this implementation should stop the connection if no stream connects within the stop timeout period.
        /// </summary>
        public TimeSpan StopTimeout { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Request to send local logs of mount point to Distwatch.
        /// </summary>
        public void SendLocalLogs(DateTime start, DateTime end)
        {
            SendLocalLogsStartDateTime = start;
            SendLocalLogsEndDateTime = end;
            // Only the request flag is set here; the logs are sent elsewhere when the flag is
            // observed.
            SendLocalLogsRequest = true;
        }

        /// <summary>
        /// Initializes the Server, Processor, Router and HttpPreviewServer of this mount with the preferred infrastructure.
        /// </summary>
        public void Initialize()
        {
	        // Must run after Logger, StopTimeout and InternetProbe are set, because their current
	        // values are copied into the components once. Later changes are not pushed.
	        this.Server.Logger = Logger.GetLogger(Server);
            this.Server.StopTimeout = StopTimeout;
            this.Processor.Logger = Logger.GetLogger(Processor);
            this.Processor.StopTimeout = StopTimeout;
            this.Throttle.Logger = Logger.GetLogger(Throttle);
            this.Throttle.StopTimeout = StopTimeout;
            this.Router.Logger = Logger.GetLogger(Router);
            this.Router.StopTimeout = StopTimeout;
            this.Router.InternetProbe = InternetProbe;
            this.HttpPreviewServer.Logger = Logger.GetLogger(HttpPreviewServer);
            this.HttpPreviewServer.StopTimeout = StopTimeout;
        }

        /// <summary>
        /// Puts the mount point in update mode.
        /// Config change from management agent will be ignored.
        /// You must call EndUpdate to exit update mode.
        /// </summary>
        public void BeginUpdate()
        {
            IsUpdating = true;
        }

        /// <summary>
        /// Exit update mode.
        /// Performs a config modified if the mount point was modified while in update mode.
        /// </summary>
        public void EndUpdate()
        {
            // Change notifications suppressed during the update are collapsed into a single
            // MountModified raised here. Nesting BeginUpdate calls is not counted: the first
            // EndUpdate exits update mode.
            IsUpdating = false;
            if (!isModified) return;
            
			OnMountModified();
            isModified = false;
        }

        /// <summary>
        /// Starts the mount point, making it receive the source stream and ready for clients to connect.
        /// This method will not block. It will return once the mount has been initialized and running.
        /// </summary>
        public void Start()
        {
            try
            {
                using (this.timeoutLock.Lock(this.maxLockTime))
                {
                    // Calling Start on a running mount does nothing. Only the server is started
                    // here; the rest of the pipeline starts in a chain as the source connects and
                    // each stage reports it has started.
                    if (isRunning) return;

                    this.Server.Start();
                    // isRunning is set after Server.Start, so a throwing Start leaves the mount
                    // stopped and MountStarted is not raised.
                    this.isRunning = true;

                    MountStarted(this, DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Start failed", LogMessageType.Error, ex);
            }
        }

        /// <summary>
        /// Stops the mount point, making it disconnect all streams/clients and stop accepting any incoming connections.
        /// This method will not block.
        /// </summary>
        public void Stop()
        {
            try
            {
                using (this.timeoutLock.Lock(this.maxLockTime))
                {
                    if (!isRunning) return;

                    // The flag is cleared first so handlers fired by the stops below, such as
                    // SourceStopped, see the mount as stopped and do not call Restart.
                    this.isRunning = false;

                    this.Server.Stop();
                    this.Processor.Stop();
                    this.Throttle.Stop();
                    // Multiplexer must have been assigned before Stop on a running mount. A null
                    // multiplexer throws here and the exception is caught and logged, so Router
                    // and HttpPreviewServer may be left running.
                    this.Multiplexer.Stop();
                    this.HttpPreviewServer.Stop();
                    this.Router.Stop();

                    MountStopped(this, DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Stop failed", LogMessageType.Error, ex);
            }
        }

        /// <summary>
        /// Gets the health status of the mount point.
        /// </summary>
        /// <returns>True if healthy, false otherwise.</returns>
        public bool HealthCheck()
        {
            // True after the first multiplexed packet and reset only by Restart, so it does not
            // turn false when Stop is called.
            return isMuxStreaming;
        }

        /// <summary>
        /// Gets the status of this mount as a readable string.
        /// </summary>
        public string GetStatus()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(Enabled ? "Enabled, " : "Disabled, ");
            sb.Append(Processor.IsRunning ? "Source Connected, " : "Source Disconnected, ");
            sb.Append(Router.IsUp ? "Streaming" : "Disconnected");

            return sb.ToString();
        }

        /// <summary>
        /// notify a new client.
        /// </summary>
        /// <param name="stream">the new client stream.</param>
        public void ClientConnected(Stream stream)
        {
            // A raw preview exists only while an audio or FLV source is connected. Otherwise the
            // client stream is closed immediately.
            if (previewServer != null)
                previewServer.ClientConnected(stream);
            else
                stream.Close();
        }
        #endregion

        #endregion
        #region Events

        void SourceConnected(Protocol protocol, ContentType contentType)
        {
            try
            {
                // Ignore new streaming connection in Stopped state
                using (timeoutLock.Lock(maxLockTime))
                {
                    if (!isRunning)
                    {
                        protocol.Close();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Failed in SourceConnected", LogMessageType.Exception, ex);
            }

            // Raw preview is built only for these content types. Other sources stream without a
            // RawPreviewServer, so ClientConnected closes preview clients for them.
            if (contentType == ContentType.AudioMpeg || contentType == ContentType.AudioAAC || contentType == ContentType.AudioAACP || contentType == ContentType.ApplicationFLV || contentType == ContentType.ApplicationFCS)
            {
                // Any previous previewServer is replaced without being unsubscribed or stopped.
                // Cleanup happens only in SourceStopped.
                this.previewServer = new RawPreviewServer()
                {
                    Name = this.Name,
                    StopTimeout = StopTimeout
                };
                previewServer.Logger = Logger.GetLogger(previewServer);
                Processor.OnAudioHeaderReceived += new Action<IAudioFrame>(this.previewServer.HeaderReceived);
                Processor.OnMediaFrameReceived += new Action<IMediaFrame>(this.previewServer.PacketArrived);
            }

            Processor.SetStream(protocol, contentType);
            Processor.Start();
        }

        /// <summary>
        /// Handles the OnSourceStarted event of the Processor.
        /// </summary>
        void SourceStarted()
        {
            // A source that finishes starting after Stop is shut down here instead of feeding the
            // throttle.
            if (!isRunning)
            {
                Processor.Stop();
                return;
            }

            // Throttle timing is anchored to the moment the server started, not to this event.
            Throttle.MediaStartTime = Server.StartTime;
            Throttle.Start();
        }

        /// <summary>
        /// Handles the OnSourceStopped event of the Processor.
        /// </summary>
        void SourceStopped()
        {
            Logger.LogMessage("Source stopped streaming.");
            
			// The preview is torn down before the running check so it is released even when the
			// mount has been stopped.
			if (this.previewServer != null)
            {
                Processor.OnAudioHeaderReceived -= new Action<IAudioFrame>(this.previewServer.HeaderReceived);
                Processor.OnMediaFrameReceived -= new Action<IMediaFrame>(this.previewServer.PacketArrived);
                this.previewServer.Stop();
                this.previewServer = null;
            }

            // An unexpected source loss on a running mount restarts the pipeline so the server
            // accepts a new source.
            if (!isRunning) return;

            Restart();
        }

        void ThrottleStarted()
        {
            Logger.LogMessage("Throttle started.");
            // Stream properties must be copied from the processor before Multiplexer.Start so the
            // multiplexer knows what it is muxing.
            Multiplexer.InputContentType = Processor.ContentType;
            Multiplexer.HasVideo = Processor.HasVideo;
            Multiplexer.HasAudio = Processor.HasAudio;
            Multiplexer.Start();
        }

        void ThrottleStopped()
        {
            // A throttle stop propagates back to stop the processor.
            Processor.Stop();
        }

        /// <summary>
        /// Handles the OnStarted event of the Multiplexer.
        /// </summary>
        void MultiplexerStarted()
        {
            // Router properties are set before StartRouter because Router.Start may rely on them.
            // StartRouter does nothing while suspended.
            Router.EncoderVersion = Server.EncoderVersion;
            Router.ContentType = Multiplexer.OutputContentType;

            StartRouter();

            HttpPreviewServer.ContentType = multiplexer.OutputContentType;
            HttpPreviewServer.Start();
        }

       /// <summary>
        /// Calls the OnMountModified event of a server if it is initialized.
        /// </summary>
        /// <remarks>Due to circular reference issues, we need to be able to reset the server config without immediately refiring an update event.</remarks>
        void OnMountModified()
        {
            if (IsUpdating)
            {
                // While updating, the notification is deferred. Only the fact that something
                // changed is kept, and EndUpdate raises it once.
                isModified = true;
                return;
            }

            MountModified(this);
        }

        void OnMultiplexedPacketReady(StreamPacket streamPacket)
        {
            // The first multiplexed packet marks the mount healthy for HealthCheck.
            isMuxStreaming = true;

            if (Router == null) return;
            Router.PacketArrived(streamPacket);
        }

        void OnPreviewPacketReady(StreamPacket streamPacket)
        {
            HttpPreviewServer.PacketArrived(streamPacket);
        }

        void OnWatchdogTriggered()
        {
            Logger.LogMessage("MountPoint {0}: Multiplexer watchdog triggered. Restarting mount...", LogMessageType.Warn, Name);
            // The watchdog is ignored once the mount is stopped.
            if (isRunning) Restart();
        }
        #endregion

        #region Internals
        void Restart()
        {
            try
            {
                using (this.timeoutLock.Lock(this.maxLockTime))
                {
                    // Order runs downstream: stop each stage, then flush its buffers, so no stale
                    // frames survive into the next session. isMuxStreaming resets to report
                    // unhealthy until new packets flow.
                    this.Processor.Stop();
                    this.Throttle.Stop();
                    this.Throttle.Flush();
                    this.Multiplexer.Stop();
                    this.Multiplexer.Flush();
                    this.HttpPreviewServer.Stop();
                    this.Router.Stop();
                    this.Router.Flush();
                    this.isMuxStreaming = false;

                    // Everything is torn down regardless of state, but the server restarts only if
                    // the mount is still running and not in update mode. While updating it stays
                    // idle until started again.
                    if (!isRunning || IsUpdating) return;

                    this.Server.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Restart failed", LogMessageType.Error, ex);
            }
        }
        /// <summary>
        /// Unlike StartRouter, stopping is unconditional.
        /// </summary>
        void StopRouter()
        {
            Router.Stop();
        }
        void StartRouter()
        {
            if (isSuspended) return;
            Router.Start();
        }
        #endregion

    }
}
