using System;
namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data
{
    /// <summary>
    /// Provides arguments for mount state related events raised by a supplier AddIn.
    /// </summary>
    [Serializable()]
    public class MountsStateEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MountsStateEventArgs"/> class.
        /// </summary>
        /// <param name="numberOfStreamingMounts">The number of streaming mounts at the time the object was created.</param>
        /// <param name="totalNumberOfMounts">The total number of mounts at the time the object was created.</param>
        public MountsStateEventArgs(int numberOfStreamingMounts, int totalNumberOfMounts)
        {
            // Neither count is checked for range. Nothing here forces the streaming count to stay
            // at or below the total, or keeps either count from going negative. For example, the
            // pair (3, 5) means three of five mounts are streaming.
            NumberOfStreamingMounts = numberOfStreamingMounts;
            TotalNumberOfMounts = totalNumberOfMounts;
        }

        /// <summary>
        /// Gets the number of streaming mounts at the time the object was created.
        /// </summary>
        public int NumberOfStreamingMounts { get; private set; }

        /// <summary>
        /// Gets the total number of mounts at the time the object was created.
        /// </summary>
        public int TotalNumberOfMounts { get; private set; }
    }
}
