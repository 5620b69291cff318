/*
 * Persists failed tasks in settings so they can be rebuilt and resubmitted, either when the
 * monitor starts or after a delay. Add writes the task's retry info to settings, logs a
 * state-error event and, for delayed retries, records a due time in retryTimes. A worker thread
 * started by the constructor first handles every entry left in settings, then loops: it either
 * takes one due task, rebuilds it through its component's task factory and submits it, or rearms
 * the timer and waits on schedulerEvent. Add and the timer callback set that event; Dispose
 * interrupts the worker, then closes the timer and event under the retryTimes lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Monitor revalidates tasks that has wrong (error) state from previous manager or proxy session
    /// and retries task if possible.
    /// </summary>
    /// <remarks>
    /// Task and tasks accosiated data structure in settings:
    /// Components/TaskManager/TaskRetryMonitor/TasksToRetry/{policyId}_{componentFlag} -> Data:
    ///   retryType              -> JalderiaTaskRetryType
    ///   retryCount             -> ?
    ///   retryData              -> ?
    ///   taskTiming             -> DateTime
    ///   parameter              -> ?
    /// </remarks>
    public sealed class JalderiaTaskRetryMonitor : IDisposable
    {
        /// <summary>
        /// ParseTaskKeyName expects exactly two parts when a key name is split on this character.
        /// </summary>
        private const char taskKeyNameDelimiter = '_';
        /// <summary>
        /// Settings path under which each task to retry gets its own subkey.
        /// </summary>
        private static readonly string[] tasksToRetryKey = { "Components", JalderiaComponentFlag.TaskManager.ToString(), "TaskRetryMonitor", "TasksToRetry" };

        /// <summary>
        /// Value keys for task to retry information
        /// </summary>
        private enum JalderiaTaskKeyValue
        {
            /// <summary>
            /// The name of each value, through ToString, is the value name stored under a task's
            /// subkey.
            /// </summary>
            RetryType,
            RetryCount,
            RetryData,
            TaskTiming,
            Parameter,
            StateHistory
        }

        /// <summary>
        /// Structure for task to retry information
        /// </summary>
        private struct JalderiaTaskRetryInfo
        {
            /// <summary>
            /// policyId and componentFlag are not stored as values; when an entry is read they are
            /// recovered from its key name.
            /// </summary>
            public Guid              policyId;
            public JalderiaComponentFlag  componentFlag;
            public JalderiaTaskRetryType  retryType;
            public int               retryCount;
            public Byte[]            retryData;
            public DateTime          taskTiming;
            public object            parameter;

            /// <summary>
            /// Captures from the task what is needed to rebuild it later: retry count, retry data,
            /// timing and parameter.
            /// </summary>
            public JalderiaTaskRetryInfo(JalderiaTaskActivity task, JalderiaTaskRetryType retryType)
            {
                policyId        = task.Id.policyId;
                componentFlag   = task.Id.componentFlag;
                this.retryType  = retryType;
                retryCount      = task.RetryCount;
                retryData       = task.RetryData;
                taskTiming      = task.TaskTiming;
                parameter       = task.Parameter;
            }
        }

        /// <summary>
        /// Due time in UTC for each task waiting on a delayed retry; its lock also guards the timer
        /// and event during scheduling and disposal.
        /// </summary>
        private Dictionary<JalderiaTaskId, DateTime> retryTimes;
        /// <summary>
        /// Created without a due time, so it does not fire until TimeScheduler arms it for the
        /// earliest due time.
        /// </summary>
        private Timer                           retryTimer;
        /// <summary>
        /// Tolerance for due times: an entry due within 20000 ticks (2 ms) from now counts as
        /// expired.
        /// </summary>
        private TimeSpan                        AccuracyInterval;
        /// <summary>
        /// Manual-reset event the worker waits on; Add and the timer set it, and the worker resets
        /// it after waking.
        /// </summary>
        private ManualResetEvent                schedulerEvent;
        private Thread                          thread;

        #region Init
        internal JalderiaTaskRetryMonitor()
        {
            schedulerEvent   = new ManualResetEvent(false);
            retryTimes       = new Dictionary<JalderiaTaskId, DateTime>();
            AccuracyInterval = new TimeSpan(20000);
            retryTimer       = new Timer(TimeScheduler);
            // The worker starts at once, so entries already in settings are processed as soon as
            // the monitor is constructed.
            thread           = new Thread(Run);
            thread.Start();
        }
        #endregion

        /// <summary>
        /// Add task to retry
        /// </summary>
        /// <param name="task"></param>
        /// <param name="retryType"></param>
        /// <param name="delay"></param>
        public void Add(JalderiaTaskActivity task, JalderiaTaskRetryType retryType, TimeSpan delay)
        {
            try
            {
                // Only the OnStart and Delay values reach the branch that persists the task; any
                // other value throws ArgumentException, which the catch below logs and rethrows.
                switch (retryType)
                {
                    case JalderiaTaskRetryType.OnStart:
                    case JalderiaTaskRetryType.Delay:
                        JalderiaTaskRetryInfo retryInfo = new JalderiaTaskRetryInfo(task, retryType);
                        // The settings entry is written before the due time is recorded, so it
                        // already exists when the worker looks it up.
                        WriteTaskRetryInfoToSetting(retryInfo);

                        JalderiaTaskInfo task_info = new JalderiaTaskInfo();
                        JalderiaTaskManager.TaskBaseToTaskInfo(task, ref task_info);
                        JalderiaTaskManager.TaskManager.LogEvent(null, task.Policy.name,
                            JalderiaEventSeverity.Warning, JalderiaEventType.MaintenanceEvent, task_info,
                            JalderiaInfrastructureEventId.TaskManagerTaskStateError, task.Policy.name, task.Id.componentFlag, task.State);

                        // Only Delay entries get a due time; OnStart entries stay in settings
                        // until the monitor next starts.
                        if ((retryType & JalderiaTaskRetryType.Delay) == JalderiaTaskRetryType.Delay)
                        {
                            lock(retryTimes)
                            {
                                // Setting the event wakes the worker, which rechecks due times and
                                // rearms the timer; a repeat Add for the same id replaces its due
                                // time.
                                retryTimes[task.Id] = DateTime.UtcNow + delay;
                                schedulerEvent.Set();
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException(string.Format("unrecognized task retry type {3}, id = {0} {1} {2}",
                                    task.Id.componentFlag, task.Id.computerId, task.Id.policyId, retryType));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected retry type, is logged as a critical storing
                // failure and then rethrown to the caller.
                JalderiaTaskManager.TaskManager.LogEvent(null, task.Policy.name,
                    JalderiaEventSeverity.Critical, JalderiaEventType.Default, new JalderiaEventExceptionInfo(ex),
                    JalderiaInfrastructureEventId.TaskManagerTaskStateStoringFailed, task.Policy.name, task.Id.componentFlag, task.State);

                throw;
            }
        }

        /// <summary>
        /// Remove task from tasks to retry list
        /// </summary>
        /// <param name="task"></param>
        public void Remove(JalderiaTaskActivity task)
        {
            // Deletes only the persisted entry and logs the erasure, ignoring any error from
            // either; a due time already in retryTimes is not cleared here.
            IJalderiaSettings settings = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);
            string taskKeyName = GetTaskKeyName(task.Id.policyId, task.Id.componentFlag);
            if (settings.KeyExists(tasksToRetryKey, taskKeyName))
            {
                try
                {
                    settings.DeleteKey(tasksToRetryKey, taskKeyName);
                    JalderiaTaskManager.TaskManager.LogEvent(null, task.Policy.name,
                        JalderiaEventSeverity.Information, JalderiaEventType.MaintenanceEvent, null,
                        JalderiaInfrastructureEventId.TaskRetryMonitorTaskErased, task.Policy.name, task.Id.componentFlag, task.State);
                }
                catch { }
            }
        }

        /// <summary>
        /// Check is task in task retry list
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public bool Exists(JalderiaTaskActivity task)
        {
            IJalderiaSettings settings = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);
            string taskKeyName = GetTaskKeyName(task.Id.policyId, task.Id.componentFlag);
            // Reflects only the persisted settings entry, not whether a delayed due time is
            // pending.
            return settings.KeyExists(tasksToRetryKey, taskKeyName);
        }

        /// <summary>
        /// Monitor thread entry point. Processes task retries.
        /// </summary>
        private void Run()
        {
            try
            {
                // The entries left in settings are handled once, before the delay loop; an
                // interrupt here ends the thread without entering the loop, while other errors are
                // logged and the loop still starts.
                ProcessRetryOnStart();
            }
            catch (ThreadInterruptedException)
            {
                return;
            }
            catch (Exception e)
            {
                JalderiaTaskManager.TaskManager.LogException(null, null, JalderiaEventSeverity.Error, JalderiaEventType.MaintenanceEvent, e,
                    JalderiaInfrastructureEventId.TaskManagerTaskFailed, e.Message);
            }

            // Each pass handles at most one due task or waits once; errors are logged and the loop
            // goes on, and only a ThreadInterruptedException, raised through Dispose's Interrupt,
            // ends it.
            while (true)
            {
                try
                {
                    ProcessRetryDelay();
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception e)
                {
                    JalderiaTaskManager.TaskManager.LogException(null, null, JalderiaEventSeverity.Error, JalderiaEventType.MaintenanceEvent, e,
                        JalderiaInfrastructureEventId.TaskManagerTaskFailed, e.Message);
                }
            }
        }

        /// <summary>
        /// Process task retry with delay
        /// </summary>
        private void ProcessRetryDelay()
        {
            JalderiaTaskId taskId = new JalderiaTaskId();
            bool expired     = false;
            lock (retryTimes)
            {
                // Takes the first entry in dictionary order that is due before now plus the
                // accuracy window, which need not be the earliest; any other due entries are taken
                // on later passes.
                foreach (JalderiaTaskId tid in retryTimes.Keys)
                {
                    if (retryTimes[tid] < DateTime.UtcNow + AccuracyInterval)
                    {
                        taskId  = tid;
                        expired = true;
                        break;
                    }
                }

                if (expired)
                {
                    // The entry is removed under the lock before the slower settings and submit
                    // work, so no later pass picks it again.
                    retryTimes.Remove(taskId);
                }
            }
            if (expired)
            {
                string taskKeyName = GetTaskKeyName(taskId.policyId, taskId.componentFlag);
                try
                {
                    JalderiaTaskRetryInfo retryInfo;
                    // The read must come before ParseTaskKeyName because its out parameter
                    // replaces the whole retryInfo, including the id fields that the parse then
                    // fills.
                    if (ReadTaskRetryInfoFromSetting(taskKeyName, out retryInfo) && ParseTaskKeyName(taskKeyName, out retryInfo.policyId, out retryInfo.componentFlag))
                    {
                        JalderiaTaskActivity task = CreateTaskToRetry(retryInfo);
                        if (task != null)
                        {
                            JalderiaTaskManager.TaskManager.Submit(task);
                        }
                    }
                }
                finally
                {
                    // The settings entry is deleted whether or not the task was rebuilt or
                    // submitted, so each delayed entry is tried once; errors from the deletion are
                    // ignored.
                    try
                    {
                        IJalderiaSettings settings = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);
                        settings.DeleteKey(tasksToRetryKey, taskKeyName);
                    }
                    catch { }
                }
            }
            else
            {
                // No task is due: TimeScheduler either sets the event at once or arms the timer
                // for the earliest due time, and the worker then blocks until Add or the timer
                // sets the event, resetting it afterwards so that the next pass can block again.
                TimeScheduler(retryTimer);
                schedulerEvent.WaitOne();
                schedulerEvent.Reset();
            }
        }

        /// <summary>
        /// Process task retry on start
        /// </summary>
        private void ProcessRetryOnStart()
        {
            IJalderiaSettings settings   = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);
            // Every persisted entry is visited, whatever its retry type.
            string[] task_names     = settings.EnumKeys(tasksToRetryKey);

            foreach (string task_name in task_names)
            {
                JalderiaTaskActivity task = null;
                try
                {
                    JalderiaTaskRetryInfo retryInfo;
                    if (!ReadTaskRetryInfoFromSetting(task_name, out retryInfo))
                    {
                        continue;
                    }

                    if (   !ParseTaskKeyName(task_name,
                                             out retryInfo.policyId, out retryInfo.componentFlag))
                    {
                        continue;
                    }

                    // Only entries with the OnStart flag are rebuilt; Delay-only entries get no
                    // due time here and are deleted below without a retry.
                    if ((retryInfo.retryType & JalderiaTaskRetryType.OnStart) == JalderiaTaskRetryType.OnStart)
                    {
                        task = CreateTaskToRetry(retryInfo);
                    }
                }
                finally
                {
                    // Each entry is deleted before the task is submitted, even when reading or
                    // parsing failed, so a bad entry is not met again at the next start.
                    try
                    {
                        settings.DeleteKey(tasksToRetryKey, task_name);
                    }
                    catch { }
                }

                // Submit runs outside the try/finally, so if it throws, the exception reaches Run
                // after this entry is already deleted, and the entries not yet visited remain in
                // settings.
                if (task != null)
                {
                    JalderiaTaskManager.TaskManager.Submit(task);
                }
            }
        }

        /// <summary>
        /// Time scheduler for tasks with delay
        /// </summary>
        /// <param name="timer"></param>
        private void TimeScheduler(object timer)
        {
            // Runs on the timer thread and on the worker; because Dispose closes the event under
            // the same lock, the IsClosed check stops a late callback from touching the disposed
            // timer.
            lock(retryTimes)
            {
                if (schedulerEvent.SafeWaitHandle.IsClosed)
                {
                    return;
                }

                // Finds the earliest due time; with no entries it stays DateTime.MaxValue.
                DateTime nextTimerTiming = DateTime.MaxValue;
                foreach(JalderiaTaskId tid in retryTimes.Keys)
                {
                    if (retryTimes[tid] < nextTimerTiming)
                    {
                        nextTimerTiming = retryTimes[tid];
                    }
                }

                // An entry already due, or due within the accuracy window, wakes the worker at
                // once instead of arming the timer.
                if (nextTimerTiming < DateTime.UtcNow + AccuracyInterval)
                {
                    schedulerEvent.Set();
                }
                else
                {
                    // Example: a due time 90 minutes ahead gives 5400000 ms; with no entries the
                    // span is huge and is capped at int.MaxValue ms, and a period of 0 makes the
                    // timer fire only once.
                    TimeSpan timeToWait = nextTimerTiming - DateTime.UtcNow;
                    ((Timer)timer).Change(Math.Min((long)timeToWait.TotalMilliseconds, int.MaxValue), 0);  // a longer wait is armed again when the timer fires
                }
            }
        }

        /// <summary>
        /// Record task retry info into settings
        /// </summary>
        /// <param name="retryInfo"></param>
        private static void WriteTaskRetryInfoToSetting(JalderiaTaskRetryInfo retryInfo)
        {
            IJalderiaSettings settings = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);
            // Values are written one by one under the key built from policy id and component flag,
            // so a later Add for the same task writes over the same values.
            string taskKeyName = GetTaskKeyName(retryInfo.policyId, retryInfo.componentFlag);
            settings.SetKeyValue (tasksToRetryKey, taskKeyName,
                                 JalderiaTaskKeyValue.RetryType.ToString(), (long)retryInfo.retryType);

            settings.SetKeyValue (tasksToRetryKey, taskKeyName,
                                 JalderiaTaskKeyValue.RetryCount.ToString(), (long)retryInfo.retryCount);

            // RetryData and Parameter are optional: each is written only when present, and the
            // reader treats them as optional too.
            if (retryInfo.retryData != null)
            {
                settings.SetKeyValue (tasksToRetryKey, taskKeyName,
                                     JalderiaTaskKeyValue.RetryData.ToString(), retryInfo.retryData);
            }

            settings.SetKeyValue (tasksToRetryKey, taskKeyName,
                                 JalderiaTaskKeyValue.TaskTiming.ToString(), retryInfo.taskTiming);

            if (retryInfo.parameter != null)
            {
                // The parameter is stored as BinaryFormatter bytes; ReadTaskRetryInfoFromSetting
                // restores it with JalderiaSettingsBinder set as the binder.
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, retryInfo.parameter);

                byte[] buffer = stream.GetBuffer();
                settings.SetKeyValue (tasksToRetryKey, taskKeyName,
                                     JalderiaTaskKeyValue.Parameter.ToString(), buffer);
            }
        }

        /// <summary>
        /// Recover task retry info from settings
        /// </summary>
        /// <param name="taskKey"></param>
        /// <param name="retryInfo"></param>
        /// <returns></returns>
        private static bool ReadTaskRetryInfoFromSetting(string taskKey, out JalderiaTaskRetryInfo retryInfo)
        {
            // RetryType, RetryCount and TaskTiming are required: once one is missing, success
            // stays false, later required reads are skipped and callers skip the entry; numbers
            // come back as long and are narrowed here.
            bool success = true;
            retryInfo = new JalderiaTaskRetryInfo();
            object value = null;

            IJalderiaSettings settings = (IJalderiaSettings)JalderiaInfrastructure.LocalComponentManager.GetComponent(JalderiaComponentFlag.Settings);

            if (success)
            {
                success = settings.GetKeyValue(tasksToRetryKey, taskKey, JalderiaTaskKeyValue.RetryType.ToString(), out value);
            }
            if (success)
            {
                retryInfo.retryType = (JalderiaTaskRetryType)(long)value;
            }

            if (success)
            {
                success = settings.GetKeyValue(tasksToRetryKey, taskKey, JalderiaTaskKeyValue.RetryCount.ToString(), out value);
                if (success) retryInfo.retryCount = (int)(long)value;
            }

            // A missing optional value leaves its field null without changing success.
            if (success && settings.GetKeyValue(tasksToRetryKey, taskKey,
                                                JalderiaTaskKeyValue.RetryData.ToString(), out value))
            {
                retryInfo.retryData = (Byte[])value;
            }

            if (success)
            {
                success = settings.GetKeyValue(tasksToRetryKey, taskKey, JalderiaTaskKeyValue.TaskTiming.ToString(), out value);
                if (success) retryInfo.taskTiming = (DateTime)value;
            }

            if (success && settings.GetKeyValue(tasksToRetryKey, taskKey,
                                                JalderiaTaskKeyValue.Parameter.ToString(), out value))
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream((Byte[])value);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Binder = new JalderiaSettingsBinder();
                retryInfo.parameter = formatter.Deserialize(stream);
            }

            return success;
        }

        /// <summary>
        /// Create task to retry from task retry information and task factory
        /// </summary>
        /// <param name="retryInfo"></param>
        /// <returns></returns>
        private static JalderiaTaskActivity CreateTaskToRetry(JalderiaTaskRetryInfo retryInfo)
        {
            JalderiaTaskActivity task = null;
            // The component flag selects the factory; if that component is not a task factory, or
            // CreateTask returns null, null is returned and nothing is retried.
            IJalderiaTaskFactory taskFactory = JalderiaTaskManager.TaskManager.ComponentManager.GetComponent(retryInfo.componentFlag) as IJalderiaTaskFactory;
            if (taskFactory != null)
            {
                task = taskFactory.CreateTask(retryInfo.policyId, retryInfo.parameter, retryInfo.taskTiming);
                if (task != null)
                {
                    // Each rebuild raises the count by one; for example, a task stored with
                    // RetryCount 2 is resubmitted with 3.
                    task.RetryCount = retryInfo.retryCount + 1;
                    task.RetryData  = retryInfo.retryData;
                }
            }

            return task;
        }

        /// <summary>
        /// Generate key name for task from policy Id and component Id
        /// </summary>
        /// <param name="policyId"></param>
        /// <param name="componentFlag"></param>
        /// <returns></returns>
        private static string GetTaskKeyName(Guid policyId, JalderiaComponentFlag componentFlag)
        {
            // Produces the policy Guid string, an underscore, then the flag name, which is the
            // form ParseTaskKeyName reverses.
            return policyId.ToString() + taskKeyNameDelimiter + componentFlag.ToString();
        }

        /// <summary>
        /// Extract Policy Id and Component Id from task key name
        /// </summary>
        /// <param name="taskKey"></param>
        /// <param name="policyId"></param>
        /// <param name="componentFlag"></param>
        /// <returns></returns>
        private static bool ParseTaskKeyName(string taskKey, out Guid policyId, out JalderiaComponentFlag componentFlag)
        {
            policyId = new Guid();
            componentFlag = JalderiaComponentFlag.None;

            // Returns false for any name that does not split into exactly two parts, or whose
            // parts do not parse as a Guid and a JalderiaComponentFlag name or number.
            string[] keyTokens = taskKey.Split(taskKeyNameDelimiter);
            bool parsed = keyTokens.Length == 2;
            if (parsed)
            {
                parsed = Guid.TryParse(keyTokens[0], out policyId);
            }

            if (parsed)
            {
                parsed = Enum.TryParse<JalderiaComponentFlag>(keyTokens[1], out componentFlag);
            }

            return parsed;
        }

        /// <summary>
        /// Destroy retry monitor data
        /// </summary>
        public void Dispose()
        {
            // The worker is interrupted and joined first, so it is no longer waiting on the event
            // when the event is closed; closing it under the retryTimes lock makes any later timer
            // callback see IsClosed and return.
            thread.Interrupt();
            thread.Join();
            lock (retryTimes)
            {
                retryTimer.Dispose();
                schedulerEvent.Close();
            }
        }
    }
}
