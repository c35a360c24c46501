using System.Collections;
using System.Collections.Generic;

namespace SolbeVex.Common.Collections
{
    /// <summary>
    /// Key/value pairs kept in the order they were added, such as the fields of a header or
    /// the properties of an AMF object. A key may be added more than once; the indexer gives
    /// the value first added under a key, or the default value (null) when the key is absent.
    /// </summary>
    public class KeyValueQueue<T> : IEnumerable<KeyValuePair<string, T>>
    {
        private readonly List<KeyValuePair<string, T>> items = new List<KeyValuePair<string, T>>();

        public int Count
        {
            get { return items.Count; }
        }

        public T this[string key]
        {
            get
            {
                foreach (var item in items)
                {
                    if (item.Key == key)
                    {
                        return item.Value;
                    }
                }
                return default(T);
            }
        }

        public void Add(string key, T value)
        {
            items.Add(new KeyValuePair<string, T>(key, value));
        }

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
