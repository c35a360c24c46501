namespace SolbeVex.Component.Server.AddIn.HostViews.Data
{
    using System;

    [Serializable]
    public class MountsStateEventArgs : EventArgs
    {
        /// <summary>
        /// Example: 2 of 5 mounts streaming gives (2, 5); the streaming count comes first.
        /// </summary>
        public MountsStateEventArgs(int numberOfStreamingMounts, int totalNumberOfMounts)
        {
            this.NumberOfStreamingMounts = numberOfStreamingMounts;
            this.TotalNumberOfMounts = totalNumberOfMounts;
        }

        public int NumberOfStreamingMounts
        {
            get;
            private set;
        }

        public int TotalNumberOfMounts
        {
            get;
            private set;
        }
    }
}
