using System;

namespace RenvaLia.Util
{
    /// <summary>
    /// Only Ticks are compared, so Kind is ignored. Rounding to the nearest millisecond makes 5,001
    /// and 14,999 ticks equal, while 14,999 and 15,001 differ.
    /// </summary>
    public static class DateTimeTicksPrecisionComparison
    {
        /// <summary>
        /// Evaluates equality of DateTime with precision to millis level
        /// </summary>
        /// <param name="a">DateTime instance 1</param>
        /// <param name="b">DateTime instance 2</param>
        public static bool EqualsToMillisPrecision(DateTime a, DateTime b)
        {
            // Round the values to millis precision to allow for accuracy dissimilarities
            return Math.Round((double)a.Ticks / TimeSpan.TicksPerMillisecond) ==
                Math.Round((double)b.Ticks / TimeSpan.TicksPerMillisecond);
        }
    }
}
