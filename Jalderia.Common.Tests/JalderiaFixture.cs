using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Jalderia.Common.Scheduler;
using Xunit;

namespace Jalderia.Common.Tests
{
    /// <summary>
    /// The components of computer alpha, joined and started as the start program does. The task manager and
    /// the scheduler are one per process, and stopping them is final: the tests that use them share this
    /// fixture, which stops them when they are done.
    /// </summary>
    public class JalderiaFixture : IDisposable
    {
        /// <summary>
        /// Ids of the computers alpha, which is this process, and beta.
        /// </summary>
        public static readonly Guid Alpha = new Guid("a0000000-0000-0000-0000-00000000000a");
        public static readonly Guid Beta = new Guid("b0000000-0000-0000-0000-00000000000b");
        /// <summary>
        /// Upper bound on every wait, so a test fails instead of hanging.
        /// </summary>
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

        /// <summary>
        /// SettingsFile holds *computer*, which LocalComputer fills in: settings-alpha.dat here.
        /// </summary>
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>
        {
            { "Components", "Jalderia.Common.JalderiaSettingsComponent, Jalderia.Common; Jalderia.Common.JalderiaEventJournal, Jalderia.Common; " +
                "Jalderia.Common.JalderiaDirectory, Jalderia.Common; Jalderia.Common.JalderiaTaskManager, Jalderia.Common; " +
                "Jalderia.Example.JalderiaExampleComponent, Jalderia.Example" },
            { "DirectoryFile", "directory.xml" },
            { "LocalComputer", "alpha" },
            { "SettingsFile", "settings-*computer*.dat" },
            { "Example.StepMilliseconds", "50" },
            { "Example.TimeoutSeconds", "15" }
        };

        public readonly JalderiaComponentManager Manager = new JalderiaComponentManager();

        public JalderiaFixture()
        {
            // Start from an empty settings file, so values and retries left by an earlier run
            // don't reach these tests.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-alpha.dat"));
            // Set before Load and Start, so both run with this manager as the local one.
            JalderiaInfrastructure.LocalComponentManager = Manager;
            Manager.Load(Properties["Components"]);
            Manager.Start(Properties);
            Manager.Publish();
        }

        public JalderiaScheduler Scheduler
        {
            get { return JalderiaScheduler.Instance; }
        }

        public IJalderiaTaskManager TaskManager
        {
            get { return (IJalderiaTaskManager)Manager.GetComponent(JalderiaComponentFlag.TaskManager); }
        }

        public IJalderiaEventManager Events
        {
            get { return (IJalderiaEventManager)Manager.GetComponent(JalderiaComponentFlag.EventJournal); }
        }

        public static Guid Policy(int number)
        {
            // Policy 13 gives 00000013-0000-0000-0000-000000000000. The number must lie in
            // 0..99999999: a sign or a ninth digit breaks the Guid format.
            return new Guid(number.ToString("D8") + "-0000-0000-0000-000000000000");
        }

        /// <summary>
        /// The id of the task of a policy on alpha.
        /// </summary>
        public static JalderiaTaskId Task(int policy)
        {
            return new JalderiaTaskId(Policy(policy), Alpha, JalderiaComponentFlag.Agent);
        }

        /// <summary>
        /// Waits for the count-th event of a policy with the event id.
        /// </summary>
        public JalderiaEventInfo WaitForEvent(int policy, JalderiaEventId eventId, int count = 1)
        {
            var deadline = DateTime.UtcNow + Patience;
            while (true)
            {
                // Events are read again on every poll, and the count-th match is taken in the
                // journal's listing order.
                var found = Events.EnumEvents(null, null, null).Where(e => e.policyId == Policy(policy) && e.eventId == (int)eventId).ToList();
                if (found.Count >= count)
                {
                    return found[count - 1];
                }

                // Fails the test once Patience has passed without enough events.
                Assert.True(DateTime.UtcNow < deadline, string.Format("no event {0} of policy {1}", eventId, policy));
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // the task manager stops the scheduler
            Manager.Stop();
        }
    }

    /// <summary>
    /// Test classes marked Collection("Jalderia") share this one fixture and do not run in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("Jalderia")]
    public class JalderiaCollection : ICollectionFixture<JalderiaFixture>
    {
    }
}
