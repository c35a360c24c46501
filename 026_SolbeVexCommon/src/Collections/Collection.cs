using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.Common.Collections
{
    /// <summary>
    /// Helpers and extensions for collections.
    /// </summary>
    public static class Collection
    {
        /// <summary>
        /// True when both are null, or both hold equal items (by Equals) in the same order.
        /// </summary>
        public static bool Equals<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            return ItemsEqual(first, second);
        }

        /// <summary>
        /// True when both are null, or both hold equal items (by Equals) in the same order.
        /// </summary>
        public static bool ItemsEqual<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }
            return first.SequenceEqual(second);
        }

        public static bool Exists<T>(IEnumerable<T> items, Predicate<T> match)
        {
            return items.Any(item => match(item));
        }

        /// <summary>
        /// The first item that matches, or the default value (null) when none does.
        /// </summary>
        public static T First<T>(IEnumerable<T> items, Predicate<T> match)
        {
            return items.FirstOrDefault(item => match(item));
        }

        public static T[] FindAll<T>(IEnumerable<T> items, Predicate<T> match)
        {
            return items.Where(item => match(item)).ToArray();
        }

        public static TOutput[] ConvertAll<T, TOutput>(IEnumerable<T> items, Converter<T, TOutput> converter)
        {
            return items.Select(item => converter(item)).ToArray();
        }

        public static T[] ToArray<T>(IEnumerable<T> items)
        {
            return items.ToArray();
        }

        /// <summary>
        /// Runs the action on each item of a snapshot of the items, so the action may change the
        /// collection.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items.ToList())
            {
                action(item);
            }
        }

        /// <summary>
        /// The items' strings joined with the separator, e.g. "a, b" for { "a", "b" } and ", ".
        /// </summary>
        public static string Concatenate<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }
    }
}
