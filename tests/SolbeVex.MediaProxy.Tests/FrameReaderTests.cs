/*
 * Feeds byte streams built in memory through the proxy's media reading and writing classes. Read
 * pushes a whole source through a loopback TCP pair into a MediaProcessor and collects every
 * frame, header and metadata event until the closed socket stops the processor. The MP3, ADTS, FLV
 * and MMS tests build their input with Concat, Filled and the Adts, Mms and AsfData helpers, then
 * check frame bytes, headers and timestamps. FlvSource also feeds FlvMediaReader directly, and the
 * packetizer test parses the FLV it writes back into tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Format.Flv;
using SolbeVex.MediaProxy.Processors;
using Xunit;
using AudioFormat = MediaCore.Multiplexer.Flv.Audio.FlvAudioFormat;
using VideoFormat = MediaCore.Multiplexer.Flv.Video.FlvVideoFormat;
using VideoFrameType = MediaCore.Multiplexer.VideoFrameType;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// MediaProcessor reading generated sources from a loopback socket, as MediaServer hands them
    /// over, and FlvMediaReader reading a generated replacement file.
    /// </summary>
    public class FrameReaderTests
    {
        /// <summary>
        /// Collects what a processor raised; the lists are filled on the processor's thread and
        /// read only after it has stopped.
        /// </summary>
        private class Source
        {
            public readonly List<IMediaFrame> Frames = new List<IMediaFrame>();
            public readonly List<IAudioFrame> AudioHeaders = new List<IAudioFrame>();
            public readonly List<IVideoFrame> VideoHeaders = new List<IVideoFrame>();
            public readonly List<StreamEvent> MetaData = new List<StreamEvent>();
            public MediaProcessor Processor;
        }

        /// <summary>
        /// Sends the bytes and closes; the processor reads until the end of the stream stops it.
        /// </summary>
        private static Source Read(ContentType contentType, byte[] input)
        {
            // Port 0 takes a free ephemeral port; the listener is stopped right after the single
            // accept, which leaves the accepted connection open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            var server = listener.AcceptTcpClient();
            listener.Stop();

            var source = new Source();
            var stopped = new ManualResetEvent(false);
            var processor = new MediaProcessor { Name = "TEST", Logger = new NullLogger(), StopTimeout = TimeSpan.FromSeconds(5) };
            // Handlers are attached before Start so no event at the start of the stream is lost.
            processor.OnMediaFrameReceived += source.Frames.Add;
            processor.OnAudioHeaderReceived += source.AudioHeaders.Add;
            processor.OnVideoHeaderReceived += source.VideoHeaders.Add;
            processor.OnMetaDataReceived += source.MetaData.Add;
            processor.OnSourceStopped += () => stopped.Set();
            processor.SetStream(new RawProtocol(new BufferedNetworkStream(server.GetStream())), contentType);
            processor.Start();

            // All input is written at once and the client closed, so the processor sees the data
            // followed by end of stream; stopping on that end is what the wait below checks.
            client.GetStream().Write(input, 0, input.Length);
            client.Close();
            Assert.True(stopped.WaitOne(TimeSpan.FromSeconds(10)), "the end of the source did not stop the processor");
            source.Processor = processor;
            return source;
        }

        /// <summary>
        /// Joins the arrays in argument order into one new array.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        private static byte[] Filled(int length, byte value)
        {
            return Enumerable.Repeat(value, length).ToArray();
        }

        [Fact]
        public void Mp3SourceIsCutIntoFramesAfterSyncing()
        {
            // MPEG-1 layer III, 128 kbit/s, 44.1 kHz: 417 bytes, 418 with padding; the third is
            // mono with a CRC after its header.
            var plain = Concat(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }, Filled(413, 1));
            // Same 4-byte header layout with the padding variant: 4 + 414 = 418 bytes.
            var padded = Concat(new byte[] { 0xFF, 0xFB, 0x92, 0x00 }, Filled(414, 2));
            // A 4-byte header plus 2 CRC bytes makes the 6-byte header asserted below; 6 + 411 =
            // 417.
            var protectedMono = Concat(new byte[] { 0xFF, 0xFA, 0x90, 0xC0, 0x12, 0x34 }, Filled(411, 3));

            // Five bytes sit before the first sync word; only the three frames may come out,
            // nothing from those bytes.
            var source = Read(ContentType.AudioMpeg, Concat(new byte[] { 0x49, 0x44, 0x33, 0x00, 0x7F }, plain, padded, protectedMono));

            Assert.Equal(3, source.Frames.Count);
            Assert.All(source.Frames, f => Assert.IsType<Mp3Frame>(f));
            Assert.Equal(plain, source.Frames[0].Frame);
            Assert.Equal(padded, source.Frames[1].Frame);
            Assert.Equal(protectedMono, source.Frames[2].Frame);
            var third = (Mp3Frame)source.Frames[2];
            Assert.Equal(6, third.HeaderLength);
            Assert.Equal(1, third.Channels);
            // The third frame starts after two frames of 1152 samples: 2304 samples at 44100 Hz,
            // about 52.2 ms.
            Assert.Equal(TimeSpan.FromTicks(2 * 1152 * 10000000L / 44100), third.DecodeTimestamp);
            // One MPEG-1 layer III frame holds 1152 samples, about 26.1 ms at 44.1 kHz.
            Assert.Equal(TimeSpan.FromTicks(1152 * 10000000L / 44100), third.Duration);
            Assert.False(source.Processor.HasVideo);
        }

        /// <summary>
        /// Builds one ADTS frame: a 7-byte header whose 13-bit frame length counts the header as
        /// well as the payload.
        /// </summary>
        private static byte[] Adts(byte[] payload)
        {
            // AAC LC, 44.1 kHz (index 4), 2 channels, no CRC, buffer fullness 0x7FF.
            int length = payload.Length + 7;
            // The length's top 2 bits go into byte 3 (ORed with 0x80), the next 8 into byte 4 and
            // the low 3 into the top of byte 5; a 200-byte payload gives length 207, so bytes
            // 0x80, 0x19 and 0xFF.
            var header = new byte[] { 0xFF, 0xF1, 0x50, (byte)(0x80 | (length >> 11)), (byte)(length >> 3), (byte)(((length & 7) << 5) | 0x1F), 0xFC };
            return Concat(header, payload);
        }

        [Fact]
        public void AdtsSourceGivesItsConfigOnceThenAacFrames()
        {
            var payloads = new[] { Filled(200, 5), Filled(187, 6), Filled(250, 7) };

            // Two stray bytes come before the first sync word, and the config must still be raised
            // once, not once per frame.
            var source = Read(ContentType.AudioAACP, Concat(new byte[] { 0x00, 0x01 }, Adts(payloads[0]), Adts(payloads[1]), Adts(payloads[2])));

            var config = Assert.IsType<AudioSpecificConfig>(Assert.Single(source.AudioHeaders));
            Assert.Equal(AudioObjectType.AacLc, config.ObjectType);
            Assert.Equal(44100, config.SampleRate);
            Assert.Equal(2, config.Channels);
            // Object type 2, frequency index 4 and channel configuration 2 packed as 5, 4 and 4
            // bits plus 3 zero bits: 00010 0100 0010 000 is 0x1210.
            Assert.Equal(new byte[] { 0x12, 0x10 }, config.Frame);
            Assert.Equal(3, source.Frames.Count);
            for (int i = 0; i < 3; i++)
            {
                var frame = Assert.IsType<AacFrame>(source.Frames[i]);
                Assert.Equal(payloads[i], frame.Payload);
                // Each AAC frame holds 1024 samples, so frame i starts at i*1024/44100 s: 0, about
                // 23.2 and about 46.4 ms.
                Assert.Equal(TimeSpan.FromTicks(i * 1024 * 10000000L / 44100), frame.DecodeTimestamp);
            }
        }

        /// <summary>
        /// The first check differs from the headers Adts builds only in its second byte, 0xF9
        /// instead of 0xF1, which sets the ID bit.
        /// </summary>
        [Fact]
        public void AacHeadersReadTheMpegIdBitAndEscapedObjectTypes()
        {
            // ADTS as above with the ID bit set: MPEG-2.
            Assert.Equal(MpegVersion.Mpeg2, new AdtsHeader(new byte[] { 0xFF, 0xF9, 0x50, 0x80, 0x02, 0x1F, 0xFC }).Version);

            // Object type 31 escapes to 32 plus the next 6 bits (0 here), then 44.1 kHz stereo.
            var config = new AudioSpecificConfig(new byte[] { 0xF8, 0x08, 0x40 });
            // The three bytes split as 11111, 000000, 0100, 0010: type 31 escapes to 32 + 0, index
            // 4 gives 44.1 kHz and channel configuration 2 gives stereo.
            Assert.Equal(32, (int)config.ObjectType);
            Assert.Equal(44100, config.SampleRate);
            Assert.Equal(2, config.Channels);
        }

        /// <summary>
        /// onMetaData, AAC config and three AAC frames, AVC config and a key, P, B and P frame.
        /// </summary>
        private static byte[] FlvSource()
        {
            // Kept small: stereo, which the FLV test reads back, and the sample rate.
            var metaData = new KeyValueQueue<object>();
            metaData.Add("stereo", true);
            metaData.Add("audiosamplerate", 44100.0);
            // Video bodies carry a 24-bit composition offset after the packet type byte: the P
            // frame at 40 ms with offset 80 is presented at 120 ms, the B frame at 80 ms with
            // offset 0 at 80 ms.
            return Concat(
                new byte[] { 0x46, 0x4C, 0x56, 0x01, 0x05, 0, 0, 0, 9, 0, 0, 0, 0 },
                Flv.Tag(18, 0, new ActionMessageFormat().WriteValueTypes(new ArrayList { "onMetaData", new AssociativeArray(metaData) })),
                Flv.Tag(8, 0, new byte[] { 0xAF, 0x00, 0x12, 0x10 }),
                Flv.Tag(9, 0, new byte[] { 0x17, 0x00, 0, 0, 0, 0x01, 0x42 }),
                Flv.Tag(8, 0, Concat(new byte[] { 0xAF, 0x01 }, Filled(20, 1))),
                Flv.Tag(9, 0, Concat(new byte[] { 0x17, 0x01, 0, 0, 0 }, Filled(30, 2))),
                Flv.Tag(8, 23, Concat(new byte[] { 0xAF, 0x01 }, Filled(21, 3))),
                Flv.Tag(9, 40, Concat(new byte[] { 0x27, 0x01, 0, 0, 80 }, Filled(10, 4))),
                Flv.Tag(8, 46, Concat(new byte[] { 0xAF, 0x01 }, Filled(22, 5))),
                Flv.Tag(9, 80, Concat(new byte[] { 0x27, 0x01, 0, 0, 0 }, Filled(11, 6))),
                Flv.Tag(8, 69, Concat(new byte[] { 0xAF, 0x01 }, Filled(23, 7))),
                Flv.Tag(9, 120, Concat(new byte[] { 0x27, 0x01, 0, 0, 80 }, Filled(12, 8))));
        }

        [Fact]
        public void FlvSourceGivesHeadersMetaDataAndTimedFrames()
        {
            // The three headers and metadata come first in the source, before any frame.
            var source = Read(ContentType.ApplicationFLV, FlvSource());

            var metaData = Assert.Single(source.MetaData);
            Assert.Equal("onMetaData", metaData.CuePointTypeText);
            Assert.Equal(true, metaData.AmfMixedArray["stereo"]);
            var audioHeader = Assert.IsType<FlvAudioFrame>(Assert.Single(source.AudioHeaders));
            Assert.True(audioHeader.IsHeader);
            Assert.Equal(new byte[] { 0x12, 0x10 }, audioHeader.Payload);
            var videoHeader = Assert.IsType<FlvVideoFrame>(Assert.Single(source.VideoHeaders));
            Assert.Equal(VideoFormat.AVC, videoHeader.VideoFormat);

            // Each frame goes out when the next of its kind gives its duration; the last two wait.
            var audio = source.Frames.OfType<FlvAudioFrame>().ToList();
            // Audio at 0, 23 and 46 ms each gets the 23 ms gap to the next; the frame at 69 ms has
            // no successor and is not raised.
            Assert.Equal(new[] { 0.0, 23, 46 }, audio.Select(f => f.DecodeTimestamp.TotalMilliseconds));
            Assert.All(audio, f => Assert.Equal(TimeSpan.FromMilliseconds(23), f.Duration));
            Assert.Equal(AudioFormat.AAC, audio[0].AudioFormat);
            Assert.Equal(Filled(21, 3), audio[1].Payload);
            var video = source.Frames.OfType<FlvVideoFrame>().ToList();
            Assert.Equal(new[] { "IFrame", "PFrame", "BFrame" }, video.Select(f => f.VideoFrameType.ToString()));
            // Presentation time is decode time plus composition offset: 0 + 0, 40 + 80 and 80 + 0;
            // the last P frame at 120 ms is still held.
            Assert.Equal(new[] { 0.0, 120, 80 }, video.Select(f => f.PresentationTimestamp.TotalMilliseconds));
            Assert.Equal(Filled(10, 4), video[1].Payload);
            Assert.True(source.Processor.HasAudio && source.Processor.HasVideo && source.Processor.HasMetaData);
        }

        [Fact]
        public void FlvReplacementFileIsReadFrameByFrame()
        {
            var reader = new FlvMediaReader { Name = "TEST", Logger = new NullLogger() };
            // Reads the in-memory file instead of a socket; GetNextMediaFrame returns null at its
            // end, which ends the loop below.
            reader.Initialize(new MemoryStream(FlvSource()));

            var frames = new List<IMediaFrame>();
            for (var frame = reader.GetNextMediaFrame(); frame != null; frame = reader.GetNextMediaFrame())
                frames.Add(frame);

            // Script data is skipped; everything else comes out in file order, the last of each
            // kind keeping the duration of the one before.
            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false }, frames.Select(f => f is IAudioFrame));
            Assert.True(frames[0].IsHeader && frames[1].IsHeader);
            // The audio header has no duration; the frame at 69 ms has no successor and repeats
            // the 23 ms of the one before.
            Assert.Equal(new[] { 0.0, 23, 23, 23, 23 }, frames.OfType<FlvAudioFrame>().Select(f => f.Duration.TotalMilliseconds));
            // Index 7 is the third video frame after the header, the B frame at 80 ms.
            Assert.Equal(VideoFrameType.BFrame, ((FlvVideoFrame)frames[7]).VideoFrameType);
            // The last P frame at 120 ms keeps the 40 ms of the B frame before it.
            Assert.Equal(TimeSpan.FromMilliseconds(40), frames[9].Duration);
        }

        [Fact]
        public void FlvPacketizerWritesHeadersTagsAndCachedCuePoints()
        {
            var packets = new List<StreamPacket>();
            var written = new ManualResetEvent(false);
            var packetizer = new FlvStreamPacketizer { Logger = new NullLogger(), HasAudio = true, IsAdaptive = true, StopTimeout = TimeSpan.FromSeconds(5) };
            // Packets arrive on the packetizer's thread; the lock guards the list, and the fourth
            // packet releases the wait.
            packetizer.OnStreamPacketReady += p => { lock (packets) { packets.Add(p); if (packets.Count == 4) written.Set(); } };
            // Set before Start; it comes out as the audio config tag body 0xAF 0x00 0x12 0x10
            // checked below.
            packetizer.SetAudioHeader(new AudioSpecificConfig(AudioObjectType.AacLc, 44100, 2));
            packetizer.Start();
            try
            {
                packetizer.MediaFrameArrived(0, new FlvAudioFrame(Concat(new byte[] { 0xAF, 0x01 }, Filled(20, 1)), TimeSpan.FromMilliseconds(23), 0, 2));
                // A cue point at 10 ms, between the frames at 0 and 23 ms; in the output it sits
                // between them.
                packetizer.MediaFrameArrived(0, new FlvCuePoint("track", new Hashtable { { "cue_title", "Song" }, { "alredor_cached", "true" } }, TimeSpan.FromMilliseconds(10)));
                packetizer.MediaFrameArrived(0, new FlvAudioFrame(Concat(new byte[] { 0xAF, 0x01 }, Filled(21, 2)), TimeSpan.FromMilliseconds(23), 23, 2));
                // Frames leave once a later one has arrived.
                packetizer.MediaFrameArrived(0, new FlvAudioFrame(new byte[] { 0xAF, 0x01, 3 }, TimeSpan.FromMilliseconds(23), 46, 2));
                Assert.True(written.WaitOne(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                packetizer.Stop();
            }

            byte[] output;
            // The packets are joined into one byte stream, so how the output is cut into packets
            // does not matter to the checks.
            lock (packets)
                output = packets.SelectMany(p => p.Data).ToArray();
            Assert.Equal(new byte[] { 0x46, 0x4C, 0x56, 0x01, 0x04, 0, 0, 0, 9, 0, 0, 0, 0 }, output.Take(13));
            var tags = new List<byte[]>();
            for (int offset = 13; offset < output.Length; )
            {
                // Each tag has a type byte, a 24-bit body size, 11 header bytes, the body, then a
                // 32-bit previous-tag size that must equal 11 + size; a 22-byte audio body moves
                // the offset on by 37.
                int size = (output[offset + 1] << 16) | (output[offset + 2] << 8) | output[offset + 3];
                Assert.Equal(11 + size, (output[offset + 11 + size] << 24) | (output[offset + 12 + size] << 16) | (output[offset + 13 + size] << 8) | output[offset + 14 + size]);
                tags.Add(output.Skip(offset).Take(11 + size).ToArray());
                offset += 15 + size;
            }

            // Metadata, audio config, the frame at 0 ms, the cue point tag, then the frame at 23
            // ms; the frame at 46 ms has no successor and is not written.
            Assert.Equal(new byte[] { 18, 8, 8, 68, 8 }, tags.Select(t => t[0]));
            var metaData = new ActionMessageFormat().GetValueTypes(tags[0].Skip(11).ToArray());
            // The metadata is written by the packetizer itself and names it as the source.
            Assert.Equal("MediaProxy 4.4.12.1", ((AssociativeArray)metaData[1]).Properties["source"]);
            Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, tags[1].Skip(11));
            // Timestamp, then the adaptive stream id field: duration in ms and the stream id.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 23, 2 }, tags[2].Skip(4).Take(7));
            Assert.Equal(Concat(new byte[] { 0xAF, 0x01 }, Filled(20, 1)), tags[2].Skip(11));
            // The cue point tag carries its own 10 ms timestamp; the audio tag after it carries 23
            // ms.
            Assert.Equal(new byte[] { 0, 0, 10, 0 }, tags[3].Skip(4).Take(4));
            var cue = new ActionMessageFormat().GetValueTypes(tags[3].Skip(11).ToArray());
            Assert.Equal("track", cue[0]);
            Assert.Equal("Song", ((AssociativeArray)cue[1]).Properties["cue_title"]);
            Assert.Equal(new byte[] { 0, 0, 23, 0 }, tags[4].Skip(4).Take(4));
        }

        /// <summary>
        /// Frames an MMS packet as '$', the type letter, a 16-bit little-endian length of extension
        /// plus payload, then both.
        /// </summary>
        private static byte[] Mms(char type, byte[] extension, byte[] payload)
        {
            int length = extension.Length + payload.Length;
            return Concat(new[] { (byte)'$', (byte)type, (byte)length, (byte)(length >> 8) }, extension, payload);
        }

        /// <summary>
        /// Five fixed bytes, the send time in ms as 4 bytes and the duration as 2 bytes in
        /// BitConverter's machine byte order, then 40 fill bytes: 51 bytes in all.
        /// </summary>
        private static byte[] AsfData(uint sendTime, ushort duration, byte fill)
        {
            // Error correction (2 bytes), no length fields, property flags, send time, duration.
            return Concat(new byte[] { 0x82, 0x00, 0x00, 0x00, 0x5D }, BitConverter.GetBytes(sendTime), BitConverter.GetBytes(duration), Filled(40, fill));
        }

        [Fact]
        public void MmsSourceGivesTheAsfHeaderThenTimedDataPackets()
        {
            // Eight extension bytes, so each packet's header is 4 + 8 = 12 bytes, as asserted for
            // the first data packet.
            var extension = new byte[] { 1, 0, 0, 0, 0, 0x0C, 0x00, 0x20 };
            var header = Mms('H', extension, Filled(50, 9));
            var first = Mms('D', extension, AsfData(3000, 100, 1));
            var second = Mms('D', extension, AsfData(3100, 120, 2));

            var source = Read(ContentType.ApplicationMMS, Concat(header, first, second));

            // The 'H' packet is raised once as the video header and also comes out as the first of
            // the three frames.
            Assert.True(Assert.Single(source.VideoHeaders).IsHeader);
            Assert.Equal(3, source.Frames.Count);
            Assert.Equal(new[] { header, first, second }, source.Frames.Select(f => f.Frame));
            Assert.Equal(12, source.Frames[1].HeaderLength);
            // Decode time and duration come from the second data packet's send time 3100 and
            // duration 120.
            Assert.Equal(TimeSpan.FromMilliseconds(3100), source.Frames[2].DecodeTimestamp);
            Assert.Equal(TimeSpan.FromMilliseconds(120), source.Frames[2].Duration);
        }
    }
}
