/*
 * Turns queued media frames into MPEG audio output on a dedicated background thread. Producers
 * call MediaFrameArrived, which queues each frame under SyncMedia and pulses the worker; the
 * worker drains the queue, keeps only MP3 audio (FLV audio frames in an MP3 format, or Mp3Frame),
 * and fires each one as both a preview and a multiplexed packet. Start and Stop move
 * ProcessingState through Starting, Started, Stopping and Stopped under SyncRoot, and Start blocks
 * until the worker signals that it is running. A one-shot watchdog timer, re-armed after every
 * packet sent, calls Stop when no packet goes out for 90 seconds. The header and cue point setters
 * are empty, and the media replacement properties return fixed values.
 */
using System;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Processors
{
    public class Mp3MediaMultiplexer : MediaMultiplexer
    {
        /// <summary>
        /// Multiplied by 1000 to give the Timer due time in milliseconds; the period of -1 makes
        /// the timer one-shot, so it fires once unless ResetWatchDog re-arms it.
        /// </summary>
        private const int watchdogTimeout = 90; // Arbitrary ... in seconds

        /// <summary>
        /// Guards mediaQueue and is the monitor for Wait and Pulse; SyncRoot separately serializes
        /// Start and Stop, so producers never wait behind a lifecycle change.
        /// </summary>
        private readonly object SyncMedia = new object();
        private readonly object SyncRoot = new object();

        private readonly StreamQueue<long, IMediaFrame> mediaQueue = new StreamQueue<long, IMediaFrame>();
        /// <summary>
        /// Set by the worker once it is running; Start waits on it so that Started is recorded only
        /// after the thread has begun.
        /// </summary>
        private readonly AutoResetEvent processingStartedEvent = new AutoResetEvent(false);
        private Thread mediaMultiplexerThread;
        private Timer watchdogTimer;

        #region Constructors

        #endregion

        #region IMediaMultiplexer Implementation

        #region RTP Mobile Media Sync

        public override ContainerType ContainerType
        {
            get { return ContainerType.MP3; }
        }

        public override ContentType OutputContentType
        {
            get { return ContentType.AudioMpeg; }
        }

        /// <summary>
        /// Always zero, because CuePointArrived discards every cue point.
        /// </summary>
        public override int CuePointsSent
        {
            get { return 0; }
        }

        public override TimeSpan CuepointBufferingTime { get; set; }

        public override bool MediaReplacementEnabled
        {
            get { return false; }
            set { }
        }

        public override MediaReplacementStatus MediaReplacementStatus
        {
            get { return MediaReplacementStatus.Exception; }
        }

        public override string MediaReplacementFilename
        {
            get { return string.Empty; }
        }

        #endregion

        #region  Method Implementation

        public override void Start()
        {
            lock (SyncRoot)
            {
                switch (ProcessingState)
                {
                    case ProcessingState.Starting:
                    case ProcessingState.Started:
                        return;
                    case ProcessingState.Stopped:
                        ProcessingState = ProcessingState.Starting;
                        // The timer is created before the thread so that the worker can capture it
                        // in a local variable and dispose of it when it exits.
                        watchdogTimer = new Timer(watchdogTimer_Tick, null, watchdogTimeout*1000, -1);

                        mediaMultiplexerThread = new Thread(mediaMultiplexerThread_Run);
                        mediaMultiplexerThread.IsBackground = true;
                        mediaMultiplexerThread.Name = Name + " " + GetType().Name;
                        Logger.LogMessage("Starting MediaMultiplexer Thread [{0}]", LogMessageType.Debug,
                            mediaMultiplexerThread.ManagedThreadId);
                        mediaMultiplexerThread.Start();
                        // Blocks while still holding SyncRoot, so a concurrent Stop waits until
                        // this start has finished.
                        processingStartedEvent.WaitOne();
                        ProcessingState = ProcessingState.Started;
                        return;
                    case ProcessingState.Stopping:
                        throw new InvalidOperationException(
                            "Cannot restart multiplexer until it has completely stopped.");
                    default:
                        throw new Exception("Unrecognized " + ProcessingState.GetType().Name + " value provided: " +
                                            ProcessingState);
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
                        break;
                    case ProcessingState.Stopping:
                        return;
                    case ProcessingState.Stopped:
                        return;
                    default:
                        throw new Exception("Unrecognized " + ProcessingState.GetType().Name + " value provided: " +
                                            ProcessingState);
                }

                ProcessingState = ProcessingState.Stopping;

                if (mediaMultiplexerThread != null)
                {
                    // Waits up to StopTimeout for the worker to leave its loop; if it does not,
                    // the thread is aborted and joined once more with the same limit.
                    if (!mediaMultiplexerThread.Join(StopTimeout))
                    {
                        mediaMultiplexerThread.Abort();
                        mediaMultiplexerThread.Join(StopTimeout);
                    }
                    mediaMultiplexerThread = null;

                    ProcessingState = ProcessingState.Stopped;
                }
            }
        }

        public override void SetMetaDataHeader(StreamEvent metaDataHeader)
        {
        }

        public override void SetAudioHeader(IAudioFrame audioHeader)
        {
        }

        public override void SetVideoHeader(IVideoFrame videoHeader)
        {
        }

        public override void CuePointArrived(long timeKey, StreamEvent cuepoint)
        {
        }

        /// <summary>
        /// The pulse wakes the worker if it is waiting in GetNextMediaPacket, rather than leaving
        /// it to its next 200 ms recheck.
        /// </summary>
        public override void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame)
        {
            lock (SyncMedia)
            {
                mediaQueue.Enqueue(new StreamQueueItem<long, IMediaFrame>(timeKey, mediaFrame));
                Monitor.Pulse(SyncMedia);
            }
        }

        /// <summary>
        /// Only frames still in the queue are dropped; a frame the worker has already dequeued is
        /// still sent.
        /// </summary>
        public override void Flush()
        {
            lock (SyncMedia)
            {
                mediaQueue.Clear();
            }
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Waits in 200 ms slices, so IsRunning is rechecked even when no pulse arrives. Null is
        /// returned only when processing is no longer running, in which case queued frames are left
        /// behind; that null ends the worker loop.
        /// </summary>
        private StreamQueueItem<long, IMediaFrame> GetNextMediaPacket()
        {
            lock (SyncMedia)
            {
                while (mediaQueue.Count <= 0 && IsRunning)
                {
                    Monitor.Wait(SyncMedia, 200);
                }

                if (IsRunning && mediaQueue.Count > 0)
                    return mediaQueue.Dequeue();

                return null;
            }
        }

        #endregion

        /// <summary>
        /// Pushes the deadline back to 90 seconds from now. It is called only after a packet is
        /// fired, so a stream of skipped non-MP3 frames still lets the watchdog expire.
        /// </summary>
        private void ResetWatchDog()
        {
            watchdogTimer.Change(watchdogTimeout*1000, -1);
        }

        #region Thread Methods

        private void mediaMultiplexerThread_Run()
        {
            try
            {
                // Local copy, so the finally block disposes of the timer created for this run.
                Timer timer = watchdogTimer;

                // Signalled before FireStarted, so Start resumes without waiting for started
                // listeners.
                processingStartedEvent.Set();

                FireStarted();

                try
                {
                    StreamQueueItem<long, IMediaFrame> item;
                    while ((item = GetNextMediaPacket()) != null)
                    {
                        // Frames that are not audio are dropped silently.
                        if (item.Value is IAudioFrame)
                        {
                            FlvAudioFrame flvAudioFrame = item.Value as FlvAudioFrame;

                            // An FLV audio frame in any format other than MP3 or MP3_8k is
                            // skipped.
                            if (flvAudioFrame != null && flvAudioFrame.AudioFormat != AudioFormat.MP3 &&
                                flvAudioFrame.AudioFormat != AudioFormat.MP3_8k)
                                continue;

                            // Audio frames that are neither FLV nor Mp3Frame are skipped.
                            if (flvAudioFrame == null && !(item.Value is Mp3Frame))
                                continue;

                            // FLV frames contribute their Payload and Mp3Frame its Frame, each
                            // stamped with the frame's Elapsed time.
                            var packet = flvAudioFrame != null
                                ? new StreamPacket(item.Value.Payload, item.Value.Elapsed, false, true)
                                : new StreamPacket(item.Value.Frame, item.Value.Elapsed, false, true);

                            FirePreviewPacketReady(packet);
                            FireMultiplexedPacketReady(packet);
                            ResetWatchDog();
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogMessage("{0}: {1} Exception {2}", LogMessageType.Exception, exception, GetType().Name, Name,
                        Utilities.GetExceptionMessage(exception));
                }
                finally
                {
                    // The state ends as Stopped whether the loop finished normally or through an
                    // exception.
                    ProcessingState = ProcessingState.Stopping;
                    timer.Dispose();
                    ProcessingState = ProcessingState.Stopped;
                    Logger.LogMessage("Exiting thread [{0}] ...", LogMessageType.Debug,
                        System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("{0}: {1} Thread Exception: {2}", LogMessageType.Exception, ex, GetType().Name, Name,
                    Utilities.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Runs on a thread pool thread; Stop then joins the worker from there.
        /// </summary>
        private void watchdogTimer_Tick(object state)
        {
            Logger.LogMessage("Watchdog: {0} {1} - Timeout ({2} sec) - Stopping {0} ...", LogMessageType.Exception,
                GetType().Name, Name, watchdogTimeout);
            Stop();
        }

        #endregion
    }
}
