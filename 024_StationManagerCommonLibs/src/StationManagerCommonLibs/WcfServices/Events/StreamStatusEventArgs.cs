/*
 * Carries the mount counts from a server stream-status callback. ComponentClientService also
 * raises it with -1 for both counts after Shutdown.
 */
using System;

namespace StationManagerCommonLibs.WcfServices.Events
{
    public class StreamStatusEventArgs : EventArgs
    {
        #region Constructors

        public StreamStatusEventArgs(int totalMounts, int streamingMounts)
        {
            TotalMounts = totalMounts;
            StreamingMounts = streamingMounts;
        }

        #endregion

        #region Properties

        public int TotalMounts { get; private set; }
        public int StreamingMounts { get; private set; }

        #endregion
    }
}
