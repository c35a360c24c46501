/*
 * Reads and builds the fixed ADTS header that precedes each AAC frame. Each field is read or
 * written at a bit offset directly in the header byte array through BitReaderWriter, so the
 * properties are views over those bytes rather than stored values. One constructor builds a 7-byte
 * header with no CRC; the other copies 7 or 9 bytes from received data, depending on the
 * protection bit.
 */
using System;
using SolbeVex.Common.IO;

namespace SolbeVex.MediaProxy.Format
{
   public struct AdtsHeader
   {
      /// <summary>
      /// A header with a CRC is 9 bytes, the longest form.
      /// </summary>
      public static readonly int MaxHeaderLength = 9;
      public static readonly int Samples = 1024;
      public static readonly byte[] SyncBytes = new byte[] { 0xFF, 0xF0 };
      public static readonly byte[] SyncMask = new byte[] { 0xFF, 0xF6 };

      private readonly byte[] bytes;
      private readonly int headerLength;

      /// <summary>
      /// headerLength and bytes are set first because the property setters below write into bytes,
      /// and a struct constructor cannot call them until every field is assigned.
      /// </summary>
      public AdtsHeader(MpegVersion version, AudioObjectType objectType, int sampleRate, int channels, int contentLength)
      {
         headerLength = 7;
         bytes = new byte[7];
         bytes[0] = 0xFF;
         bytes[1] = 0xF0;

         // Clears protection by writing 1 to bit 15, which matches the 7-byte length chosen above.
         Protected = false;
         Version = version;
         ObjectType = objectType;
         SampleRate = sampleRate;
         Channels = channels;
         // The frame length counts the header; for example, 300 content bytes give 307.
         FrameLength = headerLength + contentLength;
         BufferFullness = -1;
      }

      public AdtsHeader(byte[] header)
      {
         // The source must hold at least 7 bytes, or 9 when its protection bit is clear.
         headerLength = IsProtected(header) ? 9 : 7;
         bytes = new byte[headerLength];
         Buffer.BlockCopy(header, 0, bytes, 0, headerLength);
      }

      /// <summary>
      /// Returns the internal array itself, so writing to it changes this header.
      /// </summary>
      public byte[] HeaderBytes
      {
         get { return bytes; }
      }

      public int HeaderLength
      {
         get { return headerLength; }
      }

      public MpegVersion Version
      {
         get { return BitReaderWriter.ReadBits(bytes, 12, 1) == 0 ? MpegVersion.Mpeg4 : MpegVersion.Mpeg2; }
         set { BitReaderWriter.WriteBits(bytes, value == MpegVersion.Mpeg4 ? 0 : 1, 12, 1); }
      }

      public int Layer
      {
         get { return (bytes[1] & 0x06) >> 1; }
      }

      public bool Protected
      {
         // Bit 15 set means no CRC, so Protected is true only when the bit is zero.
         get { return BitReaderWriter.ReadBits(bytes, 15, 1) == 0; }
         set { BitReaderWriter.WriteBits(bytes, value ? 0 : 1, 15, 1); }
      }

      public ushort Checksum
      {
         get { return Protected ? (ushort)((bytes[7] << 8) | bytes[8]) : (ushort)0; }
      }

      public AudioObjectType ObjectType
      {
         // The 2-bit profile field is one less than the object type, hence the +1 here and -1 in
         // the setter.
         get { return (AudioObjectType)(BitReaderWriter.ReadBits(bytes, 16, 2) + 1); }
         set { BitReaderWriter.WriteBits(bytes, ((int)value - 1), 16, 2); }
      }

      public int FrequencyIndex
      {
         get { return BitReaderWriter.ReadBits(bytes, 18, 4); }
         set { BitReaderWriter.WriteBits(bytes, value, 18, 4); }
      }

      public int SampleRate
      {
         get { return Mpeg.Frequencies[FrequencyIndex]; }
         set { FrequencyIndex = Mpeg.GetFrequencyIndex(value); }
      }

      public bool Private
      {
         get { return (bytes[2] & 0x02) != 0; }
      }

      public int ChannelIndex
      {
         get { return BitReaderWriter.ReadBits(bytes, 23, 3); }
         set { BitReaderWriter.WriteBits(bytes, value, 23, 3); }
      }

      public int Channels
      {
         get { return Mpeg.Channels[ChannelIndex]; }
         set { ChannelIndex = Mpeg.GetChannelIndex(value); }
      }

      public int CopyrightFlags
      {
         get { return (bytes[3] & 0x2C) >> 2; }
      }

      public int FrameLength
      {
         // The 13-bit length spans bytes 3 to 5.
         get { return BitReaderWriter.ReadBits(bytes, 30, 13); }
         set { BitReaderWriter.WriteBits(bytes, value, 30, 13); }
      }

      public int ContentLength
      {
         get { return FrameLength - HeaderLength; }
      }

      public int BufferFullness
      {
         get { return BitReaderWriter.ReadBits(bytes, 43, 11); }
         set { BitReaderWriter.WriteBits(bytes, value, 43, 11); }
      }

      public int RawDataBlocks
      {
         // The 2-bit field holds the block count minus one.
         get { return (bytes[6] & 0x03) + 1; }
      }

      public TimeSpan Duration
      {
         // Each frame holds 1024 samples; at 44,100 Hz this gives 10,240,000,000 / 44,100 =
         // 232,199 ticks, about 23.2 ms.
         get { return TimeSpan.FromTicks((Samples * 10000000L) / SampleRate); }
      }

      #region Static Members
      private static bool IsProtected(byte[] header)
      {
         return (header[1] & 0x01) == 0;
      }
      #endregion
   }
}
