/*
 * Exercises three task helpers through their public behavior: the lock manager hands out one
 * shared object per name while registrations outnumber unregistrations, the progress object keeps
 * one counter per name and can be rebuilt from saved counter infos, and the state history adds up
 * the seconds spent in executing states.
 */
using System;

using Xunit;

namespace Jalderia.Common.Tests
{
    public class TaskPartsTests
    {
        [Fact]
        public void LockObjectLivesWhileItIsRegistered()
        {
            var locks = new JalderiaTaskLockManager();
            var first = locks.Register("volume C");
            Assert.Same(first, locks.Register("volume C"));

            locks.Unregister("volume C");
            Assert.Same(first, locks.Register("volume C"));
            locks.Unregister("volume C");
            // The name has now been registered three times and unregistered three times, so it is
            // released and the next Register yields a fresh object.
            locks.Unregister("volume C");

            Assert.NotSame(first, locks.Register("volume C"));
            // Unregistering a name that was never registered throws.
            Assert.Throws<ArgumentException>(() => locks.Unregister("volume D"));
        }

        [Fact]
        public void ProgressCountersAreKeptByNameAndRebuiltFromTheirInfos()
        {
            var progress = new JalderiaTaskProgress();
            var files = progress.Create("files", JalderiaTaskProgressCounterType.Count);
            files.MaxValue = 10;
            files.Increment(3);
            // Create with an existing name returns the existing counter instead of adding one, so
            // the value becomes 3 + 2 = 5 and only one counter is enumerated.
            progress.Create("files", JalderiaTaskProgressCounterType.Percent).Increment(2);
            Assert.Null(progress.Get("bytes"));

            var time = new DateTime(2029, 10, 1);
            var rebuilt = new JalderiaTaskProgress(new[]
            {
                new JalderiaTaskProgressCounterInfo { name = "files", type = JalderiaTaskProgressCounterType.Count, maxValue = 10, value = 5, time = time }
            });

            Assert.Equal(5, Assert.Single(progress.Enumerate()).Value);
            var counter = rebuilt.Get("files");
            // The rebuilt counter carries the info's value, maximum and time unchanged.
            Assert.Equal(new object[] { 5L, 10L, time }, new object[] { counter.Value, counter.MaxValue, counter.Time });
        }

        [Fact]
        public void RunTimeCountsTheTimeSpentExecuting()
        {
            var start = new DateTime(2029, 10, 1);
            var history = new JalderiaTaskStateHistory(new[]
            {
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Queued, time = start },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Executed, time = start.AddSeconds(1) },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Executed | JalderiaTaskState.Breaked, time = start.AddSeconds(5) },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Completed, time = start.AddSeconds(11) },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Queued, time = start.AddSeconds(20) },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Executed, time = start.AddSeconds(21) },
                new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Error, time = start.AddSeconds(24) }
            });

            // The executing spans are 1–5 s (4), 5–11 s (6, since the Breaked flag still counts as
            // executing) and 21–24 s (3), so 4 + 6 + 3 = 13 s; the queued gaps and the 11–20 s
            // completed gap are not counted.
            Assert.Equal(TimeSpan.FromSeconds(13), history.CalculateRunTime());
        }
    }
}
