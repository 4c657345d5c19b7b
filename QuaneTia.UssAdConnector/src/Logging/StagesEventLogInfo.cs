/*
 * Holds start and end timestamps for numbered sync stages and turns their durations into text with
 * ToTimeString. Stage numbers are 1-based: stage n reads list element n - 1. A stage that cannot
 * be timed counts as zero.
 */
using System;
using System.Collections.Generic;
using QuaneTia.CommonUtils.TimeUtils;

namespace QuaneTia.Uss.AdConnector.Logging
{
    public class StagesEventLogInfo
    {
        private readonly List<Tuple<DateTime, DateTime>> _stages;

        public StagesEventLogInfo(List<Tuple<DateTime, DateTime>> stages)
        {
            _stages = stages;
        }

        public string StageDurationString(int stage) => StageDuration(stage).ToTimeString();

        /// <summary>
        /// Sums the stage durations; for example, stages 2 and 3 taking 10 s and 5 s give 15 s.
        /// </summary>
        public string CombinedStageDurationString(IEnumerable<int> stages)
        {
            TimeSpan duration = TimeSpan.Zero;
            foreach (int stage in stages)
            {
                duration += StageDuration(stage);
            }
            return duration.ToTimeString();
        }

        private TimeSpan StageDuration(int stage)
        {
            TimeSpan duration = TimeSpan.Zero;
            // A null list, a stage past the end, an unset (MinValue) time or an end before its
            // start all yield zero. A stage number below 1 passes this check and throws on the
            // index.
            if (_stages != null && _stages.Count >= stage)
            {
                DateTime start = _stages[stage - 1].Item1;
                DateTime end = _stages[stage - 1].Item2;
                if (start != DateTime.MinValue && end != DateTime.MinValue && start <= end)
                {
                    duration = end - start;
                }
            }
            return duration;
        }
    }
}
