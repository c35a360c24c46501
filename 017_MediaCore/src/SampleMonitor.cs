/*
 * Counts the samples, bytes and total duration that arrive through its own SampleGrabberCallback,
 * and tracks whether input has gone idle. Each sample updates the counters and restarts a one-shot
 * timer set to IdleTimeout. If the timer fires before the next sample arrives, Idle turns true and
 * IdleChanged is raised on a thread pool thread. A later sample sets Idle back to false, which
 * raises the event again.
 */
using System;
using System.Threading;
using DirectShowLib;
using SolbeVex.Common.Events;
using Timer = System.Threading.Timer;

namespace MediaCore
{
    public class SampleMonitor : IDisposable
    {
        private long bytes;
        private long durationTicks;
        private long lastMediaTime;
        private TimeSpan idleTimeout;
        private readonly Timer idleTimer;
        private bool idle;

        public SampleMonitor()
        {
            SampleGrabberCallback = new SampleGrabberCallback();
            SampleGrabberCallback.SampleRecieved += OnSampleRecieved;
            idleTimer = new Timer(IdleElapsed);
            // A value of -1 ms means Timeout.Infinite, so the idle timer never fires until
            // IdleTimeout is set.
            idleTimeout = TimeSpan.FromMilliseconds(-1);
            // The field starts as false, so this raises IdleChanged once, but only the empty
            // default handler is attached at this point.
            Idle = true;
        }

        public SampleGrabberCallback SampleGrabberCallback
        {
            get;
            private set;
        }

        public int Samples
        {
            get;
            private set;
        }

        public long Bytes
        {
            get
            {
                return bytes;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return TimeSpan.FromTicks(durationTicks);
            }
        }

        public TimeSpan LastMediaTime
        {
            get
            {
                return TimeSpan.FromTicks(lastMediaTime);
            }
        }

        public DateTime LastReceivedTime
        {
            get;
            private set;
        }

        public bool Idle
        {
            get
            {
                return idle;
            }
            private set
            {
                // IdleChanged fires only on a real change, so a stream of samples raises it once,
                // when input resumes.
                if (idle == value)
                {
                    return;
                }
                idle = value;
                IdleChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler IdleChanged = delegate { }; 

        private void OnSampleRecieved(object sender, EventArgs<IMediaSample> e)
        {
            var sample = MediaSampleHelper.GetSampleData(e.EventData);

            LastReceivedTime = DateTime.UtcNow;
            Samples++;
            // Duration adds up each sample's end minus start, while LastMediaTime keeps the latest
            // start; both are in 100 ns ticks.
            Interlocked.Add(ref durationTicks, sample.EndTime - sample.StartTime);
            lastMediaTime = sample.StartTime;
            Interlocked.Add(ref bytes, sample.Data.Length);
            // A period of -1 makes the timer one-shot, and each sample pushes the due time out by
            // a full IdleTimeout.
            idleTimer.Change(idleTimeout, TimeSpan.FromMilliseconds(-1));
            Idle = false;
        }

        public TimeSpan IdleTimeout
        {
            get
            {
                return idleTimeout;
            }
            set
            {
                idleTimeout = value;
                // Starts a countdown immediately, even before any sample arrives, so Idle can turn
                // true once the new timeout passes.
                idleTimer.Change(idleTimeout, TimeSpan.FromMilliseconds(-1));
            }
        }

        private void IdleElapsed(object o)
        {
            Idle = true;
        }

        public void Dispose()
        {
            // Detaches from the callback, after which the counters stop changing even if the
            // grabber keeps calling it.
            SampleGrabberCallback.SampleRecieved -= OnSampleRecieved;
        }
    }
}
