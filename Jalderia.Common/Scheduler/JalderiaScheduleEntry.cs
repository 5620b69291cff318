using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// A schedule as the scheduler computes it.
    /// </summary>
    /// <remarks>
    /// times are offsets inside one period: seconds of the minute, minutes of the hour, time of day,
    /// offset from Monday 00:00, offset from the 1st 00:00; in None mode offsets from the start.
    /// calculatedDates (monthly only) give the times of each month; repetitiveSpan and duration repeat
    /// each time. times stays strictly increasing.
    /// </remarks>
    [Serializable]
    public struct JalderiaScheduleEntry
    {
        public JalderiaSchedulePeriod period;
        public DateTime startTime;
        public DateTime expirationTime;
        public TimeSpan[] times;
        public int recurEvery;
        public TimeSpan repetitiveSpan;
        public TimeSpan duration;
        public int[] minutesExcluded;
        public int[] hoursExcluded;
        public DayOfWeek[] weekDaysExcluded;
        public DateTime[] datesExcluded;
        public int[] monthsExcluded;
        public JalderiaFloatingDate[] calculatedDates;
        public object[][] parameters;

        // times as set or calculated, before repetitions
        private TimeSpan[] baseTimes;

        /// <summary>
        /// TimeSpan.Parse throws FormatException on a malformed time. The exclusion arrays,
        /// floating dates and parameters are assigned by reference, so the entry shares them with
        /// the rule.
        /// </summary>
        public static JalderiaScheduleEntry FromScheduleRule(JalderiaScheduleRule rule)
        {
            return new JalderiaScheduleEntry
            {
                period = rule.period,
                startTime = rule.startTime,
                expirationTime = rule.expirationTime,
                times = rule.times == null ? null : rule.times.Select(TimeSpan.Parse).ToArray(),
                recurEvery = rule.recurEvery,
                repetitiveSpan = ParseSpan(rule.repetitiveSpan),
                duration = ParseSpan(rule.duration),
                minutesExcluded = rule.minutesExcluded,
                hoursExcluded = rule.hoursExcluded,
                weekDaysExcluded = rule.weekDaysExcluded,
                datesExcluded = rule.datesExcluded,
                monthsExcluded = rule.monthsExcluded,
                calculatedDates = rule.calculatedDates,
                parameters = rule.parameters
            };
        }

        public static JalderiaScheduleEntry FromXmlEntry(JalderiaScheduleXmlEntry entry)
        {
            // The entry keeps no Id.
            return FromScheduleRule(entry);
        }

        private static TimeSpan ParseSpan(string span)
        {
            return string.IsNullOrEmpty(span) ? TimeSpan.Zero : TimeSpan.Parse(span);
        }

        /// <summary>
        /// Sets times for the month of now: the floating dates of that month, and the repetitions.
        /// </summary>
        public void CalculateFloatingSpans(DateTime now)
        {
            // Floating dates are recalculated for every month. Otherwise the times first given are
            // kept in baseTimes, so repeated calls start again from them and never repeat
            // repetitions.
            if (calculatedDates != null)
            {
                baseTimes = GetFloatingSpans(now.Year, now.Month);
            }
            else if (baseTimes == null)
            {
                baseTimes = times;
            }

            times = baseTimes;
            CalculateRepetitions(DateTime.DaysInMonth(now.Year, now.Month));
        }

        /// <summary>
        /// Sets times to the floating dates of the month of date.
        /// </summary>
        /// <returns>the first run of that month</returns>
        public DateTime CalculateDates(DateTime date)
        {
            baseTimes = times = GetFloatingSpans(date.Year, date.Month);
            // Throws if calculatedDates is empty. For example, with first Monday 09:00 in a month
            // that starts on a Wednesday, the offset is 5 days 09:00 and the run is on the 6th at
            // 09:00.
            return new DateTime(date.Year, date.Month, 1) + times[0];
        }

        /// <summary>
        /// Expands times with the repetitions of each time, for a month of daysInMonth days.
        /// </summary>
        public void CalculateRepetitions(int daysInMonth)
        {
            // Expansion always starts from the unexpanded times, so calling this twice gives the
            // same result.
            var source = baseTimes ?? times;
            // A zero or negative span leaves times as they are. It also keeps the loop below from
            // running forever.
            if (source == null || repetitiveSpan <= TimeSpan.Zero)
            {
                return;
            }

            // None and Single have no period end. None repetitions stop at the next time instead.
            TimeSpan periodEnd = TimeSpan.MaxValue;
            switch (period)
            {
                case JalderiaSchedulePeriod.Minutely: periodEnd = TimeSpan.FromMinutes(1); break;
                case JalderiaSchedulePeriod.Hourly: periodEnd = TimeSpan.FromHours(1); break;
                case JalderiaSchedulePeriod.Daily: periodEnd = TimeSpan.FromDays(1); break;
                case JalderiaSchedulePeriod.Weekly: periodEnd = TimeSpan.FromDays(7); break;
                case JalderiaSchedulePeriod.Monthly: periodEnd = TimeSpan.FromDays(daysInMonth); break;
            }

            // in None mode the start is a run too: its repetitions come before the first time
            var starts = period == JalderiaSchedulePeriod.None ? new[] { TimeSpan.Zero }.Concat(source).ToArray() : source;
            // The sorted set merges repetitions that overlap a later time and keeps times strictly
            // increasing.
            var expanded = new SortedSet<TimeSpan>();
            for (int i = 0; i < starts.Length; i++)
            {
                TimeSpan end;
                // Each run's repetitions end at the first bound that applies: the duration, then
                // (in None mode) the next time, then the period end.
                if (duration > TimeSpan.Zero)
                {
                    end = starts[i] + duration;
                }
                else if (period == JalderiaSchedulePeriod.None)
                {
                    // The last None time gets no repetitions without a duration. For example,
                    // starts 0, 10m and 30m with span 5m give 5, 10, 15, 20, 25 and 30 minutes
                    // once 0 is removed.
                    end = i + 1 < starts.Length ? starts[i + 1] : starts[i];
                }
                else
                {
                    end = periodEnd;
                }

                // Repetitions never cross into the next period. For example, Daily at 23:00 with
                // span 30m gives 23:00 and 23:30 only.
                if (end > periodEnd)
                {
                    end = periodEnd;
                }

                expanded.Add(starts[i]);
                for (TimeSpan repetition = starts[i] + repetitiveSpan; repetition < end; repetition += repetitiveSpan)
                {
                    expanded.Add(repetition);
                }
            }

            if (period == JalderiaSchedulePeriod.None)
            {
                // the start itself is the scheduler's undefined start, not one of the times
                expanded.Remove(TimeSpan.Zero);
            }

            times = expanded.ToArray();
        }

        /// <summary>
        /// Drops the repetitions of the start before a None-mode cycle starts again from its last run.
        /// </summary>
        public void TrimFirstRepetitions()
        {
            // Keeps only times from the first base time on. Nothing is dropped when no base times
            // are set.
            if (baseTimes != null && baseTimes.Length > 0)
            {
                var first = baseTimes[0];
                times = times.Where(time => time >= first).ToArray();
            }
        }

        private TimeSpan[] GetFloatingSpans(int year, int month)
        {
            // Distinct is needed because two floating dates can fall on the same day, such as
            // Fourth and Last in a month with four of that weekday.
            return calculatedDates.Select(date => date.GetSpan(year, month)).Distinct().OrderBy(span => span).ToArray();
        }

        public override string ToString()
        {
            return string.Format("{0} from {1} till {2}, times [{3}], every {4}, repeat {5} for {6}, floating dates [{7}]",
                period, startTime, expirationTime,
                times == null ? null : string.Join(", ", times),
                recurEvery, repetitiveSpan, duration,
                calculatedDates == null ? null : string.Join(", ", calculatedDates));
        }
    }
}
