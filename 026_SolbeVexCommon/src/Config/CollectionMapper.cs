using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.Common.Config
{
    /// <summary>
    /// Merges a list of deserialized items (TNew) into a live collection of config items (TItem).
    /// Items are paired by the match function; apply copies a new item's values onto its pair.
    /// </summary>
    public class CollectionMapper<TItem, TNew>
    {
        private readonly Func<TItem, TNew, bool> match;
        private readonly Action<TItem, TNew> apply;

        public CollectionMapper(Func<TItem, TNew, bool> match, Action<TItem, TNew> apply)
        {
            this.match = match;
            this.apply = apply;
            DeleteElement = (collection, item) => collection.Remove(item);
        }

        /// <summary>
        /// Makes the item for a new entry that has no pair; when null, such entries are skipped.
        /// </summary>
        public Func<TItem> CreateElement { get; set; }

        /// <summary>
        /// Called for each item that has no pair in the new list; removes it by default.
        /// </summary>
        public Action<ICollection<TItem>, TItem> DeleteElement { get; set; }

        /// <summary>
        /// Deletes, through DeleteElement, the items that no new entry matches. A missing list
        /// counts as empty.
        /// </summary>
        public void Intersect(ICollection<TItem> items, IEnumerable<TNew> newItems)
        {
            var news = (newItems ?? Enumerable.Empty<TNew>()).ToList();
            foreach (var item in items.Where(i => !news.Any(n => match(i, n))).ToList())
            {
                DeleteElement(items, item);
            }
        }

        /// <summary>
        /// Applies each new entry to its matching item, or to a new item from CreateElement that
        /// is then added.
        /// </summary>
        public void Union(ICollection<TItem> items, IEnumerable<TNew> newItems)
        {
            foreach (var newItem in newItems ?? Enumerable.Empty<TNew>())
            {
                var found = items.Where(i => match(i, newItem)).ToList();
                if (found.Count > 0)
                {
                    apply(found[0], newItem);
                    continue;
                }

                if (CreateElement == null)
                {
                    continue;
                }

                var item = CreateElement();
                apply(item, newItem);
                items.Add(item);
            }
        }
    }
}
