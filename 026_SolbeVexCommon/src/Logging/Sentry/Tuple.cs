/*
 * Minimal mutable tuples: the pair extends the single and inherits Item1, and both items have
 * public setters, which TryUtils.Catch uses to clear the exception.
 */
using System;

namespace SolbeVex.Common.Logging.Sentry {
    public class Tuple<T1> {
        public T1 Item1 { get; set; }

        public Tuple(T1 item1) {
            Item1 = item1;
        }
    }

    public class Tuple<T1, T2> : Tuple<T1> {
        public static Tuple<T1, T2> Create(T1 item1, T2 item2) {
            return new Tuple<T1, T2>(item1, item2);
        }

        public T2 Item2 { get; set; }

        public Tuple(T1 item1, T2 item2)
            : base(item1) {
            Item2 = item2;
        }
    }
}
