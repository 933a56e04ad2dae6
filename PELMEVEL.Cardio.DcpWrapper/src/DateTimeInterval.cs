/*
 * Holds a date-time range. A null bound becomes DateTime.MinValue or DateTime.MaxValue, which
 * leaves that side of the range open. Both bounds can still be set afterward.
 */
using System;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public class DateTimeInterval
    {
        public DateTimeInterval(DateTime? lowerBound, DateTime? upperBound) {
            LowerBound = lowerBound.HasValue ? lowerBound.Value : DateTime.MinValue;
            UpperBound = upperBound.HasValue ? upperBound.Value : DateTime.MaxValue;
        }

        public DateTime LowerBound { get; set; }

        public DateTime UpperBound { get; set; }
    }
}
