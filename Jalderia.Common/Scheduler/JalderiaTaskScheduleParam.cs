/*
 * Computes, for one scheduled policy, when its action should next run and how long to wait until
 * then, keeping a cursor into the schedule entry's ordered time offsets and into its parameter
 * sets. ResetWaitingTime starts from scratch and, when the start time lies in the past, replays
 * the schedule up to the present. CalculateWaitingTime instead advances from the cursor left by
 * the previous calculation, so after the first calculation the calls must follow the runs in
 * order. Both go through CalculateScheduledActionTime for recurring periods or
 * CalculateSingleActionTime for a one-off run; these set tillStart, nextOccurence and the cursor
 * fields together, flag the result against the entry's exclusion lists and pick the parameter set
 * that GetActualParameters returns. A separate private path can instead push an occurrence forward
 * past excluded values.
 */
using System;

using System.Timers;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// One instance per scheduled policy holds the cursor into its schedule; TimeSpan.MaxValue in
    /// tillStart together with DateTime.MaxValue as a returned time means no further run is
    /// planned.
    /// </summary>
    public class JalderiaTaskScheduleParam
    {
        /// <summary>
        /// Identifies the policy in trace messages.
        /// </summary>
        public Guid policyId;

        /// <summary>
        /// Wait from the moment of calculation until nextOccurence, rebuilt by each calculation;
        /// TimeSpan.MaxValue marks an expired or finished schedule, or a single start already past,
        /// and ResetWaitingTime skips re-basing it in that case.
        /// </summary>
        public TimeSpan tillStart;

        /// <summary>
        /// Schedule definition read on every calculation; its times array holds run offsets from
        /// the start of one period, and both the scan and the advance check below rely on those
        /// offsets being in ascending order.
        /// </summary>
        public JalderiaScheduleEntry scheduleEntry;

        public TimerAction ScheduledAction;

        /// <summary>
        /// Cursors start unset, so the first calculation after construction scans from the
        /// beginning, just like one after Reset.
        /// </summary>
        public JalderiaTaskScheduleParam(Guid policyId, JalderiaScheduleEntry scheduleEntry, TimerAction scheduledAction)
        {
            this.policyId = policyId;
            this.scheduleEntry = scheduleEntry;
            this.ScheduledAction = scheduledAction;
        }

        /// <summary>
        /// Set only for period None on the first calculation: the first run happens immediately and
        /// the times list has not been entered yet. The next advance clears it and restarts the
        /// cursor at index 0.
        /// </summary>
        private bool undefinedStart = false;

        /// <summary>
        /// Result of CheckForExclusion for the latest occurrence; the occurrence itself is kept,
        /// and only this flag records the match.
        /// </summary>
        private bool mustBeExcluded = false;
        public bool MustBeExcluded
        {
            get { return mustBeExcluded; }
        }

        /// <summary>
        /// Index in scheduleEntry.times of the planned run; -1 means no position yet, or no further
        /// run after expiration or after a single run.
        /// </summary>
        private int activeSpanIndex = -1;

        /// <summary>
        /// Index into scheduleEntry.parameters for the planned run; -1 until the first
        /// NextParamIndex call or single-run calculation.
        /// </summary>
        private int activeParamIndex = -1;

        /// <summary>
        /// Last computed run time; MinValue after Reset and before any calculation, MaxValue when
        /// nothing is planned.
        /// </summary>
        private DateTime nextOccurence = DateTime.MinValue;

        /// <summary>
        /// Returns the cached value without recalculating.
        /// </summary>
        internal DateTime GetPlannedOccurence()
        {
            return this.nextOccurence;
        }

        /// <summary>
        /// Clears the cursor so the next calculation scans times from the start; mustBeExcluded and
        /// the schedule entry are left as they are.
        /// </summary>
        internal void Reset()
        {
            this.tillStart = new TimeSpan();
            this.activeSpanIndex = -1;
            this.activeParamIndex = -1;
            this.undefinedStart = false;

            this.nextOccurence = DateTime.MinValue;
        }

        /// <summary>
        /// Recomputes from scratch against the wall clock and returns the next run time, leaving
        /// tillStart measured from now.
        /// </summary>
        internal DateTime ResetWaitingTime()
        {
            // Reset first so the calculation below scans times from the start instead of advancing
            // the old cursor.
            this.Reset();

            DateTime now = DateTime.Now;
            // Drops milliseconds so the whole-second offsets in times compare exactly with the
            // current position, letting a slot equal to now count as due.
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            if (this.scheduleEntry.period == JalderiaSchedulePeriod.Single)
            {
                return this.CalculateSingleActionTime(now);
            }

            // A future or unset start time needs no replay, because the calculation itself adds
            // the gap to a future start.
            if (now <= this.scheduleEntry.startTime || this.scheduleEntry.startTime == DateTime.MinValue)
            {
                // CalculateFloatingSpans is called with the reference time before each
                // calculation; the replay below does the same for every replayed occurrence.
                this.scheduleEntry.CalculateFloatingSpans(now);
                return this.CalculateScheduledActionTime(now, true);
            }

            // Replays the schedule one occurrence at a time from the past start time, without
            // logging, so the span and parameter cursors end where continuous running would have
            // left them. Example with Daily times [08:00], start Jan 1 08:00 and now Jan 3 10:00:
            // the passes yield Jan 1 08:00, Jan 2 08:00, Jan 3 08:00 and then Jan 4 08:00, which
            // ends the loop. An expired schedule ends it with DateTime.MaxValue.
            DateTime nextOccurence = this.scheduleEntry.startTime;
            while (nextOccurence < now)
            {
                this.scheduleEntry.CalculateFloatingSpans(nextOccurence);

                nextOccurence = this.CalculateScheduledActionTime(nextOccurence, false);
            }

            // Each pass measured tillStart from the previous replayed occurrence, so it is
            // re-based on the real clock, giving 22 hours in the example above.
            if (this.tillStart != TimeSpan.MaxValue)
            {
                this.tillStart = nextOccurence - now;
            }

            JalderiaScheduler.TraceMessage(this.policyId + " next occurence: " + this.nextOccurence);

            return nextOccurence;
        }

        /// <summary>
        /// Advances from the cursor left by the previous calculation instead of resetting it, so it
        /// yields the run after the one just planned; for a single schedule a second call returns
        /// DateTime.MaxValue.
        /// </summary>
        internal DateTime CalculateWaitingTime()
        {
            DateTime now = DateTime.Now;
            if (this.scheduleEntry.period == JalderiaSchedulePeriod.Single)
            {
                return this.CalculateSingleActionTime(now);
            }

            return this.CalculateScheduledActionTime(now, true);
        }


        /// <summary>
        /// Core calculation for recurring periods. It finds the position of now within the current
        /// period, then steps activeSpanIndex to the next offset in times or wraps to the first
        /// offset of the following period. After that it applies the start gap, expiration,
        /// recurEvery, calculated dates, parameter rotation and exclusion flagging, in that order,
        /// and returns the new nextOccurence with tillStart as the wait.
        /// </summary>
        private DateTime CalculateScheduledActionTime(DateTime now, bool log)
        {
            this.mustBeExcluded = false;
            // Starts as "no run" so that only the branches below can produce a real wait.
            this.tillStart = TimeSpan.MaxValue;

            TimeSpan startTimelineInSeconds = TimeSpan.MinValue;
            bool executionWillStartInCurrentSpanTimeline = true;
            // The base of the result is the caller's time truncated to whole seconds. It is taken
            // before now may be replaced by a future start time, which is why the start gap is
            // added separately near the end.
            this.nextOccurence = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            if (scheduleEntry.startTime != DateTime.MinValue)
            {
                // For a start time in the future, the period position is computed at the start
                // time instead and the gap is remembered. Example: now 10:00 and start 13:30 the
                // same day give a gap of 3h30m and position 13:30, and the wait found from 13:30
                // is lengthened by 3h30m further down.
                startTimelineInSeconds = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second) - scheduleEntry.startTime;
                if (startTimelineInSeconds < TimeSpan.Zero)
                {
                    startTimelineInSeconds = startTimelineInSeconds.Negate();
                    now = scheduleEntry.startTime;
                    executionWillStartInCurrentSpanTimeline = false;
                }
            }

            bool setTillStart = false;
            bool recurringEnd = false;
            TimeSpan currentSpanTimelineInSeconds = TimeSpan.Zero;
            // Position of now within the current period, measured from the period's beginning in
            // the same units as the offsets in times.
            switch (this.scheduleEntry.period)
            {
                case JalderiaSchedulePeriod.Minutely:
                    currentSpanTimelineInSeconds = TimeSpan.FromSeconds(now.Second);
                    break;
                case JalderiaSchedulePeriod.Hourly:
                    currentSpanTimelineInSeconds = TimeSpan.FromMinutes(now.Minute) + TimeSpan.FromSeconds(now.Second);
                    break;
                case JalderiaSchedulePeriod.Daily:
                    currentSpanTimelineInSeconds = TimeSpan.FromHours(now.Hour) + TimeSpan.FromMinutes(now.Minute) + TimeSpan.FromSeconds(now.Second);
                    break;
                case JalderiaSchedulePeriod.Weekly:
                    // Weeks begin on Monday: DayOfWeek numbers Sunday as 0, so it maps to 6 and
                    // the other days shift down by one. Example: Wednesday 10:30:00 gives 2 days
                    // 10:30:00.
                    int dowMondayIndex = (now.DayOfWeek == DayOfWeek.Sunday) ? 6 : ((int)now.DayOfWeek) - 1;
                    currentSpanTimelineInSeconds = TimeSpan.FromDays(dowMondayIndex) + TimeSpan.FromHours(now.Hour) + TimeSpan.FromMinutes(now.Minute) + TimeSpan.FromSeconds(now.Second);
                    break;
                case JalderiaSchedulePeriod.Monthly:
                    // Day 1 is offset zero, so the 15th at 06:00 gives 14 days 6 hours.
                    currentSpanTimelineInSeconds = TimeSpan.FromDays(now.Day - 1) + TimeSpan.FromHours(now.Hour) + TimeSpan.FromMinutes(now.Minute) + TimeSpan.FromSeconds(now.Second);
                    break;
                case JalderiaSchedulePeriod.None:
                    // Period None has no calendar position; the position is the offset of the run
                    // just planned, or zero before the first offset has been entered.
                    currentSpanTimelineInSeconds = this.activeSpanIndex < 0 || this.undefinedStart ? TimeSpan.Zero : this.scheduleEntry.times[this.activeSpanIndex];
                    break;
            }

            // First calculation after a reset: locate the first offset not yet passed.
            if (this.activeSpanIndex < 0)
            {
                if (this.scheduleEntry.period == JalderiaSchedulePeriod.None)
                {
                    // With period None the first run is due immediately, and the times list is
                    // entered only on the next advance.
                    this.tillStart = TimeSpan.Zero;
                    this.activeSpanIndex = 0;
                    setTillStart = true;
                    this.undefinedStart = true;
                }
                else
                {
                    // Takes the first offset at or after the position. Example: Daily times
                    // [08:00, 18:00] at 12:00 select index 1 with a wait of 6 hours; at 20:00
                    // nothing matches and the wrap below applies.
                    for (int i = 0; i < this.scheduleEntry.times.Length; i++)
                    {
                        TimeSpan oneSpan = this.scheduleEntry.times[i];
                        // The index is still -1 inside this loop, so an offset exactly equal to
                        // the position is taken with a zero wait; this is how a replay that starts
                        // at the start time counts that first slot.
                        if (oneSpan > currentSpanTimelineInSeconds ||
                            (this.activeSpanIndex < 0 && oneSpan == currentSpanTimelineInSeconds))
                        {
                            this.tillStart = oneSpan - currentSpanTimelineInSeconds;
                            this.activeSpanIndex = i;
                            setTillStart = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Leaving the undefined start: the increment below then lands on index 0, and
                // since the position used was zero, the first wait equals times[0].
                if (this.undefinedStart)
                {
                    this.activeSpanIndex = -1;
                    this.undefinedStart = false;
                }

                // Running past the last offset ends this period's cycle; the wrap below takes
                // over, and recurEvery may then add idle periods.
                if (++this.activeSpanIndex == this.scheduleEntry.times.Length)
                {
                    recurringEnd = true;
                    setTillStart = false;
                }
                else
                {
                    TimeSpan nextScheduledSpan = this.scheduleEntry.times[this.activeSpanIndex];

                    // Offsets must lie after the current position. Index 0 is exempt because here
                    // it is only reached from the undefined start, where the position is zero.
                    if (nextScheduledSpan <= currentSpanTimelineInSeconds && this.activeSpanIndex != 0)
                    {
                        throw new ApplicationException(String.Format("Internal error. Span: {0}; active index: {1}; already run: {2}",
                            nextScheduledSpan, this.activeSpanIndex, currentSpanTimelineInSeconds));
                    }

                    this.tillStart = nextScheduledSpan - currentSpanTimelineInSeconds;
                    setTillStart = true;
                }
            }

            // A monthly offset that falls past the end of this month cannot run in it. Example: an
            // offset of 30 days means the 31st at 00:00, and in a 30-day month the test 30 days <=
            // 30 days sends the run into the wrap.
            if (this.scheduleEntry.period == JalderiaSchedulePeriod.Monthly)
            {
                if (setTillStart && TimeSpan.FromDays(DateTime.DaysInMonth(now.Year, now.Month)) <= this.scheduleEntry.times[this.activeSpanIndex])
                {
                    setTillStart = false;
                    recurringEnd = true;
                }
            }

            // Wrap to the first offset of the next period: the remaining time of this period plus
            // times[0]. Example: Daily at 20:00 with times[0] = 08:00 gives 24h - 20h + 8h = 12
            // hours.
            if (!setTillStart && this.scheduleEntry.times.Length > 0)
            {
                this.activeSpanIndex = 0;
                switch (this.scheduleEntry.period)
                {
                    case JalderiaSchedulePeriod.Minutely:
                        this.tillStart = TimeSpan.FromMinutes(1) - currentSpanTimelineInSeconds + this.scheduleEntry.times[0];
                        break;
                    case JalderiaSchedulePeriod.Hourly:
                        this.tillStart = TimeSpan.FromHours(1) - currentSpanTimelineInSeconds + this.scheduleEntry.times[0];
                        break;
                    case JalderiaSchedulePeriod.Daily:
                        this.tillStart = TimeSpan.FromDays(1) - currentSpanTimelineInSeconds + this.scheduleEntry.times[0];
                        break;
                    case JalderiaSchedulePeriod.Weekly:
                        this.tillStart = TimeSpan.FromDays(7) - currentSpanTimelineInSeconds + this.scheduleEntry.times[0];
                        break;
                    case JalderiaSchedulePeriod.Monthly:
                        // floating dates: to the next month, whose dates are calculated below
                        this.tillStart = TimeSpan.FromDays(DateTime.DaysInMonth(now.Year, now.Month)) - currentSpanTimelineInSeconds;
                        // When calculatedDates is set, the wait stops at the start of the next
                        // month; if that array is non-empty, the step further down then moves the
                        // run to the calculated day.
                        if (this.scheduleEntry.calculatedDates == null)
                        {
                            this.tillStart += this.scheduleEntry.times[0];
                            // skip the months too short for the first time span
                            for (DateTime month = new DateTime(now.Year, now.Month, 1).AddMonths(1); TimeSpan.FromDays(DateTime.DaysInMonth(month.Year, month.Month)) <= this.scheduleEntry.times[0]; month = month.AddMonths(1))
                            {
                                this.tillStart += TimeSpan.FromDays(DateTime.DaysInMonth(month.Year, month.Month));
                            }
                        }
                        break;
                    case JalderiaSchedulePeriod.None:
                        // Period None restarts its list at times[0], measured from the current
                        // time.
                        this.scheduleEntry.TrimFirstRepetitions();
                        this.tillStart = this.scheduleEntry.times[0];
                        break;
                }
            }

            // Adds back the gap to a future start time that was found at the top.
            if (!executionWillStartInCurrentSpanTimeline)
            {
                this.tillStart = this.tillStart + startTimelineInSeconds;
            }

            this.nextOccurence += this.tillStart;

            // An expiration time of MinValue means none. Past the expiration time the schedule
            // stops and the cursor returns to -1.
            if (this.scheduleEntry.expirationTime != DateTime.MinValue && this.nextOccurence > this.scheduleEntry.expirationTime)
            {
                this.activeSpanIndex = -1;
                this.tillStart = TimeSpan.MaxValue;
                return DateTime.MaxValue;
            }

            // recurEvery adds idle periods only after a full cycle through the offsets, so every
            // offset within an active period still runs. Example: Daily with recurEvery 3 adds 2
            // days to each wrap.
            if (this.scheduleEntry.recurEvery > 1)
            {
                TimeSpan recurringTimeSpan = TimeSpan.Zero;
                if (recurringEnd == true)
                {
                    switch (this.scheduleEntry.period)
                    {
                        case JalderiaSchedulePeriod.Minutely:
                            recurringTimeSpan = TimeSpan.FromMinutes(this.scheduleEntry.recurEvery - 1);
                            break;
                        case JalderiaSchedulePeriod.Hourly:
                            recurringTimeSpan = TimeSpan.FromHours(this.scheduleEntry.recurEvery - 1);
                            break;
                        case JalderiaSchedulePeriod.Daily:
                            recurringTimeSpan = TimeSpan.FromDays(this.scheduleEntry.recurEvery - 1);
                            break;
                        case JalderiaSchedulePeriod.Weekly:
                            recurringTimeSpan = TimeSpan.FromDays((this.scheduleEntry.recurEvery - 1) * 7);
                            break;
                        case JalderiaSchedulePeriod.Monthly:
                            // Months differ in length, so this sums the actual day counts of the
                            // skipped months. A probe date steps forward by 28 days, twice when it
                            // stays in the same month, to reach each next month. Example: from Jan
                            // 15 with recurEvery 3 it adds 31 + 28 days in a non-leap year,
                            // landing on Mar 15.
                            DateTime startTime = this.nextOccurence;
                            for (int i = 1; i < this.scheduleEntry.recurEvery; ++i)
                            {
                                recurringTimeSpan += TimeSpan.FromDays(DateTime.DaysInMonth(startTime.Year, startTime.Month));
                                DateTime previousStartTime = startTime;

                                startTime = startTime.AddDays(28);
                                if (startTime.Month == previousStartTime.Month)
                                {
                                    startTime = startTime.AddDays(28);
                                }
                            }
                            break;
                        // Period None cannot combine a wrap with a recurEvery above 1.
                        default:
                            throw new NotSupportedException();
                    }

                    this.tillStart += recurringTimeSpan;
                    this.nextOccurence += recurringTimeSpan;
                }
            }

            // Only a wrap into a new period consults calculatedDates. CalculateDates receives the
            // date of the planned occurrence, and the difference to the DateTime it returns shifts
            // both the wait and the occurrence.
            if (!setTillStart && this.scheduleEntry.calculatedDates != null && this.scheduleEntry.calculatedDates.Length > 0)
            {
                TimeSpan timeSpanToNextDate = this.scheduleEntry.CalculateDates(this.nextOccurence.Date) - this.nextOccurence;
                this.tillStart += timeSpanToNextDate;
                this.nextOccurence += timeSpanToNextDate;

                if (this.scheduleEntry.repetitiveSpan > TimeSpan.Zero)
                {
                    // Receives the day count of the month in which the shifted occurrence falls.
                    this.scheduleEntry.CalculateRepetitions(DateTime.DaysInMonth(this.nextOccurence.Year, this.nextOccurence.Month));
                }
            }

            // Each computed occurrence advances the parameter rotation once.
            this.NextParamIndex();

            // No run is planned when tillStart is MaxValue, so there is nothing to check.
            if (this.tillStart != TimeSpan.MaxValue)
            {
                this.mustBeExcluded = this.CheckForExclusion(this.nextOccurence);
            }


            // The replay in ResetWaitingTime passes false to keep its intermediate steps out of
            // the trace.
            if (log)
            {
                JalderiaScheduler.TraceMessage(this.policyId + " next occurence: " + this.nextOccurence);
            }

            return this.nextOccurence;
        }

        /// <summary>
        /// One-off schedule: the first call after a reset plans scheduleEntry.startTime, and each
        /// later call reports that nothing remains.
        /// </summary>
        private DateTime CalculateSingleActionTime(DateTime now)
        {
            this.nextOccurence = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            if (this.activeSpanIndex < 0)
            {
                this.activeSpanIndex = 0;
                this.activeParamIndex = 0;
                // A start time already past gives a negative wait and is treated as never running
                // rather than as running late.
                this.tillStart = this.scheduleEntry.startTime - new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                if (this.tillStart < TimeSpan.Zero)
                {
                    this.activeSpanIndex = -1;
                    this.tillStart = TimeSpan.MaxValue;
                    this.nextOccurence = DateTime.MaxValue;
                }
                else
                {
                    this.nextOccurence = this.scheduleEntry.startTime;
                }
            }
            else
            {
                // The single run has already been planned once.
                this.activeSpanIndex = -1;
                this.tillStart = TimeSpan.MaxValue;
                this.nextOccurence = DateTime.MaxValue;
            }

            return this.nextOccurence;
        }

        /// <summary>
        /// Returns the parameter array chosen for the planned run, or null when no parameter sets
        /// exist or none has been chosen yet.
        /// </summary>
        internal object[] GetActualParameters()
        {
            if (this.activeParamIndex >= 0 && this.scheduleEntry.parameters != null && this.scheduleEntry.parameters.Length > 0)
            {
                return this.scheduleEntry.parameters[this.activeParamIndex];
            }

            return null;
        }

        /// <summary>
        /// Rotates through the parameter sets. The first pick is aligned to the span index; after
        /// that, each call takes the next set and wraps to 0. Example: 3 sets and a first span
        /// index of 4 start at set 1, then go to 2, 0 and 1. The returned flag only reports whether
        /// parameters exist.
        /// </summary>
        private bool NextParamIndex()
        {
            if (this.scheduleEntry.parameters == null || this.scheduleEntry.parameters.Length == 0)
            {
                return false;
            }

            if (this.activeParamIndex < 0)
            {
                this.activeParamIndex = this.activeSpanIndex % this.scheduleEntry.parameters.Length;
            }
            else
            {
                if (++this.activeParamIndex == this.scheduleEntry.parameters.Length)
                {
                    this.activeParamIndex = 0;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether the occurrence falls on an excluded minute, hour, week day, calendar
        /// date or month, without moving the occurrence. Every list is checked even after a match,
        /// so each matching rule is traced.
        /// </summary>
        private bool CheckForExclusion(DateTime nextOccurence)
        {
            bool result = false;
            if (scheduleEntry.minutesExcluded != null)
            {
                int scheduledMinuteExclusionsCount = scheduleEntry.minutesExcluded.Where(excludedMinute => excludedMinute == nextOccurence.Minute).Count();
                if (scheduledMinuteExclusionsCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Minute exclusion detected: " + nextOccurence);
                    result = true;
                }
            }

            if (scheduleEntry.hoursExcluded != null)
            {
                int scheduledHourExclusionsCount = scheduleEntry.hoursExcluded.Where(excludedHour => excludedHour == nextOccurence.Hour).Count();
                if (scheduledHourExclusionsCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Hour exclusion detected: " + nextOccurence);
                    result = true;
                }
            }

            if (scheduleEntry.weekDaysExcluded != null)
            {
                int scheduledWeekDayExclusionCount = scheduleEntry.weekDaysExcluded.Where(excludedWeekDay => excludedWeekDay == nextOccurence.DayOfWeek).Count();
                if (scheduledWeekDayExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Week day exclusion detected: " + nextOccurence);
                    result = true;
                }
            }

            if (scheduleEntry.datesExcluded != null)
            {
                int scheduledDateExclusionCount = scheduleEntry.datesExcluded.Where(excludedDate => excludedDate.Date == nextOccurence.Date).Count();
                if (scheduledDateExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Date exclusion detected: " + nextOccurence);
                    result = true;
                }
            }

            if (scheduleEntry.monthsExcluded != null)
            {
                int scheduledMonthExclusionCount = scheduleEntry.monthsExcluded.Where(excludedMonth => excludedMonth == nextOccurence.Month).Count();
                if (scheduledMonthExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Month exclusion detected: " + nextOccurence);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Thin wrapper over ProcessExclusionsInTriggering.
        /// </summary>
        private DateTime ProcessExclusions(DateTime nextOccurence)
        {
            return ProcessExclusionsInTriggering(nextOccurence);
        }

        /// <summary>
        /// Pushes an occurrence forward until it no longer hits any exclusion list, handling
        /// minutes, hours, week days, dates and months in that order. It updates tillStart and the
        /// span and parameter cursors to match, then returns the moved time. Each list has its own
        /// loop, which re-tests after every move.
        /// </summary>
        private DateTime ProcessExclusionsInTriggering(DateTime nextOccurence)
        {
            if (scheduleEntry.minutesExcluded != null)
            {
                int scheduledMinuteExclusionsCount = scheduleEntry.minutesExcluded.Where(excludedMinute => excludedMinute == nextOccurence.Minute).Count();
                while (scheduledMinuteExclusionsCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Minute exclusion detected: " + nextOccurence);
                    // Moves to the start of the next minute plus times[0]. Example: 10:15:20 with
                    // times[0] = 5 seconds waits 40 + 5 seconds and moves to 10:16:05.
                    TimeSpan timeSpanTillStart = TimeSpan.FromSeconds(60 - nextOccurence.Second) + this.scheduleEntry.times[0];
                    this.tillStart += timeSpanTillStart;
                    nextOccurence += timeSpanTillStart;
                    // The jump starts a new period, so both cursors restart at the first offset
                    // and the first parameter set.
                    this.activeSpanIndex = 0; this.activeParamIndex = 0;
                    JalderiaScheduler.TraceMessage("Waiting for: {0}; moved to: {1}", timeSpanTillStart.ToString(), nextOccurence.ToString());
                    scheduledMinuteExclusionsCount = scheduleEntry.minutesExcluded.Where(excludedMinute => excludedMinute == nextOccurence.Minute).Count();
                }
            }

            if (scheduleEntry.hoursExcluded != null)
            {
                int scheduledHourExclusionsCount = scheduleEntry.hoursExcluded.Where(excludedHour => excludedHour == nextOccurence.Hour).Count();
                while (scheduledHourExclusionsCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Hour exclusion detected: " + nextOccurence);
                    // Moves to the top of the next hour plus times[0]. Example: 10:15:20 waits
                    // 3600 - 900 - 20 = 2680 seconds to reach 11:00:00, then adds times[0].
                    TimeSpan timeSpanTillStart = TimeSpan.FromSeconds(3600 - nextOccurence.Minute * 60 - nextOccurence.Second) + this.scheduleEntry.times[0];
                    this.tillStart += timeSpanTillStart;
                    nextOccurence += timeSpanTillStart;
                    this.activeSpanIndex = 0; this.activeParamIndex = 0;

                    JalderiaScheduler.TraceMessage("Waiting for: {0}; moved to: {1}", timeSpanTillStart.ToString(), nextOccurence.ToString());
                    scheduledHourExclusionsCount = scheduleEntry.hoursExcluded.Where(excludedHour => excludedHour == nextOccurence.Hour).Count();
                }
            }

            if (scheduleEntry.weekDaysExcluded != null)
            {
                int scheduledWeekDayExclusionCount = scheduleEntry.weekDaysExcluded.Where(excludedWeekDay => excludedWeekDay == nextOccurence.DayOfWeek).Count();
                while (scheduledWeekDayExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Week day exclusion detected: " + nextOccurence);
                    TimeSpan timeSpanTillStart = TimeSpan.Zero;
                    // How far to step depends on the period, since each period counts its offsets
                    // from a different origin.
                    switch (this.scheduleEntry.period)
                    {
                        case JalderiaSchedulePeriod.None:
                            // For period None the last offset is compared with what is left of the
                            // current day. If it does not fit in the rest of the day, the cursor
                            // steps to the next offset, or back to times[0] after the last one.
                            // This branch moves only the returned time, not tillStart.
                            TimeSpan lastTime = this.scheduleEntry.times[this.scheduleEntry.times.Length - 1];
                            TimeSpan restDay = TimeSpan.FromDays(1) - TimeSpan.FromHours(nextOccurence.Hour) - TimeSpan.FromMinutes(nextOccurence.Minute) - TimeSpan.FromSeconds(nextOccurence.Second);
                            if (lastTime >= restDay)
                            {
                                if (this.activeSpanIndex == this.scheduleEntry.times.Length - 1)
                                {
                                    timeSpanTillStart = this.scheduleEntry.times[0];
                                    this.activeSpanIndex = 0; this.activeParamIndex = 0;
                                }
                                else
                                {
                                    timeSpanTillStart = this.scheduleEntry.times[this.activeSpanIndex + 1] - this.scheduleEntry.times[this.activeSpanIndex];
                                    this.activeSpanIndex++;
                                    this.NextParamIndex();
                                }
                            }
                            else
                            {
                                // Otherwise it steps over as many whole multiples of the last
                                // offset as fit in the rest of the day, leaving the cursors alone.
                                // Example: 5 hours left and a last offset of 2 hours give 2 steps,
                                // so 4 hours.
                                long scheduledTimesCount = (long)(restDay.TotalSeconds / lastTime.TotalSeconds);
                                timeSpanTillStart = TimeSpan.FromSeconds(lastTime.TotalSeconds * scheduledTimesCount);
                            }
                            nextOccurence += timeSpanTillStart;
                            break;
                        case JalderiaSchedulePeriod.Minutely:
                        case JalderiaSchedulePeriod.Hourly:
                        case JalderiaSchedulePeriod.Daily:
                            // These periods jump to the next midnight plus times[0]. Example:
                            // 22:30:00 waits 1h30m plus times[0].
                            timeSpanTillStart = TimeSpan.FromSeconds(24 * 3600 - ((nextOccurence.Hour * 60 + nextOccurence.Minute) * 60 + nextOccurence.Second)) + this.scheduleEntry.times[0];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = 0; this.activeParamIndex = 0;
                            break;
                        case JalderiaSchedulePeriod.Weekly:
                            // Weekly steps to the next offset in times. After the last offset it
                            // wraps through the rest of the week to times[0] of the next week and
                            // restarts the parameter sets.
                            int nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(7) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        case JalderiaSchedulePeriod.Monthly:
                            nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            // Monthly does the same, using the month's day count as the period
                            // length. Example: offsets [5 days, 20 days] at index 1 in a 30-day
                            // month give 30 - 20 + 5 = 15 days, from the 21st to the 6th of the
                            // next month.
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            DateTime monthlyNextTestPoint = nextOccurence + timeSpanTillStart;
                            // If the step would land in another calendar month, it is replaced by
                            // the wrap to times[0] of the next month.
                            if (monthlyNextTestPoint.Month != nextOccurence.Month)
                            {
                                timeSpanTillStart = TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) -
                                    this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0];
                                nextActiveSpanIndex = 0;
                            }
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        default:
                            throw new ApplicationException(this.scheduleEntry.period + " period does not support week day exclusions.");
                    }
                    JalderiaScheduler.TraceMessage("Waiting for: {0}; moved to: {1}", timeSpanTillStart.ToString(), nextOccurence.ToString());
                    // Re-tests the moved time; the loop ends only on a week day that is not
                    // excluded.
                    scheduledWeekDayExclusionCount = scheduleEntry.weekDaysExcluded.Where(excludedWeekDay => excludedWeekDay == nextOccurence.DayOfWeek).Count();
                }
            }

            if (scheduleEntry.datesExcluded != null)
            {
                // Dates use the same stepping rules as week days, repeated while the candidate's
                // calendar date appears in datesExcluded; the time of day in the listed dates is
                // ignored.
                int scheduledDateExclusionCount = scheduleEntry.datesExcluded.Where(excludedDate => excludedDate.Date == nextOccurence.Date).Count();
                while (scheduledDateExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Date exclusion detected: " + nextOccurence);
                    TimeSpan timeSpanTillStart = TimeSpan.Zero;
                    switch (this.scheduleEntry.period)
                    {
                        case JalderiaSchedulePeriod.None:
                            TimeSpan lastTime = this.scheduleEntry.times[this.scheduleEntry.times.Length - 1];
                            TimeSpan restDay = TimeSpan.FromDays(1) - TimeSpan.FromHours(nextOccurence.Hour) - TimeSpan.FromMinutes(nextOccurence.Minute) - TimeSpan.FromSeconds(nextOccurence.Second);
                            if (lastTime >= restDay)
                            {
                                if (this.activeSpanIndex == this.scheduleEntry.times.Length - 1)
                                {
                                    timeSpanTillStart = this.scheduleEntry.times[0];
                                    this.activeSpanIndex = 0; this.activeParamIndex = 0;
                                }
                                else
                                {
                                    timeSpanTillStart = this.scheduleEntry.times[this.activeSpanIndex + 1] - this.scheduleEntry.times[this.activeSpanIndex];
                                    this.activeSpanIndex++;
                                    this.NextParamIndex();
                                }
                            }
                            else
                            {
                                long scheduledTimesCount = (long)(restDay.TotalSeconds / lastTime.TotalSeconds);
                                timeSpanTillStart = TimeSpan.FromSeconds(lastTime.TotalSeconds * scheduledTimesCount);
                            }
                            nextOccurence += timeSpanTillStart;
                            break;
                        case JalderiaSchedulePeriod.Minutely:
                        case JalderiaSchedulePeriod.Hourly:
                        case JalderiaSchedulePeriod.Daily:
                            timeSpanTillStart = TimeSpan.FromSeconds(24 * 3600 - ((nextOccurence.Hour * 60 + nextOccurence.Minute) * 60 + nextOccurence.Second)) + this.scheduleEntry.times[0];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = 0; this.activeParamIndex = 0;
                            break;
                        case JalderiaSchedulePeriod.Weekly:
                            int nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(7) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        case JalderiaSchedulePeriod.Monthly:
                            nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            DateTime monthlyNextTestPoint = nextOccurence + timeSpanTillStart;
                            if (monthlyNextTestPoint.Month != nextOccurence.Month)
                            {
                                timeSpanTillStart = TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) -
                                    this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0];
                                nextActiveSpanIndex = 0;
                            }
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        default:
                            throw new ApplicationException(this.scheduleEntry.period + " period does not support explicit date exclusions.");
                    }
                    JalderiaScheduler.TraceMessage("Waiting for: {0}; moved to: {1}", timeSpanTillStart.ToString(), nextOccurence.ToString());
                    scheduledDateExclusionCount = scheduleEntry.datesExcluded.Where(excludedDate => excludedDate.Date == nextOccurence.Date).Count();
                }
            }

            // Month exclusions have no branch for period None, so it reaches the default branch
            // and throws.
            if (scheduleEntry.monthsExcluded != null)
            {
                int scheduledMonthExclusionCount = scheduleEntry.monthsExcluded.Where(excludedMonth => excludedMonth == nextOccurence.Month).Count();
                while (scheduledMonthExclusionCount > 0)
                {
                    JalderiaScheduler.TraceMessage("Month exclusion detected: " + nextOccurence);
                    TimeSpan timeSpanTillStart = TimeSpan.Zero;
                    switch (this.scheduleEntry.period)
                    {
                        case JalderiaSchedulePeriod.Minutely:
                        case JalderiaSchedulePeriod.Hourly:
                        case JalderiaSchedulePeriod.Daily:
                            // Adds the month's day count measured from midnight of the current
                            // day, then times[0]. Example: Mar 10 12:00 waits 31 days minus 12
                            // hours, landing on Apr 10 00:00 plus times[0]; the loop repeats while
                            // that month is excluded too.
                            timeSpanTillStart = TimeSpan.FromSeconds(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month) * 24 * 3600 - ((nextOccurence.Hour * 60 + nextOccurence.Minute) * 60 + nextOccurence.Second)) + this.scheduleEntry.times[0];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = 0; this.activeParamIndex = 0;
                            break;
                        case JalderiaSchedulePeriod.Weekly:
                            int nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(7) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        case JalderiaSchedulePeriod.Monthly:
                            nextActiveSpanIndex = this.activeSpanIndex == this.scheduleEntry.times.Length - 1 ? 0 : this.activeSpanIndex + 1;
                            timeSpanTillStart = nextActiveSpanIndex == 0 ?
                                TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) - this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0] :
                                this.scheduleEntry.times[nextActiveSpanIndex] - this.scheduleEntry.times[this.activeSpanIndex];
                            DateTime monthlyNextTestPoint = nextOccurence + timeSpanTillStart;
                            if (monthlyNextTestPoint.Month != nextOccurence.Month)
                            {
                                timeSpanTillStart = TimeSpan.FromDays(DateTime.DaysInMonth(nextOccurence.Year, nextOccurence.Month)) -
                                    this.scheduleEntry.times[this.activeSpanIndex] + this.scheduleEntry.times[0];
                                nextActiveSpanIndex = 0;
                            }
                            this.tillStart += timeSpanTillStart;
                            nextOccurence += timeSpanTillStart;
                            this.activeSpanIndex = nextActiveSpanIndex;
                            if (nextActiveSpanIndex == 0)
                            {
                                this.activeParamIndex = 0;
                            }
                            else
                            {
                                this.NextParamIndex();
                            }
                            break;
                        default:
                            throw new ApplicationException(this.scheduleEntry.period + " period does not support explicit date exclusions.");
                    }
                    JalderiaScheduler.TraceMessage("Waiting for: {0}; moved to: {1}", timeSpanTillStart.ToString(), nextOccurence.ToString());
                    scheduledMonthExclusionCount = scheduleEntry.monthsExcluded.Where(excludedMonth => excludedMonth == nextOccurence.Month).Count();
                }
            }

            // Returns the adjusted time; the mustBeExcluded flag is not changed here.
            return nextOccurence;
        }
    }
}
