/*
 * Runs tasks through the live task manager of the shared fixture on computer alpha and follows
 * them through the event journal. Most tests submit a policy task, wait for its started or
 * terminated event, and read the final state and step counter from the task info stored with the
 * terminated event. The fixture, journal and policies are shared across the collection, and a
 * policy may run more than once. So the tests count earlier events first and wait for the next
 * one. Other tests cover pause, continue and cancel, refused submissions, scheduled and
 * event-activated policies, the retry monitor, and the task journal under concurrent change.
 */
using System;
using System.Linq;

using Xunit;

using static Jalderia.Common.Tests.JalderiaFixture;

namespace Jalderia.Common.Tests
{
    [Collection("Jalderia")]
    public class TaskManagerTests
    {
        /// <summary>
        /// Used where a task has to still be running while the test inspects, pauses or cancels it.
        /// </summary>
        private const int LongTask = 1000;
        private readonly JalderiaFixture fixture;
        private readonly IJalderiaTaskManager taskManager;

        public TaskManagerTests(JalderiaFixture fixture)
        {
            this.fixture = fixture;
            taskManager = fixture.TaskManager;
        }

        private int CountEvents(int policy, JalderiaEventId eventId)
        {
            // Counts every journal event of the policy with that id, so callers can wait for the
            // next event instead of one an earlier run logged.
            return fixture.Events.EnumEvents(null, null, null).Count(e => e.policyId == Policy(policy) && e.eventId == (int)eventId);
        }

        private void StartTask(int policy, object steps)
        {
            int started = CountEvents(policy, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED);
            // Returns only after one more started event than before, so the task is running when
            // StartTask returns. The steps value is handed to the task as its argument.
            taskManager.SubmitTask(new JalderiaTaskId(Policy(policy), Alpha, JalderiaComponentFlag.None), steps, DateTime.Now);
            fixture.WaitForEvent(policy, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED, started + 1);
        }

        private static JalderiaTaskState StateOf(JalderiaEventInfo terminated)
        {
            // The terminated event keeps the task's info in its data under the type's short name,
            // "JalderiaTaskInfo".
            return ((JalderiaTaskInfo)terminated.data[typeof(JalderiaTaskInfo).Name]).state;
        }

        private static long StepsOf(JalderiaEventInfo terminated)
        {
            // Single expects exactly one progress counter, and its value is the number of steps
            // run.
            return ((JalderiaTaskInfo)terminated.data[typeof(JalderiaTaskInfo).Name]).progressCounters.Single().value;
        }

        [Fact]
        public void PolicyTaskRunsToCompletionLeavesTheJournalAndRunsAgain()
        {
            StartTask(5, 2);
            var terminated = fixture.WaitForEvent(5, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED);

            Assert.Equal(JalderiaTaskState.Completed, StateOf(terminated));
            // Two steps give a Completed state and a counter of 2.
            Assert.Equal(2, StepsOf(terminated));
            fixture.WaitForEvent(5, JalderiaEventId.TaskManager_TaskCreated);
            var task = new JalderiaTaskInfo { id = Task(5) };
            // GetTask no longer finds the finished task, and the same policy then starts again and
            // completes under the same id.
            Assert.False(taskManager.GetTask(ref task));

            StartTask(5, 2);
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(5, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, 2)));
        }

        [Fact]
        public void TasksAreListedForTheComputerAndComposedByPolicy()
        {
            StartTask(6, LongTask);
            try
            {
                var task = new JalderiaTaskInfo { id = Task(6) };
                Assert.True(taskManager.GetTask(ref task));
                Assert.Equal(JalderiaTaskState.Executed, task.state);
                // EnumTasks without an argument lists this computer's tasks.
                Assert.Contains(taskManager.EnumTasks(), x => x.id == Task(6));

                // An id holding only the policy gets the composite task, and alpha's task is its
                // single child.
                var composite = new JalderiaTaskInfo { id = new JalderiaTaskId(Policy(6)) };
                Assert.True(taskManager.GetTask(ref composite));
                Assert.Equal(Task(6), Assert.Single(composite.childTasks).id);

                // With Guid.Empty as the policy, one entry comes back for each policy, and policy
                // 6's entry shows the running state.
                var byPolicy = taskManager.EnumTasks(new JalderiaTaskId(Guid.Empty)).Single(x => x.id.policyId == Policy(6));
                Assert.Equal(JalderiaTaskState.Executed, byPolicy.state);
            }
            finally
            {
                // The fixture outlives this test, so the long task is cancelled even when an
                // assertion fails.
                taskManager.CancelTask(Task(6));
            }
        }

        [Fact]
        public void RunningTaskIsPausedContinuedAndCancelled()
        {
            StartTask(7, LongTask);

            taskManager.PauseTask(Task(7));
            // A zero timeout checks the state at once, so Breaked must already be reached when
            // PauseTask returns.
            Assert.True(taskManager.WaitForTaskState(Task(7), JalderiaTaskState.Breaked, 0));
            taskManager.ContinueTask(Task(7));
            var task = new JalderiaTaskInfo { id = Task(7) };
            Assert.True(taskManager.GetTask(ref task));
            Assert.Equal(JalderiaTaskState.Executed, task.state);

            taskManager.CancelTask(Task(7));
            // A cancelled run is expected to end in Cancelling|Error.
            Assert.True(taskManager.WaitForTaskState(Task(7), JalderiaTaskState.Cancelling | JalderiaTaskState.Error, (int)Patience.TotalMilliseconds));
        }

        [Fact]
        public void CancelOfAFinishedTaskLeavesItsSlotAlone()
        {
            // Creating the task from the agent component and submitting it on the static
            // TaskManager keeps the task object, so Cancel can be called on it after it has
            // finished.
            var task = ((IJalderiaTaskFactory)fixture.Manager.GetComponent(JalderiaComponentFlag.Agent)).CreateTask(Policy(7), 2, DateTime.Now);
            int runs = CountEvents(7, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED);
            JalderiaTaskManager.TaskManager.Submit(task);
            fixture.WaitForEvent(7, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, runs + 1);

            // the slot that ran the task waits for the next one: the request neither waits for it nor interrupts it
            Assert.True(System.Threading.Tasks.Task.Run(() => task.Cancel()).Wait(Patience));
            StartTask(7, 3);
            // The following 3-step run must report a counter of 3, counted as runs + 2.
            Assert.Equal(3, StepsOf(fixture.WaitForEvent(7, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, runs + 2)));
        }

        [Fact]
        public void WaitForTaskStateWaitsForAStateThatComesInTime()
        {
            int runs = CountEvents(8, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED);
            StartTask(8, LongTask);
            // 200 ms is far too short for LongTask to complete, so the wait returns false rather
            // than throwing.
            Assert.False(taskManager.WaitForTaskState(Task(8), JalderiaTaskState.Completed, 200));
            // Created is expected to be refused outright with ArgumentException, not waited for.
            Assert.Throws<ArgumentException>(() => taskManager.WaitForTaskState(Task(8), JalderiaTaskState.Created, 200));
            taskManager.CancelTask(Task(8));
            Assert.True(taskManager.WaitForTaskState(Task(8), JalderiaTaskState.Cancelling | JalderiaTaskState.Error, (int)Patience.TotalMilliseconds));

            StartTask(8, 20);
            // The 20-step run completes within Patience, and its terminated event is counted as
            // runs + 2, one past the cancelled run's.
            Assert.True(taskManager.WaitForTaskState(Task(8), JalderiaTaskState.Completed, (int)Patience.TotalMilliseconds));
            // the cancelled task ended once
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(8, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, runs + 2)));
        }

        [Fact]
        public void GroupTaskRunsOnThePolicyComputers()
        {
            // Only the policy is in the id, so the task goes to the policy's computers, and here
            // only alpha's run is awaited.
            taskManager.SubmitTask(new JalderiaTaskId(Policy(9)), 2, DateTime.Now);
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(9, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED)));
        }

        [Fact]
        public void SubmissionsTheTaskManagerCannotTakeAreRefused()
        {
            // An unknown policy gives PolicyNotFound, policy 10 gives PolicyDisabled, and policy 5
            // addressed to beta, which is not this computer, is refused with a JalderiaException.
            Assert.Equal(JalderiaErrorId.PolicyNotFound,
                Assert.Throws<JalderiaException>(() => taskManager.SubmitTask(new JalderiaTaskId(Guid.NewGuid(), Alpha, JalderiaComponentFlag.None), null, DateTime.Now)).ErrorId);
            Assert.Equal(JalderiaErrorId.PolicyDisabled,
                Assert.Throws<JalderiaException>(() => taskManager.SubmitTask(new JalderiaTaskId(Policy(10), Alpha, JalderiaComponentFlag.None), null, DateTime.Now)).ErrorId);
            Assert.Throws<JalderiaException>(() => taskManager.SubmitTask(new JalderiaTaskId(Policy(5), Beta, JalderiaComponentFlag.None), null, DateTime.Now));

            var directory = (IJalderiaComponentControl)fixture.Manager.GetComponent(JalderiaComponentFlag.Directory);
            // Re-initialising the directory with LocalComputer set to beta means this process no
            // longer counts as alpha, and the group submission of policy 9 is then refused.
            directory.Initialize(fixture.Properties.Where(x => x.Key != "LocalComputer").Concat(new[] { new System.Collections.Generic.KeyValuePair<string, string>("LocalComputer", "beta") }).ToDictionary(x => x.Key, x => x.Value));
            try
            {
                Assert.Throws<JalderiaException>(() => taskManager.SubmitTask(new JalderiaTaskId(Policy(9)), null, DateTime.Now));
            }
            finally
            {
                // Restoring the fixture's properties returns the shared directory to alpha for the
                // other tests.
                directory.Initialize(fixture.Properties);
            }
        }

        [Fact]
        public void RunAlwaysPolicyIsSubmittedAtStart()
        {
            // Policy 1 is expected to have been submitted when the fixture started, since this
            // test submits nothing.
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(1, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED)));
        }

        [Fact]
        public void ScheduledPolicyIsSubmittedAtItsTime()
        {
            // other tests reset the shared scheduler: process the policies again, as the scheduler's owner does
            int runs = CountEvents(2, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED);
            ((JalderiaTaskManager)taskManager).ProcessPolicies();
            // The wait targets the run after those counted before ProcessPolicies, so a run from
            // the fixture's start cannot satisfy it.
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(2, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, runs + 1)));
        }

        [Fact]
        public void ActivationRuleSubmitsItsPolicyWhenItsEventIsLogged()
        {
            StartTask(3, 1);
            // Running policy 3 once must make policy 4 terminate, though the test never submits
            // policy 4.
            Assert.Equal(JalderiaTaskState.Completed, StateOf(fixture.WaitForEvent(4, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED)));
        }

        [Fact]
        public void TimedOperationThatRunsOutExpiresTheTask()
        {
            StartTask(12, LongTask);
            // The long task reaches Error, the state that Expire leads to, well before its steps
            // could finish.
            Assert.True(taskManager.WaitForTaskState(Task(12), JalderiaTaskState.Error, (int)Patience.TotalMilliseconds));
        }

        [Fact]
        public void TaskAddedForRetryWithDelayIsSubmittedAgainAfterIt()
        {
            var task = ((IJalderiaTaskFactory)fixture.Manager.GetComponent(JalderiaComponentFlag.Agent)).CreateTask(Policy(11), 1, DateTime.Now);
            int runs = CountEvents(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED);
            var added = DateTime.UtcNow;

            // Delay retry resubmits after the 2 seconds given. The started event's timestamp is
            // compared with the time taken before Add, allowing 0.1 s below the delay.
            JalderiaTaskManager.TaskManager.RetryMonitor.Add(task, JalderiaTaskRetryType.Delay, TimeSpan.FromSeconds(2));

            var started = fixture.WaitForEvent(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED, runs + 1);
            Assert.True(started.timeStamp >= added.AddSeconds(1.9));
            fixture.WaitForEvent(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, runs + 1);
        }

        [Fact]
        public void TaskAddedForRetryOnStartIsSubmittedByTheNextMonitorFromTheSettingsFile()
        {
            var task = ((IJalderiaTaskFactory)fixture.Manager.GetComponent(JalderiaComponentFlag.Agent)).CreateTask(Policy(11), 1, DateTime.Now);
            int runs = CountEvents(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED);
            JalderiaTaskManager.TaskManager.RetryMonitor.Add(task, JalderiaTaskRetryType.OnStart, TimeSpan.Zero);
            // OnStart retry submits nothing at once: the started count is unchanged right after
            // Add.
            Assert.Equal(runs, CountEvents(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED));

            // the settings as a restarted process reads them, and the monitor it starts
            ((IJalderiaComponentControl)fixture.Manager.GetComponent(JalderiaComponentFlag.Settings)).Initialize(fixture.Properties);
            // The wait succeeds only if this new monitor submits policy 11 from the entry that Add
            // stored, and the using block disposes the monitor afterwards.
            using (new JalderiaTaskRetryMonitor())
            {
                fixture.WaitForEvent(11, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED, runs + 1);
            }
        }

        [Fact]
        public void TaskJournalIsListedWhileTasksComeAndGo()
        {
            var factory = (IJalderiaTaskFactory)fixture.Manager.GetComponent(JalderiaComponentFlag.Agent);
            var journal = new JalderiaTaskJournal();
            // The 10,000 tasks registered before the listing starts set a floor that every Enum
            // must reach while the background loop adds and removes other tasks.
            for (int i = 0; i < 10000; i++)
            {
                journal.Register(factory.CreateTask(Guid.NewGuid(), null, DateTime.Now));
            }

            var stop = new System.Threading.ManualResetEventSlim();
            var comings = System.Threading.Tasks.Task.Run(() =>
            {
                while (!stop.IsSet)
                {
                    var task = factory.CreateTask(Guid.NewGuid(), null, DateTime.Now);
                    journal.Register(task);
                    journal.Remove(task.Id);
                }
            });
            try
            {
                for (var end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end;)
                {
                    // Each listing taken during the concurrent Register and Remove calls must
                    // still hold at least the 10,000 fixed tasks and must not throw.
                    Assert.True(journal.Enum().Length >= 10000);
                }
            }
            finally
            {
                // Setting stop ends the background loop, and Wait rethrows any exception the loop
                // raised.
                stop.Set();
                comings.Wait();
            }
        }

        [Fact]
        public void TaskJournalListsATaskKeptInTheEventJournal()
        {
            var kept = new JalderiaTaskInfo
            {
                id = new JalderiaTaskId(Guid.NewGuid(), Alpha, JalderiaComponentFlag.Agent),
                state = JalderiaTaskState.Error,
                progressCounters = new JalderiaTaskProgressCounterInfo[0],
                stateHistory = new[] { new JalderiaTaskStateHistoryItemInfo { state = JalderiaTaskState.Error, time = DateTime.UtcNow } }
            };

            // The task info goes into the journal only as an event with no task object. Its new
            // policy id means no running task can account for it, so EnumTasks has to list it from
            // the event journal.
            JalderiaTaskManager.TaskManager.LogEvent(null, null, JalderiaEventSeverity.Warning, JalderiaEventType.MaintenanceEvent, kept,
                JalderiaInfrastructureEventId.TaskManagerTaskStateError, "kept");

            Assert.Equal(JalderiaTaskState.Error, taskManager.EnumTasks().Single(x => x.id == kept.id).state);
        }
    }
}
