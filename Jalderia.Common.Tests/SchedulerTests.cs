/*
 * Drives the shared scheduler with real timers. Entries are added a few seconds ahead, and their
 * actions push into BlockingCollections that the tests wait on for up to 30 seconds. The tests
 * cover a single run at its time, an entry due while another action still runs, and Reset with a
 * default action. They also cover Start from a configuration section and schedule file, and
 * recomputation after a message delivered to the scheduler's hidden window. Actions filter on
 * their own policy id because the scheduler and its entries are shared with the other tests of the
 * collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Jalderia.Common.HelperClasses;
using Jalderia.Common.Scheduler;
using Xunit;

namespace Jalderia.Common.Tests
{
    [Collection("Jalderia")]
    public class SchedulerTests
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private readonly JalderiaScheduler scheduler;

        public SchedulerTests(JalderiaFixture fixture)
        {
            scheduler = fixture.Scheduler;
        }

        private static JalderiaScheduleEntry SingleRunIn(int seconds)
        {
            // A Single entry runs once at startTime, here given in local time a few seconds from
            // now.
            return new JalderiaScheduleEntry { period = JalderiaSchedulePeriod.Single, startTime = DateTime.Now.AddSeconds(seconds) };
        }

        private static TimerAction Record(Guid policyId, BlockingCollection<DateTime> runs)
        {
            // The id check keeps runs of other policies out of the collection, and only the
            // planned time is recorded.
            return (id, planned, parameters) => { if (id == policyId) runs.Add(planned); };
        }

        [Fact]
        public void AddedEntryRunsItsActionAtItsTime()
        {
            var policyId = Guid.NewGuid();
            var runs = new BlockingCollection<DateTime>();
            var entry = SingleRunIn(2);

            scheduler.Add(policyId, entry, Record(policyId, runs));

            DateTime planned;
            Assert.True(runs.TryTake(out planned, Patience));
            // The planned time is the start truncated to whole seconds: a start at 12:00:03.750 is
            // expected back as 12:00:03.
            Assert.Equal(entry.startTime.AddTicks(-(entry.startTime.Ticks % TimeSpan.TicksPerSecond)), planned);
            Assert.True(DateTime.Now >= planned);
        }

        [Fact]
        public void EntryThatFallsDueWhileAnActionRunsRunsWhenItEnds()
        {
            var ended = new BlockingCollection<DateTime>();
            var runs = new BlockingCollection<DateTime>();
            var first = SingleRunIn(2);
            var second = first;
            // second falls due 5 seconds from now, one second into first's 4-second action.
            second.startTime = first.startTime.AddSeconds(3);

            scheduler.Add(Guid.NewGuid(), first, (id, planned, parameters) =>
            {
                // an entry that comes while the action runs, and an action that takes longer than the wait for the second
                scheduler.Add(Guid.NewGuid(), SingleRunIn(60), (otherId, otherPlanned, otherParameters) => { });
                // The action sleeps past second's due time. Second must still run within 2 seconds
                // of this action's end rather than be lost or wait for some later timer.
                Thread.Sleep(TimeSpan.FromSeconds(4));
                ended.Add(DateTime.Now);
            });
            scheduler.Add(Guid.NewGuid(), second, (id, planned, parameters) => runs.Add(DateTime.Now));

            DateTime end, run;
            Assert.True(ended.TryTake(out end, Patience));
            Assert.True(runs.TryTake(out run, Patience));
            Assert.True(run - end < TimeSpan.FromSeconds(2), string.Format("ran {0} after the first action", run - end));
        }

        [Fact]
        public void ResetReplacesTheEntriesAndRunsTheDefaultAction()
        {
            var policyId = Guid.NewGuid();
            var runs = new BlockingCollection<DateTime>();
            var rule = new JalderiaScheduleRule { period = JalderiaSchedulePeriod.Single, startTime = DateTime.Now.AddSeconds(2) };

            // Reset takes the rules keyed by policy id together with the one action they run.
            scheduler.Reset(new Dictionary<Guid, JalderiaScheduleRule[]> { { policyId, new[] { rule } } }, Record(policyId, runs));

            DateTime planned;
            Assert.True(runs.TryTake(out planned, Patience));
        }

        [Fact]
        public void StartSchedulesTheEnabledTasksOfTheScheduleFile()
        {
            var enabledId = Guid.NewGuid();
            var disabledId = Guid.NewGuid();
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The "s" format has no fractional seconds, so DateTime.Parse of the same string must
            // equal the planned time exactly.
            var runAt = DateTime.Now.AddSeconds(5).ToString("s");
            File.WriteAllText(Path.Combine(folder, "schedule.xml"), string.Format(
                "<Schedule><Entries>" +
                "<Entry Id='{0}'><period>Single</period><startTime>{2}</startTime></Entry>" +
                "<Entry Id='{1}'><period>Single</period><startTime>{2}</startTime></Entry>" +
                "</Entries></Schedule>", enabledId, disabledId, runAt));
            // The section names the schedule file, enables one id and disables the other. The file
            // plans both at the same moment, so only the section decides which one runs.
            File.WriteAllText(Path.Combine(folder, "app.config"), string.Format(
                "<configuration><configSections>" +
                "<section name='tasks' type='Jalderia.Common.Scheduler.TasksSection, Jalderia.Common'/>" +
                "</configSections><tasks scheduleFile='{0}'><task id='{1}'/><task id='{2}' enabled='false'/></tasks></configuration>",
                Path.Combine(folder, "schedule.xml"), enabledId, disabledId));
            // Mapping an explicit file loads this configuration without reading the test host's
            // own config.
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "app.config") }, ConfigurationUserLevel.None);
            var runs = new BlockingCollection<DateTime>();

            // Start takes the scheduler only once: forget the action that an earlier Reset left
            typeof(JalderiaScheduler).GetField("RunAction", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scheduler, null);
            scheduler.Start((TasksSection)config.GetSection("tasks"), (id, planned, parameters) =>
            {
                // A run of the disabled id is recorded as MinValue, so it fails either the
                // equality check or the final TryTake.
                if (id == enabledId || id == disabledId) runs.Add(id == enabledId ? planned : DateTime.MinValue);
            });

            DateTime run;
            Assert.True(runs.TryTake(out run, Patience));
            Assert.Equal(DateTime.Parse(runAt), run);
            // Nothing else may arrive within 2 seconds of the enabled run, which is when a run of
            // the disabled task would show.
            Assert.False(runs.TryTake(out run, TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void SystemTimeChangeComputesTheEntriesAgain()
        {
            var policyId = Guid.NewGuid();
            var runs = new BlockingCollection<DateTime>();
            // an undefined periodic entry runs at once, then in an hour; computed again, it runs at once again
            var entry = new JalderiaScheduleEntry { period = JalderiaSchedulePeriod.None, times = new[] { TimeSpan.FromHours(1) } };
            scheduler.Add(policyId, entry, Record(policyId, runs));
            DateTime planned;
            Assert.True(runs.TryTake(out planned, Patience));

            // The private hiddenForm field and HiddenForm's WndProc are reached by reflection.
            // Invoke makes the call on the thread that owns the form's window.
            var form = (HiddenForm)typeof(JalderiaScheduler).GetField("hiddenForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
            var wndProc = typeof(HiddenForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // Only the message id is set, with no window handle and no parameters.
            var timeChange = Message.Create(IntPtr.Zero, 0x001E, IntPtr.Zero, IntPtr.Zero);
            form.Invoke(new MethodInvoker(() => wndProc.Invoke(form, new object[] { timeChange })));

            // The second run arrives at once rather than an hour later.
            Assert.True(runs.TryTake(out planned, Patience));
        }
    }
}
