using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MediaCommon.Events
{
    /// <summary>
    /// A packet of audio peaks: one entry per peak, each with one level per channel, from 0 to
    /// 65535 (full scale). Crosses WCF to the clients' VU meters.
    /// </summary>
    [DataContract]
    public class AudioSamplesEventArgs : EventArgs
    {
        public AudioSamplesEventArgs(int channels, List<int>[] samples)
        {
            Channels = channels;
            Samples = samples;
        }

        [DataMember]
        public int Channels { get; set; }

        [DataMember]
        public List<int>[] Samples { get; set; }
    }

    /// <summary>One peak: a level per channel, from 0 to 65535.</summary>
    public class AudioSampleEventArgs : EventArgs
    {
        public AudioSampleEventArgs(List<int> sample)
        {
            Sample = sample;
        }

        public List<int> Sample { get; private set; }
    }
}
