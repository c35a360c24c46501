using System.Collections.Generic;
using System.ServiceModel;

namespace SolbeVex.Common.Wcf
{
    /// <summary>
    /// Tells callback channels apart by their session: each session has one callback. Mono hands
    /// out a new callback channel object for every call of a session, and its channels answer
    /// Equals with false even for themselves, so a dictionary of them needs this comparer to find
    /// a client's callback again.
    /// </summary>
    public class CallbackChannelComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            return ((IContextChannel)x).SessionId == ((IContextChannel)y).SessionId;
        }

        public int GetHashCode(T obj)
        {
            return ((IContextChannel)obj).SessionId.GetHashCode();
        }
    }
}
