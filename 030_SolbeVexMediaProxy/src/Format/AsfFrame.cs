/*
 * Wraps one MMS-delivered ASF packet as both a video and an audio frame, keeping the header and
 * data in one private buffer that the getters copy out. For data packets the constructor walks the
 * ASF packet parsing header to read a millisecond send time and duration. Header packets are only
 * flagged, and their timestamps and duration stay zero.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
   public struct AsfFrame : IVideoFrame, IAudioFrame
   {
      private readonly byte[] frame;

      public AsfFrame(MmsHeader header, byte[] data)
         : this()
      {
         FrameLength = header.FrameLength;
         HeaderLength = header.HeaderLength;
         PayloadLength = FrameLength - HeaderLength;

         // data must hold at least FrameLength minus HeaderLength bytes.
         frame = new byte[FrameLength];
         Buffer.BlockCopy(header.HeaderBytes, 0, frame, 0, HeaderLength);
         Buffer.BlockCopy(data, 0, frame, HeaderLength, PayloadLength);

         IsHeader = false;
         Duration = TimeSpan.Zero;
         DecodeTimestamp = TimeSpan.Zero;

         if (header.PacketType == MmsPacketType.Header)
            IsHeader = true;
         else if (header.PacketType == MmsPacketType.Data)
         {
            // Find DataStart, skipping packet length info
            int dataStart = 0;
            // When the high bit is set, the low nibble gives the count of bytes that follow the
            // first byte, so all of them are skipped.
            if ((data[dataStart] & 0x80) != 0)
               dataStart += (data[dataStart] & 0x0F) + 1;

            // Find MediaObjectNumber length - 1, 2 or 4 bytes
            int mediaObjectNumberFlag = dataStart;
            // Three 2-bit size codes share one flags byte at shifts 1, 3 and 5. For example, a
            // first byte of 0x82 moves the start to 3; a flags value of 0x08 then adds 0, 1 and 0,
            // giving 4.
            dataStart += AsfLengthFlagHelper(data[mediaObjectNumberFlag] >> 1);

            // Find MediaObjectOffset length - 1, 2 or 4 bytes
            dataStart += AsfLengthFlagHelper(data[mediaObjectNumberFlag] >> 3);

            // Find ReplicatedFlag length - 1, 2 or 4 bytes
            dataStart += AsfLengthFlagHelper(data[mediaObjectNumberFlag] >> 5);

            // Steps past the two flag bytes themselves, which were not counted above; in the
            // example, the timestamp starts at 6 and the duration at 10.
            dataStart += 2;

            // Get the presentation timestamp - will be decode timestamp if no frame reordering
            DecodeTimestamp = TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, dataStart));
            PresentationTimestamp = DecodeTimestamp;
            dataStart += 4;

            // Get the packet play duration
            Duration = TimeSpan.FromMilliseconds(BitConverter.ToUInt16(data, dataStart));
         }
      }

      #region Private Members
      /// <summary>
      /// Maps a 2-bit size code to a byte count: 0, 1 and 2 stand for themselves and 3 means 4
      /// bytes.
      /// </summary>
      private static int AsfLengthFlagHelper(int flag)
      {
         return (flag & 0x03) != 0x03 ? flag & 0x03 : 4;
      }
      #endregion

      #region IVideoFrame Members
      public int Width
      {
         get { throw new NotImplementedException(); }
      }

      public int Height
      {
         get { throw new NotImplementedException(); }
      }

      public VideoFrameType VideoFrameType
      {
         // Every packet reports itself as an I-frame.
         get { return VideoFrameType.IFrame; }
      }

      public VideoFormat VideoFormat
      {
         get { throw new NotImplementedException(); }
      }

      public int SampleRate
      {
         get { throw new NotImplementedException(); }
      }

      public int SampleSize
      {
         get { throw new NotImplementedException(); }
      }

      public int Channels
      {
         get { throw new NotImplementedException(); }
      }
      #endregion

      #region IAudioFrame Members
      public AudioFormat AudioFormat
      {
         get { throw new NotImplementedException(); }
      }

      public int StreamId
      {
         get { throw new NotImplementedException(); }
         set { throw new NotImplementedException(); }
      }
      #endregion

      #region IMediaFrame Members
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

      public TimeSpan Elapsed { get; set; }

      public TimeSpan Duration { get; private set; }

      public TimeSpan DecodeTimestamp { get; set; }

      public TimeSpan PresentationTimestamp { get; set; }

      public bool IsHeader { get; private set; }
      #endregion
   }
}
