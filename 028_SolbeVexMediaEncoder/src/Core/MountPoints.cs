/*
 * Keeps a station's mount points in a CollectionBase list, with reads inside ReaderLock scopes and
 * changes inside WriterLock scopes on SyncRoot. The CollectionBase insert, remove and set hooks
 * give each added mount a child logger and subscribe to its OnMountModified event. They also raise
 * MountAdded, MountModified and MountRemoved, which Station relays to its own listeners. Name
 * lookups ignore case and surrounding whitespace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SolbeVex.MediaEncoder.Core
{
    public class MountPoints : CollectionBase
    {
        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check.
        /// </summary>
        public event EventHandler<EventArgs<MountPoint>> MountRemoved = delegate { };
        public event EventHandler<EventArgs<MountPoint>> MountModified = delegate { };
        public event EventHandler<EventArgs<MountPoint>> MountAdded = delegate { };

        public MountPoints()
        {
            SyncRoot = new ReaderWriterLock();
            Logger = new NullLogger();
        }

        public ILogger Logger { get; set; }
        public ReaderWriterLock SyncRoot { get; private set; }

        public MountPoint this[int index]
        {
            get
            {
                using (new ReaderLock(SyncRoot)) return (MountPoint) List[index];
            }
        }

        public void Add(MountPoint mount)
        {
            using (new WriterLock(SyncRoot)) List.Add(mount);
        }

        public void Remove(MountPoint mount)
        {
            using (new WriterLock(SyncRoot)) List.Remove(mount);
        }

        /// <summary>
        /// Only the first mount whose name matches is removed; a name with no match changes
        /// nothing.
        /// </summary>
        public void Remove(string mountName)
        {
            foreach (MountPoint mount in this)
            {
                if (mount.Name.ToLower().Trim() != mountName.ToLower().Trim()) continue;

                Remove(mount);
                break;
            }
        }

        public bool Contains(string mountName)
        {
            return Find(mountName) != null;
        }

        public MountPoint Find(string mountName)
        {
            using (new ReaderLock(SyncRoot))
                return List.Cast<MountPoint>().FirstOrDefault(mount => mount.Name.ToLower().Trim() == mountName.ToLower().Trim());
        }

        /// <summary>
        /// Because this is an iterator, the reader lock is held from the first MoveNext until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            using (new ReaderLock(SyncRoot))
            {
                foreach (MountPoint mount in List)
                {
                    yield return mount;
                }
            }
        }

        /// <summary>
        /// This hides CollectionBase.Clear, which reports through the OnClear hooks. Removing items
        /// one at a time from the end runs OnRemoveComplete for each mount instead. A call made
        /// through a CollectionBase reference still reaches the base Clear.
        /// </summary>
        public new void Clear()
        {
            using (new WriterLock(SyncRoot))
            {
                while (List.Count > 0) List.RemoveAt(List.Count - 1);
            }
        }

        protected override void OnInsertComplete(int index, object value)
        {
            var theMount = (value as MountPoint);
            if (theMount == null) return;

            theMount.Logger = Logger.GetLogger(theMount);
            theMount.OnMountModified += OnMountModified;

            FireMountAdded(theMount);
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            var theMount = (value as MountPoint);
            if (theMount == null) return;

            theMount.OnMountModified -= OnMountModified;

            FireMountRemoved(theMount);
        }

        /// <summary>
        /// A replaced slot is handled as removal of the old mount followed by insertion of the new
        /// one.
        /// </summary>
        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            OnRemoveComplete(index, oldValue);
            OnInsertComplete(index, newValue);
        }

        private void FireMountAdded(MountPoint mount)
        {
            MountAdded(this, new EventArgs<MountPoint>(mount));
        }

        private void OnMountModified(MountPoint mount)
        {
            MountModified(this, new EventArgs<MountPoint>(mount));
        }

        private void FireMountRemoved(MountPoint mount)
        {
            MountRemoved(this, new EventArgs<MountPoint>(mount));
        }
    }
}
