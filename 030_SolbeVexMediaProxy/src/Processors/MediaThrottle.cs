/*
 * Stamps media frames with timing data and relays them from a background thread after an initial
 * one-second buffer. MediaFrameArrived, under SyncTime, reads a lazily started stopwatch and
 * tracks how UtcNow drifts against it. It then sets each frame's Elapsed, adds media drift beyond
 * 200 ms, and queues the frame keyed by its due time under SyncMedia. The thread started by Start
 * waits until more than a second of audio or video has been queued, then raises
 * OnMediaFrameReceived for each dequeued frame until Stop clears IsRunning. Flush drains leftovers
 * synchronously on the caller's thread.
 */
#region

using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using ILogger = SolbeVex.Common.Logging.Logger.ILogger;

#endregion

namespace SolbeVex.MediaProxy.Processors
{
    public class MediaThrottle
    {
        #region Events

        public event Action OnModified = () => { };

        public event Action<long, IMediaFrame> OnMediaFrameReceived = (a, b) => { };

        public event Action OnThrottleStarted = () => { };

        public event Action OnThrottleStopped = () => { };

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards mediaQueue, the queue durations and started, and is the monitor the throttle
        /// thread waits on for new frames.
        /// </summary>
        private readonly object SyncMedia = new object();

        /// <summary>
        /// Guards the stopwatch-derived clock fields and mediaStartTime.
        /// </summary>
        private readonly object SyncTime = new object();

        /// <summary>
        /// Longest wait for timeoutLock in Start and Stop; any exception from those bodies is
        /// caught and logged.
        /// </summary>
        private readonly TimeSpan maxLockTime = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Serialises Start and Stop against each other, separately from SyncMedia and SyncTime.
        /// </summary>
        private readonly TimeoutLock timeoutLock = new TimeoutLock();

        /// <summary>
        /// Started by the first frame after a reset, reset by ResetTime and stopped when the
        /// throttle thread exits, so InternalTime freezes then.
        /// </summary>
        private readonly Stopwatch elapsedTimer = new Stopwatch();

        private readonly StreamQueueSorted<IMediaFrame> mediaQueue = new StreamQueueSorted<IMediaFrame>();

        /// <summary>
        /// Volatile because the throttle thread reads it in its wait loop without taking the lock
        /// that Start and Stop hold.
        /// </summary>
        private volatile bool isRunning;

        private TimeSpan lastElapsed;

        private DateTime lastMachineTime;

        /// <summary>
        /// Running sum of how far UtcNow advanced beyond the stopwatch between frames.
        /// </summary>
        private TimeSpan machineDriftTime;

        private DateTime mediaStartTime;

        private Thread mediaThrottleThread;

        /// <summary>
        /// False until the first frame is dequeued; while false, arriving frame durations add to
        /// the queue durations that gate the one-second preroll.
        /// </summary>
        private bool started;

        #endregion

        #region Constructors

        public MediaThrottle()
        {
            AudioQueueDuration = TimeSpan.Zero;
            VideoQueueDuration = TimeSpan.Zero;
        }

        #endregion

        #region Properties

        public ILogger Logger { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Total duration of audio queued before playback starts; dequeuing does not reduce it, and
        /// it stops growing once started is set.
        /// </summary>
        public TimeSpan AudioQueueDuration { get; private set; }

        public TimeSpan VideoQueueDuration { get; private set; }

        public TimeSpan AudioElapsedTime { get; private set; }

        public TimeSpan VideoElapsedTime { get; private set; }

        public DateTime MediaStartTime
        {
            get
            {
                lock (SyncTime)
                {
                    return mediaStartTime;
                }
            }

            set
            {
                lock (SyncTime)
                {
                    mediaStartTime = value;

                    // ResetTime takes SyncTime again, which is allowed because Monitor locks are
                    // reentrant on the same thread.
                    ResetTime();
                }
            }
        }

        public TimeSpan MediaDriftTime { get; private set; }

        public DateTime InternalTime
        {
            get
            {
                lock (SyncTime)
                {
                    // The media start time advanced by stopwatch time, or the start time itself
                    // while the stopwatch is reset.
                    return mediaStartTime + elapsedTimer.Elapsed;
                }
            }
        }

        public TimeSpan MachineDriftTime
        {
            get
            {
                lock (SyncTime)
                {
                    return machineDriftTime;
                }
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                if (isRunning != value)
                {
                    isRunning = value;

                    OnModified();
                }
            }
        }

        public TimeSpan StopTimeout { get; set; }

        #endregion

        #region Public Methods

        public void Start()
        {
            // Checked once without the lock for a quick exit, then again under timeoutLock so that
            // two callers cannot start two threads.
            if (IsRunning) return;

            try
            {
                using (timeoutLock.Lock(maxLockTime))
                {
                    if (IsRunning) return;

                    // Cleared so the new run buffers a fresh second of media before it releases
                    // anything.
                    started = false;

                    lock (SyncMedia)
                    {
                        AudioQueueDuration = TimeSpan.Zero;
                        VideoQueueDuration = TimeSpan.Zero;
                    }

                    IsRunning = true;

                    mediaThrottleThread = new Thread(ThrottleThread) {IsBackground = true, Name = Name + " Throttle"};

                    Logger.LogMessage("Starting MediaThrottle Thread [{0}]", LogMessageType.Informational, mediaThrottleThread.ManagedThreadId);

                    // Clears the clock state before the thread starts; the stopwatch itself only
                    // begins at the next MediaFrameArrived.
                    ResetTime();

                    mediaThrottleThread.Start();
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage("Cannot start media throttle", LogMessageType.Error, exception);
            }
        }

        public void Stop()
        {
            if (!IsRunning) return;

            try
            {
                using (timeoutLock.Lock(maxLockTime))
                {
                    if (!IsRunning) return;

                    Logger.LogMessage("Stopping Thread [{0}] ...", LogMessageType.Informational, mediaThrottleThread.ManagedThreadId);

                    // Clearing this lets GetNextMediaFrame leave its loop within one 200 ms wait
                    // and ends the do/while in ThrottleThread.
                    IsRunning = false;

                    if (mediaThrottleThread != null)
                    {
                        // Waits up to StopTimeout; if the thread is still alive it is aborted and
                        // awaited for another StopTimeout before the reference is dropped.
                        if (!mediaThrottleThread.Join(StopTimeout))
                        {
                            mediaThrottleThread.Abort();

                            mediaThrottleThread.Join(StopTimeout);
                        }

                        mediaThrottleThread = null;
                    }

                    started = false;
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage("Cannot stop media throttle", LogMessageType.Error, exception);
            }
        }

        public void Flush()
        {
            lock (SyncMedia)
            {
                // Raises OnMediaFrameReceived for every queued frame, in the queue's enumeration
                // order, on the calling thread while SyncMedia is held, so handlers run inside the
                // lock.
                foreach (StreamQueueItem<long, IMediaFrame> queueItem in mediaQueue)
                {
                    OnMediaFrameReceived(queueItem.TimeKey, queueItem.Value);
                }

                AudioQueueDuration = TimeSpan.Zero;
                VideoQueueDuration = TimeSpan.Zero;

                mediaQueue.Clear();
            }
        }

        public void MediaFrameArrived(IMediaFrame frame)
        {
            TimeSpan now;
            TimeSpan deltaElapsed;
            DateTime absoluteStartTime;
            long dueTimeTicks;

            lock (SyncTime)
            {
                // Time zero of the stopwatch is the arrival of the first frame after a reset.
                if (!elapsedTimer.IsRunning) elapsedTimer.Start();

                now = elapsedTimer.Elapsed;

                absoluteStartTime = MediaStartTime;

                DateTime machineNow = DateTime.UtcNow;

                // Stopwatch gap since the previous frame, clamped at zero; it becomes the frame's
                // Elapsed.
                deltaElapsed = now - lastElapsed;

                if (deltaElapsed < TimeSpan.Zero) deltaElapsed = TimeSpan.Zero;

                // On windows machine systems UtcNow resolution is 15.625 ms since 
                // the system clock is 64Hz. So machine Drift can be updated only
                // at a maximum rate of 64Hz.
                TimeSpan machineDrift = machineNow - (lastMachineTime + deltaElapsed);

                lastMachineTime = machineNow;

                lastElapsed = now;

                machineDriftTime += machineDrift;
            }

            // Due time in absolute ticks; it is the sort key in the queue.
            dueTimeTicks = absoluteStartTime.Ticks + now.Ticks;

            frame.Elapsed = deltaElapsed;

            if (frame is IAudioFrame)
            {
                // Example: stopwatch at 5.5 s, audio durations summed to 5.0 s, MediaDriftTime 0.2
                // s gives drift 0.3 s > 0.2 s. MediaDriftTime becomes 0.5 s and this frame's
                // Elapsed grows by 0.3 s. A drift of 0.15 s or a negative one is left alone.
                TimeSpan drift = now - (AudioElapsedTime + MediaDriftTime);
                if (drift > TimeSpan.FromMilliseconds(200))
                {
                    MediaDriftTime += drift;

                    frame.Elapsed += drift;
                }

                // Sums the stated frame durations, the media-time counterpart to the stopwatch in
                // the drift test.
                AudioElapsedTime = AudioElapsedTime + frame.Duration;

                lock (SyncMedia)
                {
                    if (!started)
                        AudioQueueDuration += frame.Duration;

                    mediaQueue.Enqueue(dueTimeTicks, frame);

                    Monitor.Pulse(SyncMedia);
                }
            }
            else if (frame is IVideoFrame)
            {
                // MediaDriftTime is shared with the audio branch, so a correction made on one
                // track shifts the baseline for the other.
                TimeSpan drift = now - (VideoElapsedTime + MediaDriftTime);
                if (drift > TimeSpan.FromMilliseconds(200))
                {
                    MediaDriftTime += drift;

                    frame.Elapsed += drift;
                }

                VideoElapsedTime = VideoElapsedTime + frame.Duration;

                lock (SyncMedia)
                {
                    if (!started)
                        VideoQueueDuration += frame.Duration;

                    mediaQueue.Enqueue(dueTimeTicks, frame);

                    Monitor.Pulse(SyncMedia);
                }
            }
        }

        #endregion

        #region Private Methods

        private StreamQueueItem<long, IMediaFrame> GetNextMediaFrame()
        {
            lock (SyncMedia)
            {
                while (IsRunning)
                {
                    if (mediaQueue.Count > 0)
                    {
                        // Example: 40 ms video frames release playback at the 26th frame (1.04 s >
                        // 1 s). After that, started stays true and frames pass as soon as they are
                        // queued.
                        if (started || AudioQueueDuration > TimeSpan.FromSeconds(1) || VideoQueueDuration > TimeSpan.FromSeconds(1))
                        {
                            started = true;
                            return mediaQueue.Dequeue();
                        }
                    }

                    Monitor.Wait(SyncMedia, 200);
                }

                return null;
            }
        }

        private void ThrottleThread()
        {
            try
            {
                // Blocks until the preroll is met or Stop is called; in the second case nothing is
                // relayed and OnThrottleStarted is not raised.
                StreamQueueItem<long, IMediaFrame> frame = GetNextMediaFrame();

                if (IsRunning)
                {
                    OnThrottleStarted();

                    do
                    {
                        OnMediaFrameReceived(frame.TimeKey, frame.Value);

                        frame = GetNextMediaFrame();
                    } while (IsRunning);
                }

                // Stopping the stopwatch freezes InternalTime at the moment the thread exits.
                elapsedTimer.Stop();

                OnThrottleStopped();

                Logger.LogMessage("Exiting thread [{0}]", LogMessageType.Informational, Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception exception)
            {
                Logger.LogMessage(
                    "Thread [{0}] Exception {1}",
                    LogMessageType.Error,
                    exception, Thread.CurrentThread.ManagedThreadId, Utilities.GetExceptionMessage(exception));

                // Raised on the failure path as well, so subscribers learn the thread has ended
                // either way.
                OnThrottleStopped();
            }
        }

        private void ResetTime()
        {
            lock (SyncTime)
            {
                lastMachineTime = DateTime.UtcNow;

                machineDriftTime = TimeSpan.Zero;

                lastElapsed = TimeSpan.Zero;

                MediaDriftTime = TimeSpan.Zero;

                AudioElapsedTime = TimeSpan.Zero;

                VideoElapsedTime = TimeSpan.Zero;

                // Reset both stops and zeroes the stopwatch, so the next frame restarts it from
                // zero.
                elapsedTimer.Reset();
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Builds a multi-line status text; each property read takes SyncTime where the property
        /// does.
        /// </summary>
        public string GetInfo()
        {
            var sb = new StringBuilder();

            sb.AppendFormat("Throttle Running:{0}{1}", IsRunning, Environment.NewLine);
            sb.AppendFormat("Throttle Internal:{0}{1}", InternalTime, Environment.NewLine);
            sb.AppendFormat("Throttle Machine Drift:{0}ms{1}", MachineDriftTime.TotalMilliseconds, Environment.NewLine);
            sb.AppendFormat("Throttle Media Drift:{0}ms{1}", MediaDriftTime.TotalMilliseconds, Environment.NewLine);

            return sb.ToString();
        }

        #endregion
    }
}
