/*
 * Holds the offset subtracted from each packet's decode start time when tag headers are written.
 */
using System;

namespace MediaCore.Multiplexer.Flv.Base
{
    public class FlvSerializationContext
    {
        #region Public properties
        public TimeSpan DecodeTimestampOffset { get; set; }
        #endregion
    }
}
