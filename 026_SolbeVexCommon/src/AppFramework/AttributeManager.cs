/*
 * Keeps named values as strings in one dictionary and mirrors it to an XML file. The dictionary is
 * also the lock, so lookups, updates and file saves never overlap. Each save rewrites the whole
 * file from the dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.AppFramework
{
    /// <summary>
    /// The user's UI settings (window places, panel sizes...) by name, kept in an XML file:
    /// &lt;attributes&gt;&lt;attribute name="..."&gt;value&lt;/attribute&gt;...&lt;/attributes&gt;.
    /// Values are stored as invariant strings of their type converter. The file is read once at
    /// construction (a missing or unreadable file gives no attributes) and written on each
    /// SetAttribute; a failed write goes to the exception handler.
    /// </summary>
    public class AttributeManager
    {
        private readonly string path;
        private readonly ILogger logger;
        private readonly ExceptionHandler exceptionHandler;
        /// <summary>
        /// Maps each name to its invariant string; every access locks on this object.
        /// </summary>
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        public AttributeManager(string path, ILogger logger, ExceptionHandler exceptionHandler)
        {
            this.path = path;
            this.logger = logger;
            this.exceptionHandler = exceptionHandler;

            // A missing file leaves the dictionary empty and logs nothing.
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                // Elements other than attribute are skipped; any parse failure lands in the catch
                // below.
                foreach (XElement attribute in XDocument.Load(path).Root.Elements("attribute"))
                {
                    // A later element with the same name overwrites an earlier one.
                    attributes[(string)attribute.Attribute("name")] = attribute.Value;
                }
            }
            catch (Exception e)
            {
                // Entries read before the failure stay in the dictionary.
                logger.LogMessage("Cannot read the user settings {0}", LogMessageType.Warning, e, path);
            }
        }

        public bool AttributeExists(string name)
        {
            lock (attributes)
            {
                return attributes.ContainsKey(name);
            }
        }

        public T GetAttribute<T>(string name, T defaultValue)
        {
            string value;
            lock (attributes)
            {
                // Only the raw string is read under the lock; it is converted outside the lock.
                if (!attributes.TryGetValue(name, out value))
                {
                    return defaultValue;
                }
            }
            try
            {
                // For T = int, a stored "42" gives 42, while "abc" throws, is logged, and gives
                // the default.
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception e)
            {
                logger.LogMessage("User setting {0} has an invalid value '{1}'", LogMessageType.Warning, e, name, value);
                return defaultValue;
            }
        }

        public void SetAttribute<T>(string name, T value)
        {
            lock (attributes)
            {
                // The value is stored in memory first, so it stays set even if writing the file
                // fails.
                attributes[name] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
                try
                {
                    // Creates the settings folder on the first save.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writes every entry, in the dictionary's enumeration order.
                    new XDocument(new XElement("attributes",
                        attributes.Select(a => new XElement("attribute", new XAttribute("name", a.Key), a.Value)))).Save(path);
                }
                catch (Exception e)
                {
                    // Runs while the lock is still held.
                    exceptionHandler.HandleException(e);
                }
            }
        }
    }
}
