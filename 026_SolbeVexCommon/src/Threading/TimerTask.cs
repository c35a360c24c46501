/*
 * Holds one scheduled call: Callback with Parameter at TaskTime. Ordering compares TaskTime only,
 * while equality also requires an equal Parameter and Callback, so two tasks at the same time can
 * compare as 0 and still be unequal.
 */
namespace SolbeVex.Common.Threading {
    using System;

    public class TimerTask<T>: IComparable<TimerTask<T>> {
        public DateTime TaskTime { get; private set; }
        public T Parameter { get; private set; }
        public Action<T> Callback { get; private set; }

        public TimerTask(DateTime taskTime, T parameter, Action<T> callback) {
            TaskTime = taskTime;
            Parameter = parameter;
            Callback = callback;
        }

        public int CompareTo(TimerTask<T> other) {
            return TaskTime.CompareTo(other.TaskTime);
        }

        public static bool operator ==(TimerTask<T> left, TimerTask<T> right) {
            if (ReferenceEquals(left, right)) {
                return true;
            }
            if (((object)left == null) || ((object)right == null)) {
                return false;
            }
            if ((left.TaskTime == right.TaskTime) &&
                (left.Parameter.Equals(right.Parameter)) &&
                (left.Callback.Equals(right.Callback))) {
                return true;
            }
            return false;
        }

        public static bool operator !=(TimerTask<T> left, TimerTask<T> right) {
            return !(left == right);
        }

        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            var otherTimerTask = obj as TimerTask<T>;
            return this == otherTimerTask;
        }

        public override int GetHashCode() {
            // The hash combines exactly the three values that equality compares, so equal tasks
            // hash alike.
            return TaskTime.GetHashCode() ^ Parameter.GetHashCode() ^ Callback.GetHashCode();
        }
    }
}
