/*
 * Splits an FLV stream into audio and video frames and gives each frame a duration taken from the
 * timestamp of the next frame of the same kind. Initialize must be called first; it resets all
 * state and skips the file header. GetNextMediaFrame then reads whole tags into a FIFO queue and
 * returns the head only once it is complete. Frames therefore come out in tag order, with the
 * newest frame of each kind held back until its successor arrives. At end of stream, the frames
 * still queued are returned one per call, complete or not, and then null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolbeVex.Common.IO.Streams;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Format.Flv
{
    public class FlvMediaReader
    {
        /// <summary>
        /// Frames in the order their tags were read; the head is returned only once it is complete.
        /// </summary>
        private readonly Queue<MediaFrameItem> mediaFrames = new Queue<MediaFrameItem>();
        /// <summary>
        /// Newest audio frame, waiting for the next audio tag to fix its duration; null after
        /// Initialize.
        /// </summary>
        private MediaFrameItem currentAudioFrame;
        /// <summary>
        /// Highest video presentation timestamp seen so far, used to detect frames that arrive with
        /// an earlier one.
        /// </summary>
        private TimeSpan currentVideoDecodeTimestamp;
        private MediaFrameItem currentVideoFrame;
        private Stream stream;

        /// <summary>
        /// Wraps a frame with a flag that is set when the next frame of the same kind has been
        /// read.
        /// </summary>
        private class MediaFrameItem
        {
            public readonly IMediaFrame MediaFrame;
            public bool IsComplete;

            public MediaFrameItem(IMediaFrame mediaFrame, bool isComplete)
            {
                MediaFrame = mediaFrame;
                IsComplete = isComplete;
            }
        }

        public string Name { get; set; }
        public ILogger Logger { get; set; }

        /// <summary>
        /// Can be called again to reuse the reader for a new stream, since it clears the queue and
        /// per-stream state. FlvHeader.Deserialize consumes 13 bytes, the header plus the first
        /// PreviousTagSize.
        /// </summary>
        public void Initialize(Stream stream)
        {
            this.stream = stream;
            currentAudioFrame = null;
            currentVideoFrame = null;
            currentVideoDecodeTimestamp = TimeSpan.Zero;
            mediaFrames.Clear();

            // Remove the FLV Header
            FlvHeader.Deserialize(this.stream);
        }

        public IMediaFrame GetNextMediaFrame()
        {
            try
            {
                MediaFrameItem mediaFrameItem;
                // Reused for the 4-byte PreviousTagSize that follows each tag.
                var buffer = new byte[4];

                while (true)
                {
                    // One loop pass reads one whole tag: the 11-byte header, DataSize bytes of
                    // payload, then the 4-byte trailer.
                    var flvTagHeader = FlvTagHeader.Deserialize(stream);
                    var tagData = new byte[flvTagHeader.DataSize];
                    stream.ReadWholeArray(tagData);

                    // PreviousTagSize bytes
                    stream.ReadWholeArray(buffer);
                    uint previousTagSize = SolbeVex.Common.Utilities.ConvertFromBigEndian(buffer);

                    // The expected trailer is the header size plus the payload size; a 100-byte
                    // payload should give 111. A mismatch is only logged, because the next tag is
                    // located by DataSize, not by the trailer.
                    uint calculatedPreviousTagSize = flvTagHeader.Size + flvTagHeader.DataSize;
                    if (previousTagSize != calculatedPreviousTagSize)
                    {
                        Logger.LogMessage("FlvMediaReader: {0} Invalid PreviousTagSize. Expected {1}, Received {2}", LogMessageType.Warning, Name, calculatedPreviousTagSize, previousTagSize);
                    }

                    switch (flvTagHeader.TagType)
                    {
                        case FlvTagType.Video:
                            {
                                var duration = TimeSpan.Zero;
                                if (currentVideoFrame != null)
                                {
                                    // The previous frame's duration is this tag's timestamp minus
                                    // its decode timestamp, so 1040 − 1000 gives 40 ms. A negative
                                    // gap or one over 1000 ms is logged and leaves that frame's
                                    // Duration unchanged. Either way the previous frame is marked
                                    // complete.
                                    var durationInMilliseconds = (int)(flvTagHeader.Timestamp - currentVideoFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    if (durationInMilliseconds < 0)
                                    {
                                        Logger.LogMessage("FlvMediaReader: {0} Video Packet TimeStamp out of sequence ({1},{2})", LogMessageType.Warning, Name, flvTagHeader.Timestamp, currentVideoFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    }
                                    else if (durationInMilliseconds > 1000) // Ignore discontinuities larger than 1 second
                                    {
                                        Logger.LogMessage("FlvMediaReader: {0} Video Packet TimeStamp difference too large ({1},{2})", LogMessageType.Warning, Name, flvTagHeader.Timestamp, currentVideoFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    }
                                    else
                                    {
                                        ((FlvVideoFrame)currentVideoFrame.MediaFrame).Duration = TimeSpan.FromMilliseconds(durationInMilliseconds);
                                    }
                                    currentVideoFrame.IsComplete = true;
                                    // The previous frame's duration becomes the new frame's
                                    // starting duration. The first video frame after Initialize
                                    // starts with zero.
                                    duration = currentVideoFrame.MediaFrame.Duration;
                                }

                                var frame = new FlvVideoFrame(tagData, duration, flvTagHeader.Timestamp, flvTagHeader.StreamId);
                                currentVideoFrame = new MediaFrameItem(frame, false);

                                // If presentation timestamps arrive as 0, 80, 40, the frame at 40
                                // is marked a B-frame and the maximum stays 80. An equal timestamp
                                // changes nothing.
                                if (currentVideoDecodeTimestamp > frame.PresentationTimestamp)
                                    frame.VideoFrameType = VideoFrameType.BFrame;
                                else if (currentVideoDecodeTimestamp < frame.PresentationTimestamp)
                                    currentVideoDecodeTimestamp = frame.PresentationTimestamp;
                                
                                mediaFrames.Enqueue(currentVideoFrame);
                            }
                            break;
                        case FlvTagType.Audio:
                            {
                                var duration = TimeSpan.Zero;
                                if (currentAudioFrame != null)
                                {
                                    var durationInMilliseconds = (int)(flvTagHeader.Timestamp - currentAudioFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    if (durationInMilliseconds < 0)
                                    {
                                        Logger.LogMessage("FlvMediaReader: {0} Audio Packet TimeStamp out of sequence ({1},{2})", LogMessageType.Warning, Name,flvTagHeader.Timestamp, currentAudioFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    }
                                    else if (durationInMilliseconds > 1000) // Ignore discontinuities larger than 1 second
                                    {
                                        Logger.LogMessage("FlvMediaReader: {0} Audio Packet TimeStamp difference too large ({1},{2})", LogMessageType.Warning, Name,flvTagHeader.Timestamp, currentAudioFrame.MediaFrame.DecodeTimestamp.TotalMilliseconds);
                                    }
                                    else
                                    {
                                        ((FlvAudioFrame)currentAudioFrame.MediaFrame).Duration = TimeSpan.FromMilliseconds(durationInMilliseconds);
                                    }
                                    currentAudioFrame.IsComplete = true;
                                    duration = currentAudioFrame.MediaFrame.Duration;
                                }
                                // Audio follows the same duration rules as video but is never
                                // marked as a B-frame.
                                var frame = new FlvAudioFrame(tagData, duration, flvTagHeader.Timestamp, flvTagHeader.StreamId);
                                currentAudioFrame = new MediaFrameItem(frame, false);
                                mediaFrames.Enqueue(currentAudioFrame);
                            }
                            break;
                        // The payloads of both metadata tag types are read and discarded; no frame
                        // is queued for them.
                        case FlvTagType.Meta:
                            break;
                        case FlvTagType.MetaCached:
                            break;
                    }

                    // Keeps reading while the queue is empty or its head is incomplete. For
                    // example, after video V1 and then audio A1, V1 is still at the head, so
                    // reading continues until the next video tag completes V1.
                    if (mediaFrames.Count > 0)
                    {
                        mediaFrameItem = mediaFrames.Peek();
                        if (mediaFrameItem.IsComplete)
                        {
                            break;
                        }
                    }
                }

                // Removes the head just peeked, which is the frame being returned.
                mediaFrames.Dequeue();
                return mediaFrameItem.MediaFrame;
            }
            catch (EndOfStreamException)
            {
                // When a read hits end of stream, the remaining queued frames are returned one per
                // call, even if incomplete, and null once the queue is empty. A tag cut off by the
                // end of stream yields no frame, and other exceptions propagate.
                return mediaFrames.Count > 0 ? mediaFrames.Dequeue().MediaFrame : null;
            }
        }
    }
}
