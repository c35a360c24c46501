namespace SolbeVex.Common.Threading {
    using System;

    public static class TimeoutValue {
        /// <summary>
        /// Minus one millisecond, which Timer.Change and WaitHandle.WaitOne treat as waiting
        /// without limit.
        /// </summary>
        public static readonly TimeSpan Infinite = TimeSpan.FromMilliseconds(-1);
    }
}
