using System;
using System.Collections;
using SolbeVex.Common.Collections;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// A script data frame: the AMF0 name of the event followed by its parameters as an AMF0
    /// ECMA array, e.g. "onMetaData" or a cue point type.
    /// </summary>
    public class FlvCuePoint : IMediaFrame
    {
        private readonly byte[] frame;

        public FlvCuePoint(string flvTagName, Hashtable parameters, TimeSpan timestamp)
        {
            FlvTagName = flvTagName;
            OriginalParameters = parameters;
            DecodeTimestamp = timestamp;
            PresentationTimestamp = timestamp;

            var properties = new KeyValueQueue<object>();
            foreach (DictionaryEntry parameter in parameters)
                properties.Add(parameter.Key.ToString(), parameter.Value);
            frame = new ActionMessageFormat().WriteValueTypes(new ArrayList { flvTagName, new AssociativeArray(properties) });
        }

        public string FlvTagName { get; private set; }

        public Hashtable OriginalParameters { get; private set; }

        /// <summary>
        /// Cue points flagged alredor_cached go out as MetaCached tags, for the relays to keep.
        /// </summary>
        public bool IsCached
        {
            get { return string.Equals(Convert.ToString(OriginalParameters["alredor_cached"]), "true", StringComparison.OrdinalIgnoreCase); }
        }

        public int HeaderLength
        {
            get { return 0; }
        }

        public byte[] Header
        {
            get { return new byte[0]; }
        }

        public int PayloadLength
        {
            get { return frame.Length; }
        }

        public byte[] Payload
        {
            get { return Frame; }
        }

        public int FrameLength
        {
            get { return frame.Length; }
        }

        public byte[] Frame
        {
            get { return (byte[])frame.Clone(); }
        }

        public TimeSpan Elapsed { get; set; }

        public TimeSpan Duration
        {
            get { return TimeSpan.Zero; }
        }

        public TimeSpan DecodeTimestamp { get; set; }

        public TimeSpan PresentationTimestamp { get; set; }

        public int StreamId { get; set; }

        public bool IsHeader
        {
            get { return false; }
        }
    }
}
