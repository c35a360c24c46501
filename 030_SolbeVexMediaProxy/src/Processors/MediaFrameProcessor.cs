/*
 * Buffers incoming media frames in a lock-guarded queue and hands them to a consumer on the
 * BaseRunnable thread, releasing each frame only once newer arrivals lead it by more than
 * BufferingTime. MediaFrameArrived enqueues under SyncMedia and pulses that monitor.
 * GetNextMediaPacket waits on the same monitor and returns null once IsRunning is false.
 * OnThreadStopBegin pulses it too, so a blocked consumer rechecks IsRunning. Derived classes raise
 * OnMediaFrameProcessed through FireMediaFrameProcessed.
 */
#region

using System;
using System.Threading;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;

#endregion

namespace SolbeVex.MediaProxy.Processors
{
    public abstract class MediaFrameProcessor : BaseRunnable
    {
        #region Events

        public event MediaFrameProcessedEventHandler OnMediaFrameProcessed;

        #endregion

        #region Private Fields

        private readonly StreamQueue<long, IMediaFrame> mediaQueue = new StreamQueue<long, IMediaFrame>();

        /// <summary>
        /// Decode timestamp of the newest arrival; the release test compares the queue head against
        /// this value, not against wall-clock time.
        /// </summary>
        private TimeSpan lastReceivedTimestamp = TimeSpan.Zero;
        #endregion

        #region Constructors

        protected MediaFrameProcessor()
        {
            SyncMedia = new object();

            BufferingTime = TimeSpan.Zero;
        }

        #endregion

        #region Properties

        public TimeSpan BufferingTime { get; set; }

        protected Object SyncMedia { get; private set; }

        protected bool IsMediaQueueEmpty { get { return (mediaQueue.Count == 0); } }

        #endregion

        #region Public Methods

        public virtual void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame)
        {
            lock (SyncMedia)
            {
                // Updated under the same lock as the enqueue, so GetNextMediaPacket always sees a
                // timestamp that matches the queue contents.
                lastReceivedTimestamp = mediaFrame.DecodeTimestamp;

                mediaQueue.Enqueue(new StreamQueueItem<long, IMediaFrame>(timeKey, mediaFrame));

                Monitor.Pulse(SyncMedia);
            }
        }

        public virtual void Flush()
        {
            lock (SyncMedia)
            {
                mediaQueue.Clear();
            }
        }

        protected override void OnThreadStopBegin()
        {
            lock (SyncMedia)
            {
                Monitor.Pulse(SyncMedia);
            }
        }

        protected virtual StreamQueueItem<long, IMediaFrame> GetNextMediaPacket()
        {
            lock (SyncMedia)
            {
                while (IsRunning)
                {
                    // Example: BufferingTime 2 s, head decode time 10 s, newest 12.5 s gives 2.5 >
                    // 2, so the head is returned; with the newest at 12 s, 2 is not > 2 and it
                    // waits. With BufferingTime zero, a lone frame is still held until a frame
                    // with a later timestamp arrives.
                    if (mediaQueue.Count > 0 && (lastReceivedTimestamp - mediaQueue.Peek().Value.DecodeTimestamp > BufferingTime))
                    {
                        return mediaQueue.Dequeue();
                    }

                    // The 200 ms timeout makes the loop recheck IsRunning and the release
                    // condition even if no pulse comes.
                    Monitor.Wait(SyncMedia, 200);
                }

                return null;
            }
        }

        #endregion

        #region Event Firers

        protected virtual void FireMediaFrameProcessed(long timeKey, IMediaFrame mediaFrame)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null handler to be invoked.
            MediaFrameProcessedEventHandler handler = OnMediaFrameProcessed;
            if (handler != null) handler(timeKey, mediaFrame);
        }

        #endregion

        #region Delegates

        public delegate void MediaFrameProcessedEventHandler(long timeKey, IMediaFrame mediaFrame);

        #endregion
    }
}
