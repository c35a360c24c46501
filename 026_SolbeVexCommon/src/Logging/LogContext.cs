using System.Collections.Generic;

namespace SolbeVex.Common.Logging
{
    /// <summary>
    /// Named values (Module, Name, Station, Mount, ...) describing where log events come from.
    /// A value set here hides the parent's value of the same name; the parent is never changed.
    /// </summary>
    public class LogContext
    {
        private readonly LogContext parent;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public LogContext(LogContext parent)
        {
            this.parent = parent;
        }

        public object this[string name]
        {
            get
            {
                lock (values)
                {
                    object value;
                    if (values.TryGetValue(name, out value))
                        return value;
                }
                return parent == null ? null : parent[name];
            }
            set
            {
                lock (values)
                    values[name] = value;
            }
        }

        /// <summary>
        /// The values in effect now, the parent's first, as text.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            var result = parent == null ? new Dictionary<string, string>() : parent.ToDictionary();
            lock (values)
            {
                foreach (var pair in values)
                    result[pair.Key] = pair.Value == null ? null : pair.Value.ToString();
            }
            return result;
        }
    }
}
