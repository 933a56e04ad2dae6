/*
 * Converts between DateTime values and whole seconds counted from 1970-01-01, with one variant
 * that rejects negative counts.
 */
using System;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public static class DateTimeExtensions
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1);

        public static Int64 ToUnixTime(this DateTime dateTime)
        {
            // Convert.ToInt64 rounds fractional seconds half to even, so 2.5 seconds gives 2.
            return Convert.ToInt64((dateTime - UnixEpoch).TotalSeconds);
        }

        public static DateTime? ToDateTimeAfterEpoch(this Int64 unixTime)
        {
            // Negative counts give null rather than a date before 1970.
            if (unixTime < 0)
            {
                return new DateTime?();
            }
            return ToDateTime(unixTime);
        }

        // Convert epoc seconds to DateTime.
        public static DateTime ToDateTime(this Int64 unixTime)
        {
            return UnixEpoch.AddSeconds(unixTime);
        }
    }

}
