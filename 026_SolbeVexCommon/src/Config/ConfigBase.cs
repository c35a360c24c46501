/*
 * Base for configuration objects: it tags the logger with the concrete type's name, then turns
 * collection change events into one log line per added or removed item plus one property-change
 * notification. OnLoggingCollectionChanged has the shape of a CollectionChanged handler, with an
 * extra argument naming the property the collection backs.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;

namespace SolbeVex.Common.Config
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public abstract class ConfigBase : PropertyChangedNotifier
    {
        protected ConfigBase(ILogger logger)
        {
            Logger = logger;
            // The logger is used at once, so it must not be null; every later message carries the
            // runtime type name, which tells derived configs apart.
            Logger.Context["Module"] = GetType().Name;
        }

        protected void OnLoggingCollectionChanged(object sender, NotifyCollectionChangedEventArgs e, string property)
        {
            // Move only reorders items, so nothing is logged and no property change is raised.
            if (e.Action == NotifyCollectionChangedAction.Move)
                return;

            // Replace matches both branches, so old items are logged as removed and new ones as
            // added; Reset matches neither and only raises the property change.
            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
                foreach (object item in e.OldItems)
                    Log("Removing", item, property);
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (object item in e.NewItems ?? new object[] { })
                    Log("Adding", item, property);
            }

            // Raised once per event after all items are logged, for every action except Move.
            RaisePropertyChanged(property);
        }

        private void Log(string action, object item, string property)
        {
            // For example: "<config ToString()>: Adding item to/from Servers".
            Logger.LogMessage(String.Format("{0}: {1} {2} to/from {3}", ToString(), action, item, property), LogMessageType.Information);
        }

        public ILogger Logger { get; set; }
    }
}
