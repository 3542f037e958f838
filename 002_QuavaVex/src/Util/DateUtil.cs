/*
 * Converts between DateTime values and Unix-epoch counts, in milliseconds (called Java time here)
 * or whole seconds, and clamps millisecond counts that fall outside DateTime's range.
 */
using System;

namespace QuavaVex.Util
{
    public class DateUtil
    {
        /// <summary>
        /// Subtract compares ticks and ignores Kind, so every argument is measured from this epoch
        /// as if it were UTC.
        /// </summary>
        public static readonly DateTime UnixEpochStart = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc);
        public const int MillisecondsInSecond = 1000;
        public const int MillisecondsInMinute = 60000;
        public const int MillisecondsInHour = 3600000;
        public const int MillisecondsInDay = 86400000;

        public static Int64 JavaTimeNow()
        {
            // The cast truncates the fractional milliseconds toward zero.
            return (Int64) DateTime.UtcNow.Subtract(UnixEpochStart).TotalMilliseconds;
        }

        public static Int64 ToJavaTime(DateTime toConvert)
        {
            return (Int64)toConvert.Subtract(UnixEpochStart).TotalMilliseconds;
        }

        public static Int64 ToUnixSeconds(DateTime toConvert)
        {
            return (Int64)toConvert.Subtract(UnixEpochStart).TotalSeconds;
        }

        /// <summary>
        /// AddMilliseconds throws when the result leaves DateTime's range. The catch clamps by
        /// sign, so Int64.MaxValue gives DateTime.MaxValue and a large negative count gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(Int64 javaTime)
        {
            DateTime dateTime;

            try
            {
                dateTime = UnixEpochStart;
                dateTime = dateTime.AddMilliseconds(javaTime);
            }
            catch (Exception)
            {
                dateTime = javaTime < 0 ? DateTime.MinValue : DateTime.MaxValue;
            }

            return dateTime;
        }

        public static DateTime UnixSecondsToDateTime(Int64 unixSeconds)
        {
            // TimeSpan.FromSeconds throws for seconds beyond TimeSpan's range, and that happens
            // before ToDateTime's clamping can apply.
            return DateUtil.ToDateTime((Int64)TimeSpan.FromSeconds(unixSeconds).TotalMilliseconds);
        }

        public static Int64 UnixTimeNow()
        {
            return (Int64)DateTime.UtcNow.Subtract(UnixEpochStart).TotalSeconds;
        }

        /// <summary>
        /// Returns whole seconds, the same value as UnixTimeNow.
        /// </summary>
        public static Int64 EpochTimeNow()
        {
            return UnixTimeNow();
        }

        public static Int64 PosixTimeNow()
        {
            return UnixTimeNow();
        }
    }
}
