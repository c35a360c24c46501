/*
 * Base for every FLV element that can report its byte size and write itself to a stream.
 * ValidateStream is the common check that Serialize implementations call first. The two
 * byte-swapping helpers turn host values into the most-significant-first order that FLV fields
 * use.
 */
using System;
using System.IO;

namespace MediaCore.Multiplexer.Flv.Base
{
    public abstract class FlvBase
    {
        #region Public properties
        public abstract uint Size { get; }
        #endregion

        #region Public methods
        public abstract void Serialize(Stream stream, FlvSerializationContext context);
        #endregion

        #region Protected methods
        protected void ValidateStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (!stream.CanWrite)
            {
                throw new ArgumentException("The provided stream is readonly.");
            }
        }

        /// <summary>
        /// Swaps the two bytes whatever the host's byte order; for example, 0x1234 becomes 0x3412.
        /// </summary>
        protected ushort ConvertToBigEndian(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        /// <summary>
        /// Reverses all four bytes, so 0x0A0B0C0D becomes 0x0D0C0B0A. The additions never carry
        /// because the masked parts do not overlap.
        /// </summary>
        protected uint ConvertToBigEndian(uint value)
        {
            return ((value & 0x000000ff) << 24) + 
                   ((value & 0x0000ff00) << 8) +
                   ((value & 0x00ff0000) >> 8) + 
                   ((value & 0xff000000) >> 24);
        }
        #endregion
    }
}
