/*
 * Passes media frames through unchanged as StreamPackets, without rewriting any container. Start
 * creates a 90-second one-shot watchdog and a background thread, then blocks until the thread
 * signals it is running. The thread first emits a header packet built from the stored audio and
 * video headers. It then relays each queued frame to the preview and multiplexed events and
 * re-arms the watchdog. If 90 s pass with no frame sent, the watchdog calls Stop. SyncRoot
 * serialises state changes in Start and Stop; SyncMedia guards the queue and is the monitor for
 * the thread's waits.
 */
#region

using System;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Format;

#endregion

namespace SolbeVex.MediaProxy.Processors
{
    public class RawMediaMultiplexer : MediaMultiplexer
    {
        #region Private Constants

        /// <summary>
        /// In seconds; multiplied by 1000 wherever it is passed to the Timer, which takes
        /// milliseconds.
        /// </summary>
        private const int watchdogTimeout = 90;

        #endregion

        #region Private Fields

        private readonly ContainerType containerType;

        private readonly object SyncMedia = new object();

        private readonly object SyncRoot = new object();

        private readonly StreamQueue<long, IMediaFrame> mediaQueue = new StreamQueue<long, IMediaFrame>();

        /// <summary>
        /// Set once by the worker thread as its first action; Start waits on it before reporting
        /// Started.
        /// </summary>
        private readonly AutoResetEvent processingStartedEvent = new AutoResetEvent(false);

        private IAudioFrame audioHeader;

        private Thread mediaMultiplexerThread;

        private string name;

        private IVideoFrame videoHeader;

        private Timer watchdogTimer;

        #endregion

        #region Constructors

        public RawMediaMultiplexer(ContainerType containerType)
        {
            this.containerType = containerType;
        }

        #endregion

        #region Properties

        public override string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override ContainerType ContainerType { get { return containerType; } }
        public override ContentType OutputContentType { get { return InputContentType; } }
        /// <summary>
        /// This multiplexer ignores cue points, so the count is always zero.
        /// </summary>
        public override int CuePointsSent { get { return 0; } }

        public override TimeSpan CuepointBufferingTime { get; set; }

        public override bool MediaReplacementEnabled
        {
            get { return false; }
            // Writes are discarded; media replacement always reads as disabled.
            set { ;}
        }

        public override MediaReplacementStatus MediaReplacementStatus
        {
            get { return MediaReplacementStatus.Stopped; }
        }

        public override string MediaReplacementFilename
        {
            get { return ""; }
        }

        #endregion

        #region Public Methods

        public override void Start()
        {
            lock (SyncRoot)
            {
                switch (ProcessingState)
                {
                    // Starting again while a start is in progress or complete is a no-op.
                    case ProcessingState.Starting:
                    case ProcessingState.Started:
                        return;

                    case ProcessingState.Stopped:

                        // Entering Starting before the thread exists makes a concurrent Stop throw
                        // instead of joining a thread that is half set up.
                        ProcessingState = ProcessingState.Starting;
                        {
                            // Period Infinite makes the timer fire once; ResetWatchDog pushes the
                            // due time back after each packet.
                            watchdogTimer = new Timer(watchdogTimer_Tick, null, watchdogTimeout * 1000, Timeout.Infinite);

                            mediaMultiplexerThread = new Thread(mediaMultiplexerThread_Run) { IsBackground = true, Name = Name + " " + GetType().Name };

                            Logger.LogMessage("Starting MediaMultiplexer Thread [{0}]", LogMessageType.Informational, mediaMultiplexerThread.ManagedThreadId);

                            mediaMultiplexerThread.Start();

                            // SyncRoot stays held during this wait, so Stop cannot run until the
                            // thread has signalled.
                            processingStartedEvent.WaitOne();

                            ProcessingState = ProcessingState.Started;
                        }

                        break;

                    case ProcessingState.Stopping:
                        // A restart must wait until the state reaches Stopped, whether through
                        // Stop or through the thread's own finally block.
                        throw new InvalidOperationException("Cannot restart multiplexer until it has completely stopped.");

                    default:
                        throw new Exception("Unrecognized " + ProcessingState.GetType().Name + " value provided: " + ProcessingState);
                }
            }
        }

        public override void Stop()
        {
            lock (SyncRoot)
            {
                switch (ProcessingState)
                {
                    case ProcessingState.Starting:
                        throw new InvalidOperationException("Cannot stop multiplexer until it has completely started.");

                    case ProcessingState.Started:

                        // While the state is Stopping, further Stop calls return without effect
                        // and Start throws.
                        ProcessingState = ProcessingState.Stopping;

                        {
                            if (mediaMultiplexerThread != null)
                            {
                                // Waits up to StopTimeout, aborts the thread if it is still alive,
                                // then waits again; the state becomes Stopped only when a thread
                                // reference existed.
                                if (!mediaMultiplexerThread.Join(StopTimeout))
                                {
                                    mediaMultiplexerThread.Abort();

                                    mediaMultiplexerThread.Join(StopTimeout);
                                }

                                mediaMultiplexerThread = null;

                                ProcessingState = ProcessingState.Stopped;
                            }
                        }

                        break;

                    case ProcessingState.Stopping:
                    case ProcessingState.Stopped:
                        break;

                    default:
                        throw new Exception("Unrecognized " + ProcessingState.GetType().Name + " value provided: " + ProcessingState);
                }
            }
        }

        public override void SetMetaDataHeader(StreamEvent metaDataHeader) { }

        /// <summary>
        /// The stored headers are read once, when the worker thread builds the header packet at its
        /// start.
        /// </summary>
        public override void SetAudioHeader(IAudioFrame audioHeader) { this.audioHeader = audioHeader; }

        public override void SetVideoHeader(IVideoFrame videoHeader) { this.videoHeader = videoHeader; }

        /// <summary>
        /// Frames are accepted in any state; the pulse wakes the worker if it is waiting on an
        /// empty queue.
        /// </summary>
        public override void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame)
        {
            lock (SyncMedia)
            {
                mediaQueue.Enqueue(new StreamQueueItem<long, IMediaFrame>(timeKey, mediaFrame));

                Monitor.Pulse(SyncMedia);
            }
        }

        public override void CuePointArrived(long timeKey, StreamEvent cuepoint) { }

        /// <summary>
        /// Also forgets both headers, so a later run emits empty header parts unless the headers
        /// are set again.
        /// </summary>
        public override void Flush()
        {
            lock (SyncMedia)
            {
                mediaQueue.Clear();
            }

            videoHeader = null;
            audioHeader = null;
        }

        #endregion 

        #region Private Methods

        private StreamPacket CreateRawHeader()
        {
            // If HasAudio is set and the header is an AudioSpecificConfig, audioPacket stays null;
            // without audio, or without a header, it is an empty StreamPacket.
            StreamPacket audioPacket = null;

            if (HasAudio && audioHeader != null)
            {
                if (!(audioHeader is AudioSpecificConfig))
                {
                    audioPacket = new StreamPacket(audioHeader.Frame, TimeSpan.Zero, true, true);
                }
            }
            else
            {
                audioPacket = new StreamPacket();
            }

            StreamPacket videoPacket = null;

            if (HasVideo && videoHeader != null)
            {
                videoPacket = new StreamPacket(videoHeader.Frame, TimeSpan.Zero, true, true);
            }
            else
            {
                videoPacket = new StreamPacket();
            }


            // The two parts are joined with StreamPacket's + operator.
            return audioPacket + videoPacket;
        }

        private StreamQueueItem<long, IMediaFrame> GetNextMediaPacket()
        {
            lock (SyncMedia)
            {
                // Waits in 200 ms slices while the queue is empty and the state is not Stopped.
                while (mediaQueue.Count <= 0 && IsRunning)
                {
                    Monitor.Wait(SyncMedia, 200);
                }

                // Returns null once the state is Stopped, even if frames remain, which ends the
                // worker's loop.
                if (IsRunning && mediaQueue.Count > 0)
                {
                    return mediaQueue.Dequeue();
                }

                return null;
            }
        }

        private void ResetWatchDog()
        {
            // Re-arms the one-shot timer for a full 90 s from now.
            watchdogTimer.Change(watchdogTimeout * 1000, Timeout.Infinite);
        }

        private void mediaMultiplexerThread_Run()
        {
            try
            {
                // Holds on to the timer created for this run, so the finally block disposes that
                // one even if the field is replaced later.
                Timer timer = watchdogTimer;

                processingStartedEvent.Set();

                FireStarted();

                try
                {
                    try
                    {
                        StreamQueueItem<long, IMediaFrame> streamQueueItem;

                        StreamPacket rawHeader = CreateRawHeader();

                        // The header is sent only when the combined header data is non-empty.
                        if (rawHeader.Data.Length > 0)
                        {
                            FirePreviewPacketReady(rawHeader);

                            FireMultiplexedPacketReady(rawHeader);
                        }

                        for (streamQueueItem = GetNextMediaPacket();
                            streamQueueItem != null;
                            streamQueueItem = GetNextMediaPacket())
                        {
                            // Carries the frame's raw bytes and its Elapsed value into the packet.
                            var packet = new StreamPacket(streamQueueItem.Value.Frame, streamQueueItem.Value.Elapsed, false, true);

                            FirePreviewPacketReady(packet);

                            FireMultiplexedPacketReady(packet);

                            // Each relayed frame restarts the 90 s countdown.
                            ResetWatchDog();
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.LogMessage("Exception {0}", LogMessageType.Error, exception, Utilities.GetExceptionMessage(exception));
                    }
                }
                finally
                {
                    // Runs on normal exit, on an exception or on an abort, passing through
                    // Stopping to Stopped; each change raises OnModified.
                    ProcessingState = ProcessingState.Stopping;

                    timer.Dispose();

                    ProcessingState = ProcessingState.Stopped;

                    Logger.LogMessage("Exiting thread [{0}] ...", LogMessageType.Informational, Thread.CurrentThread.ManagedThreadId);
                }
            }
            catch (Exception exception)
            {
                // The outer catch covers failures in the startup steps and in the finally block
                // itself.
                Logger.LogMessage("{0}: {1} Thread Exception: {2}", LogMessageType.Error, exception, GetType().Name, (object) name, Utilities.GetExceptionMessage(exception));
            }
        }

        /// <summary>
        /// Runs on a timer thread; Stop takes SyncRoot there, so it waits for any Start or Stop
        /// already in progress.
        /// </summary>
        private void watchdogTimer_Tick(object state)
        {
            Logger.LogMessage("Watchdog: {0} {1} - Timeout ({2} sec) - Stopping {0} ...", LogMessageType.Error, GetType().Name, (object) name, watchdogTimeout);

            Stop();
        }

        #endregion
    }
}
