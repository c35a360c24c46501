/*
 * Abstract base for multiplexers that take metadata, audio and video headers, media frames and cue
 * points, and emit StreamPacket output through events. The ProcessingState, VideoWidth,
 * VideoHeight and VideoRatio setters raise OnModified only when the value actually changes.
 * Derived classes raise the other events through the protected Fire methods, and supply
 * start/stop, input handling and the media replacement members. Every event starts with an empty
 * handler, so raising one never needs a null check.
 */
#region

using System;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Format;
using ILogger = SolbeVex.Common.Logging.Logger.ILogger;

#endregion

namespace SolbeVex.MediaProxy.Processors
{
    public abstract class MediaMultiplexer
    {
        #region Events

        /// <summary>
        /// The no-op initial handler means OnStarted() can be invoked directly, even when nothing
        /// has subscribed.
        /// </summary>
        public event Action OnStarted = () => { };

        public event Action<StreamPacket> OnMultiplexedPacketReady = (a) => { };

        public event Action<StreamPacket> OnPreviewPacketReady = (a) => {  };

        public event Action OnModified = () => { };

        public event Action OnWatchdogTriggered = () => { };

        #endregion

        #region Private Fields

        /// <summary>
        /// Starts as Stopped, so a new instance reports IsRunning false until a derived class moves
        /// the state.
        /// </summary>
        private ProcessingState processingState = ProcessingState.Stopped;
        private int videoHeight;
        private double videoRatio;
        private int videoWidth;

        #endregion

        #region Properties

        public abstract ContainerType ContainerType { get; }
        public abstract ContentType OutputContentType { get; }
        public ILogger Logger { get; set; }
        public virtual string Name { get; set; }

        public ProcessingState ProcessingState
        {
            get { return processingState; }

            protected set
            {
                // Assigning the current state again does nothing, so subscribers see OnModified
                // only on real transitions.
                if (processingState == value) return;

                processingState = value;

                // Raised on the thread that changed the state, which in derived classes may be a
                // worker thread.
                OnModified();
            }
        }

        /// <summary>
        /// Starting and Stopping both count as running; only Stopped reads as not running.
        /// </summary>
        public bool IsRunning { get { return (processingState != ProcessingState.Stopped); } }
        public virtual ContentType InputContentType { get; set; }
        public abstract int CuePointsSent { get; }


        public virtual int VideoWidth
        {
            get { return videoWidth; }

            set
            {
                // Same-value writes are ignored, so repeated header parsing does not flood
                // OnModified.
                if (videoWidth == value) return;

                videoWidth = value;

                OnModified();
            }
        }

        public virtual int VideoHeight
        {
            get { return videoHeight; }

            set
            {
                if (videoHeight == value) return;

                videoHeight = value;

                OnModified();
            }
        }

        public virtual double VideoRatio
        {
            get { return videoRatio; }

            set
            {
                // Compared with ==, so any change to the double, however small, raises OnModified.
                if (videoRatio == value) return;

                videoRatio = value;

                OnModified();
            }
        }

        public virtual bool HasVideo { get; set; }

        public virtual bool HasAudio { get; set; }

        public abstract bool MediaReplacementEnabled { get; set; }

        public abstract MediaReplacementStatus MediaReplacementStatus { get; }

        public abstract string MediaReplacementFilename { get; }

        public virtual TimeSpan CuepointBufferingTime { get; set; }

        public virtual TimeSpan AudioGrouperBufferingTime { get; set; }

        public virtual TimeSpan StopTimeout { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Default does nothing; derived classes can override it for setup that must run before
        /// Start.
        /// </summary>
        public virtual void Initialize() { }

        public abstract void Start();
        public abstract void Stop();
        public abstract void SetMetaDataHeader(StreamEvent metaDataHeader);
        public abstract void SetAudioHeader(IAudioFrame audioHeader);
        public abstract void SetVideoHeader(IVideoFrame videoHeader);
        public abstract void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame);
        public abstract void CuePointArrived(long timeKey, StreamEvent cuepoint);
        public abstract void Flush();

        #endregion

        #region Events Forwarders

        protected void FireStarted()
        {
            OnStarted();
        }

        /// <summary>
        /// Lets derived classes signal changes to state that is held outside these setters.
        /// </summary>
        protected void FireModified()
        {
            OnModified();
        }

        protected void FireMultiplexedPacketReady(StreamPacket packet)
        {
            OnMultiplexedPacketReady(packet);
        }

        protected void FirePreviewPacketReady(StreamPacket packet)
        {
            OnPreviewPacketReady(packet);
        }

        /// <summary>
        /// Gives derived classes a way to report a stall to subscribers of OnWatchdogTriggered.
        /// </summary>
        protected void FireWatchdogTriggered()
        {
            OnWatchdogTriggered();
        }

        #endregion
    }
}
