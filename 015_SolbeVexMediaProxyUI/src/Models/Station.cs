/*
 * Holds a station's name, its delay correction and its mounts, and raises MountAdded or
 * MountRemoved after the mount list changes. Every access to the list takes its lock, and the
 * events are raised after the lock is released, so handlers may call back into the station.
 * StationName and CuePointDelayCorrection are plain auto-properties with no change notification.
 */
using SolbeVex.Common.Observer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.MediaProxy.UI.Models
{
    public class Station : PropertyChangedNotifier
    {
        private readonly List<Mount> mounts = new List<Mount>();

        public string StationName { get; set; }

        public TimeSpan CuePointDelayCorrection { get; set; }

        /// <summary>
        /// Returns a snapshot, so the adapter can call RemoveMount while iterating it.
        /// </summary>
        public Mount[] Mounts
        {
            get
            {
                lock (mounts)
                {
                    return mounts.ToArray();
                }
            }
        }

        public bool MountExists(string mountName)
        {
            lock (mounts)
            {
                return mounts.Any(m => m.MountName == mountName);
            }
        }

        public bool ContainsMount(Mount mount)
        {
            lock (mounts)
            {
                return mounts.Contains(mount);
            }
        }

        public Mount FindMount(string mountName)
        {
            lock (mounts)
            {
                return mounts.FirstOrDefault(m => m.MountName == mountName);
            }
        }

        public event MountEventHandler MountAdded;

        public event MountEventHandler MountRemoved;

        /// <summary>
        /// No duplicate-name check is made here; the adapter calls FindMount before adding.
        /// </summary>
        public void AddMount(Mount editableMount)
        {
            lock (mounts)
            {
                mounts.Add(editableMount);
            }
            OnMountAdded(editableMount);
        }

        public void RemoveMount(string mountName)
        {
            Mount mount;
            lock (mounts)
            {
                mount = mounts.FirstOrDefault(m => m.MountName == mountName);
                mounts.Remove(mount);
            }

            OnMountRemoved(mount);
        }

        private void OnMountAdded(Mount mount)
        {
            // Copying the delegate to a local prevents a handler removed on another thread from
            // leaving a null between the check and the call.
            MountEventHandler handler = MountAdded;

            if (handler != null)
            {
                handler(this, mount);
            }
        }

        private void OnMountRemoved(Mount mount)
        {
            MountEventHandler handler = MountRemoved;

            if (handler != null)
            {
                handler(this, mount);
            }
        }
    }

    public delegate void StationEventHandler(object sender, Station station);
}
