using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SolbeVex.Common.Observer
{
    /// <summary>
    /// Routes the property changes of the registered sources to one handler per property name.
    /// Every property a source raises should be either handled or ignored; any other name is
    /// traced as a warning naming the owner. A null or empty name (all properties changed)
    /// runs every handler. With Async set, handlers run on the thread pool instead of the
    /// thread that raised the change.
    /// </summary>
    public class PropertyChangedListener<T> where T : class, INotifyPropertyChanged
    {
        private readonly object owner;
        private readonly Dictionary<string, PropertyChangedEventHandler> handlers = new Dictionary<string, PropertyChangedEventHandler>();
        private readonly HashSet<string> ignored = new HashSet<string>();
        private readonly List<T> sources = new List<T>();

        public PropertyChangedListener(object owner)
        {
            this.owner = owner;
        }

        public bool Async { get; set; }

        public void Handle(string propertyName, PropertyChangedEventHandler handler)
        {
            lock (handlers)
            {
                PropertyChangedEventHandler existing;
                handlers.TryGetValue(propertyName, out existing);
                handlers[propertyName] = existing + handler;
            }
        }

        public void Ignore(string propertyName)
        {
            lock (handlers)
            {
                ignored.Add(propertyName);
            }
        }

        public void Register(T source)
        {
            lock (sources)
            {
                sources.Add(source);
            }
            source.PropertyChanged += OnPropertyChanged;
        }

        public virtual void Unregister()
        {
            T[] registered;
            lock (sources)
            {
                registered = sources.ToArray();
                sources.Clear();
            }
            foreach (T source in registered)
            {
                source.PropertyChanged -= OnPropertyChanged;
            }
        }

        protected void Unregister(T source)
        {
            lock (sources)
            {
                sources.Remove(source);
            }
            source.PropertyChanged -= OnPropertyChanged;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler;
            lock (handlers)
            {
                if (string.IsNullOrEmpty(e.PropertyName))
                {
                    handler = handlers.Values.Aggregate<PropertyChangedEventHandler, PropertyChangedEventHandler>(null, (all, h) => all + h);
                }
                else if (!handlers.TryGetValue(e.PropertyName, out handler) && !ignored.Contains(e.PropertyName))
                {
                    Trace.TraceWarning("{0}: unhandled change of {1}.{2}", owner, sender, e.PropertyName);
                }
            }

            if (handler == null)
            {
                return;
            }

            if (Async)
            {
                ThreadPool.QueueUserWorkItem(o => handler(sender, e));
            }
            else
            {
                handler(sender, e);
            }
        }
    }

    /// <summary>
    /// A PropertyChangedListener over the items of a collection: items added to the collection
    /// later are registered and removed ones unregistered, when it raises CollectionChanged.
    /// Handlers get the item that changed as sender.
    /// </summary>
    public class PropertyChangedCollectionListener<T> : PropertyChangedListener<T> where T : class, INotifyPropertyChanged
    {
        private IEnumerable<T> collection;

        public PropertyChangedCollectionListener(object owner) : base(owner)
        {
        }

        public void Register(IEnumerable<T> items)
        {
            collection = items;
            var notifier = items as INotifyCollectionChanged;
            if (notifier != null)
            {
                notifier.CollectionChanged += OnCollectionChanged;
            }
            foreach (T item in items.ToList())
            {
                Register(item);
            }
        }

        public override void Unregister()
        {
            var notifier = collection as INotifyCollectionChanged;
            if (notifier != null)
            {
                notifier.CollectionChanged -= OnCollectionChanged;
            }
            collection = null;
            base.Unregister();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                base.Unregister();
                foreach (T item in ((IEnumerable<T>)sender).ToList())
                {
                    Register(item);
                }
                return;
            }
            foreach (T item in e.OldItems ?? new T[0])
            {
                Unregister(item);
            }
            foreach (T item in e.NewItems ?? new T[0])
            {
                Register(item);
            }
        }
    }
}
