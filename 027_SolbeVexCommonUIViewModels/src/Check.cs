using System;

namespace SolbeVex.Common.UI
{
    /// <summary>
    /// Design-by-contract checks: a condition the caller must meet.
    /// </summary>
    public static class Check
    {
        public static void Precondition(bool condition)
        {
            if (!condition)
            {
                throw new ArgumentException("Precondition failed.");
            }
        }
    }
}
