using System;

namespace QuaneTia.CommonUtils.TimeUtils
{
    public static class TimeUtil
    {
        /// <summary>
        /// Duration as hours:minutes:seconds.milliseconds, hours counting past a day.
        /// </summary>
        public static string ToTimeString(this TimeSpan duration)
        {
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", (int)duration.TotalHours, duration.Minutes, duration.Seconds, duration.Milliseconds);
        }
    }
}
