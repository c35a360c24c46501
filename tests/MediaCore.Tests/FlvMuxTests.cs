/*
 * Tests DirectShowFlvMux by feeding it DirectShow media types and pinned packets the way the mux
 * filter does, then parsing the bytes it wrote to a MemoryStream. FlvReader checks the FLV framing
 * and splits the output into tags, and its AMF0 decoder reads the script tags. The first test
 * checks the tag order, metadata, sequence headers and frame payloads. The second checks which
 * media types are refused and that packets are refused before Start or for an unknown stream
 * index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DirectShowLib;
using DirectShowLib.StandIn;
using MediaCore.Filters.Custom;
using MediaCore.Interop;
using MediaCore.Multiplexer.Flv;
using SolbeVex.Common.IO.Streams;
using Xunit;

namespace MediaCore.Tests
{
    /// <summary>
    /// DirectShowFlvMux fed as the mux filter feeds it; its output is read back by a minimal FLV
    /// and AMF0 reader (FlvReader below).
    /// </summary>
    public class FlvMuxTests
    {
        /// <summary>
        /// Codec data carried after each format block; the test expects it back byte for byte
        /// inside the sequence headers.
        /// </summary>
        private static readonly byte[] aacConfig = { 0x12, 0x10 };
        private static readonly byte[] avcConfig = { 0x01, 0x42, 0xC0, 0x1E, 0xFF };

        [Fact]
        public void WritesHeaderMetadataSequenceHeadersAndATagPerPacket()
        {
            var output = new MemoryStream();
            var mux = new DirectShowFlvMux();
            mux.AddMetaData("encoder", "media encoder 4.4.9.1");
            // A non-ASCII key and value check that AMF0 strings round-trip as UTF-8 with a
            // byte-length prefix.
            mux.AddMetaData("título", "sí");
            mux.SetStreamId(0, 7);
            Assert.Equal(0, mux.AddInputStream(0, Audio(0xFF, aacConfig)));
            Assert.Equal(0, mux.AddInputStream(1, Audio(0x55, null)));
            Assert.Equal(0, mux.AddInputStream(2, Video("avc1", avcConfig)));
            Assert.Equal(0, mux.AddInputStream(3, Video("FLV4", null)));
            mux.AddOutputStream(new ManagedStreamWrapper(output));
            Assert.Equal(0, mux.Start());

            // Times are in 100 ns units, so this first packet at 50000000 is 5 s and becomes FLV
            // time 0; the later tags are measured from it.
            Assert.Equal(0, Stream(mux, 0, 50000000, 50230000, true, 1, 2, 3));
            Assert.Equal(0, Stream(mux, 1, 50230000, 50490000, true, 4, 5));
            Assert.Equal(0, Stream(mux, 2, 50400000, 50800000, true, 6));
            Assert.Equal(0, Stream(mux, 3, 50800000, 51200000, false, 8, 9));
            mux.StreamInaudibleMetadata(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));

            // Eight tags in all: script (18), audio (8) and video (9). Only the inputs that have
            // codec data (streams 0 and 2) get a sequence header; streams 1 and 3 get only their
            // frames.
            var tags = FlvReader.Read(output.ToArray(), true, true);
            Assert.Equal(new[] { 18, 8, 9, 8, 8, 9, 9, 18 }, tags.Select(t => t.Type));

            var metaData = FlvReader.Amf0(tags[0].Data);
            Assert.Equal("onMetaData", metaData[0]);
            var properties = (Dictionary<string, object>)metaData[1];
            Assert.Equal("media encoder 4.4.9.1", properties["encoder"]);
            Assert.Equal("sí", properties["título"]);
            // In FLV, codec id 10 is AAC and 7 is AVC.
            Assert.Equal(10.0, properties["audiocodecid"]);
            Assert.Equal(7.0, properties["videocodecid"]);
            // Both audio inputs are built with two channels.
            Assert.Equal(true, properties["stereo"]);

            // Sequence headers: AAC config after 0xAF 0x00, AVC config after 0x17 0x00 and a zero
            // composition time; the AAC stream carries the id SetStreamId gave it.
            Assert.Equal(new byte[] { 0xAF, 0x00 }.Concat(aacConfig), tags[1].Data);
            Assert.Equal(7, tags[1].StreamId);
            Assert.Equal(new byte[] { 0x17, 0x00, 0, 0, 0 }.Concat(avcConfig), tags[2].Data);

            // Frames: times in ms from the first packet, the codec's flags, then the payload.
            Assert.Equal(new byte[] { 0xAF, 0x01, 1, 2, 3 }, tags[3].Data);
            Assert.Equal(0u, tags[3].Timestamp);
            Assert.Equal(new byte[] { 0x2F, 4, 5 }, tags[4].Data);
            // (50230000 - 50000000) / 10000 = 23 ms from the first packet.
            Assert.Equal(23u, tags[4].Timestamp);
            Assert.Equal(1, tags[4].StreamId);
            Assert.Equal(new byte[] { 0x17, 0x01, 0, 0, 0, 6 }, tags[5].Data);
            // (50400000 - 50000000) / 10000 = 40 ms.
            Assert.Equal(40u, tags[5].Timestamp);
            // The FLV4 packet was sent with syncPoint false, and its flag byte differs in the high
            // nibble from the AVC keyframe's 0x17.
            Assert.Equal(new byte[] { 0x24, 0x00, 8, 9 }, tags[6].Data);

            var inaudible = FlvReader.Amf0(tags[7].Data);
            Assert.Equal("onInaudible", inaudible[0]);
            // The 1 s and 3 s TimeSpans come back as milliseconds.
            Assert.Equal(1000.0, ((Dictionary<string, object>)inaudible[1])["start"]);
            Assert.Equal(3000.0, ((Dictionary<string, object>)inaudible[1])["end"]);
        }

        [Fact]
        public void RefusesStreamsFlvCannotCarryAndPacketsBeforeStart()
        {
            var mux = new DirectShowFlvMux();
            // PCM audio and YV12 video have no FLV codec, so CheckInputType gives a negative
            // result for them.
            Assert.True(mux.CheckInputType(MediaTypeBuilder.Pcm(44100, 2, 16)) < 0);
            Assert.True(mux.CheckInputType(Video("YV12", null)) < 0);
            Assert.Equal(0, mux.CheckInputType(Audio(0xFF, aacConfig)));

            // H.264 in an MPEG-2 video format block without a sequence header (its last 4 bytes).
            var avc = MediaTypeBuilder.Create(MediaType.Video, MediaTypeBuilder.FourCC("avc1"), FormatType.Mpeg2Video, new MPEG2VideoInfo());
            avc.formatSize -= 4;
            try
            {
                Assert.Equal(0, mux.CheckInputType(avc));
                Assert.Empty(MediaTypeHelper.GetVideoFormat(avc).ExtraData);
            }
            finally
            {
                DsUtils.FreeAMMediaType(avc);
            }

            var output = new MemoryStream();
            mux.AddInputStream(0, Audio(0x55, null));
            mux.AddOutputStream(new ManagedStreamWrapper(output));
            // Before Start a packet is refused and nothing at all, not even the FLV header,
            // reaches the output.
            Assert.True(Stream(mux, 0, 0, 10, true, 1) < 0);
            Assert.Equal(0, output.Length);

            mux.Start();
            // Index 5 was never added as an input, so the packet is refused.
            Assert.True(Stream(mux, 5, 0, 10, true, 1) < 0);
            // Only the header and the metadata tag are written, and the flags byte shows audio
            // alone, since only an audio input was added.
            Assert.Equal(new[] { 18 }, FlvReader.Read(output.ToArray(), true, false).Select(t => t.Type));
        }

        private static int Stream(DirectShowFlvMux mux, int index, long start, long end, bool syncPoint, params byte[] data)
        {
            // Pinned so the address handed to StreamPacket stays valid while the mux reads from
            // it; the finally block unpins it even when the call throws.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return mux.StreamPacket(new AMMuxInterPacket
                {
                    StreamIndex = index,
                    StartTime = start,
                    EndTime = end,
                    SyncPoint = syncPoint,
                    Data = handle.AddrOfPinnedObject(),
                    DataLength = data.Length
                });
            }
            finally
            {
                handle.Free();
            }
        }

        private static AMMediaType Audio(int formatTag, byte[] codecData)
        {
            // cbSize matches the length of the codec data appended after the WaveFormatEx, or is 0
            // when there is none.
            var format = new WaveFormatEx { wFormatTag = (short)formatTag, nChannels = 2, nSamplesPerSec = 44100, nAvgBytesPerSec = 16000, nBlockAlign = 1, cbSize = (short)(codecData == null ? 0 : codecData.Length) };
            return MediaTypeBuilder.Create(MediaType.Audio, Guid.Empty, FormatType.WaveEx, format, codecData);
        }

        private static AMMediaType Video(string fourCC, byte[] codecData)
        {
            // 400000 units of 100 ns is 40 ms a frame, which is 25 frames a second.
            var format = new VideoInfoHeader { AvgTimePerFrame = 400000, BmiHeader = new BitmapInfoHeader { Width = 320, Height = 240 } };
            return MediaTypeBuilder.Create(MediaType.Video, MediaTypeBuilder.FourCC(fourCC), FormatType.VideoInfo, format, codecData);
        }
    }

    /// <summary>A minimal FLV reader: checks the framing and gives the tags.</summary>
    internal static class FlvReader
    {
        public class Tag
        {
            public int Type;
            public uint Timestamp;
            public int StreamId;
            public byte[] Data;
        }

        public static List<Tag> Read(byte[] flv, bool audio, bool video)
        {
            Assert.Equal("FLV", Encoding.ASCII.GetString(flv, 0, 3));
            Assert.Equal(1, flv[3]);
            // The flags byte has 4 for audio and 1 for video. It is followed by the header size 9
            // and a zero previous-tag size, so the first tag starts at byte 13.
            Assert.Equal((audio ? 4 : 0) | (video ? 1 : 0), flv[4]);
            Assert.Equal(9u, BigEndian(flv, 5, 4));
            Assert.Equal(0u, BigEndian(flv, 9, 4));

            var tags = new List<Tag>();
            var position = 13;
            while (position < flv.Length)
            {
                // Each tag has an 11-byte header: type, a 3-byte data size, a 3-byte time, a high
                // time byte and a 3-byte stream id, of which only the last byte is read.
                var size = (int)BigEndian(flv, position + 1, 3);
                tags.Add(new Tag
                {
                    Type = flv[position],
                    Timestamp = BigEndian(flv, position + 4, 3) | (uint)flv[position + 7] << 24,
                    StreamId = flv[position + 10],
                    Data = flv.Skip(position + 11).Take(size).ToArray()
                });
                // The 4 bytes after each tag must hold its full size, 11 + data, so each step
                // moves 15 + size bytes.
                Assert.Equal((uint)(11 + size), BigEndian(flv, position + 11 + size, 4));
                position += 15 + size;
            }

            // Ending exactly at the buffer's length means no truncated or extra bytes trail the
            // last tag.
            Assert.Equal(flv.Length, position);
            return tags;
        }

        /// <summary>The AMF0 values of a script tag (numbers, booleans, strings, objects, ECMA arrays).</summary>
        public static List<object> Amf0(byte[] data)
        {
            var values = new List<object>();
            var position = 0;
            while (position < data.Length)
            {
                values.Add(ReadValue(data, ref position));
            }

            return values;
        }

        private static object ReadValue(byte[] data, ref int position)
        {
            var marker = data[position++];
            switch (marker)
            {
                case 0x00:
                    // AMF0 numbers are big-endian doubles, so the 8 bytes are reversed before
                    // BitConverter reads them.
                    var number = BitConverter.ToDouble(data.Skip(position).Take(8).Reverse().ToArray(), 0);
                    position += 8;
                    return number;
                case 0x01:
                    return data[position++] != 0;
                case 0x02:
                    return ReadString(data, ref position);
                case 0x03:
                case 0x08:
                    if (marker == 0x08)
                    {
                        // An ECMA array starts with a 4-byte count; it is skipped because the
                        // properties are read until the end marker.
                        position += 4;
                    }

                    var properties = new Dictionary<string, object>();
                    string key;
                    // Properties end at an empty key, which must be followed by the object-end
                    // marker 0x09.
                    while ((key = ReadString(data, ref position)).Length > 0)
                    {
                        properties[key] = ReadValue(data, ref position);
                    }

                    Assert.Equal(0x09, data[position++]);
                    return properties;
                default:
                    throw new InvalidDataException("AMF0 marker " + marker);
            }
        }

        private static string ReadString(byte[] data, ref int position)
        {
            var length = (int)BigEndian(data, position, 2);
            var text = Encoding.UTF8.GetString(data, position + 2, length);
            position += 2 + length;
            return text;
        }

        private static uint BigEndian(byte[] data, int offset, int count)
        {
            uint value = 0;
            for (var i = 0; i < count; i++)
            {
                value = value << 8 | data[offset + i];
            }

            return value;
        }
    }
}
