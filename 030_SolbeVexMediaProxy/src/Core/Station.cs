/*
 * Models a station as a named group of mount points with station-wide settings, and Stations holds
 * a lock-guarded collection that re-raises every station's and mount's events as its own.
 * Initialize must run after construction because it creates MountPointList, which most members
 * use. Station change notifications go through FireStationModified, which holds them back between
 * BeginUpdate and EndUpdate. Mount add, change and remove events re-resolve MasterMount from
 * MasterMountId and trigger MasterStateChanged, which suspends every other mount while a master is
 * set but not up. Profanity filtering sends a start cue point and arms a one-shot timer that sends
 * the stop cue point once the window ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using SolbeVex.Common;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Config;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Processors;

namespace SolbeVex.MediaProxy.Core
{
    public class Station : IDisposable
    {
        public delegate void StationModifiedEventHandler(Station theModifiedStation);

        public delegate void MountEventHandler(Station owner, MountPoint mount);

        /// <summary>
        /// Its callback runs MasterStateChanged(null), so each Notify() asks for mount suspension
        /// to be re-evaluated.
        /// </summary>
        private readonly NotifierThread mountModifiedNotifier;
        /// <summary>
        /// Serialises Start and Stop so the running state and the mounts change together.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Guards the profanity state (filtering flag, stop time, timer and player buffer length),
        /// which is shared between callers and the timer callback.
        /// </summary>
        private readonly object profanityLock = new object();

        private AndoXmlCategorizerConfig andoXmlCategorizer;
        private bool isDisposed;
        private bool isModified;
        private volatile bool isRunning;
        private MountPoint masterMount;
        private int masterMountId;
        private string name = string.Empty;
        private TimeSpan playerBufferLength;
        private TimeSpan profanityDurationTime = TimeSpan.FromSeconds(10);
        private bool profanityEnabled = true;
        /// <summary>
        /// DateTime.MinValue means no filtering window is active.
        /// </summary>
        private DateTime profanityStopTime = DateTime.MinValue;
        private Timer profanityStopTimer;
        private ILogger logger;
        private bool adLookupEnabled;
        private string adLookupUrl;
        /// <summary>
        /// Set when a MasterStateChanged run could not take masterSyncRoot. The run that holds the
        /// lock sees it and queues one more pass, so the refused update is not lost.
        /// </summary>
        private bool refusedBecauseBusy;

        public Station(string stationName, ILogger logger)
        {
            this.Logger = logger;
            this.mountModifiedNotifier = new NotifierThread(() => this.MasterStateChanged(null), string.Format("Notifier thread {0}", stationName), logger);
            this.Name = stationName;
            this.AndoXmlCategorizer = new AndoXmlCategorizerConfig();
            // MountPointList is still null at this point. Initialize must be called before mounts,
            // Start or ProfanityEnabled are used.
            this.Enabled = false;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public int Id { get; set;}

        public ILogger Logger
        {
            get { return logger; }
            set
            {
                logger = value;
                // The Station context entry takes Name as it is at assignment time and is not
                // refreshed when Name changes later.
                logger.Context["Station"] = Name;
            }
        }


        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // Assigning an equal value raises no event. The other event-raising setters below
                // follow the same rule.
                if (this.name == value)
                {
                    return;
                }
                this.name = value;
                this.FireStationModified();
            }
        }

        public String Password {get;set;}

        public TimeSpan CuePointDelayCorrection
        {
            // Read from LocalConfigManager on every access by exact station name, so it reflects
            // later changes there. It is zero when the station has no entry.
            get { return LocalConfigManager.Instance.GetCuePointDelayCorrection(Name); }
        }

        public bool Enabled {get;set;}

        public bool ProfanityEnabled
        {
            get
            {
                return this.profanityEnabled;
            }
            set
            {
                if (this.profanityEnabled == value)
                {
                    return;
                }
                this.profanityEnabled = value;
                // Pushes the flag to every existing mount's multiplexer. Mounts added later get it
                // in MountAdded.
                foreach (MountPoint mount in this.MountPointList)
                {
                    mount.Multiplexer.MediaReplacementEnabled = this.profanityEnabled;
                }
                this.FireStationModified();
            }
        }

        public string ProfanityContent { get; set;}

        public string ProfanityMethod { get; set;}

        public TimeSpan ProfanityReactionTime { get; set;}

        public TimeSpan ProfanityDurationTime
        {
            get
            {
                return this.profanityDurationTime;
            }
            set
            {
                if (this.profanityDurationTime == value)
                {
                    return;
                }
                this.profanityDurationTime = value;
                this.FireStationModified();
            }
        }

        public TimeSpan ProfanityRemainingTime
        {
            get
            {
                // With no active window the remaining time is zero rather than a negative span
                // measured from DateTime.MinValue.
                if (this.profanityStopTime == DateTime.MinValue)
                {
                    return TimeSpan.Zero;
                }
                var diff = this.profanityStopTime - DateTime.Now;
                // Clamps to zero once the stop time has passed, for example when the timer has not
                // fired yet.
                return diff > TimeSpan.Zero ? diff : TimeSpan.Zero;
            }
        }

        public bool IsProfanityFiltering { get; private set; }

        /// <summary>
        /// Fixed at 5 seconds regardless of any configuration.
        /// </summary>
        public TimeSpan PlayerBufferTime { get { return TimeSpan.FromSeconds(5); } }

        public MountPoint MasterMount
        {
            get
            {
                return this.masterMount;
            }
            private set
            {
                // Only logs the change. Suspension is re-evaluated by whoever calls the notifier,
                // not by this setter.
                if (this.masterMount == value)
                {
                    return;
                }
                this.masterMount = value;
                if (this.masterMount != null)
                {
                    this.Logger.LogMessage("Station: {0} Setting new Master Mount - {1} [{2}]", this.Name, this.masterMount.Name, this.masterMount.Id);
                }
                else
                {
                    this.Logger.LogMessage("Station: {0} Removing Master Mount", this.Name);
                }
            }
        }

        public int MasterMountId
        {
            get
            {
                return this.masterMountId;
            }
            set
            {
                if (this.masterMountId == value)
                {
                    return;
                }
                this.masterMountId = value;
                // Resolves the id among the current mounts and yields null if none matches yet.
                // MountAdded adopts the mount later when one with this id arrives.
                this.MasterMount = this.MountPointList.Find(value);
                this.mountModifiedNotifier.Notify();
            }
        }

        public DateTime StartTime { get; private set; }

        public DateTime UpdateTime { get; private set; }

        public MountPoints MountPointList { get; private set; }

        public CuePointProcessor CuePointProcessor { get; set; }

        public AndoXmlCategorizerConfig AndoXmlCategorizer
        {
            get { return andoXmlCategorizer; }
            set
            {
                if (andoXmlCategorizer == value)
                {
                    return;
                }
                andoXmlCategorizer = value;
                FireStationModified();
            }
        }


        public bool AdLookupEnabled
        {
            // Reports enabled only when a URL is also set. The setter compares against the stored
            // flag, so enabling without a URL raises the event while the getter still returns
            // false.
            get { return adLookupEnabled && !string.IsNullOrEmpty(AdLookupUrl); }
            set
            {
                if (adLookupEnabled == value)
                {
                    return;
                }
                adLookupEnabled = value;
                FireStationModified();
            }
        }

        public string AdLookupUrl
        {
            get { return adLookupUrl; }
            set
            {
                if (adLookupUrl == value)
                {
                    return;
                }
                adLookupUrl = value;
                FireStationModified();
            }
        }

        public bool IsUpdating { get; private set; }

        public bool IsRunning
        {
            get
            {
                return this.isRunning;
            }
            private set
            {
                if (this.isRunning == value)
                {
                    return;
                }
                // The field is volatile so readers on other threads see the new value without
                // taking syncRoot.
                this.isRunning = value;
                this.FireStationModified();
            }
        }

        /// <summary>
        /// Creates the mount list and subscribes to its events. It must be called once before
        /// Start, Stop, HealthCheck, Dispose or adding the station to Stations.
        /// </summary>
        public void Initialize()
        {
            this.MountPointList = new MountPoints();
            this.MountPointList.Logger = Logger.GetLogger(MountPointList);
            this.MountPointList.MountAdded += this.MountAdded;
            this.MountPointList.MountModified += this.MountModified;
            this.MountPointList.MountRemoved += this.MountRemoved;
            this.MountPointList.MountStarted += this.MountStarted;
            this.MountPointList.MountStopped += this.MountStopped;
        }

        /// <summary>
        /// A second call while filtering is active does not send another start cue. It only pushes
        /// the stop time out and keeps the existing timer, which CheckStopProfanity reschedules if
        /// it fires early.
        /// </summary>
        public void StartProfanityFiltering(TimeSpan delay)
        {
            lock (profanityLock)
            {
                this.playerBufferLength = delay;
                if (!this.IsProfanityFiltering)
                {
                    this.IsProfanityFiltering = true;
                    // The start timestamp is moved back by reaction time and player buffer. For
                    // example, with a reaction of 2 s and a delay of 5 s, the cue is stamped 7000
                    // ms before now.
                    ulong unixTime = (ulong) (UnixDateTime.Now.TotalMilliseconds -
                                              ProfanityReactionTime.TotalMilliseconds - playerBufferLength.TotalMilliseconds);
                    this.SendProfanityCuepoint("start", unixTime);
                }
                // With a duration of 10 s and a reaction of 2 s, the window ends 8 s from now.
                // Each call restarts this countdown.
                this.profanityStopTime = DateTime.Now + this.ProfanityDurationTime - this.ProfanityReactionTime;
                if (this.profanityStopTimer == null)
                {
                    // A period of -1 ms makes the timer fire once. If the stop time is already
                    // past, ProfanityRemainingTime is zero and the timer fires immediately.
                    this.profanityStopTimer = new Timer(this.OnProfanityTimer, null, this.ProfanityRemainingTime, TimeSpan.FromMilliseconds(-1));
                }
            }
            // Raised after profanityLock is released, so handlers never run while holding it.
            this.FireStationModified();
        }

        /// <summary>
        /// Ends an active window immediately by moving its stop time to now. CheckStopProfanity
        /// then sends the stop cue and clears the state. Nothing happens when no window or timer
        /// exists.
        /// </summary>
        public void AbortProfanityFiltering()
        {
            lock (profanityLock)
            {
                if (this.profanityStopTime != DateTime.MinValue)
                {
                    this.profanityStopTime = DateTime.Now;
                } 
            }
            this.CheckStopProfanity();
        }

        /// <summary>
        /// Single flag, not a counter: nested Begin/End pairs are not tracked, and the first
        /// EndUpdate ends deferral.
        /// </summary>
        public void BeginUpdate()
        {
            this.IsUpdating = true;
        }

        public void EndUpdate()
        {
            this.IsUpdating = false;
            this.UpdateTime = DateTime.UtcNow;
            // Changes made during the update collapse into one OnStationModified call.
            if (this.isModified)
            {
                this.FireStationModified();
                this.isModified = false;
            }
        }

        public void Start()
        {
            lock (this.syncRoot)
            {
                if (this.IsRunning)
                {
                    return;
                }
                // Only enabled mounts are started, while Stop later stops every mount.
                foreach (MountPoint mount in this.MountPointList)
                {
                    if (mount.Enabled)
                    {
                        mount.Start();
                    }
                }
                // Set inside syncRoot, so the OnStationModified handlers raised by the setter run
                // while the lock is held.
                this.IsRunning = true;
            }
        }

        public void Stop()
        {
            lock (this.syncRoot)
            {
                if (!this.IsRunning)
                {
                    return;
                }
                this.IsRunning = false;
                // Stops all mounts in parallel through delegate BeginInvoke, then waits for each
                // one. EndInvoke rethrows any exception a mount's Stop raised.
                var pending = new List<KeyValuePair<Action, IAsyncResult>>();
                foreach (MountPoint mount in this.MountPointList)
                {
                    var action = new Action(mount.Stop);
                    var result = action.BeginInvoke(null, null);
                    pending.Add(new KeyValuePair<Action, IAsyncResult>(action, result));
                }
                foreach (var p in pending)
                {
                    p.Key.EndInvoke(p.Value);
                }
            }
        }

        /// <summary>
        /// Returns true when every running, non-updating mount passes, which includes the case of
        /// no mounts. Any exception is logged and reported as false.
        /// </summary>
        public bool HealthCheck()
        {
            try
            {
                var result = true;
                foreach (MountPoint mp in this.MountPointList)
                {
                    // Only do HealthCheck on Running Mounts
                    // that are not updating (meaning - they are not changing any configuration) 
                    if (mp.IsRunning && !mp.IsUpdating)
                    {
                        // &= does not short-circuit, so every eligible mount is checked even after
                        // one has failed.
                        result &= mp.HealthCheck();
                    }
                }
                return result;
            }
            catch (Exception x)
            {
                Logger.LogMessage("QoS: {0}", LogMessageType.Error, x, Utilities.GetExceptionMessage(x));
                return false;
            }
        }

        public event StationModifiedEventHandler OnStationModified;

        public event MountEventHandler OnMountAdded;

        public event MountEventHandler OnMountModified;

        public event MountEventHandler OnMountRemoved;

        private void MountStarted(MountPoint mount, DateTime timeStarted)
        {
            this.MountModified(mount);
            // Overwritten on each mount start, so it holds the most recent mount start time, not
            // the first.
            this.StartTime = timeStarted;
            this.FireStationModified();
        }

        private void MountStopped(MountPoint mount, DateTime timeStopped)
        {
            this.MountModified(mount);
        }

        private readonly object masterSyncRoot = new object();

        private void MasterStateChanged()
        {
            this.MasterStateChanged(null);
        }

        private void MasterStateChanged(object isRestarted)
        {
            // A non-null argument only comes from the thread-pool retry queued below.
            if (isRestarted != null)
            {
                this.Logger.LogMessage("Retrying to update master state");
            }
            // TryEnter without a timeout returns at once. A concurrent run is refused instead of
            // waiting, and refusedBecauseBusy arranges a rerun.
            bool enteredLock = Monitor.TryEnter(masterSyncRoot);

            if(enteredLock)
            {
                this.refusedBecauseBusy = false;
            }
            else
            {
                this.Logger.LogMessage("Failed to update master state because it was already updating");
                this.refusedBecauseBusy = true;
                return;
            }
           
            // The master is always unsuspended. While it is down, every other mount is suspended.
            // Once it is up, or when no master is set, all mounts run.
            var master = this.MasterMount;
            if (master != null)
            {
                master.IsSuspended = false;
                if (master.IsUp)
                {
                    foreach (MountPoint mount in this.MountPointList)
                    {
                        mount.IsSuspended = false;
                    }
                }
                else
                {
                    foreach (MountPoint mount in this.MountPointList)
                    {
                        if (mount != master)
                        {
                            mount.IsSuspended = true;
                        }
                    }
                }
            }
            else
            {
                foreach (MountPoint mount in this.MountPointList)
                {
                    mount.IsSuspended = false;
                }
            }

            Monitor.Exit(masterSyncRoot);

            // Checked after the lock is released, so a run that was refused while this one held
            // the lock is queued again on the thread pool.
            if (refusedBecauseBusy)
            {
                ThreadPool.QueueUserWorkItem(MasterStateChanged, new object());
            }
        }

        private void FireStationModified()
        {
            // During BeginUpdate/EndUpdate only the flag is recorded. Copying the handler to a
            // local keeps an unsubscribe between the check and the call from causing a null call.
            if (!this.IsUpdating)
            {
                var handler = this.OnStationModified;
                if (handler != null)
                {
                    handler(this);
                }
            }
            else
            {
                this.isModified = true;
            }
        }

        private void MountAdded(MountPoint mount)
        {
            // New mounts inherit the station's current profanity setting.
            mount.Multiplexer.MediaReplacementEnabled = this.profanityEnabled;
            // Covers a MasterMountId that was assigned before its mount existed.
            if (mount.Id == this.MasterMountId)
            {
                this.MasterMount = mount;
            }
            this.mountModifiedNotifier.Notify();
            this.FireStationModified();
            var handler = this.OnMountAdded;
            if (handler != null)
            {
                handler(this, mount);
            }
        }

        private void MountModified(MountPoint mount)
        {
            if (mount.Id == this.MasterMountId)
            {
                this.MasterMount = mount;
            }
            this.mountModifiedNotifier.Notify();
            this.FireStationModified();
            var handler = this.OnMountModified;
            if (handler != null)
            {
                handler(this, mount);
            }
        }

        private void MountRemoved(MountPoint mount)
        {
            if (mount.Id == this.MasterMountId)
            {
                // MasterMountId is kept, so re-adding a mount with the same id restores it as
                // master.
                this.MasterMount = null;
            }
            this.mountModifiedNotifier.Notify();
            this.FireStationModified();
            var handler = this.OnMountRemoved;
            if (handler != null)
            {
                handler(this, mount);
            }
        }

        protected void Dispose(bool disposing)
        {
            // Only the first Dispose(true) does any work. Dispose(false) does nothing.
            if (this.isDisposed || !disposing)
            {
                return;
            }
            this.mountModifiedNotifier.Dispose();
            // The list is cleared before the handlers are detached, so removal events the list
            // raises during Clear still reach this station.
            this.MountPointList.Clear();
            this.MountPointList.MountAdded -= this.MountAdded;
            this.MountPointList.MountModified -= this.MountModified;
            this.MountPointList.MountRemoved -= this.MountRemoved;
            this.MountPointList.MountStarted -= this.MountStarted;
            this.MountPointList.MountStopped -= this.MountStopped;
            this.isDisposed = true;
        }

        /// <summary>
        /// Builds a "profanity" cue point addressed to the station's name as mount, with state,
        /// method, duration (TimeSpan text such as 00:00:10) and content attributes.
        /// CuePointProcessor must be assigned before filtering starts.
        /// </summary>
        private void SendProfanityCuepoint(string state, ulong unixtime)
        {
            try
            {
                var alredorCue = new stwcue
                {
                    mount = this.Name,
                    version = "1",
                    cuepoint = {
                        type = "profanity"
                    }
                };
                alredorCue.cuepoint.attributes.Add(new attribute("profanity_state", state));
                alredorCue.cuepoint.attributes.Add(new attribute("profanity_method", this.ProfanityMethod));
                alredorCue.cuepoint.attributes.Add(new attribute("profanity_duration", this.ProfanityDurationTime.ToString()));
                alredorCue.cuepoint.attributes.Add(new attribute("profanity_content", this.ProfanityContent));
                alredorCue.cuepoint.timestamp = unixtime;
                alredorCue.cuepoint.timestampSpecified = true;
                alredorCue.Validate();
                this.CuePointProcessor.Process(alredorCue);
            }
            catch (ArgumentException ae)
            {
                this.Logger.LogMessage("Error processing AlredorCuePoint {0}Profanity Cue point generated internally.", 
                    LogMessageType.Error, ae, Environment.NewLine);
            }
        }

        /// <summary>
        /// Called by the timer and by AbortProfanityFiltering. It does nothing without a timer or
        /// an active window. If the window was extended it re-arms the timer, otherwise it ends
        /// filtering.
        /// </summary>
        private void CheckStopProfanity()
        {
            lock (profanityLock)
            {
                if (this.profanityStopTimer == null)
                {
                    return;
                }
                if (this.profanityStopTime == DateTime.MinValue)
                {
                    return;
                }
                if (this.profanityStopTime > DateTime.Now)
                {
                    // The stop time moved forward since the timer was armed, so the one-shot timer
                    // is re-armed for the remaining span.
                    this.profanityStopTimer.Change(this.profanityStopTime - DateTime.Now, TimeSpan.FromMilliseconds(-1));
                    return;
                }
                // The stop timestamp is moved back by the player buffer only, while the start cue
                // also subtracted reaction time.
                this.SendProfanityCuepoint("stop", (ulong) (UnixDateTime.Now.TotalMilliseconds - playerBufferLength.TotalMilliseconds));
                this.profanityStopTimer.Dispose();
                this.profanityStopTimer = null;
                this.IsProfanityFiltering = false;
                this.profanityStopTime = DateTime.MinValue;
            }
            // Reached only after filtering actually stopped, because the early returns inside the
            // lock skip it.
            this.FireStationModified();
        }

        private void OnProfanityTimer(object sender)
        {
            // Runs on a thread-pool thread, which is why CheckStopProfanity takes profanityLock.
            this.CheckStopProfanity();
        }
    }

    /// <summary>
    /// Collection of stations guarded by a ReaderWriterLock. Insertion and removal hook each
    /// station's events and re-raise them, with mount events carrying their owning station.
    /// </summary>
    public class Stations : CollectionBase
    {
        public delegate void StationEventHandler(Station station);
        public delegate void MountEventHandler(Station owner, MountPoint mount);

        /// <summary>
        /// Events start with no-op handlers, so the private raisers below can invoke them without
        /// null checks.
        /// </summary>
        public event StationEventHandler StationAdded = a => { };

        public event StationEventHandler StationModified = a => { };

        public event StationEventHandler StationRemoved = a => { };

        public event MountEventHandler MountAdded = (a, b) => { };

        public event MountEventHandler MountModified = (a, b) => { };

        public event MountEventHandler MountRemoved = (a, b) => { };

        public Stations()
        {
            this.SyncRoot = new ReaderWriterLock();
        }

        public ReaderWriterLock SyncRoot { get; private set; }

        public ILogger Logger { get; set; }

        public Station this[int Index]
        {
            get
            {
                using (var tReadLock = new ReaderLock(this.SyncRoot))
                {
                    return (Station)this.List[Index];
                }
            }
        }

        /// <summary>
        /// Silently ignores a station whose non-zero Id or whose name is already present. Names
        /// match ignoring case and surrounding whitespace, so " Rock " duplicates "rock".
        /// </summary>
        public void Add(Station station)
        {
            if (station.Id != 0 && this.Contains(station.Id))
            {
                return;
            }
            if (this.Contains(station.Name))
            {
                return;
            }
            using (var tWriteLock = new WriterLock(this.SyncRoot))
            {
                // List.Add runs OnInsertComplete before returning, so event wiring and
                // StationAdded handlers execute while the writer lock is held.
                this.List.Add(station);
            }
        }

        public void Remove(Station station)
        {
            using (var tWriteLock = new WriterLock(this.SyncRoot))
            {
                // List.Remove runs OnRemoveComplete under the writer lock, which stops and
                // disposes the station.
                this.List.Remove(station);
            }
        }

        public void Remove(string stationName)
        {
            foreach (Station s in this)
            {
                // Matches ignoring case and surrounding whitespace, and removes only the first
                // match.
                if (s.Name.ToLower().Trim() == stationName.ToLower().Trim())
                {
                    this.Remove(s);
                    // The break is required because removal changes the list under the running
                    // enumerator.
                    break;
                }
            }
        }

        public bool Contains(string stationName)
        {
            return this.Find(stationName) != null;
        }

        public bool Contains(int stationId)
        {
            return this.Find(stationId) != null;
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace and returns the first match or null.
        /// </summary>
        public Station Find(string stationName)
        {
            foreach (Station station in this)
            {
                if (station.Name.ToLower().Trim() == stationName.ToLower().Trim())
                {
                    return station;
                }
            }
            return null;
        }

        public Station Find(int stationId)
        {
            foreach (Station station in this)
            {
                if (station.Id == stationId)
                {
                    return station;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first station owning a mount whose name matches ignoring case and
        /// surrounding whitespace, or null.
        /// </summary>
        public Station FindByMount(string mountName)
        {
            foreach (Station station in this)
            {
                foreach (MountPoint mount in station.MountPointList)
                {
                    if (mount.Name.ToLower().Trim() == mountName.ToLower().Trim())
                    {
                        return station;
                    }
                }
            }
            return null;
        }

        public MountPoint FindMount(string mountName)
        {
            foreach (Station station in this)
            {
                foreach (MountPoint mount in station.MountPointList)
                {
                    if (mount.Name.ToLower().Trim() == mountName.ToLower().Trim())
                    {
                        return mount;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hides CollectionBase's enumerator, and foreach over a Stations reference binds to it.
        /// Being an iterator, it takes the read lock on the first MoveNext and holds it until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public new System.Collections.IEnumerator GetEnumerator()
        {
            using (var tReadLock = new ReaderLock(this.SyncRoot))
            {
                foreach (Station aStation in this.List)
                {
                    yield return aStation;
                }
            }
        }

        /// <summary>
        /// base.Clear goes through OnClear and OnClearComplete, which are not overridden here. The
        /// per-station stop, events and dispose in OnRemoveComplete therefore do not run for
        /// cleared stations.
        /// </summary>
        public new void Clear()
        {
            using (var tWriteLock = new WriterLock(this.SyncRoot))
            {
                base.Clear();
            }
        }

        /// <summary>
        /// Mounts the station already holds are announced as MountAdded first. Then its logger is
        /// replaced from this collection's Logger, its events are forwarded, and StationAdded is
        /// raised last. The station must already be initialised.
        /// </summary>
        protected override void OnInsertComplete(int index, object value)
        {
            var station = value as Station;
            foreach (MountPoint mount in station.MountPointList)
            {
                this.OnMountAdded(station, mount);
            }
            station.Logger = Logger.GetLogger();
            station.OnStationModified += this.OnStationModified;
            station.OnMountAdded += this.OnMountAdded;
            station.OnMountModified += this.OnMountModified;
            station.OnMountRemoved += this.OnMountRemoved;

            this.OnStationAdded(station);
        }

        /// <summary>
        /// The station is stopped, with all mounts waited on, before MountRemoved and
        /// StationRemoved are raised. It is disposed only after the handlers have run, so they
        /// still see a live station.
        /// </summary>
        protected override void OnRemoveComplete(int index, object value)
        {
            var station = value as Station;
            station.Stop();
            foreach (MountPoint mount in station.MountPointList)
            {
                this.OnMountRemoved(station, mount);
            }
            station.OnStationModified -= this.OnStationModified;
            station.OnMountAdded -= this.OnMountAdded;
            station.OnMountModified -= this.OnMountModified;
            station.OnMountRemoved -= this.OnMountRemoved;

            this.OnStationRemoved(station);

            station.Dispose();
        }

        /// <summary>
        /// Replacing an item via the list indexer is treated as a removal of the old station
        /// followed by an insertion of the new one, so the old station is stopped and disposed.
        /// </summary>
        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            this.OnRemoveComplete(index, oldValue);
            this.OnInsertComplete(index, newValue);
        }

        private void OnStationAdded(Station station)
        {
            this.StationAdded(station);
        }

        private void OnStationModified(Station station)
        {
            this.StationModified(station);
        }

        private void OnStationRemoved(Station station)
        {
            this.StationRemoved(station);
        }

        private void OnMountAdded(Station owner, MountPoint mount)
        {
            this.MountAdded(owner, mount);
        }

        private void OnMountModified(Station owner, MountPoint mount)
        {
            this.MountModified(owner, mount);
        }

        private void OnMountRemoved(Station owner, MountPoint mount)
        {
            this.MountRemoved(owner, mount);
        }
    }
}
