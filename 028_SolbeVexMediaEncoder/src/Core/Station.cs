/*
 * Represents one station and its MountPoints list, relaying the list's added, modified and removed
 * events as the station's own events with the station as owner. Start and Stop toggle IsRunning
 * under a lock, and Stop also disposes every mount. Dispose stops the station, clears the mount
 * list and then detaches from the list's events.
 */
using System;
using System.Collections.Generic;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.Config.Local.Audio;

namespace SolbeVex.MediaEncoder.Core
{
    public class Station : IDisposable
    {
        public delegate void MountEventHandler(Station owner, MountPoint mount);
        public delegate void StationModifiedEventHandler(Station theModifiedStation);

        #region Members
        public event MountEventHandler MountModified = delegate { };
        public event MountEventHandler MountRemoved = delegate { };
        public event MountEventHandler MountAdded = delegate { };

        private bool isDisposed;
        private volatile bool isRunning;

        private ILogger logger;
        private readonly object syncRoot = new object();

        private readonly string name = string.Empty;
        #endregion

        #region Constructor
        public Station(string theStationName)
        {
            logger = new NullLogger();
            MountPointList = new MountPoints();

            MountPointList.MountAdded += OnMountAdded;
            MountPointList.MountModified += OnMountModified;
            MountPointList.MountRemoved += OnMountRemoved;

            name = theStationName;
        }
        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // The isDisposed flag turns repeated Dispose calls into no-ops, which matters when
            // Stations disposes a station that ProvisioningConfig has already disposed.
            if (!isDisposed)
            {
                if (disposing)
                {
                    Stop();

                    // The list is cleared before unsubscribing, so MountRemoved is still relayed
                    // for each mount on the way out.
                    MountPointList.Clear();

                    MountPointList.MountAdded -= OnMountAdded;
                    MountPointList.MountModified -= OnMountModified;
                    MountPointList.MountRemoved -= OnMountRemoved;
                }
            }
            isDisposed = true;
        }

        #endregion

        #region Properties

        public ILogger Logger
        {
            get { return logger; }
            set 
            {
                logger = value;
                // The station name is added to the logger context, and the mount list gets a child
                // logger that it passes on to each mount as the mount is inserted.
                logger.Context["Station"] = Name;
                MountPointList.Logger = logger.GetLogger(MountPointList);
            }
        }

        public string Name
        {
            get { return name; }
        }

        public string DefaultAudioDevice { get; set; }

        public DateTime StartTime { get; private set; }

        public MountPoints MountPointList { get; private set; }

        public bool IsRunning { get; private set; }

        public VolumeNormalizationLocalConfig VolumeNormalizationSettings { get; set; }

        #endregion

        #region Station control functions
        public void Start()
        {
            lock (syncRoot)
            {
                // Start only sets IsRunning, and a second call returns at once.
                if (IsRunning) return;

                IsRunning = true;
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (!IsRunning) return;
                
                IsRunning = false;

                // Each mount's Dispose runs through its own asynchronous delegate call, so the
                // mounts shut down in parallel. The second loop waits for all of them, and
                // EndInvoke rethrows any exception a Dispose raised. The lock is held throughout,
                // so Start cannot run until every mount has been disposed.
                var tasks = new List<KeyValuePair<Action, IAsyncResult>>();
                foreach (MountPoint mount in MountPointList)
                {
                    var action = new Action(mount.Dispose);
                    IAsyncResult asyncResult = action.BeginInvoke(null, null);
                    tasks.Add(new KeyValuePair<Action, IAsyncResult>(action, asyncResult));
                }

                foreach (KeyValuePair<Action, IAsyncResult> task in tasks) task.Key.EndInvoke(task.Value);
            }
        }
        #endregion

        public void MountStarted(MountPoint mount, DateTime timeStarted)
        {
            OnMountModified(this, new EventArgs<MountPoint>(mount));
            // StartTime records the most recent mount start, so it moves each time any mount
            // starts.
            StartTime = timeStarted;
        }

        public void MountStopped(MountPoint mount, DateTime timeStopped)
        {
            // MountModified is raised, but StartTime is left unchanged.
            OnMountModified(this, new EventArgs<MountPoint>(mount));
        }
        
        private void OnMountAdded(object sender, EventArgs<MountPoint> eventArgs)
        {
            MountAdded(this, eventArgs.EventData);
        }

        private void OnMountModified(object sender, EventArgs<MountPoint> eventArgs)
        {
            MountModified(this, eventArgs.EventData);
        }

        private void OnMountRemoved(object sender, EventArgs<MountPoint> eventArgs)
        {
            MountRemoved(this, eventArgs.EventData);
        }

    }
}
