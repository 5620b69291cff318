/*
 * Runs timed actions for schedule entries on a dedicated handler thread, through one process-wide
 * instance. Callers on any thread validate entries, wrap them in task parameters, put them in a
 * locked pending list and then signal an event. The handler thread moves them into its own active
 * list, picks the task with the smallest time-to-start and waits on three events with that
 * timeout. A second thread pumps Windows messages for a hidden form, whose time-change event wakes
 * the handler so it can recompute every wait. Stop ends the message loop and interrupts the
 * handler thread, which then leaves its loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Jalderia.Common.HelperClasses;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// The protected constructor starts both threads, so the first read of Instance is what brings
    /// the scheduler up; later reads return the same object.
    /// </summary>
    public class JalderiaScheduler
    {
        /// <summary>
        /// Lazily created single instance, written only inside Instance under the type lock.
        /// </summary>
        private static JalderiaScheduler scheduler = null;
        /// <summary>
        /// Runs TaskScheduleRequestsHandler for the life of the instance; Stop interrupts it to end
        /// its loop.
        /// </summary>
        private Thread taskScheduleRequestsHandlerThread;
        /// <summary>
        /// Runs the message loop of hiddenForm so the form can raise its system-time-changed event.
        /// </summary>
        private Thread messagePumpThread;
        /// <summary>
        /// Pending requests handed from caller threads to the handler thread; every access locks on
        /// this list, and the handler empties it each time it takes the entries over.
        /// </summary>
        private List<JalderiaTaskScheduleParam> taskScheduleRequests =
            new List<JalderiaTaskScheduleParam>();
        /// <summary>
        /// Wakes the handler with wait index 0 after Add has queued new entries to merge into the
        /// active list.
        /// </summary>
        private readonly AutoResetEvent eventNewTaskScheduleRequests=
            new AutoResetEvent(false);
        /// <summary>
        /// Set from the hidden form's time-change callback, giving wait index 1; the handler then
        /// recomputes the wait of every active task.
        /// </summary>
        private readonly AutoResetEvent eventSystemTimeChanged = new AutoResetEvent(false);
        /// <summary>
        /// Set by Reset, giving wait index 2; the handler drops all active tasks and replaces them
        /// with the pending list.
        /// </summary>
        private readonly AutoResetEvent eventReset = new AutoResetEvent(false);

        /// <summary>
        /// The message loop on messagePumpThread runs this form, and Stop uses it to post the exit
        /// call onto that thread.
        /// </summary>
        private HiddenForm hiddenForm = new HiddenForm();

        /// <summary>
        /// Default action for tasks whose own ScheduledAction is null, as Reset creates them; Start
        /// also treats a non-null value as "already running" and refuses to continue.
        /// </summary>
        private TimerAction RunAction;

        public static JalderiaScheduler Instance
        {
            get
            {
                // Locking on the type object makes the null check and the creation one step, so
                // two first callers cannot both construct an instance and start two pairs of
                // threads.
                lock (typeof(JalderiaScheduler))
                {
                    if (scheduler == null)
                    {
                        scheduler = new JalderiaScheduler();
                    }

                    return scheduler;
                }
            }
        }

        /// <summary>
        /// Both threads keep their default foreground state, so the process keeps running until
        /// Stop has ended the message loop and interrupted the handler.
        /// </summary>
        protected JalderiaScheduler()
        {
            taskScheduleRequestsHandlerThread = new Thread(TaskScheduleRequestsHandler);
            taskScheduleRequestsHandlerThread.Name = "ScheduleRequestsHandler";
            taskScheduleRequestsHandlerThread.Start();

            messagePumpThread = new Thread(RunMessagePump);
            messagePumpThread.Name = "MessagePump";
            messagePumpThread.Start();
        }

        /// <summary>
        /// activeTasks belongs to this thread alone; only taskScheduleRequests is shared, under its
        /// lock. A tillStart of TimeSpan.MaxValue marks a parked task that is never chosen. Each
        /// pass waits, measures the elapsed whole seconds, then merges, recomputes, replaces or
        /// runs the due task, and finally reselects the nearest task.
        /// </summary>
        private void TaskScheduleRequestsHandler()
        {
            // Times only the action call for the trace message; it is reset after each run so the
            // next run starts from zero.
            Stopwatch sw = new Stopwatch();
            List<JalderiaTaskScheduleParam> activeTasks = new List<JalderiaTaskScheduleParam>();
            // Position in activeTasks of the task with the smallest tillStart; it has meaning only
            // while minWaitTime is below MaxValue.
            int indexOfTimedTask = -1;
            // MaxValue means no task is due, so the next wait has no timeout at all.
            TimeSpan minWaitTime = TimeSpan.MaxValue;
            // The array order fixes what WaitAny returns: 0 for new requests, 1 for a system time
            // change, 2 for a reset.
            WaitHandle[] waitHandles = new WaitHandle[] { 
				eventNewTaskScheduleRequests, eventSystemTimeChanged, eventReset
			};
            // The loop ends only through the ThreadInterruptedException catch below; every other
            // exception is logged and the loop goes on.
            while (true)
            {
                try
                {
                    // The wait start is cut to whole seconds, matching entry times, which
                    // VerifyScheduleEntry also truncates; for example 10:00:00.900 becomes
                    // 10:00:00, and a wake at 10:00:05.100 then counts as 5 seconds elapsed.
                    DateTime then = DateTime.Now;
                    then = new DateTime(
                                        then.Year,
                                        then.Month,
                                        then.Day,
                                        then.Hour,
                                        then.Minute,
                                        then.Second
                        );
                    int index = -1;

                    if (minWaitTime == TimeSpan.MaxValue)
                    {
                        // Nothing is scheduled, so only one of the three events can wake the
                        // thread.
                        index = WaitHandle.WaitAny(waitHandles);
                    }
                    else
                    {
                        // WaitHandle.WaitAny and some other waiting methods support a max 
                        // of -1 ~ 24.8d, while we need to wait as long specified. Wait with max 
                        // available timeout as possible per a method call and if needed do it several times  
                        TimeSpan maxWaitTime = TimeSpan.FromMilliseconds(int.MaxValue);
                        // Example: a 30-day wait is 2,592,000,000 ms, so dWaitCount is 1 and
                        // dWaitRest is 444,516,353 ms; one full-length wait runs and then the
                        // remainder. A signalled event during either wait stops the chain with
                        // that event's index.
                        if (minWaitTime > maxWaitTime && minWaitTime < TimeSpan.MaxValue)
                        {
                            double dWaitCount = Math.Floor(minWaitTime.TotalMilliseconds / int.MaxValue);
                            double dWaitRest = minWaitTime.TotalMilliseconds % int.MaxValue;

                            // Seeding index with WaitTimeout lets the loop start, and the loop
                            // stops at the first signalled event.
                            index = WaitHandle.WaitTimeout;

                            for (int i = 0; i < dWaitCount && index == WaitHandle.WaitTimeout; i++)
                            {
                                index = WaitHandle.WaitAny(
                                    waitHandles,
                                    int.MaxValue
                                    );
                            }

                            if (index == WaitHandle.WaitTimeout)
                            {
                                index = WaitHandle.WaitAny(waitHandles, (int)dWaitRest);
                            }
                        }
                        else
                        {
                            // a task that is due already (its time to wait dropped below zero) runs at once
                            index = WaitHandle.WaitAny(waitHandles, minWaitTime < TimeSpan.Zero ? TimeSpan.Zero : minWaitTime);
                        }
                    }

                    // Truncated the same way as then, so elapsed is a whole number of seconds.
                    DateTime now = DateTime.Now;
                    now = new DateTime(
                        now.Year,
                        now.Month,
                        now.Day,
                        now.Hour,
                        now.Minute,
                        now.Second
                        );


                    TimeSpan elapsed = now - then;

                    TraceMessage("Processing wait result {0}, was waiting for {1}", index, elapsed);

                    // Any wait result other than the three event indexes and WaitTimeout throws in
                    // the default case and ends up in the general catch.
                    switch (index)
                    {
                        case 0:
                            // New schedule request
                            foreach (JalderiaTaskScheduleParam scheduledTask in activeTasks)
                            {
                                // Parked tasks keep MaxValue; every other task has the waiting
                                // time taken off, so its tillStart stays relative to now. Pending
                                // entries are merged only after this step, so the tillStart they
                                // got when queued is not reduced.
                                if (scheduledTask.tillStart != TimeSpan.MaxValue)
                                {
                                    scheduledTask.tillStart -= now - then;
                                }
                            }

                            lock (taskScheduleRequests)
                            {
                                foreach (JalderiaTaskScheduleParam row in taskScheduleRequests)
                                {
                                    activeTasks.Add(row);
                                }

                                taskScheduleRequests.Clear();
                            }

                            // Strict less-than keeps the first task on ties; tillStart values 10
                            // s, 3 s, 3 s and MaxValue give minWaitTime 3 s and indexOfTimedTask
                            // 1. If every task is parked, minWaitTime stays MaxValue and the index
                            // keeps its old value.
                            minWaitTime = TimeSpan.MaxValue;
                            for (int i = 0; i < activeTasks.Count; i++)
                            {
                                if (activeTasks[i].tillStart < minWaitTime)
                                {
                                    minWaitTime = activeTasks[i].tillStart;
                                    indexOfTimedTask = i;
                                }
                            }
                            break;

                        // After a clock change, now minus then includes the jump, so each wait is
                        // computed again by ResetWaitingTime instead of having the elapsed time
                        // subtracted. Parked tasks are included, so a task parked earlier can come
                        // back if its wait now computes.
                        case 1:
                            foreach (JalderiaTaskScheduleParam scheduledTask in activeTasks)
                            {
                                try
                                {
                                    scheduledTask.ResetWaitingTime();
                                }
                                catch (Exception ex)
                                {
                                    TraceException(string.Format("Calculating wait time for {0}", scheduledTask.policyId), ex);
                                    // A task whose wait cannot be computed stays in activeTasks
                                    // but is parked at MaxValue, so the selection below skips it.
                                    scheduledTask.tillStart = TimeSpan.MaxValue;
                                    TraceMessage("Entry {0} is removed from scheduling", scheduledTask.policyId.ToString());
                                }
                            }

                            minWaitTime = TimeSpan.MaxValue;
                            for (int i = 0; i < activeTasks.Count; i++)
                            {
                                if (activeTasks[i].tillStart < minWaitTime)
                                {
                                    minWaitTime = activeTasks[i].tillStart;
                                    indexOfTimedTask = i;
                                }
                            }
                            break;

                        // Reset already ran ResetWaitingTime on its entries under the lock, so no
                        // elapsed adjustment is applied here. Entries queued by Add but not yet
                        // merged are carried over as well, while all previously active tasks are
                        // dropped.
                        case 2:
                            // Reset
                            activeTasks.Clear();

                            lock (taskScheduleRequests)
                            {
                                activeTasks.AddRange(taskScheduleRequests);
                                taskScheduleRequests.Clear();
                            }

                            minWaitTime = TimeSpan.MaxValue;
                            for (int i = 0; i < activeTasks.Count; i++)
                            {
                                if (activeTasks[i].tillStart < minWaitTime)
                                {
                                    minWaitTime = activeTasks[i].tillStart;
                                    indexOfTimedTask = i;
                                }
                            }
                            break;

                        // Timeout: the task at indexOfTimedTask is due.
                        case WaitHandle.WaitTimeout:

                            // For example, minWaitTime 10 s and a measured elapsed 9 s leave a 1 s
                            // correction. After each sleep the remaining time comes from the
                            // task's planned occurrence minus the untruncated current time, so the
                            // loop ends once that moment has passed.
                            TimeSpan correction = minWaitTime - elapsed;
                            while (correction > TimeSpan.Zero)
                                // Since WaitHandle.WaitAny does not guarantee precision, 
                                // there are cases when timeout expire fires when there is still some
                                // time left until actual wait timeout (usually several milliseconds).
                                // In this case we need to sleep a bit to exclude waiting timeout 
                                // exceptions below, since
                                // the planed reading time has not been reached yet
                            {
                                TraceMessage("Correcting wait timeout up to {0}", correction);
                                Thread.Sleep(correction);

                                DateTime current = DateTime.Now;
                                now = new DateTime(
                                    current.Year,
                                    current.Month,
                                    current.Day,
                                    current.Hour,
                                    current.Minute,
                                    current.Second
                                    );
                                correction = activeTasks[indexOfTimedTask].GetPlannedOccurence() - current;
                            }

                            // Kept so that the trace lines below can name the task that ran.
                            Guid policyId = activeTasks[indexOfTimedTask].policyId;

                            sw.Start();

                            try
                            {
                                // A task flagged MustBeExcluded is skipped here but still goes
                                // through the timing, trace and wait recalculation below, so it
                                // keeps its place in the schedule.
                                if (!activeTasks[indexOfTimedTask].MustBeExcluded)
                                {
                                    // Tasks from Add and Start carry their own action. Tasks from
                                    // Reset carry null and fall back to RunAction, which Reset
                                    // assigns before it signals.
                                    if (activeTasks[indexOfTimedTask].ScheduledAction != null)
                                    {
                                        activeTasks[indexOfTimedTask].ScheduledAction(
                                            policyId,
                                            activeTasks[indexOfTimedTask].GetPlannedOccurence(),
                                            activeTasks[indexOfTimedTask].GetActualParameters()
                                            );
                                    }
                                    else
                                    {
                                        RunAction(
                                            policyId,
                                            activeTasks[indexOfTimedTask].GetPlannedOccurence(),
                                            activeTasks[indexOfTimedTask].GetActualParameters()
                                            );
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing action is only logged; the task is neither parked nor
                                // removed and gets its next wait as usual.
                                TraceException("Running scheduled action", ex);
                            }

                            sw.Stop();

                            if (activeTasks[indexOfTimedTask].MustBeExcluded)
                            {
                                TraceMessage(
                                    "Skipping action {0} elapsed time {1}",
                                    policyId.ToString(),
                                    sw.Elapsed.ToString()
                                    );
                            }
                            else
                            {
                                TraceMessage(
                                    "Running action {0} elapsed time {1}",
                                    policyId.ToString(),
                                    sw.Elapsed.ToString()
                                    );
                            }

                            sw.Reset();

                            // the other tasks waited while the action ran, too
                            DateTime ran = DateTime.Now;
                            now = new DateTime(ran.Year, ran.Month, ran.Day, ran.Hour, ran.Minute, ran.Second);
                            // then dates from before the wait, so the amount covers both the wait
                            // and the action's run time; for example a 10 s wait plus a 2 s action
                            // takes 12 s off each task. The task that just ran is reduced too,
                            // before CalculateWaitingTime is called on it.
                            foreach (JalderiaTaskScheduleParam scheduledTask in activeTasks)
                            {
                                if (scheduledTask.tillStart != TimeSpan.MaxValue)
                                {
                                    scheduledTask.tillStart -= now - then;
                                }
                            }
                            
                            try
                            {
                                try
                                {
                                    // A failure here parks only this task, instead of letting the
                                    // exception reach the outer catch.
                                    activeTasks[indexOfTimedTask].CalculateWaitingTime();
                                }
                                catch (Exception ex)
                                {
                                    TraceException(string.Format("Calculating wait time for {0}", policyId), ex);
                                    activeTasks[indexOfTimedTask].tillStart = TimeSpan.MaxValue;
                                    TraceMessage("Entry {0} is removed from scheduling", policyId.ToString());
                                }
                            }
                            finally
                            {
                                // Being in finally, the reselection runs even when the handling
                                // above throws. A negative minimum, from a task that is already
                                // overdue, becomes zero so the next wait returns at once.
                                minWaitTime = TimeSpan.MaxValue;
                                for (int i = 0; i < activeTasks.Count; i++)
                                {
                                    if (activeTasks[i].tillStart < minWaitTime)
                                    {
                                        minWaitTime = activeTasks[i].tillStart;
                                        indexOfTimedTask = i;
                                    }
                                }

                                if (minWaitTime < TimeSpan.Zero)
                                {
                                    TraceMessage(
                                        "Correcting negative timeout to zero {0}: {1}",
                                        policyId.ToString(),
                                        minWaitTime.ToString()
                                        );
                                    minWaitTime = TimeSpan.Zero;
                                }

                                TraceMessage(
                                    "Active timeout {0}: {1}",
                                    policyId.ToString(),
                                    minWaitTime.ToString()
                                    );
                            }

                            break;
                        default:
                            throw new ApplicationException("Unexpected waiting result: " + index.ToString());
                    }
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is charged to the task at indexOfTimedTask, which is
                    // parked. The nearest remaining task is then chosen as after a run, so one
                    // failing entry does not stop the others.
                    Guid policyId = activeTasks[indexOfTimedTask].policyId;

                    TraceException("Main scheduler loop", ex);
                    activeTasks[indexOfTimedTask].tillStart = TimeSpan.MaxValue;
                    TraceMessage("Entry {0} is removed from scheduling", policyId.ToString());

                    minWaitTime = TimeSpan.MaxValue;
                    for (int i = 0; i < activeTasks.Count; i++)
                    {
                        if (activeTasks[i].tillStart < minWaitTime)
                        {
                            minWaitTime = activeTasks[i].tillStart;
                            indexOfTimedTask = i;
                        }
                    }

                    if (minWaitTime < TimeSpan.Zero)
                    {
                        TraceMessage(
                            "Correcting negative timeout to zero {0}: {1}",
                            policyId.ToString(),
                            minWaitTime.ToString()
                            );
                        minWaitTime = TimeSpan.Zero;
                    }

                    TraceMessage(
                        "Active timeout {0}: {1}",
                        policyId.ToString(),
                        minWaitTime.ToString()
                        );
                }
            }
        }

        /// <summary>
        /// Replaces all scheduled tasks with one task per rule of each entry, all running
        /// scheduledAction as their default action. Every rule is converted and validated before
        /// anything is queued, so an invalid rule throws and leaves both the pending list and
        /// RunAction unchanged. Several rules under one Guid become separate tasks sharing that id.
        /// </summary>
        public void Reset(IDictionary<Guid, JalderiaScheduleRule[]> entries, TimerAction scheduledAction)
        {
            try
            {
                if (entries == null)
                {
                    throw new ArgumentNullException("entries");
                }

                if (scheduledAction == null)
                {
                    throw new ArgumentNullException("scheduledAction");
                }

                TraceMessage("JalderiaScheduler.Reset, {0} entries, action: {1}", entries.Count, scheduledAction.ToString());

                // Сохраняем обработанные расписания в список
                List<JalderiaTaskScheduleParam> preparedTasks = new List<JalderiaTaskScheduleParam>();

                // Для каждой задачи
                foreach (Guid id in entries.Keys)
                {
                    // Для каждого элемента расписания
                    foreach (var scheduleRule in entries[id])
                    {
                        // Сохраняем во временную переменную
                        var scheduleEntry = JalderiaScheduleEntry.FromScheduleRule(scheduleRule);
                        // Пишем в лог
                        TraceMessage(scheduleEntry.ToString());
                        // With throwIfNotValid true an invalid rule throws. Validation also cuts
                        // the entry's times to whole seconds and sorts its arrays before the task
                        // parameter is built from it.
                        ValidateScheduleEntry(ref scheduleEntry, true);
                        // Создаём расписание
                        var param = new JalderiaTaskScheduleParam(id, scheduleEntry, null);
                        // Добвляем
                        preparedTasks.Add(param);
                    }
                }

                // Waits are computed with ResetWaitingTime, the same call the handler uses after a
                // time change. The lock keeps the handler from taking a half-filled list.
                lock (taskScheduleRequests)
                {
                    foreach (var request in preparedTasks)
                    {
                        request.ResetWaitingTime();
                        taskScheduleRequests.Add(request);
                    }
                }

                // Устанавливаем действие по умолчанию
                RunAction = scheduledAction;
                //Отправляем сигнал
                eventReset.Set();
            }
            catch (Exception ex)
            {
                TraceException("Reset", ex);
                throw;
            }
        }

        /// <summary>
        /// Queues one entry with its own action and wakes the handler with the new-request event.
        /// Its wait is computed here, at queue time, with CalculateWaitingTime; the handler takes
        /// off only the time spent waiting after the merge.
        /// </summary>
        public void Add(Guid policyId, JalderiaScheduleEntry scheduleEntry, TimerAction scheduledAction)
        {
            try
            {
                if (scheduledAction == null)
                {
                    throw new ArgumentNullException("scheduledAction");
                }

                TraceMessage("JalderiaScheduler.Add {0}: {1}, action: {2}", policyId.ToString(), scheduleEntry.ToString(), scheduledAction.ToString());

                // Because the entry is passed by ref, the task parameter below receives the
                // validated, second-truncated entry.
                ValidateScheduleEntry(ref scheduleEntry, true);

                lock (taskScheduleRequests)
                {
                    JalderiaTaskScheduleParam param = new JalderiaTaskScheduleParam(policyId, scheduleEntry, scheduledAction);

                    TraceMessage(scheduleEntry.ToString());
                    param.CalculateWaitingTime();

                    taskScheduleRequests.Add(param);
                }

                eventNewTaskScheduleRequests.Set();
            }
            catch (Exception ex)
            {
                TraceException("Add", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads the schedules for the enabled tasks of a configuration section from its XML
        /// schedule file and queues them through the protected Add. RunAction acts as the running
        /// flag: it is set before loading, and neither Stop nor a failed load clears it, so a
        /// second Start, or a Start after Reset, throws.
        /// </summary>
        public void Start(TasksSection tasksSection, TimerAction scheduledAction)
        {
            try
            {
                if (tasksSection == null || tasksSection.Tasks == null)
                {
                    throw new ArgumentNullException("tasksSection");
                }

                if (scheduledAction == null)
                {
                    throw new ArgumentNullException("scheduledAction");
                }

                TraceMessage("JalderiaScheduler.Start \"{0}\", {1} tasks total, action: {2}", tasksSection.ScheduleFile, tasksSection.Tasks.Count, scheduledAction.ToString());

                if (RunAction != null)
                {
                    throw new ApplicationException("Scheduler is already running");
                }

                // A disabled section returns before RunAction is set, so Start can still be called
                // later.
                if (!tasksSection.Enabled)
                {
                    return;
                }

                RunAction = scheduledAction;


                JalderiaScheduleXmlLoader loader = new JalderiaScheduleXmlLoader(tasksSection.ScheduleFile);
                JalderiaScheduleXmlConfig scheduleXmlConfig = loader.Load(typeof(JalderiaScheduleXmlConfig)) as JalderiaScheduleXmlConfig;

                List<JalderiaTaskScheduleParam> preparedTasks = new List<JalderiaTaskScheduleParam>();
                foreach (JalderiaTaskConfigurationElement taskElement in tasksSection.Tasks)
                {
                    if (!taskElement.Enabled)
                    {
                        continue;
                    }

                    // new Guid throws FormatException for an Id that is not a GUID string, ending
                    // the whole call after RunAction has been set.
                    Guid policyId = new Guid(taskElement.Id);

                    // Only the first schedule entry with a matching Id is used; an enabled task
                    // with no entry is silently skipped.
                    IEnumerable<JalderiaScheduleXmlEntry> entries = from JalderiaScheduleXmlEntry enabledEntry in scheduleXmlConfig.Entries where enabledEntry.Id == policyId select enabledEntry;
                    JalderiaScheduleXmlEntry entry = entries.FirstOrDefault();

                    if (entry != null)
                    {
                        JalderiaScheduleEntry scheduleEntry = JalderiaScheduleEntry.FromXmlEntry(entry);
                        TraceMessage(scheduleEntry.ToString());
                        ValidateScheduleEntry(ref scheduleEntry, true);
                        JalderiaTaskScheduleParam param = new JalderiaTaskScheduleParam(policyId, scheduleEntry, scheduledAction);

                        preparedTasks.Add(param);
                    }
                }

                // The protected Add computes each task's wait and signals the handler once for the
                // whole batch.
                Add(preparedTasks.ToArray());
            }
            catch (Exception ex)
            {
                TraceException("Start", ex);
                throw;
            }
        }




        /// <summary>
        /// Ends the message loop first and then interrupts the handler thread. The instance, its
        /// RunAction and its stopped threads stay in place, and no later call starts the threads
        /// again.
        /// </summary>
        public void Stop()
        {
            try
            {
                TraceMessage("JalderiaScheduler.Stop");

                try
                {
                    if (hiddenForm != null && hiddenForm.IsLoaded)
                    {
                        // BeginInvoke runs SchedulerStoppingCallback on the form's own thread,
                        // where it must run to end that thread's loop; EndInvoke blocks until it
                        // has finished. Errors are swallowed so the interrupt below still happens.
                        IAsyncResult result = hiddenForm.BeginInvoke(
                            new InvokeDelegate(SchedulerStoppingCallback)
                            );
                        hiddenForm.EndInvoke(result);
                    }
                }
                catch
                {
                }

                taskScheduleRequestsHandlerThread.Interrupt();
            }
            catch (Exception ex)
            {
                TraceException("Stop", ex);
                throw;
            }
        }

        /// <summary>
        /// Queues already-built tasks under one lock and signals once; Start uses it. Unlike the
        /// public Add, it does not validate entries.
        /// </summary>
        protected void Add(JalderiaTaskScheduleParam[] scheduledTasks)
        {
            lock (taskScheduleRequests)
            {
                foreach (JalderiaTaskScheduleParam task in scheduledTasks)
                {
                    task.CalculateWaitingTime();
                    taskScheduleRequests.Add(task);
                }
            }

            eventNewTaskScheduleRequests.Set();
        }

        /// <summary>
        /// Runs on the message-pump thread through BeginInvoke; ExitThread ends that thread's
        /// message loop, so Application.Run returns and the thread finishes.
        /// </summary>
        private void SchedulerStoppingCallback()
        {
            Application.ExitThread();
        }

        /// <summary>
        /// The handler is attached before Application.Run, so the form's time-change events are
        /// caught from the start. Exceptions from the loop are swallowed, which ends the pump
        /// thread quietly.
        /// </summary>
        private void RunMessagePump()
        {
            try
            {
                hiddenForm.OnSystemTimeChanged += SystemTimeChangedCallback;
                Application.Run(hiddenForm);
            }
            catch { }
        }

        /// <summary>
        /// Called on the pump thread; it only sets the event and leaves the recalculation to the
        /// handler thread, which alone touches activeTasks.
        /// </summary>
        private void SystemTimeChangedCallback(object sender, EventArgs e)
        {
            TraceMessage("System time changed: " + DateTime.Now.ToString());

            eventSystemTimeChanged.Set();
        }

        /// <summary>
        /// The body is empty, so no TraceMessage call writes anything, although callers still
        /// evaluate the arguments they pass. Only TraceException produces output.
        /// </summary>
        internal static void TraceMessage(string message, params object[] parameters)
        {
        }

        /// <summary>
        /// Writes through System.Diagnostics.Trace, so the text goes to whatever trace listeners
        /// the process has configured.
        /// </summary>
        private static void TraceException(string message, Exception e)
        {
            Trace.WriteLine(JalderiaInfrastructure.FormatException(e, message));
        }

        /// <summary>
        /// Calls CalculateFloatingSpans with the current time even when verification returned false
        /// (possible only with throwIfNotValid false), and returns the verification result.
        /// </summary>
        protected bool ValidateScheduleEntry(ref JalderiaScheduleEntry scheduleEntry, bool throwIfNotValid)
        {
            bool result = VerifyScheduleEntry(ref scheduleEntry, throwIfNotValid);

            scheduleEntry.CalculateFloatingSpans(DateTime.Now);

            return result;
        }

        /// <summary>
        /// Checks an entry against the rules of its period and normalises it in place: start and
        /// expiration lose fractional seconds, and the times and calculatedDates arrays end up
        /// sorted ascending. With throwIfNotValid, each failed rule throws
        /// InvalidScheduleEntryException with its own message; otherwise the first failed rule
        /// returns false, possibly after part of the normalisation. The order is general ranges,
        /// required times, per-period rules, then each time against the period length.
        /// </summary>
        public bool VerifyScheduleEntry(ref JalderiaScheduleEntry scheduleEntry, bool throwIfNotValid)
        {
            // The period enum is treated as a range that ends at OnceAtSetTime; values outside it
            // are rejected before any other check.
            if (scheduleEntry.period < 0 ||
                scheduleEntry.period > JalderiaSchedulePeriod.OnceAtSetTime)
            {
                if( throwIfNotValid ) 
                {
                    throw new InvalidScheduleEntryException("Unsupported period value: " + scheduleEntry.period.ToString());
                }

                return false;
            }

            // Truncate fractions of a second for exact scheduler operation
            scheduleEntry.startTime = new DateTime(
                scheduleEntry.startTime.Year,
                scheduleEntry.startTime.Month,
                scheduleEntry.startTime.Day,
                scheduleEntry.startTime.Hour,
                scheduleEntry.startTime.Minute,
                scheduleEntry.startTime.Second
                );

            scheduleEntry.expirationTime = new DateTime(
                scheduleEntry.expirationTime.Year,
                scheduleEntry.expirationTime.Month,
                scheduleEntry.expirationTime.Day,
                scheduleEntry.expirationTime.Hour,
                scheduleEntry.expirationTime.Minute,
                scheduleEntry.expirationTime.Second
                );

            // DateTime.MinValue as expiration means none and skips this check; otherwise the start
            // must be strictly earlier, so equal times are rejected.
            if (scheduleEntry.startTime >= scheduleEntry.expirationTime &&
                scheduleEntry.expirationTime != DateTime.MinValue)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Start time cannot be less than expiration time");
                }

                return false;
            }

            if (scheduleEntry.repetitiveSpan < TimeSpan.Zero)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Negative repetitive time span");
                }

                return false;
            }

            if (scheduleEntry.duration < TimeSpan.Zero)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Negative repetitions duration time span");
                }

                return false;
            }

            // A zero duration is exempt; otherwise repetitiveSpan 10 min with duration 1 h passes,
            // while 1 h with 1 h fails.
            if (scheduleEntry.repetitiveSpan >= scheduleEntry.duration &&
                scheduleEntry.duration != TimeSpan.Zero)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Repetitive time span must be less than duration");
                }

                return false;
            }

            if (scheduleEntry.recurEvery < 0)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Negative \"Recur every\" time span");
                }

                return false;
            }

            // A non-null times array needs at least one element; null is allowed here and handled
            // per period below.
            if (scheduleEntry.times != null &&
                scheduleEntry.times.Length == 0)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Time span array cannot be not null and zero-length");
                }

                return false;
            }

            // These five periods require times; EveryMonth and OnceAtSetTime may leave it null
            // under their own rules below.
            switch (scheduleEntry.period)
            {
                case JalderiaSchedulePeriod.Once:
                case JalderiaSchedulePeriod.EveryMinute:
                case JalderiaSchedulePeriod.EveryHour:
                case JalderiaSchedulePeriod.EveryDay:
                case JalderiaSchedulePeriod.EveryWeek:

                    if (scheduleEntry.times == null ||
                        scheduleEntry.times.Length == 0)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Undefined time spans");
                        }

                        return false;
                    }

                    break;
            }

            // Floating dates are accepted only in EveryMonth mode.
            if (scheduleEntry.calculatedDates != null &&
                scheduleEntry.period != JalderiaSchedulePeriod.EveryMonth)
            {
                if (throwIfNotValid)
                {
                    throw new InvalidScheduleEntryException("Floating dates cannot be set in this mode");
                }

                return false;
            }

            bool doSort = true;

            switch (scheduleEntry.period)
            {
                case JalderiaSchedulePeriod.OnceAtSetTime:

                    if (scheduleEntry.expirationTime != DateTime.MinValue)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Expiration time is invalid in \"Run once\" mode");
                        }

                        return false;
                    }

                    if (scheduleEntry.recurEvery != 0)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("\"Recur every\" attribute is invalid in \"Run once\" mode");
                        }

                        return false;
                    }

                    // Exclusions are rejected only when repetitiveSpan is zero; once a repetitive
                    // span is set they are allowed in this mode.
                    if (scheduleEntry.repetitiveSpan == TimeSpan.Zero)
                    {
                        if (scheduleEntry.minutesExcluded != null ||
                            scheduleEntry.hoursExcluded != null ||
                            scheduleEntry.datesExcluded != null ||
                            scheduleEntry.weekDaysExcluded != null ||
                            scheduleEntry.monthsExcluded != null)
                        {
                            if (throwIfNotValid)
                            {
                                throw new InvalidScheduleEntryException("Exclusions are invalid in \"Run once\" action");
                            }

                            return false;
                        }
                    }

                    if (scheduleEntry.times != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Time spans are invalid in \"Run once\" mode");
                        }

                        return false;
                    }

                    break;

                // times is known to be non-null here from the earlier check, so sorting it and
                // reading element 0 cannot hit null. After the ascending sort a zero span would
                // come first, so one check covers the whole array; doSort false skips sorting
                // again below.
                case JalderiaSchedulePeriod.Once:

                    if (scheduleEntry.recurEvery != 0)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("\"Recur every\" value is invalid in undefined periodic mode");
                        }

                        return false;
                    }

                    // Sorting time spans in incremental order
                    Array.Sort(scheduleEntry.times);
                    doSort = false;

                    if (scheduleEntry.times[0] == TimeSpan.Zero)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Zero time span is prohibited in undefined periodic mode");
                        }

                        return false;
                    }

                    break;

                // EveryDay, EveryWeek and EveryMonth each reject minute and hour exclusions.
                case JalderiaSchedulePeriod.EveryDay:
                    if (scheduleEntry.minutesExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Minute exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }

                    if (scheduleEntry.hoursExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Hour exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }
                    break;

                case JalderiaSchedulePeriod.EveryWeek:
                    if (scheduleEntry.minutesExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Minute exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }

                    if (scheduleEntry.hoursExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Hour exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }
                    break;

                case JalderiaSchedulePeriod.EveryMonth:
                    if (scheduleEntry.minutesExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Minute exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }

                    if (scheduleEntry.hoursExcluded != null)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Hour exclusions are invalid in this periodic mode");
                        }

                        return false;
                    }

                    if (scheduleEntry.times != null &&
                        scheduleEntry.times.Length == 0)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Undefined time spans");
                        }

                        return false;
                    }

                    if (scheduleEntry.calculatedDates != null &&
                        scheduleEntry.calculatedDates.Length == 0)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Undefined floating dates");
                        }

                        return false;
                    }

                    // Month mode needs exactly one of times and calculatedDates: both null or both
                    // set fails.
                    if ((scheduleEntry.times == null && scheduleEntry.calculatedDates == null) ||
                        (scheduleEntry.times != null && scheduleEntry.calculatedDates != null))
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Either floating dates or time spans must be set for month periodic mode");
                        }

                        return false;
                    }

                    // Sorting first places equal dates next to each other, so comparing neighbours
                    // finds every repeat.
                    if (scheduleEntry.calculatedDates != null)
                    {
                        Array.Sort(scheduleEntry.calculatedDates);

                        for (int i = 0; i < scheduleEntry.calculatedDates.Length - 1; ++i)
                        {
                            if (scheduleEntry.calculatedDates[i].CompareTo(scheduleEntry.calculatedDates[i + 1]) == 0)
                            {
                                if (throwIfNotValid)
                                {
                                    throw new InvalidScheduleEntryException("Floating dates array cannot contain equal values");
                                }

                                return false;
                            }
                        }
                    }
                    break;
            }

            // Each time must stay below this period length. Once keeps MaxValue, so its times have
            // no upper limit; OnceAtSetTime and month mode with floating dates have no times to
            // check.
            TimeSpan span = TimeSpan.MaxValue;

            switch (scheduleEntry.period)
            {
                case JalderiaSchedulePeriod.EveryMinute:
                    span = TimeSpan.FromMinutes(1);
                    break;
                case JalderiaSchedulePeriod.EveryHour:
                    span = TimeSpan.FromHours(1);
                    break;
                case JalderiaSchedulePeriod.EveryDay:
                    span = TimeSpan.FromDays(1);
                    break;
                case JalderiaSchedulePeriod.EveryWeek:
                    span = TimeSpan.FromDays(7);
                    break;
                case JalderiaSchedulePeriod.EveryMonth:
                    if (scheduleEntry.times != null)
                    {
                        span = TimeSpan.FromDays(31);
                    }
                    break;
            }

            // Example for EveryHour: times 00:45 and 00:10 sort to 00:10 and 00:45 and pass, while
            // 00:10 and 01:00 fail because 01:00 is not below one hour. The loop stops one short
            // of the end to compare neighbours, so the last element's range is checked after it;
            // this also covers one-element arrays.
            if (scheduleEntry.times != null)
            {
                if (doSort)
                {
                    // One time sorting
                    Array.Sort(scheduleEntry.times);
                }

                for (int i = 0; i < scheduleEntry.times.Length - 1; ++i)
                {
                    if (scheduleEntry.times[i] == scheduleEntry.times[i + 1])
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("Time span array cannot contain equal values");
                        }

                        return false;
                    }

                    if (scheduleEntry.times[i] >= span)
                    {
                        if (throwIfNotValid)
                        {
                            throw new InvalidScheduleEntryException("One time span is out of period");
                        }

                        return false;
                    }
                }

                if (scheduleEntry.times[scheduleEntry.times.Length - 1] >= span)
                {
                    if (throwIfNotValid)
                    {
                        throw new InvalidScheduleEntryException("One time span is out of period");
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Signature of SchedulerStoppingCallback, used to hand it to BeginInvoke in Stop.
        /// </summary>
        internal delegate void InvokeDelegate();

        internal delegate void SchedulerStopping(object sender, EventArgs e);


    }
}
