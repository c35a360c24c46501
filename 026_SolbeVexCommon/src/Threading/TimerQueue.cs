/*
 * Schedules callbacks for given DateTimes using one one-shot Timer, which is kept armed for the
 * head of a priority queue, the task the code treats as the earliest. Add, Remove and Clear re-arm
 * or disarm the timer under syncRoot. When it fires, OnTimerElapsed dequeues the head, arms the
 * timer for the next task and runs the callback on the timer's pool thread. Delays are measured
 * from DateTime.Now, and a time already past is clamped to zero so that it fires at once.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;
    using MediaInjectorCommon.Collections;

    public class TimerQueue<T>: ICollection<TimerTask<T>>, IDisposable {
        public TimerQueue() {
            timerQueue = new PriorityQueue<TimerTask<T>>();
            timer = new Timer(OnTimerElapsed);
            syncRoot = new Object();
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose();
            }
        }

        #endregion

        public int Count {
            get {
                lock (syncRoot) {
                    return timerQueue.Count;
                }
            }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public void AddTask(DateTime taskTime, T parameter, Action<T> callback) {
            Add(new TimerTask<T>(taskTime, parameter, callback));
        }

        public void Add(TimerTask<T> item) {
            lock (syncRoot) {
                var interval = item.TaskTime - DateTime.Now;
                if (interval < TimeSpan.Zero) {
                    interval = TimeSpan.Zero;
                }

                // The head is read before Enqueue so the new task is compared with the previous
                // earliest one. For example, with the head due in 5 s, a task due in 2 s re-arms
                // the timer for 2 s, while one due in 7 s leaves the timer alone.
                var head = timerQueue.Peek();
                if ((head == null) || (item.TaskTime < head.TaskTime)) {
                    timer.Change(interval, TimeoutValue.Infinite);
                }
                timerQueue.Enqueue(item);
            }
        }

        public bool Remove(TimerTask<T> item) {
            lock (syncRoot) {
                var removed = timerQueue.Remove(item);
                if (removed) {
                    // Rearms the timer for the new earliest task, or disarms it when none is left.
                    var head = timerQueue.Peek();
                    if (head == null) {
                        timer.Change(-1, -1);
                    } else {
                        var interval = head.TaskTime - DateTime.Now;
                        if (interval < TimeSpan.Zero) {
                            interval = TimeSpan.Zero;
                        }
                        timer.Change(interval, TimeoutValue.Infinite);
                    }
                }
                return removed;
            }
        }

        public void Clear() {
            lock (syncRoot) {
                timer.Change(-1, -1);
                timerQueue.Clear();
            }
        }

        public bool Contains(TimerTask<T> item) {
            lock (syncRoot) {
                return timerQueue.Contains(item);
            }
        }

        public void CopyTo(TimerTask<T>[] array, int arrayIndex) {
            lock (syncRoot) {
                timerQueue.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<TimerTask<T>> GetEnumerator() {
            // The lock is taken on the first MoveNext and held until the enumeration ends or the
            // enumerator is disposed, so the loop must finish on the thread that started it.
            lock (syncRoot) {
                foreach (var item in timerQueue) {
                    yield return item;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        private void OnTimerElapsed(object o) {
            TimerTask<T> task;
            lock (syncRoot) {
                task = timerQueue.Dequeue();

                var head = timerQueue.Peek();
                if (head != null) {
                    var interval = head.TaskTime - DateTime.Now;
                    if (interval < TimeSpan.Zero) {
                        interval = TimeSpan.Zero;
                    }
                    timer.Change(interval, TimeoutValue.Infinite);
                }
            }
            // The callback runs after the lock is released, so a long callback does not block Add
            // or Remove on other threads.
            task.Callback(task.Parameter);
        }

        private readonly PriorityQueue<TimerTask<T>> timerQueue;
        private readonly Timer timer;
        private readonly object syncRoot;
    }
}
