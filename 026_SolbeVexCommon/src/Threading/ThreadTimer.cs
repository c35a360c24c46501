/*
 * Runs Callback once after a delay on the BaseRunnable worker thread. SetDelay rearms the delay,
 * or cancels it when given Infinite.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Threading;
    using Logging;

    public class ThreadTimer : BaseRunnable {
        private readonly AutoResetEvent delayEvent = new AutoResetEvent(false);
        private TimeSpan delay = TimeoutValue.Infinite;

        public Action Callback { get; set; }

        public void SetDelay(TimeSpan delay) {
            if ((Callback == null) && (delay != TimeoutValue.Infinite)) {
                throw new InvalidOperationException("Cannot set a delay without first setting a Callback!");
            }

            this.delay = delay;
            // This wakes the wait in Run so that it restarts with the new delay. For example,
            // SetDelay(2 s) made one second into a 5 s delay fires 2 s from the call.
            delayEvent.Set();
        }

        protected override void OnThreadStopBegin() {
            delayEvent.Set();
        }

        protected override void Run() {
            while (IsRunning) {
                if (!delayEvent.WaitOne(delay)) {
                    // The delay is reset before Callback runs, so each SetDelay fires at most
                    // once.
                    delay = TimeoutValue.Infinite;

                    try {
                        Callback();
                    } catch(Exception e) {
                        Logger.LogMessage("Error executing timer action", LogMessageType.Error, e);
                    }
                }
            }
        }
    }
}
