using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolbeVex.MediaProxy.Buffers
{
    public interface IStreamQueueTimecoded
    {
        TimeSpan ServerBufferDuration { get; set; }

        uint MaxPacketLength { get; set; }

        bool IsBufferFull { get; }

        void Enqueue(StreamPacket packet);

        StreamQueueItem<uint, StreamPacket> Dequeue();

        void GetFirstAndLastID(out uint firstId, out uint lastId);

        void SetFrontPos(uint packetId);

        void ClearFrontPos();

        void DropExcessPackets();

        void Clear();
    }

    /// <summary>
    /// Numbers the packets for a media relay (1, 2, ...) and keeps the last ServerBufferDuration of
    /// them, sent or not, so a relay can resume from any packet it still lacks. Dequeue blocks until
    /// the packet at the front position is there.
    /// </summary>
    public class StreamQueueTimecoded : IStreamQueueTimecoded
    {
        private readonly List<StreamQueueItem<uint, StreamPacket>> items = new List<StreamQueueItem<uint, StreamPacket>>();
        private readonly object sync = new object();
        private uint nextId = 1;
        private uint frontPos;          // 0: not set
        private uint lastSentId;
        private TimeSpan duration;

        public StreamQueueTimecoded()
        {
            MaxPacketLength = ushort.MaxValue;
        }

        public TimeSpan ServerBufferDuration { get; set; }

        /// <summary>
        /// Longer packets are split on Enqueue; zero leaves them whole.
        /// </summary>
        public uint MaxPacketLength { get; set; }

        /// <summary>
        /// True when the packets not yet sent cover the whole buffer duration.
        /// </summary>
        public bool IsBufferFull
        {
            get
            {
                lock (sync)
                {
                    TimeSpan unsent = TimeSpan.Zero;
                    for (int i = items.Count - 1; i >= 0 && items[i].TimeKey > lastSentId; i--)
                        unsent += items[i].Value.Duration;
                    return unsent >= ServerBufferDuration;
                }
            }
        }

        public void Enqueue(StreamPacket packet)
        {
            lock (sync)
            {
                IList<StreamPacket> pieces = MaxPacketLength > 0 && packet.Data.Length > MaxPacketLength
                    ? StreamPacket.Split(packet, (int)MaxPacketLength)
                    : new[] { packet };
                foreach (StreamPacket piece in pieces)
                {
                    items.Add(new StreamQueueItem<uint, StreamPacket>(nextId++, piece));
                    duration += piece.Duration;
                }
                DropExcess();
                Monitor.PulseAll(sync);
            }
        }

        public StreamQueueItem<uint, StreamPacket> Dequeue()
        {
            lock (sync)
            {
                while (true)
                {
                    if (frontPos != 0 && items.Count > 0)
                    {
                        uint firstId = items[0].TimeKey;
                        if (frontPos < firstId)
                            frontPos = firstId;
                        if (frontPos <= items[items.Count - 1].TimeKey)
                        {
                            lastSentId = frontPos;
                            return items[(int)(frontPos++ - firstId)];
                        }
                    }
                    Monitor.Wait(sync);
                }
            }
        }

        /// <summary>
        /// The IDs held; an empty queue gives the next ID as first and the one before it as last.
        /// </summary>
        public void GetFirstAndLastID(out uint firstId, out uint lastId)
        {
            lock (sync)
            {
                firstId = items.Count > 0 ? items[0].TimeKey : nextId;
                lastId = nextId - 1;
            }
        }

        /// <summary>
        /// Sending goes on from packetId. When the relay is ahead of or behind the IDs held, the
        /// packets are renumbered to go on from its count: ahead, only new packets are sent; behind,
        /// all held packets are.
        /// </summary>
        public void SetFrontPos(uint packetId)
        {
            lock (sync)
            {
                long firstId = items.Count > 0 ? items[0].TimeKey : nextId;
                long offset = packetId > nextId ? (long)packetId - nextId : packetId < firstId ? packetId - firstId : 0;
                if (offset != 0)
                {
                    foreach (var item in items)
                        item.TimeKey = (uint)(item.TimeKey + offset);
                    nextId = (uint)(nextId + offset);
                }
                frontPos = packetId;
                lastSentId = packetId - 1;
                Monitor.PulseAll(sync);
            }
        }

        public void ClearFrontPos()
        {
            lock (sync)
                frontPos = 0;
        }

        public void DropExcessPackets()
        {
            lock (sync)
                DropExcess();
        }

        public void Clear()
        {
            lock (sync)
            {
                items.Clear();
                duration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Drops the oldest packets while the rest still cover ServerBufferDuration. The stream's
        /// header packets stay first: each drop takes the oldest packet after them and
        /// moves their ids up by one, so the ids stay in sequence and a relay that joins late still
        /// gets the headers before the frames.
        /// </summary>
        private void DropExcess()
        {
            int headers = items.TakeWhile(item => item.Value.IsHeader).Count();
            while (items.Count > headers + 1 && duration - items[headers].Value.Duration >= ServerBufferDuration)
            {
                duration -= items[headers].Value.Duration;
                for (int i = 0; i < headers; i++)
                    items[i].TimeKey++;
                items.RemoveAt(headers);
            }
        }
    }
}
