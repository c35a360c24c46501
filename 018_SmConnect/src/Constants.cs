namespace SmConnect
{
    using System;

    /// <summary>
    /// Shared settings for the library.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Maximal waiting time when acquiring any lock.
        /// </summary>
        public static TimeSpan LockTimeout = TimeSpan.FromSeconds(15);
    }
}
