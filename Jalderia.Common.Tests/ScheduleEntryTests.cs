/*
 * Checks schedule-entry validation and next-run computation on the shared scheduler without
 * running any action. Every entry starts at a fixed Monday, the 1st of the month, at midnight.
 * Prepare verifies the entry, computes its floating spans and wraps it in a schedule parameter.
 * Each call to CalculateWaitingTime then advances that parameter to its next planned run, and the
 * tests compare those runs with expected times. The cases cover each period, refused entries,
 * months too short for a day, exclusions, recurrence, expiration, rotating parameter sets,
 * floating dates and repetitions within a duration.
 */
using System;
using System.Linq;

using Jalderia.Common.Scheduler;
using Xunit;

namespace Jalderia.Common.Tests
{
    [Collection("Jalderia")]
    public class ScheduleEntryTests
    {
        // a Monday, the 1st of a month, at midnight: the start of every period
        private static readonly DateTime Start = new DateTime(2029, 10, 1);

        private readonly JalderiaScheduler scheduler;

        public ScheduleEntryTests(JalderiaFixture fixture)
        {
            scheduler = fixture.Scheduler;
        }

        /// <summary>
        /// With no times given, times is null rather than an empty array. The refusal cases treat
        /// an empty array as invalid, while Single and floating-date entries are built without
        /// times.
        /// </summary>
        private static JalderiaScheduleEntry Entry(JalderiaSchedulePeriod period, params string[] times)
        {
            return new JalderiaScheduleEntry
            {
                period = period,
                startTime = Start,
                times = times.Length == 0 ? null : times.Select(TimeSpan.Parse).ToArray()
            };
        }

        private JalderiaTaskScheduleParam Prepare(JalderiaScheduleEntry entry)
        {
            // The entry goes by ref, so whatever VerifyScheduleEntry sets on it is what the
            // parameter is built from. Passing true makes an invalid entry throw rather than
            // return false.
            Assert.True(scheduler.VerifyScheduleEntry(ref entry, true));
            // Floating spans are computed from the entry's own start, so moving startTime before
            // Prepare moves the floating runs too.
            entry.CalculateFloatingSpans(entry.startTime);
            return new JalderiaTaskScheduleParam(Guid.NewGuid(), entry, null);
        }

        private DateTime[] Runs(JalderiaScheduleEntry entry, int count)
        {
            var param = Prepare(entry);
            // Each call moves the parameter to its next run, so element i is the i-th planned run.
            // ToArray forces the calls to happen once each, in order.
            return Enumerable.Range(0, count).Select(i => param.CalculateWaitingTime()).ToArray();
        }

        [Theory]
        [InlineData("period")]
        [InlineData("expiration before start")]
        [InlineData("negative repetition")]
        [InlineData("repetition longer than duration")]
        [InlineData("negative recurrence")]
        [InlineData("empty times")]
        [InlineData("no times")]
        [InlineData("floating dates not monthly")]
        [InlineData("single with times")]
        [InlineData("zero span in undefined mode")]
        [InlineData("minute exclusion daily")]
        [InlineData("monthly with dates and times")]
        [InlineData("equal times")]
        [InlineData("time out of period")]
        public void InvalidEntryIsRefused(string fault)
        {
            // Each case either breaks one rule of an otherwise valid daily entry at 10:00 or
            // builds a new entry that is invalid on its own.
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00");
            switch (fault)
            {
                case "period": entry.period = (JalderiaSchedulePeriod)7; break;
                case "expiration before start": entry.expirationTime = Start.AddDays(-1); break;
                case "negative repetition": entry.repetitiveSpan = TimeSpan.FromHours(-1); break;
                case "repetition longer than duration": entry.repetitiveSpan = TimeSpan.FromHours(2); entry.duration = TimeSpan.FromHours(1); break;
                case "negative recurrence": entry.recurEvery = -1; break;
                case "empty times": entry.times = new TimeSpan[0]; break;
                case "no times": entry.times = null; break;
                case "floating dates not monthly": entry.calculatedDates = new[] { new JalderiaFloatingDate() }; break;
                case "single with times": entry.period = JalderiaSchedulePeriod.Single; break;
                // In the undefined period the times are offsets, so 00:00 is a zero span.
                case "zero span in undefined mode": entry = Entry(JalderiaSchedulePeriod.None, "00:00", "01:00"); break;
                case "minute exclusion daily": entry.minutesExcluded = new[] { 5 }; break;
                case "monthly with dates and times":
                    entry.period = JalderiaSchedulePeriod.Monthly;
                    entry.calculatedDates = new[] { new JalderiaFloatingDate(JalderiaWeekOfMonth.First, DayOfWeek.Monday, TimeSpan.Zero) };
                    break;
                case "equal times": entry = Entry(JalderiaSchedulePeriod.Daily, "10:00", "10:00"); break;
                // An Hourly time has to fall within the hour, and 01:00 is a whole hour past the
                // period start.
                case "time out of period": entry = Entry(JalderiaSchedulePeriod.Hourly, "01:00"); break;
            }

            // The same entry is checked in both reporting modes: as a false return, then as an
            // InvalidScheduleEntryException.
            Assert.False(scheduler.VerifyScheduleEntry(ref entry, false));
            Assert.Throws<InvalidScheduleEntryException>(() => scheduler.VerifyScheduleEntry(ref entry, true));
        }

        /// <summary>
        /// Times are offsets from the start of the period, and the last expected run falls in the
        /// next period. Daily 10:00 and 14:00 give 10:00, then 14:00, then 1.10:00 on Tuesday.
        /// Monthly 4.12:00 gives 5 October at noon, then 35.12:00, which is 5 November at noon
        /// because October has 31 days.
        /// </summary>
        [Theory]
        [InlineData(JalderiaSchedulePeriod.Minutely, new[] { "00:00:10", "00:00:40" }, new[] { "00:00:10", "00:00:40", "00:01:10" })]
        [InlineData(JalderiaSchedulePeriod.Hourly, new[] { "00:15" }, new[] { "00:15", "01:15" })]
        [InlineData(JalderiaSchedulePeriod.Daily, new[] { "10:00", "14:00" }, new[] { "10:00", "14:00", "1.10:00" })]
        [InlineData(JalderiaSchedulePeriod.Weekly, new[] { "1.08:00" }, new[] { "1.08:00", "8.08:00" })]
        [InlineData(JalderiaSchedulePeriod.Monthly, new[] { "4.12:00" }, new[] { "4.12:00", "35.12:00" })]
        public void NextRunIsInItsPeriod(JalderiaSchedulePeriod period, string[] times, string[] expected)
        {
            var runs = Runs(Entry(period, times), expected.Length);
            Assert.Equal(expected.Select(span => Start + TimeSpan.Parse(span)), runs);
        }

        [Fact]
        public void MonthlyRunSkipsAMonthWithoutItsDay()
        {
            // the 31st: November has none, whether the schedule starts in November or runs on October 31
            var entry = Entry(JalderiaSchedulePeriod.Monthly, "30.00:00");
            // 30.00:00 from the 1st lands on the 31st. The first run is 31 October, and the second
            // moves on to 31 December instead of spilling into 1 December.
            Assert.Equal(new[] { new DateTime(2029, 10, 31), new DateTime(2029, 12, 31) }, Runs(entry, 2));
            entry.startTime = new DateTime(2029, 11, 1);
            // Runs prepares a fresh parameter, so the moved start is the one that gets verified
            // and computed.
            Assert.Equal(new DateTime(2029, 12, 31), Runs(entry, 1).Single());
        }

        [Fact]
        public void UndefinedPeriodRunsAtStartThenAfterEachOffsetAndAgain()
        {
            var entry = Entry(JalderiaSchedulePeriod.None, "01:00", "03:00");
            // With the start in the past, the first wait is zero.
            entry.startTime = DateTime.MinValue;
            var param = Prepare(entry);
            // tillStart is read after each computation: zero at start, one hour to the 01:00
            // offset, two more to reach 03:00, then one hour again as the offsets begin anew.
            var waits = Enumerable.Range(0, 4).Select(i => { param.CalculateWaitingTime(); return param.tillStart; });
            Assert.Equal(new[] { TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(1) }, waits);
        }

        [Fact]
        public void SingleRunsOnceAtStart()
        {
            // The second run is DateTime.MaxValue, which these tests read as no further run.
            Assert.Equal(new[] { Start, DateTime.MaxValue }, Runs(Entry(JalderiaSchedulePeriod.Single), 2));
        }

        [Theory]
        [InlineData("minute")]
        [InlineData("hour")]
        [InlineData("week day")]
        [InlineData("date")]
        [InlineData("month")]
        public void ExcludedRunIsSkipped(string exclusion)
        {
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00");
            switch (exclusion)
            {
                case "minute": entry = Entry(JalderiaSchedulePeriod.Hourly, "00:15", "00:30"); entry.minutesExcluded = new[] { 15 }; break;
                case "hour": entry = Entry(JalderiaSchedulePeriod.Hourly, "00:15"); entry.hoursExcluded = new[] { 0 }; break;
                case "week day": entry.weekDaysExcluded = new[] { DayOfWeek.Monday }; break;
                case "date": entry.datesExcluded = new[] { Start }; break;
                case "month": entry = Entry(JalderiaSchedulePeriod.Monthly, "10:00"); entry.monthsExcluded = new[] { 10 }; break;
            }

            var param = Prepare(entry);
            // The first run falls on the excluded minute 15, hour 0, Monday, start date or October
            // and is flagged. The second run is 00:30, 01:15, Tuesday, the next day or November,
            // and is not flagged. The computation still stops at the excluded run; MustBeExcluded
            // only marks it.
            var excluded = Enumerable.Range(0, 2).Select(i => { param.CalculateWaitingTime(); return param.MustBeExcluded; });
            Assert.Equal(new[] { true, false }, excluded);
        }

        [Fact]
        public void RecurEveryRunsEveryNthPeriod()
        {
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00");
            entry.recurEvery = 2;
            // With recurEvery 2, every other day is skipped: 1 October at 10:00, then 3 October at
            // 10:00.
            Assert.Equal(new[] { Start.AddHours(10), Start.AddDays(2).AddHours(10) }, Runs(entry, 2));
        }

        [Fact]
        public void ExpiredEntryRunsNoMore()
        {
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00");
            entry.expirationTime = Start.AddHours(12);
            // Expiring at noon lets the 10:00 run through. The next one, at 10:00 on the following
            // day, is past expiration, so MaxValue follows.
            Assert.Equal(new[] { Start.AddHours(10), DateTime.MaxValue }, Runs(entry, 2));
        }

        [Fact]
        public void ParameterSetsComeInTurn()
        {
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00", "14:00");
            entry.parameters = new[] { new object[] { 1 }, new object[] { 2 }, new object[] { 3 } };
            var param = Prepare(entry);
            // Each run takes the next parameter set and wraps after the last. The runs at 10:00,
            // 14:00, next-day 10:00 and 14:00 get sets 1, 2, 3 and then 1 again.
            var sets = Enumerable.Range(0, 4).Select(i => { param.CalculateWaitingTime(); return (int)param.GetActualParameters()[0]; });
            Assert.Equal(new[] { 1, 2, 3, 1 }, sets);
        }

        [Fact]
        public void FloatingDateRunsOnItsWeekDayOfEachMonth()
        {
            var entry = Entry(JalderiaSchedulePeriod.Monthly);
            entry.calculatedDates = new[] { new JalderiaFloatingDate(JalderiaWeekOfMonth.Last, DayOfWeek.Friday, TimeSpan.FromHours(22)) };
            // The last Friday at 22:00: in October 2029 that is the 26th, and in November the
            // 30th.
            Assert.Equal(new[] { new DateTime(2029, 10, 26, 22, 0, 0), new DateTime(2029, 11, 30, 22, 0, 0) }, Runs(entry, 2));
            // on the 31st, before a month of 30 days
            entry.startTime = new DateTime(2029, 8, 1);
            // 31 August is a Friday and the month's last. The next run is 28 September, so
            // stepping from a 31st into a 30-day month still finds that month's last Friday.
            Assert.Equal(new[] { new DateTime(2029, 8, 31, 22, 0, 0), new DateTime(2029, 9, 28, 22, 0, 0) }, Runs(entry, 2));
        }

        [Fact]
        public void RepetitionsRepeatEachTimeForTheDuration()
        {
            var entry = Entry(JalderiaSchedulePeriod.Daily, "10:00");
            entry.repetitiveSpan = TimeSpan.FromHours(1);
            entry.duration = TimeSpan.FromHours(3);
            // Each daily run repeats every hour within the 3-hour duration: 10:00, 11:00 and
            // 12:00. 13:00 is the end of the duration, so the fourth run is 10:00 the next day,
            // hour 34.
            Assert.Equal(new[] { 10, 11, 12, 34 }.Select(hours => Start.AddHours(hours)), Runs(entry, 4));
        }
    }
}
