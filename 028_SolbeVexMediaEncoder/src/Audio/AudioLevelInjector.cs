/*
 * Turns incoming audio into periodic level cue points and posts them to a cue service.
 * ApplySamplerSettings builds an AudioPeakSampler from the packet size and duration and subscribes
 * SamplerOnAudioSamples to its AudioSamples event. OnAudioSample forwards each incoming sample to
 * that sampler while Enabled is set. When the sampler raises AudioSamples, the handler packs the
 * values into a binary level record and base64-encodes it into an stwcue cue point for MountName.
 * It then posts the cue point as XML to the URL from StationManagerSettings. The isSendingSample
 * flag lets one post run at a time, and callbacks that arrive during a post return without
 * sending.
 */
using System;
using System.IO;
using MediaCommon.Audio;
using MediaCommon.Events;
using SolbeVex.Common;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Network;
using SolbeVex.MediaEncoder.Core;

namespace SolbeVex.MediaEncoder.Audio
{
    public class AudioLevelInjector
    {
        private AudioPeakSampler sampler;
        private int samplesPerPacket;
        private TimeSpan packetDuration;
        private object sendingSampleLock = new object();
        private bool isSendingSample;

        public bool Enabled { get; set; }
        public string MountName { get; set; }
        public IStationManagerSettings StationManagerSettings { get; set; }

#pragma warning disable CS0169, CS0649, CS1591
        /// <summary>
        /// Binary level record whose fields are written in declaration order below. Bytes take one
        /// byte each and the two shorts take two, little-endian as BinaryWriter writes them, so the
        /// header is 8 bytes, followed by samples_data.
        /// </summary>
        private struct levels_data
        {
            public byte reserved;
            public byte bytes_per_sample;
            public short samples;
            public short offset_ms;
            public byte channels;
            public byte bits_per_channel;
            // bytes per sample*<<samples>> bytes array of signed bytes

            public byte[] samples_data;
        }
#pragma warning restore CS0169, CS0649, CS1591

        /// <summary>
        /// Rebuilds the sampler only when either value changes, so repeated calls with the same
        /// values keep the existing sampler. The sampler rate is samples per second: 10 samples
        /// over a 1-second packet gives 10.0.
        /// </summary>
        public void ApplySamplerSettings(int samplesPerPacket, TimeSpan packetDuration)
        {
            if (samplesPerPacket != this.samplesPerPacket || packetDuration != this.packetDuration)
            {
                this.samplesPerPacket = samplesPerPacket;
                this.packetDuration = packetDuration;
                var sampleRate = (double)samplesPerPacket / packetDuration.TotalSeconds;

                if (this.sampler != null)
                {
                    // Detach from the sampler being replaced so only the new one raises this
                    // handler.
                    sampler.AudioSamples -= SamplerOnAudioSamples;
                }

                this.sampler = new AudioPeakSampler(sampleRate, samplesPerPacket, 1);
                this.sampler.AudioSamples += this.SamplerOnAudioSamples;
            }
        }

        public void OnAudioSample(object sender, SampleEventArgs<AudioFormat> sampleArgs)
        {
            // Samples are dropped while Enabled is false, and until ApplySamplerSettings has
            // created a sampler.
            if (!Enabled || this.sampler == null)
            {
                return;
            }

            this.sampler.OnAudioSample(sender, sampleArgs);
        }

        /// <summary>
        /// StationManagerSettings must be set before samples arrive, since it is called here on
        /// every sampler callback.
        /// </summary>
        private void SamplerOnAudioSamples(object sender, AudioSamplesEventArgs audioSamplesEventArgs)
        {
            string url = this.StationManagerSettings.GetStwcueServiceUrl();

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Claim the sending flag under the lock; a callback that finds a post in progress
            // returns here without sending.
            lock (this.sendingSampleLock)
            {
                if (this.isSendingSample)
                {
                    return;
                }
                
                this.isSendingSample = true;
            }

            var levels = new levels_data();
            levels.reserved = 0;
            levels.bits_per_channel = 8;
            levels.channels = (byte)audioSamplesEventArgs.Channels;
            // bits_per_channel is 8, so each channel takes (8 + 7) / 8 = 1 byte; 2 channels give 2
            // bytes per sample.
            levels.bytes_per_sample = (byte)(((levels.bits_per_channel + 7) / 8) * levels.channels);
            // Milliseconds between level values, truncated to a whole number: a 1000 ms packet
            // with 10 samples gives 100.
            levels.offset_ms = (short)( this.packetDuration.TotalMilliseconds/ this.samplesPerPacket);
            levels.samples = (short)this.samplesPerPacket;
            // For example, 10 samples with 2 bytes each give a 20-byte array.
            levels.samples_data = new byte[levels.bytes_per_sample * levels.samples];

            int i = 0;
            foreach (var packet in audioSamplesEventArgs.Samples)
            {
                foreach (var sample in packet)
                {
                    // Keeps bits 8 to 15 of each value, stored in the order the packets and their
                    // values are enumerated.
                    levels.samples_data[i++] = (byte)(sample >> 8);
                }
            }

            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    bw.Write(levels.reserved);
                    bw.Write(levels.bytes_per_sample);
                    bw.Write(levels.samples);
                    bw.Write(levels.offset_ms);
                    bw.Write(levels.channels);
                    bw.Write(levels.bits_per_channel);
                    bw.Write(levels.samples_data);

                    string levelsBase64 = Convert.ToBase64String(ms.ToArray());

                    var stwcue = new Common.CuePoints.AlredorCue.stwcue();
                    stwcue.version = "1";
                    stwcue.mount = this.MountName;
                    // Backdated by one packet duration: 1,000,000 ms now minus a 1000 ms packet
                    // gives 999,000.
                    stwcue.cuepoint.timestamp =
                        (ulong)(UnixDateTime.Now.TotalMilliseconds - packetDuration.TotalMilliseconds);
                    stwcue.cuepoint.type = "audio";
                    stwcue.cuepoint.attributes["audio_levels"] = levelsBase64;

                    // An exception from the post does not propagate, so the flag below is still
                    // cleared.
                    try
                    {
                        HttpNetworkRequest.XmlSerializeAndPost<Common.CuePoints.AlredorCue.stwcue>(stwcue, url);
                    }
                    catch
                    {
                    }
                }
            }

            // Releases the flag so the next sampler callback can post.
            this.isSendingSample = false;
        }
    }
}
