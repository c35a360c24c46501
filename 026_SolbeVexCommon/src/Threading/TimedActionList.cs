/*
 * Runs a list of actions on a repeating Timer every Interval while started, without a thread of
 * its own. AddAction and RemoveAction may be called at any time, including from inside an action,
 * because each tick works on a copy taken under the list's lock.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class TimedActionList : IRunnable {
        /// <summary>
        /// This is set once, so a second Dispose returns early instead of stopping and disposing
        /// the timer again.
        /// </summary>
        private bool disposed;
        private readonly Timer syncTimer;
        private readonly List<Action> actions;
        private TimeSpan interval = TimeSpan.FromMilliseconds(100);

        public TimedActionList() {
            syncTimer = new Timer(OnTimer);
            actions = new List<Action>();
        }

        #region IDisposable Members
        public void Dispose() {
            if (disposed) {
                return;
            }

            disposed = true;
            lock (actions) {
                actions.Clear();
            }
            Stop();
            syncTimer.Dispose();
        }
        #endregion

        #region IRunnable Members
        public string Name { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan LockTimeout { get; set; }
        public bool IsRunning { get; private set; }

        public int Interval {
            // The value is in milliseconds and defaults to 100 ms. Only Start reads it, so a
            // change takes effect at the next Start.
            set { interval = TimeSpan.FromMilliseconds(value); }
        }

        public event EventHandler Started = delegate { };
        public event EventHandler Stopped = delegate { };
        public event EventHandler TimeoutElapsed = delegate { };

        public void Start() {
            // The due time and period are both equal to the interval, so with 100 ms the ticks
            // come at 100, 200 and 300 ms after Start.
            syncTimer.Change(interval, interval);
            IsRunning = true;
            Started(this, EventArgs.Empty);
        }

        public void Stop() {
            syncTimer.Change(TimeoutValue.Infinite, TimeoutValue.Infinite);
            IsRunning = false;
            // Started and Stopped are both raised synchronously on the caller's thread.
            Stopped(this, EventArgs.Empty);
        }
        #endregion

        public void AddAction(Action action) {
            lock (actions) {
                actions.Add(action);
            }
        }

        public void RemoveAction(Action action) {
            lock (actions) {
                actions.Remove(action);
            }
        }

        private void OnTimer(object state) {
            // Runs on a pool thread over a snapshot taken under the lock; if the actions take longer
            // than the interval, ticks can overlap.
            Action[] snapshot;
            lock (actions) {
                snapshot = actions.ToArray();
            }
            Array.ForEach(snapshot, a => a());
        }
    }
}
