/*
 * OnAudioSample walks the interleaved frames under a lock, keeps a running maximum per channel,
 * closes a peak each time enough frames have been counted and groups the peaks into packets. Full
 * packets are raised after the lock is released, so handlers never run while it is held. The peak,
 * frame count and packet being built carry over between calls, so a single peak can span several
 * buffers; a change in channel count drops them.
 */
using System;
using System.Collections.Generic;
using MediaCommon.Events;

namespace MediaCommon.Audio
{
    /// <summary>
    /// Turns 16-bit PCM into peak levels: Rate peaks a second, each the largest level (0 to
    /// 65535) per channel over its share of the audio, and raises AudioSamples with every
    /// SamplesPerPacket of them. To spare CPU only every Divider-th frame is looked at.
    /// </summary>
    public class AudioPeakSampler
    {
        private readonly double rate;
        private readonly int samplesPerPacket;
        private readonly int divider;
        private readonly object syncRoot = new object();

        private int channels;
        private int[] peak;
        private double framesInPeak;
        private List<List<int>> packet = new List<List<int>>();

        public AudioPeakSampler(double rate, int samplesPerPacket, int divider)
        {
            this.rate = rate;
            this.samplesPerPacket = samplesPerPacket;
            // A divider of zero or below becomes 1, so every frame is looked at.
            this.divider = Math.Max(1, divider);
        }

        public event EventHandler<AudioSamplesEventArgs> AudioSamples = delegate { };

        public void OnAudioSample(object sender, SampleEventArgs<AudioFormat> e)
        {
            var format = e.Format;
            if (format == null || format.Bits != 16 || format.Channels < 1)
            {
                return;
            }

            var packets = new List<AudioSamplesEventArgs>();
            lock (syncRoot)
            {
                // Fields start at zero channels and the format has at least one, so the first call
                // always allocates the buffers here.
                if (channels != format.Channels)
                {
                    channels = format.Channels;
                    peak = new int[channels];
                    framesInPeak = 0;
                    packet = new List<List<int>>();
                }

                // This can be fractional: 44100 Hz at a rate of 20 gives 2205 frames; with a
                // divider of 4, a peak closes after 552 inspected frames (2208 counted), and the 3
                // left over carry into the next peak.
                var framesPerPeak = format.Sampling / rate;
                // Integer division drops any trailing bytes that do not make a whole frame.
                var frames = e.DataLength / (2 * channels);
                // The stride restarts at frame 0 for each buffer; it does not carry on from the
                // last frame of the previous buffer.
                for (var frame = 0; frame < frames; frame += divider)
                {
                    for (var channel = 0; channel < channels; channel++)
                    {
                        var offset = (frame * channels + channel) * 2;
                        // The absolute value is doubled to fill 0 to 65535: -32768 gives 65536,
                        // which is capped to 65535, and 16384 gives 32768.
                        var level = Math.Min(65535, Math.Abs((int)(short)(e.Data[offset] | e.Data[offset + 1] << 8)) * 2);
                        peak[channel] = Math.Max(peak[channel], level);
                    }

                    framesInPeak += divider;
                    if (framesInPeak < framesPerPeak)
                    {
                        continue;
                    }

                    framesInPeak -= framesPerPeak;
                    // The peaks are copied into a new list and the array is replaced, so the next
                    // peak starts from zero.
                    packet.Add(new List<int>(peak));
                    peak = new int[channels];
                    if (packet.Count == samplesPerPacket)
                    {
                        // ToArray takes a snapshot, and the packet is then replaced, so handlers
                        // get data that this sampler will not change later.
                        packets.Add(new AudioSamplesEventArgs(channels, packet.ToArray()));
                        packet = new List<List<int>>();
                    }
                }
            }

            foreach (var samples in packets)
            {
                AudioSamples(this, samples);
            }
        }
    }
}
