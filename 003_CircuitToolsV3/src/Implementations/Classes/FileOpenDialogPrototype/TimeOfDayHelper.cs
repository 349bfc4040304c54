/*
 * Written for this project: turns a sample's UTC time of day into seconds since midnight, for the
 * session length that the custom open dialog shows.
 */
using System;

namespace CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype
{
    public static class TimeOfDayHelper
    {
        private const double SecondsPerDay = 24 * 60 * 60;

        /// <summary>
        /// Seconds since midnight of a UTC time of day, always within [0, 86400): a time given past
        /// midnight (for example 24:00:05) wraps to the next day's 5 s.
        /// </summary>
        public static double GetTimeInSecondsSinceMidnight(TimeSpan utc)
        {
            var seconds = utc.TotalSeconds % SecondsPerDay;
            return seconds < 0 ? seconds + SecondsPerDay : seconds;
        }
    }
}
