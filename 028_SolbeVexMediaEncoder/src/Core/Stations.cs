/*
 * Keeps the station list behind a ReaderWriterLock and ties each station's lifetime to its
 * membership. Inserting a station gives it a child logger, relays its MountAdded events and raises
 * StationAdded. Removing it stops it, detaches the relay, raises StationRemoved and disposes it.
 * Name lookups ignore case and surrounding whitespace, and mount lookups search the mount list of
 * each station in turn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SolbeVex.MediaEncoder.Core
{
    public class Stations : CollectionBase
    {
        public delegate void MountEventHandler(Station owner, MountPoint mount);
        public delegate void StationEventHandler(Station station);
        public event StationEventHandler StationAdded = delegate { };
        public event StationEventHandler StationRemoved = delegate { };
        public event MountEventHandler MountAdded = delegate { };
        
        #region Constructor
        public Stations()
        {
            SyncRoot = new ReaderWriterLock();
            Logger = new NullLogger();
        }
        #endregion

        #region Properties

        public ILogger Logger { get; set; }
        public ReaderWriterLock SyncRoot { get; private set; }

        public Station this[int index] 
        {
            get
            {
                using (new ReaderLock(SyncRoot)) return (Station) List[index];
            }
        }

        #endregion

        public void Add(Station station)
        {
            // A station whose name is already present, ignoring case and whitespace, is dropped
            // without notice.
            if (Contains(station.Name)) return;

            using (new WriterLock(SyncRoot)) List.Add(station);
        }

        public void Remove(Station station)
        {
            using (new WriterLock(SyncRoot)) List.Remove(station);
        }

        public void Remove(string stationName)
        {
            foreach (Station station in this)
            {
                if (station.Name.ToLower().Trim() != stationName.ToLower().Trim()) continue;

                Remove(station);
                break;
            }
        }

        public bool Contains(string stationName)
        {
            return Find(stationName) != null;
        }

        public Station Find(string stationName)
        {
            using (new ReaderLock(SyncRoot))
                return List.Cast<Station>().FirstOrDefault(station => station.Name.ToLower().Trim() == stationName.ToLower().Trim());
        }

        public Station FindByMount(string mountName)
        {
            // Returns the first station that has a mount with this name, or null.
            using (new ReaderLock(SyncRoot))
                return List.Cast<Station>().FirstOrDefault(station => station.MountPointList.Find(mountName) != null);
        }

        public MountPoint FindMount(string mountName)
        {
            // The mount lists are searched in station order and the first match wins; the result
            // is null when no station has the mount.
            using (new ReaderLock(SyncRoot))
                return List.Cast<Station>().Select(station => station.MountPointList.Find(mountName)).FirstOrDefault(mount => mount != null);
        }

        public IEnumerator GetEnumerator()
        {
            using (new ReaderLock(SyncRoot))
            {
                foreach (Station station in List)
                {
                    yield return station;
                }
            }
        }

        /// <summary>
        /// Removing one station at a time from the end, instead of calling CollectionBase.Clear,
        /// runs OnRemoveComplete for each station, so every one is stopped and disposed.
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
            var successStation = value as Station;

            // Mounts the station already holds are announced before the subscription below, so
            // MountAdded listeners see them as well as later additions.
            foreach (MountPoint mount in successStation.MountPointList)
            {
                OnMountAdded(successStation, mount);
            }

            successStation.Logger = Logger.GetLogger(successStation);
            successStation.MountAdded += OnMountAdded;
                
            StationAdded(successStation);
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            var theStation = value as Station;
            // Removal stops and disposes the station, so a removed Station cannot be reused.
            theStation.Stop();
            theStation.MountAdded -= OnMountAdded;

            StationRemoved(theStation);
            theStation.Dispose();
        }

        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            // A replaced slot is handled as removal of the old station followed by insertion of
            // the new one, so the old station is stopped and disposed.
            OnRemoveComplete(index, oldValue);
            OnInsertComplete(index, newValue);
        }

        private void OnMountAdded(Station owner, MountPoint mount)
        {
            MountAdded(owner, mount);
        }

    }
}
