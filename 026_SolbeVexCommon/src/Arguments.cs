using System;
using System.Collections.Generic;

namespace SolbeVex.Common
{
    /// <summary>
    /// A command line of named arguments, each "-name" followed by its values up to the next
    /// "-name": "-update a b c" gives update = [a, b, c]. Names ignore case; words before the
    /// first name are ignored.
    /// </summary>
    public class Arguments
    {
        private readonly Dictionary<string, List<string>> arguments = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Arguments(string[] args)
        {
            List<string> values = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    values = new List<string>();
                    arguments[arg.Substring(1)] = values;
                }
                else if (values != null)
                {
                    values.Add(arg);
                }
            }
        }

        public bool ArgumentExists(string name)
        {
            return arguments.ContainsKey(name);
        }

        /// <summary>
        /// The first value of the argument; throws when the argument or the value is missing.
        /// </summary>
        public string GetArgumentValue(string name)
        {
            return GetArgumentValue(name, 0);
        }

        /// <summary>
        /// The value at the index; throws when the argument or the value is missing.
        /// </summary>
        public string GetArgumentValue(string name, int index)
        {
            List<string> values;
            if (!arguments.TryGetValue(name, out values) || index >= values.Count)
            {
                throw new ArgumentException(string.Format("Argument -{0} has no value {1}", name, index), "name");
            }
            return values[index];
        }

        /// <summary>
        /// The first value of the argument, or the default when the argument or its value is
        /// missing.
        /// </summary>
        public string GetArgumentValueOrDefault(string name, string defaultValue)
        {
            List<string> values;
            return arguments.TryGetValue(name, out values) && values.Count > 0 ? values[0] : defaultValue;
        }
    }
}
