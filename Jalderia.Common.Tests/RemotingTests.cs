/*
 * Runs a second computer, beta, as a child process of the start program under mono, next to alpha
 * in this process. It checks that a task submitted for a whole policy runs on both computers, is
 * listed from alpha, and can be cancelled for one computer and then as a group. StartBeta prepares
 * a private working folder and launches the child. WaitForTasks polls alpha's task manager until
 * both computers' tasks reach the states given for each. The test always closes beta's input and
 * waits for it to exit, killing it after the patience runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Xunit;

using static Jalderia.Common.Tests.JalderiaFixture;

namespace Jalderia.Common.Tests
{
    [Collection("Jalderia")]
    public class RemotingTests
    {
        private readonly IJalderiaTaskManager taskManager;

        public RemotingTests(JalderiaFixture fixture)
        {
            taskManager = fixture.TaskManager;
        }

        /// <summary>
        /// Computer beta: the start program with the tests' directory, as a child process on loopback.
        /// </summary>
        private static Process StartBeta()
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The start program's build folder is found by replacing the test project's name in
            // this folder's path. Its files are copied into a fresh temporary folder, which
            // becomes beta's working directory.
            foreach (var file in Directory.GetFiles(here.Replace("Jalderia.Common.Tests", "Jalderia.Start")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // The tests' directory.xml overwrites the start program's copy, so both computers read
            // the same directory.
            File.Copy(Path.Combine(here, "directory.xml"), Path.Combine(folder, "directory.xml"), true);
            var started = new ManualResetEvent(false);
            var beta = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "Jalderia.Start.exe beta")
                {
                    WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                }
            };
            // The handler fires on the first output line starting with "started". WaitOne then
            // fails the test after Patience instead of hanging when that line never comes.
            beta.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.StartsWith("started")) started.Set(); };
            beta.Start();
            beta.BeginOutputReadLine();
            Assert.True(started.WaitOne(Patience), "beta did not start");
            return beta;
        }

        private JalderiaTaskInfo[] WaitForTasks(Guid policy, JalderiaTaskState state, JalderiaTaskState betaState)
        {
            var deadline = DateTime.UtcNow + Patience;
            while (true)
            {
                var tasks = taskManager.EnumTasks(new JalderiaTaskId(policy));
                // Exactly two tasks are expected for the policy, one for each computer. Beta's
                // task must be in betaState and alpha's in state, so a third task or a missing one
                // keeps the loop polling.
                if (tasks.Length == 2 && tasks.All(x => x.state == (x.id.computerId == Beta ? betaState : state)))
                {
                    return tasks;
                }

                // On timeout, the assertion message lists every task id and state seen in the last
                // poll.
                Assert.True(DateTime.UtcNow < deadline, "tasks of both computers: " + string.Join(", ", tasks.Select(x => x.id + " " + x.state)));
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void GroupTaskRunsListsAndIsCancelledOnBothComputers()
        {
            var beta = StartBeta();
            try
            {
                // An id holding only the policy addresses the policy's computers as a group. The
                // 1000 steps keep both tasks running while the test inspects and cancels them.
                taskManager.SubmitTask(new JalderiaTaskId(Policy(13)), 1000, DateTime.Now);

                var tasks = WaitForTasks(Policy(13), JalderiaTaskState.Executed, JalderiaTaskState.Executed);
                Assert.Equal(new[] { Alpha, Beta }, tasks.Select(x => x.id.computerId).OrderBy(x => x));
                var composite = new JalderiaTaskInfo { id = new JalderiaTaskId(Policy(13)) };
                Assert.True(taskManager.GetTask(ref composite));
                Assert.Equal(2, composite.childTasks.Length);

                // beta's task, cancelled on alpha, then the group
                taskManager.CancelTask(new JalderiaTaskId(Policy(13), Beta, JalderiaComponentFlag.Agent));
                // Alpha's task must still be Executed while beta's ends in Cancelling|Error.
                WaitForTasks(Policy(13), JalderiaTaskState.Executed, JalderiaTaskState.Cancelling | JalderiaTaskState.Error);
                taskManager.CancelTask(new JalderiaTaskId(Policy(13)));
                WaitForTasks(Policy(13), JalderiaTaskState.Cancelling | JalderiaTaskState.Error, JalderiaTaskState.Cancelling | JalderiaTaskState.Error);
            }
            finally
            {
                // Closing beta's input and waiting up to Patience for it to exit, with Kill as the
                // fallback, keeps the child from outliving the test.
                beta.StandardInput.Close();
                if (!beta.WaitForExit((int)Patience.TotalMilliseconds))
                {
                    beta.Kill();
                }
            }
        }
    }
}
