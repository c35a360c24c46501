/*
 * Reports mount counts as serializable event data for the add-in's MountsStateHasChanged event.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;
    
    [Serializable]
    public class MountsStateEventArgs : EventArgs
    {
        public MountsStateEventArgs(int numberOfStreamingMounts, int totalNumberOfMounts)
        {
            this.NumberOfStreamingMounts = numberOfStreamingMounts;
            // Both counts are stored exactly as given; for example, 3 and 10 read as three
            // streaming mounts out of ten in total.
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
