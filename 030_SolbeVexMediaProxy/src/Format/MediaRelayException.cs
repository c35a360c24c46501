/*
 * Exception type carrying only a message, with no extra data.
 */
using System;

namespace SolbeVex.MediaProxy.Format
{
    public class MediaRelayException : Exception
    {
        public MediaRelayException(string message)
            : base(message)
        {
        }
    }
}
