using System;
using System.Linq;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Processors
{
    /// <summary>
    /// Reads the flash cuepoints from the feed cuepoint queue. Syncs the cuepoint with the
    /// media stream. Upon match, send the cuepoint to the flv media packetizer to be packetized.
    /// </summary>
    public class FlvCuepointInserter : MediaFrameProcessor
    {
        public bool HasVideo { get; set; }

        private readonly object SyncMetaData = new object();
        /// <summary>
        /// Sorted queue: the earliest time key is always at the head, so a cue point not yet due
        /// blocks later ones.
        /// </summary>
        private readonly StreamQueueSorted<StreamEvent> cuePointQueue = new StreamQueueSorted<StreamEvent>();

        private int cuePointsSent = 0;
        public int CuePointsSent
        {
            get { return cuePointsSent; }
        }

        public void CuePointArrived(long timeKey, StreamEvent cuepoint)
        {
            lock (SyncMetaData)
            {
                cuePointQueue.Enqueue(new StreamQueueItem<long, StreamEvent>(timeKey, cuepoint));
                Monitor.Pulse(SyncMetaData);
            }
        }

        public override void Flush()
        {
            base.Flush();
            lock (SyncMetaData)
            {
                cuePointQueue.Clear();
            }
        }

        protected override void Run()
        {
            for (var packet = GetNextMediaPacket(); packet != null; packet = GetNextMediaPacket())
            {
                var mediaTime = packet.TimeKey;
                var mediaTimestamp = packet.Value.DecodeTimestamp;
                var streamId = packet.Value.StreamId;

                // Sync Cuepoint with Media
                SendFlvCuePoints(mediaTime, mediaTimestamp, streamId);

                // Do media queue watchdog chores here.
                BumpWatchdog();

                FireMediaFrameProcessed(mediaTime, packet.Value);
            }
        }

        private StreamQueueItem<long, StreamEvent> GetNextCuePoint(long timeKey, int streamId)
        {
            lock (SyncMetaData)
            {
                if (cuePointQueue.Count > 0)
                {
                    StreamQueueItem<long, StreamEvent> item = cuePointQueue.Peek();
                    // A due cue point for another stream id is not skipped. It stays at the head
                    // and holds back the queue until a frame of its stream arrives.
                    if (timeKey >= item.TimeKey && streamId == item.Value.StreamId)
                        return cuePointQueue.Dequeue();
                }
            }
            return null;
        }
        /// <summary>
        /// Sends the Flash Cue Points that are due at the given media time
        /// </summary>
        private void SendFlvCuePoints(long mediaTime, TimeSpan mediaTimestamp, int streamId)
        {
            for (StreamQueueItem<long, StreamEvent> item = GetNextCuePoint(mediaTime, streamId);
                item != null;
                item = GetNextCuePoint(mediaTime, streamId))
            {
                // Minimize difference between media time and actual media timestamp, 
                // since the latter is the one going out (as opposed to the stream time)
                TimeSpan delay = TimeSpan.FromTicks(item.TimeKey) - TimeSpan.FromTicks(mediaTime);
                // Clamps the cue time so mediaTimestamp + delay is never below zero. For example,
                // a timestamp of 2 s with a delay of -5 s becomes a delay of -2 s and a cue time
                // of 0.
                if (delay < TimeSpan.FromTicks(-mediaTimestamp.Ticks))
                    delay = TimeSpan.FromTicks(-mediaTimestamp.Ticks);

                FlvCuePoint flvCuePoint = new FlvCuePoint(item.Value.CuePointTypeText, item.Value.AmfMixedArray,
                                                          mediaTimestamp + delay);

                // The cue point is emitted before the media frame it was synced to, which Run
                // fires after this method returns.
                FireMediaFrameProcessed(mediaTime, flvCuePoint);
                if (item.Value.IsLogged)
                {
                    Logger.LogMessage("CuePoint injected successfully [{0}] : {1}", LogMessageType.Debug, item.TimeKey,
                                      string.Join(",", (from x in item.Value.AmfMixedArray.Cast<System.Collections.DictionaryEntry>()  select x.Key + "=" + x.Value).ToArray()));
                }
                cuePointsSent++;
            }
        }
    }
}
