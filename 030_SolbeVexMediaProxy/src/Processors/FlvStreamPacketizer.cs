/*
 * Turns queued media frames into an FLV byte stream delivered as StreamPacket events. Callers set
 * flags and sizes and register codec headers and metadata before the stream runs. Run then emits
 * one combined header packet (FLV header, onMetaData tag, video header tags and audio header
 * tags), followed by one tag per frame in queue order. When FilterStreams is set, frames and
 * headers with a StreamId other than 0 are left out. Flush drops the collected headers and
 * metadata so the next run starts from defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Processors
{
    public class FlvStreamPacketizer : MediaFrameProcessor
    {
        public delegate void StreamPacketReadyEventHandler(StreamPacket streamPacket);
        public event StreamPacketReadyEventHandler OnStreamPacketReady;

        /// <summary>
        /// Headers accumulate across SetAudioHeader and SetVideoHeader calls and are written in the
        /// order added; only Flush clears them.
        /// </summary>
        private List<IAudioFrame> audioHeaders;
        private StreamEvent metaDataHeader;
        private List<IVideoFrame> videoHeaders;

        public FlvStreamPacketizer()
        {
            // Create a metaDataHeader with no AMFs
            metaDataHeader = new StreamEvent("onMetaData", new Hashtable(), true, false, 0);
            audioHeaders = new List<IAudioFrame>();
            videoHeaders = new List<IVideoFrame>();
        }

        public int VideoWidth { get; set; }

        public int VideoHeight { get; set; }

        public double VideoRatio { get; set; }

        public bool IsAdaptive { get; set; }

        public bool HasAudio { get; set; }

        public bool HasVideo { get; set; }

        public bool FilterStreams { get; set; }

        /// <summary>
        /// The stored event is only read when headers are built; its table is cloned at that point
        /// and never changed here.
        /// </summary>
        public void SetMetaDataHeader(StreamEvent metaDataHeader)
        {
            this.metaDataHeader = metaDataHeader;
        }

        public void SetAudioHeader(IAudioFrame audioHeader)
        {
            audioHeaders.Add(audioHeader);
        }

        public void SetVideoHeader(IVideoFrame videoHeader)
        {
            videoHeaders.Add(videoHeader);
        }

        public override void Flush()
        {
            base.Flush();
            // Create a metaDataHeader with no AMFs
            metaDataHeader = new StreamEvent("onMetaData", new Hashtable(), true, false, 0);
            videoHeaders = new List<IVideoFrame>();
            audioHeaders = new List<IAudioFrame>();
        }

        /// <summary>
        /// The first frame is fetched before the header packet is sent. If that first frame is
        /// null, the headers are still sent and the loop does not run. Filtered frames are neither
        /// sent nor reported as processed.
        /// </summary>
        protected override void Run()
        {
            StreamQueueItem<long, IMediaFrame> mediaFrame = GetNextMediaPacket();

            FireStreamPacketReady(CreateFlvHeaders());

            while (mediaFrame != null)
            {
                FlvTag flvTag = new FlvTag(mediaFrame.Value, IsAdaptive);
                if (FilterStreams && flvTag.StreamId != 0)
                {
                    mediaFrame = GetNextMediaPacket();
                    continue;
                }

                BumpWatchdog();
                // Each frame goes out as its own packet, stamped with the frame's Elapsed time,
                // and is reported as processed only after the packet event returns.
                FireStreamPacketReady(new StreamPacket(flvTag.Bytes, mediaFrame.Value.Elapsed, false, true));
                FireMediaFrameProcessed(mediaFrame.TimeKey, mediaFrame.Value);

                mediaFrame = GetNextMediaPacket();
            }
        }

        protected virtual void FireStreamPacketReady(StreamPacket streamPacket)
        {
            // Copying the delegate first means an unsubscribe on another thread, between the null
            // check and the call, cannot cause a call through null.
            StreamPacketReadyEventHandler del = OnStreamPacketReady;

            if (del == null)
            {
                return;
            }

            del(streamPacket);
        }

        private StreamPacket CreateFlvHeaders()
        {
            StreamPacket flvHeaderPacket = CreateFlvHeader();
            StreamPacket metaDataPacket = CreateMetaDataHeader();
            StreamPacket videoHeaderPacket = CreateVideoHeader();
            StreamPacket audioHeaderPacket = CreateAudioHeader();

            StreamPacket headerPacket = flvHeaderPacket + metaDataPacket +
                videoHeaderPacket + audioHeaderPacket;
            // The audio part is also attached separately to the combined packet.
            headerPacket.AudioHeader = audioHeaderPacket;
            return headerPacket;
        }

        private StreamPacket CreateFlvHeader()
        {
            FlvHeaderFlags flags = 0;

            if (HasAudio)
            {
                flags |= FlvHeaderFlags.Audio;
            }

            if (HasVideo)
            {
                flags |= FlvHeaderFlags.Video;
            }

            FlvHeader flvHeader = new FlvHeader(flags);
            return new StreamPacket(flvHeader.Bytes, TimeSpan.Zero, true, true);
        }

        private StreamPacket CreateMetaDataHeader()
        {
            // Works on a copy, so the stored metadata table is not altered.
            Hashtable mixedArray = (Hashtable) metaDataHeader.AmfMixedArray.Clone();

            // Adding the source parameter to the playlist
            if (mixedArray.ContainsKey("source"))
            {
                // The source entry is always overwritten.
                mixedArray["source"] = "MediaProxy 4.4.12.1";
            }
            else
            {
                mixedArray.Add("source", "MediaProxy 4.4.12.1");
            }

            if (HasVideo)
            {
                // Width and height are added only when both are positive and are never
                // overwritten; for 640 by 0, neither is added. A positive ratio, by contrast,
                // replaces any existing value.
                if (VideoWidth > 0 && VideoHeight > 0)
                {
                    if (!mixedArray.ContainsKey("width"))
                    {
                        mixedArray.Add("width", VideoWidth);
                    }
                    if (!mixedArray.ContainsKey("height"))
                    {
                        mixedArray.Add("height", VideoHeight);
                    }
                }

                if (VideoRatio > 0)
                {
                    if (mixedArray.ContainsKey("ratio"))
                    {
                        mixedArray["ratio"] = VideoRatio;
                    }
                    else
                    {
                        mixedArray.Add("ratio", VideoRatio);
                    }
                }
            }

            FlvTag metaDataPacket = new FlvTag(new FlvCuePoint(metaDataHeader.CuePointTypeText, mixedArray, TimeSpan.Zero));
            return new StreamPacket(metaDataPacket.Bytes, TimeSpan.Zero, true, true);
        }

        private StreamPacket CreateVideoHeader()
        {
            // With no video headers, or with all of them filtered out, this stays an empty packet.
            StreamPacket headerPacket = new StreamPacket();
            foreach (IVideoFrame frame in videoHeaders)
            {
                FlvVideoFrame flvVideoFrame;
                if (frame is FlvVideoFrame)
                {
                    flvVideoFrame = (frame as FlvVideoFrame);
                }
                else
                {
                    // Only FLV video frames are accepted here; any other frame type stops header
                    // building with an exception.
                    throw new Exception("Unrecognized video frame type");
                }

                if (FilterStreams && flvVideoFrame.StreamId != 0)
                {
                    continue;
                }

                FlvTag videoHeaderPacket = new FlvTag(flvVideoFrame, 0, IsAdaptive);
                headerPacket += new StreamPacket(videoHeaderPacket.Bytes, TimeSpan.Zero, true, true);
            }

            return headerPacket;
        }

        private StreamPacket CreateAudioHeader()
        {
            StreamPacket headerPacket = new StreamPacket();
            foreach (IAudioFrame frame in audioHeaders)
            {
                FlvAudioFrame flvAudioFrame;
                if (frame is FlvAudioFrame)
                {
                    flvAudioFrame = (frame as FlvAudioFrame);
                }
                else if (frame is AudioSpecificConfig)
                {
                    // An AAC configuration record is wrapped as an FLV audio frame; any other
                    // non-FLV type throws below.
                    flvAudioFrame = new FlvAudioFrame(frame);
                }
                else
                {
                    throw new Exception("Unrecognized audio frame type");
                }

                if (FilterStreams && flvAudioFrame.StreamId != 0)
                {
                    continue;
                }

                FlvTag audioHeaderPacket = new FlvTag(flvAudioFrame, 0, IsAdaptive);
                headerPacket += new StreamPacket(audioHeaderPacket.Bytes, TimeSpan.Zero, true, true);
            }

            return headerPacket;
        }
    }
}
