using System;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// One unit of media as read from a source: Frame is the header bytes followed by the payload.
    /// Timestamps are relative to the start of the stream; Elapsed is the wall-clock time since the
    /// previous frame, set by the throttle.
    /// </summary>
    public interface IMediaFrame
    {
        int HeaderLength { get; }
        byte[] Header { get; }
        int PayloadLength { get; }
        byte[] Payload { get; }
        int FrameLength { get; }
        byte[] Frame { get; }

        TimeSpan Elapsed { get; set; }
        TimeSpan Duration { get; }
        TimeSpan DecodeTimestamp { get; set; }
        TimeSpan PresentationTimestamp { get; set; }

        int StreamId { get; set; }

        /// <summary>
        /// True for codec configuration that decoders need before the first frame.
        /// </summary>
        bool IsHeader { get; }
    }

    public interface IAudioFrame : IMediaFrame
    {
        AudioFormat AudioFormat { get; }
        int SampleRate { get; }
        int SampleSize { get; }
        int Channels { get; }
    }

    public interface IVideoFrame : IMediaFrame
    {
        VideoFrameType VideoFrameType { get; }
        VideoFormat VideoFormat { get; }
    }
}
