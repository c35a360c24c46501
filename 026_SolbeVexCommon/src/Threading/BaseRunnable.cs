/*
 * Runs a subclass's Run method on one dedicated thread that Start creates and Stop ends. Stop
 * first joins for StopTimeout and then aborts. Start and Stop serialize on a TimeoutLock and share
 * IsRunning with the worker: Start sets it before the thread begins, Stop clears it before
 * joining, and the worker clears it again on exit. A one-shot Timer acts as a watchdog, and Run
 * must keep calling BumpWatchdog within Timeout or TimeoutElapsed is raised. Subclasses use
 * OnThreadStart, OnThreadStopBegin and OnThreadStopComplete to wake or clean up their loop.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Globalization;
    using System.Threading;
    using Logging;
    using Logging.Logger;

    /// <summary>
    /// BaseRunnable abstract base class.
    /// 
    /// Implements asynchronous threading using a Start-Stop model.
    /// 
    /// Start(): Initiates the thread and calls the 
    ///          virtual Run() method in a thread.
    ///          
    /// Run():   Call in a thread and supports synchronizing
    ///          the thread with state changes outside the thread.
    /// 
    /// Stop():  Waits for the thread to die up to a time-out period, 
    ///          and if it hasn't aborts it.
    /// </summary>
    public abstract class BaseRunnable : IRunnable {
        private readonly TimeoutLock timeoutLock = new TimeoutLock();
        private ILogger logger;
        private Thread workerThread;
        private Timer watchdogTimer;

        protected BaseRunnable() {
            // A span of -1 ms makes TimeoutLock wait without limit, so by default Start and Stop
            // wait rather than throw LockTimeoutException. Timeout is not set here and stays zero
            // until assigned.
            LockTimeout = TimeSpan.FromMilliseconds(-1);
            StopTimeout = TimeSpan.FromSeconds(5);

            logger = new NullLogger();
            // The timer is created with no due time, so it does not fire until BumpWatchdog arms
            // it.
            watchdogTimer = new Timer(o => TimeoutElapsed(this, EventArgs.Empty));
        }

        #region IDisposable Members
        public virtual void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (!disposing) {
                return;
            }

            // The watchdog is disarmed before Stop joins the thread, and the timer is disposed
            // only after the thread has been stopped.
            StopWatchdog();
            Stop();
            watchdogTimer.Dispose();
        }
        #endregion

        #region IRunnable Members
        public ILogger Logger {
            get { return logger; }
            set {
                logger = value;
                // Name is copied into the logger context at this moment, so assign Name before
                // Logger if it should appear there.
                logger.Context["Module"] = GetType().Name;
                logger.Context["Name"] = Name;
            }
        }

        public string Name { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan LockTimeout { get; set; }
        public TimeSpan StopTimeout { get; set; }
        public bool IsBackground { get; set; }
        public bool IsRunning { get; private set; }

        public event EventHandler Started = delegate { };
        public event EventHandler Stopped = delegate { };
        public event EventHandler TimeoutElapsed = delegate { };

        public virtual void Start() {
            using (timeoutLock.Lock(LockTimeout)) {
                if (IsRunning) {
                    return;
                }

                workerThread = new Thread(WorkerThread) { Name = Name };
                workerThread.IsBackground = IsBackground;
                OnThreadStart();

                Logger.LogMessage(
                    String.Format(CultureInfo.InvariantCulture,
                                  "Starting WorkerThread [{0}]",
                                  workerThread.ManagedThreadId),
                    LogMessageType.Debug);

                // This is set before the thread starts so that a Run loop polling IsRunning sees
                // true on its first check.
                IsRunning = true;
                workerThread.Start();
            }
        }

        public virtual void Stop() {
            using (timeoutLock.Lock(LockTimeout)) {
                if (!IsRunning) {
                    return;
                }

                // This is cleared before OnThreadStopBegin, so a loop woken by that hook finds
                // IsRunning false and returns, letting the join below succeed.
                IsRunning = false;
                OnThreadStopBegin();

                Logger.LogMessage(
                    String.Format(CultureInfo.InvariantCulture,
                                  "Stopping WorkerThread [{0}]",
                                  workerThread.ManagedThreadId),
                    LogMessageType.Debug);

                // Join waits at most StopTimeout, which is five seconds by default. If it returns
                // false, the thread is aborted and joined once more for the same span.
                if (!workerThread.Join(StopTimeout)) {
                    Logger.LogMessage(
                        String.Format("Stopping WorkerThread [{0}] failed, issuing thread abort", workerThread.ManagedThreadId),
                        LogMessageType.Warning);
                    workerThread.Abort();
                    workerThread.Join(StopTimeout);
                }
            }
        }
        #endregion

        protected virtual void OnThreadStart() {}
        protected virtual void OnThreadStopBegin() {}
        protected virtual void OnThreadStopComplete() {}

        protected void BumpWatchdog() {
            // This arms a one-shot deadline of Timeout with no period, and each call pushes it
            // back. For example, with a Timeout of 2 s, a Run loop that bumps every second never
            // raises TimeoutElapsed.
            watchdogTimer.Change(Timeout, TimeoutValue.Infinite);
        }

        protected void StopWatchdog() {
            watchdogTimer.Change(TimeoutValue.Infinite, TimeoutValue.Infinite);
        }

        //Private helper methods
        private void WorkerThread() {
            try {
                BumpWatchdog();
                // Started is raised on the worker thread itself, after the watchdog is armed and
                // before Run.
                Started(this, EventArgs.Empty);

                Run();
            } catch (ThreadAbortException e) {
                Logger.LogMessage("Thread aborted", LogMessageType.Debug, e);
            } catch (Exception e) {
                Logger.LogMessage("Error in WorkerThread", LogMessageType.Error, e);
            } finally {
                StopWatchdog();
                Logger.LogMessage(
                    String.Format(CultureInfo.InvariantCulture,
                                  "Exiting WorkerThread [{0}]",
                                  workerThread.ManagedThreadId),
                    LogMessageType.Debug);
                
                // This is reached however Run ends, so IsRunning turns false even when Run returns
                // or throws without Stop. Stopped goes through AsyncInvoke, so its handlers run on
                // pool threads rather than on this thread.
                IsRunning = false;
                OnThreadStopComplete();
                Stopped.AsyncInvoke(this, EventArgs.Empty);
            }
        }

        protected abstract void Run();
    }
}
