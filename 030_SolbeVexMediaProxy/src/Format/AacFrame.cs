/*
 * Wraps one ADTS-framed AAC frame as an IAudioFrame. The constructor copies the header bytes and
 * the payload into one private buffer sized by the header's frame length, and takes channels,
 * sample rate, duration and object type from the AdtsHeader. The Header, Payload and Frame getters
 * each return a new array sliced from that buffer, so changing a returned array leaves the stored
 * frame unchanged.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
   public struct AacFrame : IAudioFrame
   {
      private readonly byte[] frame;
      private readonly AudioObjectType objectType;

      public AacFrame(AdtsHeader header, byte[] data, TimeSpan presentationTimestamp)
         : this()
      {
         FrameLength = header.FrameLength;
         HeaderLength = header.HeaderLength;
         // For example, a header with FrameLength 307 and HeaderLength 7 gives 300 payload bytes,
         // and data must hold at least that many or BlockCopy throws.
         PayloadLength = FrameLength - HeaderLength;

         // Both timestamps start equal, and only their public setters can later make them differ.
         DecodeTimestamp = presentationTimestamp;
         PresentationTimestamp = presentationTimestamp;

         frame = new byte[FrameLength];
         Buffer.BlockCopy(header.HeaderBytes, 0, frame, 0, HeaderLength);
         Buffer.BlockCopy(data, 0, frame, HeaderLength, PayloadLength);

         Channels = header.Channels;
         SampleRate = header.SampleRate;
         // Fixed at 16 bits rather than read from the header.
         SampleSize = 16;
         Duration = header.Duration;
         StreamId = 0;
         objectType = header.ObjectType;
      }

      #region IAudioFrame Members
      public AudioObjectType ObjectType
      {
         get { return objectType; }
      }

      public int HeaderLength { get; private set; }

      public byte[] Header
      {
         get
         {
            byte[] header = new byte[HeaderLength];
            Buffer.BlockCopy(frame, 0, header, 0, HeaderLength);
            return header;
         }
      }

      public int PayloadLength { get; private set; }

      public byte[] Payload
      {
         get
         {
            byte[] payload = new byte[PayloadLength];
            Buffer.BlockCopy(frame, HeaderLength, payload, 0, PayloadLength);
            return payload;
         }
      }

      public int FrameLength { get; private set; }

      public byte[] Frame
      {
         get
         {
            byte[] newFrame = new byte[FrameLength];
            Buffer.BlockCopy(frame, 0, newFrame, 0, FrameLength);
            return newFrame;
         }
      }

      public int SampleRate { get; private set; }

      public int SampleSize { get; private set; }

      public int Channels { get; private set; }

      public TimeSpan Elapsed { get; set; }

      public TimeSpan Duration { get; set; }

      public TimeSpan DecodeTimestamp { get; set; }

      public TimeSpan PresentationTimestamp { get; set; }

      public int StreamId { get; set; }

      public bool IsHeader
      {
         get { return false; }
      }

      public AudioFormat AudioFormat
      {
         get { return AudioFormat.AAC; }
      }
      #endregion
   }
}
