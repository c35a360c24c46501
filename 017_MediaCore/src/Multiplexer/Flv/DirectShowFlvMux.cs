/*
 * Turns a DirectShow mux filter's input streams into one FLV byte stream. CheckInputType and
 * AddInputStream both run a media type through CreateFormat, and the accepted formats go into
 * streams. AddOutputStream supplies the target and must come first, because Start returns
 * E_UNEXPECTED while output is null. Start writes the preamble and sets started, and StreamPacket
 * returns E_UNEXPECTED until then. StreamPacket and StreamInaudibleMetadata each serialize a tag
 * into a MemoryStream through the shared context and pass it to output in one Write. AddMetaData
 * and SetStreamId calls must come before Start to reach the onMetaData tag and the sequence
 * headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCommon;
using MediaCommon.Audio;
using MediaCommon.Video;
using MediaCore.Filters.Custom;
using MediaCore.Multiplexer.Flv.Audio;
using MediaCore.Multiplexer.Flv.Base;
using MediaCore.Multiplexer.Flv.MetaData;
using MediaCore.Multiplexer.Flv.Video;

namespace MediaCore.Multiplexer.Flv
{
    /// <summary>
    /// The muxer the mux filter hands its streams to: it writes them as FLV to the output stream.
    /// Start writes the FLV header, an onMetaData tag (the metadata added here and the codecs,
    /// sample rate, picture size and frame rate of the streams) and the AAC and AVC sequence
    /// headers; every packet then becomes a tag carrying the stream id SetStreamId gave its
    /// stream (by default the stream's index). Tag times count from the first packet.
    /// Streams may be AAC or MP3 audio and avc1 or FLV4 (VP6) video.
    /// </summary>
    public class DirectShowFlvMux : IMuxer
    {
        /// <summary>
        /// HRESULTs handed back to the mux filter; every success path returns 0.
        /// </summary>
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int VFW_E_TYPE_NOT_ACCEPTED = unchecked((int)0x8004022A);

        /// <summary>
        /// Taken by every member except AddOutputStream and CheckInputType, so a packet tag and an
        /// onInaudible tag never interleave their bytes in output.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// A list rather than a dictionary keeps keys in the order AddMetaData received them; only
        /// CreateMetaData reads it, from Start.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> metaData = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Maps a stream index to the FLV stream id; GetStreamId falls back to the index itself
        /// when there is no entry.
        /// </summary>
        private readonly Dictionary<int, int> streamIds = new Dictionary<int, int>();
        private readonly Dictionary<int, MediaFormat> streams = new Dictionary<int, MediaFormat>();
        /// <summary>
        /// One context serves every tag written; StreamPacket sets its DecodeTimestampOffset from
        /// the first packet after each Start.
        /// </summary>
        private readonly FlvSerializationContext context = new FlvSerializationContext();
        private IStream output;
        private bool started;
        private bool firstPacketWritten;
        /// <summary>
        /// Unadjusted start time of the latest packet, used to place onInaudible tags on the
        /// stream's timeline.
        /// </summary>
        private TimeSpan lastTimestamp;

        public void AddMetaData(string key, object value)
        {
            lock (syncRoot)
            {
                metaData.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        public void SetStreamId(int index, int streamId)
        {
            lock (syncRoot)
            {
                // A later call for the same index replaces the id, but only for tags built
                // afterwards; sequence headers already written keep the old id.
                streamIds[index] = streamId;
            }
        }

        public int CheckInputType(AMMediaType pmt)
        {
            // Same test as AddInputStream, so any type accepted here is also accepted when the
            // stream is added.
            return CreateFormat(pmt) != null ? 0 : VFW_E_TYPE_NOT_ACCEPTED;
        }

        public int AddInputStream(int index, AMMediaType pmt)
        {
            var format = CreateFormat(pmt);
            if (format == null)
            {
                return VFW_E_TYPE_NOT_ACCEPTED;
            }

            lock (syncRoot)
            {
                // Adding the same index again replaces its format.
                streams[index] = format;
            }

            return 0;
        }

        public int AddOutputStream(IStream pStream)
        {
            output = pStream;
            return 0;
        }

        public int Start()
        {
            lock (syncRoot)
            {
                if (output == null)
                {
                    return E_UNEXPECTED;
                }

                // The header flags and onMetaData describe one audio and one video format only,
                // even if more streams of a kind were added.
                var audio = streams.Values.OfType<AudioFormat>().FirstOrDefault();
                var video = streams.Values.OfType<VideoFormat>().FirstOrDefault();
                // The whole preamble is built in memory and reaches output as a single Write.
                using (var buffer = new MemoryStream())
                {
                    new FlvHeader(audio != null, video != null).Serialize(buffer, context);
                    // Stands for the PreviousTagSize field that follows the FLV header, where no
                    // tag precedes it.
                    new FlvPreviousTagSize(null).Serialize(buffer, context);
                    WriteTag(buffer, new FlvMetaDataTag(CreateMetaData(audio, video)));

                    // Every AAC and avc1 stream gets its own sequence header; MP3 and FLV4 streams
                    // get none.
                    foreach (var stream in streams)
                    {
                        if (stream.Value.Format == "AAC")
                        {
                            WriteTag(buffer, new FlvAACSequenceHeaderTag((AudioFormat)stream.Value, GetStreamId(stream.Key)));
                        }
                        else if (stream.Value.Format == "avc1")
                        {
                            WriteTag(buffer, new FlvAVCSequenceHeaderTag((VideoFormat)stream.Value, GetStreamId(stream.Key)));
                        }
                    }

                    Write(buffer);
                }

                // Set only after the preamble is written, so if serialization throws, packets keep
                // being rejected.
                started = true;
                firstPacketWritten = false;
            }

            return 0;
        }

        public int Stop()
        {
            lock (syncRoot)
            {
                // Only stops further packets; nothing is written, and output and streams are kept,
                // so a new Start writes a second preamble to the same output.
                started = false;
            }

            return 0;
        }

        public int StreamPacket(AMMuxInterPacket pPacket)
        {
            lock (syncRoot)
            {
                MediaFormat format;
                if (!started)
                {
                    return E_UNEXPECTED;
                }

                if (!streams.TryGetValue(pPacket.StreamIndex, out format))
                {
                    return E_INVALIDARG;
                }

                // The native buffer is copied because it is only valid during this call; a
                // DataLength of 0 gives an empty payload.
                var payload = new byte[pPacket.DataLength];
                Marshal.Copy(pPacket.Data, payload, 0, payload.Length);
                // DirectShow's 100 ns units equal TimeSpan ticks, so 10,000,000 becomes exactly 1
                // s.
                var start = TimeSpan.FromTicks(pPacket.StartTime);
                var end = TimeSpan.FromTicks(pPacket.EndTime);
                // The first packet of any stream sets the offset; if it starts at 2 s, a packet at
                // 2.5 s gets tag time 0.5 s.
                if (!firstPacketWritten)
                {
                    context.DecodeTimestampOffset = start;
                    firstPacketWritten = true;
                }

                lastTimestamp = start;
                FlvTag tag;
                var audioFormat = format as AudioFormat;
                if (audioFormat != null)
                {
                    var packet = new AudioPacket { AudioStreamFormat = audioFormat };
                    SetPacket(packet, pPacket.StreamIndex, payload, start, end);
                    // CreateFormat lets only AAC and MP3 audio in, so every other audio stream
                    // here is MP3.
                    tag = audioFormat.Format == "AAC" ? (FlvTag)new FlvAACAudioDataTag(packet) : new FlvMP3AudioDataTag(packet);
                }
                else
                {
                    // The cast holds because CreateFormat returns only audio or video formats;
                    // non-avc1 video can only be FLV4 and gets a VP6 tag.
                    var videoFormat = (VideoFormat)format;
                    // Only the sync point flag is known, so non-key frames are all marked as
                    // P-frames.
                    var packet = new VideoPacket { VideoStreamFormat = videoFormat, VideoFrameType = pPacket.SyncPoint ? VideoFrameType.IFrame : VideoFrameType.PFrame };
                    SetPacket(packet, pPacket.StreamIndex, payload, start, end);
                    tag = videoFormat.Format == "avc1" ? (FlvTag)new FlvAVCVideoDataTag(packet) : new FlvVP6VideoDataTag(packet);
                }

                using (var buffer = new MemoryStream())
                {
                    WriteTag(buffer, tag);
                    Write(buffer);
                }
            }

            return 0;
        }

        /// <summary>
        /// Marks a stretch without sound (times as the tone detection gives them) with an
        /// onInaudible script tag at the current position of the stream.
        /// </summary>
        public void StreamInaudibleMetadata(TimeSpan start, TimeSpan end)
        {
            lock (syncRoot)
            {
                // Before Start or after Stop the tag is dropped without an error, unlike
                // StreamPacket.
                if (!started)
                {
                    return;
                }

                var inaudible = new FlvAnonymousObject();
                // Times go out as millisecond doubles; 1.5 s becomes 1500.
                inaudible.Properties.Add("start", start.TotalMilliseconds);
                inaudible.Properties.Add("end", end.TotalMilliseconds);
                var metaData = new FlvMetaData("onInaudible");
                metaData.AddMetaDataObject(inaudible);

                using (var buffer = new MemoryStream())
                {
                    // All four times are the last packet's start, so the tag sits where the stream
                    // currently is.
                    WriteTag(buffer, new FlvMetaDataTag(new FlvMetaDataPacket(metaData, lastTimestamp, lastTimestamp, lastTimestamp, lastTimestamp)));
                    Write(buffer);
                }
            }
        }

        private FlvMetaData CreateMetaData(AudioFormat audio, VideoFormat video)
        {
            var properties = new FlvAssociativeArray();
            // Added entries come first and the stream properties after them, in the order written
            // below.
            foreach (var item in metaData)
            {
                properties.Properties.Add(item.Key, item.Value);
            }

            if (audio != null)
            {
                // The helper's value is shifted down four bits to give the codec id; for example
                // 0xA0 >> 4 = 10. The video codec id below is not shifted.
                properties.Properties.Add("audiocodecid", (int)FlvAudioFormatHelper.GetAudioFormat(audio.Format) >> 4);
                // Divided by 1000 so that a bitrate of 128000 is stored as 128.
                properties.Properties.Add("audiodatarate", audio.Bitrate / 1000.0);
                properties.Properties.Add("audiosamplerate", audio.Sampling);
                // Only exactly two channels count as stereo; mono and more than two channels both
                // give false.
                properties.Properties.Add("stereo", audio.Channels == 2);
            }

            if (video != null)
            {
                properties.Properties.Add("videocodecid", (int)FlvVideoFormatHelper.GetVideoFormat(video.Format));
                properties.Properties.Add("width", video.Width);
                properties.Properties.Add("height", video.Height);
                properties.Properties.Add("framerate", video.FrameRate);
            }

            var onMetaData = new FlvMetaData("onMetaData");
            onMetaData.AddMetaDataObject(properties);
            return onMetaData;
        }

        /// <summary>The stream's format, or null when FLV cannot carry it.</summary>
        private static MediaFormat CreateFormat(AMMediaType mediaType)
        {
            // An ArgumentException from MediaTypeHelper counts as an unsupported type; other
            // exceptions propagate to the caller.
            try
            {
                if (mediaType.majorType == MediaType.Audio)
                {
                    var audio = MediaTypeHelper.GetAudioFormat(mediaType);
                    return audio.Format == "AAC" || audio.Format == "MP3" ? audio : null;
                }

                if (mediaType.majorType == MediaType.Video)
                {
                    var video = MediaTypeHelper.GetVideoFormat(mediaType);
                    return video.Format == "avc1" || video.Format == "FLV4" ? video : null;
                }
            }
            catch (ArgumentException)
            {
            }

            // Reached for any major type other than audio and video, and for a failed parse.
            return null;
        }

        private void SetPacket(Packet packet, int index, byte[] payload, TimeSpan start, TimeSpan end)
        {
            packet.Payload = payload;
            packet.StreamId = GetStreamId(index);
            // The filter gives a single time pair, so decode and presentation times are equal and
            // DecodeDuration is end minus start.
            packet.DecodeStartTimestamp = packet.PresentationStartTimestamp = start;
            packet.DecodeEndTimestamp = packet.PresentationEndTimestamp = end;
        }

        private int GetStreamId(int index)
        {
            int streamId;
            return streamIds.TryGetValue(index, out streamId) ? streamId : index;
        }

        private void WriteTag(Stream buffer, FlvTag tag)
        {
            tag.Serialize(buffer, context);
            // Every tag is followed by its PreviousTagSize field, as FLV requires.
            new FlvPreviousTagSize(tag).Serialize(buffer, context);
        }

        private void Write(MemoryStream buffer)
        {
            var bytes = buffer.ToArray();
            // IntPtr.Zero means no count of written bytes is requested.
            output.Write(bytes, bytes.Length, IntPtr.Zero);
        }
    }
}
