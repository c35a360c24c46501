using System;

namespace SolbeVex.Common
{
    public enum UnixDateTimeUnit
    {
        Millisecond,
        Seconds
    }

    /// <summary>
    /// A point in time as whole milliseconds since 1 Jan 1970 UTC, as AMF dates, cue points and
    /// the notification services count it.
    /// </summary>
    public class UnixDateTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private UnixDateTime(long totalMilliseconds)
        {
            TotalMilliseconds = totalMilliseconds;
        }

        public long TotalMilliseconds { get; private set; }

        /// <summary>
        /// The time as a UTC DateTime.
        /// </summary>
        public DateTime DateTime
        {
            get { return Epoch.AddMilliseconds(TotalMilliseconds); }
        }

        public static UnixDateTime Now
        {
            get { return Convert(DateTime.UtcNow); }
        }

        /// <summary>
        /// A local or unspecified time is taken as local time.
        /// </summary>
        public static UnixDateTime Convert(DateTime dateTime)
        {
            return new UnixDateTime((dateTime.ToUniversalTime() - Epoch).Ticks / TimeSpan.TicksPerMillisecond);
        }

        public static UnixDateTime Convert(long value, UnixDateTimeUnit unit)
        {
            return new UnixDateTime(unit == UnixDateTimeUnit.Seconds ? value * 1000 : value);
        }
    }
}
