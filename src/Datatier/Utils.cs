/*
 * Console logging with a level prefix, and conversions between DateTime and millisecond counts
 * from the Unix epoch, the form Api uses for queued timestamps.
 */
using System;

namespace EvsaLio.Datatier
{
    public static class Utils
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error,
        }

        public const long MillisecondsInHour = 60 * 60 * 1000;

        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static void Log(LogLevel level, string message)
        {
            // E.g. Log(LogLevel.Warning, "x") prints "Warning: x".
            Console.WriteLine($"{level}: {message}");
        }

        public static long NowMilliseconds()
        {
            return DateTimeToTimestamp(DateTime.UtcNow);
        }

        public static long TimePartsToMilliseconds(long? hour = null, long? minute = null, long? second = null, long? ms = null)
        {
            // Missing parts count as zero: hour 1 and minute 30 give 3,600,000 + 1,800,000 =
            // 5,400,000.
            return (hour ?? 0) * MillisecondsInHour + (minute ?? 0) * 60 * 1000 + (second ?? 0) * 1000 + (ms ?? 0);
        }

        /// <summary>
        /// The DateTime's fields are read as UTC, whatever its Kind.
        /// </summary>
        public static long DateTimeToTimestamp(DateTime dateTime)
        {
            // The cast drops any fraction of a millisecond; one second after the epoch gives 1000.
            return (long)(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) - _epoch).TotalMilliseconds;
        }

        public static DateTime TimestampToDateTime(long timestamp)
        {
            // The result has Kind Utc, since the epoch does.
            return _epoch.AddMilliseconds(timestamp);
        }
    }
}
