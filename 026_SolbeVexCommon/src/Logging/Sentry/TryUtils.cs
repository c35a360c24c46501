/*
 * Chains error handling as values. TryDo runs an action and stores any exception beside the source
 * in a mutable Tuple. Each Catch runs its handler when that exception matches its type, then
 * clears it, and ThrowUncaught throws whatever is left or returns the source.
 */
using System;

namespace SolbeVex.Common.Logging.Sentry
{
    public static class TryUtils
    {
        public static Tuple<TSource, Exception> TryDo<TSource>(this TSource source, Action<TSource> action) where TSource : class
        {
            try
            {
                action(source);
                return new Tuple<TSource, Exception>(source, null);
            }
            catch (Exception ex)
            {
                return new Tuple<TSource, Exception>(source, ex);
            }
        }


        public static Tuple<TSource, Exception> Catch<TSource, TException>(this Tuple<TSource, Exception> source,
                                                                           Action<TSource, TException> handler) where TException : Exception
        {

            if (source.Item2 is TException)
            {
                handler(source.Item1, source.Item2 as TException);
                // Clearing Item2 keeps later Catch calls and ThrowUncaught from handling the same
                // exception again.
                source.Item2 = null;
            }

            return source;
        }


        public static TSource ThrowUncaught<TSource>(this Tuple<TSource, Exception> source)
        {
            if (source.Item2 != null)
                throw source.Item2;

            return source.Item1;
        }

    }
}
