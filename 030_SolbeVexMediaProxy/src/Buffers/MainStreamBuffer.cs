/*
 * Data-holding types for a stream buffer. StreamEvent carries a cue-point type string with a
 * hashtable of values, plus flags for logging, keyframe placement and stream id. StreamPacket
 * wraps a byte payload with a duration; packets merge with + and break into size-limited chunks
 * with Split. StreamQueue is a first-in, first-out queue of StreamQueueItem pairs.
 * StreamQueueSorted keeps the same pairs ordered by a long key and moves a colliding key up to the
 * next free value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeVex.Common;
using SolbeVex.MediaProxy.Config;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Buffers
{
    public class StreamEvent
    {
        /// <summary>
        /// Only sets the read-only properties; by default the event is logged, is not held for a
        /// keyframe and uses stream 0.
        /// </summary>
        public StreamEvent(string theCuePointType, System.Collections.Hashtable theAmfMixedArray, bool isLogged = true, bool insertAtKeyframe = false, int streamId = 0)
		{
            CuePointTypeText = theCuePointType;
            AmfMixedArray = theAmfMixedArray;
            IsLogged = isLogged;
            InsertAtKeyframe = insertAtKeyframe;
            StreamId = streamId;
		}

		public System.Collections.Hashtable  AmfMixedArray	{ get; private set;}
		public string CuePointTypeText { get; private set; }
		public bool IsLogged { get; private set; }
		public bool InsertAtKeyframe { get; private set; }
        public int StreamId { get; private set; }
    }

    public class StreamPacket
    {
        /// <summary>
        /// Reset does not touch IsNewPacket, so an empty packet made here reports false there,
        /// while the other constructor defaults it to true.
        /// </summary>
        public StreamPacket()
        {
            this.Reset();
        }

        public StreamPacket(byte[] data, TimeSpan duration, bool isHeader = false, bool newPacket = true)
        {
            this.Data = data;
            this.Duration = duration;
            this.IsHeader = isHeader;
            this.IsNewPacket = newPacket;
        }

        public TimeSpan Duration { get; private set; }
        public StreamPacket AudioHeader { get; set; }
        public bool IsHeader { get; private set; }
        public bool IsNewPacket { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// Clears the payload, the duration and the header flag; AudioHeader and IsNewPacket keep
        /// their values.
        /// </summary>
        public void Reset()
        {
            this.IsHeader = false;
            this.Duration = TimeSpan.Zero;
            this.Data = new byte[0];
        }

        /// <summary>
        /// A null left operand counts as an empty packet, so a running total can start from null.
        /// The result joins both payloads through Utilities.AppendArrays and sums the durations. It
        /// is a header if either side is, keeps the left AudioHeader when one is set and is always
        /// marked new.
        /// </summary>
        public static StreamPacket operator +(StreamPacket a, StreamPacket b)
        {
            a = a ?? new StreamPacket();
            
            return new StreamPacket(Utilities.AppendArrays(a.Data, b.Data), a.Duration + b.Duration, a.IsHeader || b.IsHeader)
            {
                AudioHeader = a.AudioHeader ?? b.AudioHeader,
            };
        }

        /// <summary>
        /// Cuts the payload into chunks of maxLength bytes plus a shorter tail. Only the first
        /// chunk is marked new and only the last carries the whole duration, so the chunk durations
        /// still add up to the original. Example: 10 bytes with maxLength 4 give chunks of 4, 4 and
        /// 2 bytes taken at offsets 0, 4 and 8. A payload no longer than maxLength, including an
        /// empty one, comes back as a single chunk.
        /// </summary>
        public static IList<StreamPacket> Split(StreamPacket packet, int maxLength)
        {
            IList<StreamPacket> result = new List<StreamPacket>();

            int offset = 0;
            int remainingSize = packet.Data.Length;

            while (remainingSize > maxLength)
            {
                result.Add(new StreamPacket(Utilities.SubArray(packet.Data, offset, maxLength), TimeSpan.Zero, packet.IsHeader, offset == 0));
                remainingSize = remainingSize - maxLength;
                offset = offset + maxLength;
            }
            result.Add(new StreamPacket(Utilities.SubArray(packet.Data, offset, remainingSize), packet.Duration, packet.IsHeader, offset == 0));

            return result;
        }
    }

    /// <summary>
    /// Queue of time-keyed items whose hiding members pass straight to the base queue so callers
    /// get StreamQueueItem directly; Clear also shrinks the capacity.
    /// </summary>
    [Serializable]
    public class StreamQueue<TTimeKey, TValue> : Queue<StreamQueueItem<TTimeKey, TValue>>
    {
        // Summary:
        //     Gets the number of elements contained in the System.Collections.Generic.Queue<T>.
        //
        // Returns:
        //     The number of elements contained in the System.Collections.Generic.Queue<T>.
        public new int Count { get { return base.Count; } }

        public void Enqueue(TTimeKey timeKey, TValue value)
        {
            this.Enqueue(new StreamQueueItem<TTimeKey, TValue>(timeKey, value));
        }

        public new StreamQueueItem<TTimeKey, TValue> Dequeue()
        {
            return base.Dequeue();
        }
        public new StreamQueueItem<TTimeKey, TValue> Peek()
        {
            return base.Peek();
        }
        //
        // Summary:
        //     Removes all objects from the System.Collections.Generic.Queue<T>.
        public new void Clear()
        {
            base.Clear();
            // Trimming after clearing lets go of the old backing array instead of keeping its
            // capacity for reuse.
            TrimExcess();
        }
        //
        // Summary:
        //     Sets the capacity to the actual number of elements in the System.Collections.Generic.Queue<T>,
        //     if that number is less than 90 percent of current capacity.
        private new void TrimExcess()
        {
            base.TrimExcess();
        }
        //
        // Summary:
        //     Copies the System.Collections.Generic.Queue<T> elements to a new array.
        //
        // Returns:
        //     A new array containing elements copied from the System.Collections.Generic.Queue<T>.
        public new StreamQueueItem<TTimeKey, TValue>[] ToArray()
        {
            return base.ToArray();
        }

        public StreamQueue<TTimeKey, TValue> Clone()
        {
            // Shallow copy: the clone has its own queue storage but shares the item objects with
            // the original.
            StreamQueue<TTimeKey, TValue> clone = new StreamQueue<TTimeKey, TValue>();
            foreach (StreamQueueItem<TTimeKey, TValue> item in this)
                clone.Enqueue(item);
            return clone;
        }
    }

    /// <summary>
    /// Key-value pair used by both queues; the value is fixed once built, the time key can be
    /// reassigned, and ToString shows only the key.
    /// </summary>
    [Serializable]
    public class StreamQueueItem<TTimeKey, TValue>
    {
        public StreamQueueItem(TTimeKey tk, TValue val)
        {
            m_timestamp = tk;
            m_value = val;
        }

        public TValue Value { get { return m_value; } }

        public TTimeKey TimeKey
        {
            get { return m_timestamp; }
            set { m_timestamp = value; }
        }

        public override String ToString()
        {
            return m_timestamp.ToString();
        }

        private readonly TValue m_value;
        private TTimeKey m_timestamp;
    }

    /// <summary>
    /// Sorted list keyed by long time values that also offers queue-style Enqueue, Peek and
    /// Dequeue, which always work on the smallest key.
    /// </summary>
    [Serializable]
    public class StreamQueueSorted<TValue> : SortedList<long, TValue>
    {
        // Summary:
        //     Gets the number of elements contained in the System.Collections.Generic.Queue<T>.
        //
        // Returns:
        //     The number of elements contained in the System.Collections.Generic.Queue<T>.
        public new int Count { get { return base.Count; } }

        public void Enqueue(StreamQueueItem<long, TValue> item)
        {
            this.Enqueue(item.TimeKey, item.Value);
        }
        /// <summary>
        /// Keys must be unique in a SortedList, so a taken key is raised one step at a time until
        /// it is free. Example: with 100 and 101 present, enqueuing at 100 stores the value under
        /// 102. The stored key can therefore differ from the one passed in.
        /// </summary>
        public void Enqueue(long timeKey , TValue value)
        {
            while (this.Keys.IndexOf(timeKey) >= 0) ++timeKey; //search for any available time key 
            
            base.Add(timeKey, value);
        }
        public StreamQueueItem<long, TValue> Dequeue()
        {
            // Index 0 holds the smallest key; on an empty list Keys[0] throws
            // ArgumentOutOfRangeException, and Peek does the same.
            StreamQueueItem<long, TValue> result = new StreamQueueItem<long, TValue>(Keys[0], Values[0]);
            RemoveAt(0);
            return result;
        }
        public StreamQueueItem<long, TValue> Peek()
        {
            return new StreamQueueItem<long, TValue>(Keys[0], Values[0]);
        }
        /// <summary>
        /// Hides the list's generic enumerator: foreach on a variable typed StreamQueueSorted binds
        /// here and yields new StreamQueueItem objects in key order. Enumerating through
        /// IEnumerable&lt;KeyValuePair&lt;long, TValue&gt;&gt; still gives the list's own pairs.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            for (int num = 0; num < Keys.Count; num++)
                yield return new StreamQueueItem<long, TValue>(Keys[num], Values[num]);
        }
        //
        // Summary:
        //     Removes all objects from the System.Collections.Generic.Queue<T>.
        public new void Clear()
        {
            base.Clear();
            TrimExcess();
        }
    }

    public class QueueInitializationException : System.Exception
    {
        public QueueInitializationException(string msg)
            : base(msg)
        { }
    }
}
