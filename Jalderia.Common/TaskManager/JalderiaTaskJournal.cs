/*
 * Keeps registered task activities in a dictionary keyed by task id and locks that dictionary
 * while reading or changing it. Register accepts a second activity for an id only when the stored
 * one has the Error flag set, and then replaces it. Enum returns the live activities first and
 * then appends offline activities rebuilt from task failure and state-error events that the event
 * manager holds for the local computer, skipping ids already listed. The directory and event
 * components come from the task manager's component manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents list or registed tasks
    /// </summary>
    public sealed class JalderiaTaskJournal
    {
        /// <summary>
        /// Keyed by task id; the methods here lock this dictionary itself rather than a separate
        /// lock object.
        /// </summary>
        private Dictionary<JalderiaTaskId, JalderiaTaskActivity> tasks;

        #region Init
        public JalderiaTaskJournal()
        {
            tasks = new Dictionary<JalderiaTaskId, JalderiaTaskActivity>();
        }
        #endregion

        /// <summary>
        /// Get task activity by task id
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Task activity or null, if task is not found</returns>
        public JalderiaTaskActivity Get(JalderiaTaskId id)
        {
            JalderiaTaskActivity task = null;

            lock (tasks)
            {
                // TryGetValue leaves task null when the id is absent, which gives the null result.
                tasks.TryGetValue(id, out task);
            }

            return task;
        }

        /// <summary>
        /// Mark task activity as registed by adding task to journal
        /// </summary>
        /// <param name="task"></param>
        internal void Register(JalderiaTaskActivity task)
        {
            lock(tasks)
            {
                // An existing entry whose State lacks the Error flag blocks registration: a stored
                // activity in any state without Error causes an ArgumentException, while one with
                // Error falls through to be replaced.
                if (tasks.ContainsKey(task.Id) && (tasks[task.Id].State & JalderiaTaskState.Error) != JalderiaTaskState.Error)
                {
                    string message = string.Format("Task policy id = {0}, component id = {1} is already registered.", task.Id.policyId, task.Id.componentFlag);
                    throw new ArgumentException(message);
                }

                // The failed entry is removed first because Dictionary.Add throws on a duplicate
                // key.
                if (tasks.ContainsKey(task.Id) && (tasks[task.Id].State & JalderiaTaskState.Error) == JalderiaTaskState.Error)
                {
                    tasks.Remove(task.Id);
                }
                tasks.Add(task.Id, task);
            }
        }

        /// <summary>
        /// Mark task activity is aborted by deleting task from journal
        /// </summary>
        /// <param name="id"></param>
        internal void Remove(JalderiaTaskId id)
        {
            JalderiaTaskActivity task;

            lock (tasks)
            {
                task = null;
                // Removing an id that is not present does nothing; the fetched activity itself is
                // not used.
                if (tasks.TryGetValue(id, out task))
                {
                    tasks.Remove(id);
                }
            }
        }

        /// <summary>
        /// Get number of active tasks
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            lock (tasks)
            {
                return tasks.Count;
            }
        }

        /// <summary>
        /// Enum active tasks
        /// </summary>
        /// <returns></returns>
        public JalderiaTaskActivity[] Enum()
        {
            // The copy of live activities is taken under the lock; the slower event lookup below
            // runs after the lock is released.
            List<JalderiaTaskActivity> journal = new List<JalderiaTaskActivity>(tasks.Values.Count);
            lock (tasks)
            {
                foreach (JalderiaTaskActivity a in tasks.Values)
                {
                    journal.Add(a);
                }
            }

            // Guid.Empty selects the local computer; an offline activity is added only when no
            // live activity has the same id, so the live entry takes precedence.
            JalderiaTaskActivity[] eventTasks = GetTasksFromEventJournal(Guid.Empty);
            foreach (JalderiaTaskActivity eventTask in eventTasks)
            {
                if (journal.Count(x => x.Id == eventTask.Id)== 0)
                {
                    journal.Add(eventTask);
                }
            }

            return journal.ToArray();
        }

        /// <summary>
        /// Returns one offline activity per task id found in failure or state-error events from the
        /// given computer over the last ten days; Guid.Empty means the local computer.
        /// </summary>
        internal JalderiaTaskActivity[] GetTasksFromEventJournal(Guid sourceComputerId)
        {
            List<JalderiaTaskActivity> journal = new List<JalderiaTaskActivity>();

            IJalderiaDirectoryManager directoryManager = (IJalderiaDirectoryManager)
                    JalderiaTaskManager.TaskManager.ComponentManager.GetComponent(JalderiaComponentFlag.DirectoryManager);
            JalderiaComputerInfo computerInfo;
            if (sourceComputerId == Guid.Empty)
            {
                directoryManager.GetLocalComputer(out computerInfo);
            }
            else
            {
                computerInfo = new JalderiaComputerInfo();
                computerInfo.id = sourceComputerId;
                directoryManager.GetComputer(ref computerInfo);
            }

            // If the computer record has no machine name, no search is made and an empty array is
            // returned.
            if (!string.IsNullOrWhiteSpace(computerInfo.machineName))
            {
                IJalderiaEventManager eventManager = (IJalderiaEventManager)
                        JalderiaTaskManager.TaskManager.ComponentManager.GetComponent(JalderiaComponentFlag.EventManager);

                // Only severity, type and data are requested; the data field carries the stored
                // task info.
                JalderiaEventField[] fields = new JalderiaEventField[]
                {
                    JalderiaEventField.Severity,
                    JalderiaEventField.Type,
                    JalderiaEventField.Data
                };

                // The filters ask for events from this machine name, with one of the two task
                // error event ids, and with a timestamp later than ten days before now in UTC.
                JalderiaSearchFilter<JalderiaEventField>[] eventFilter = new JalderiaSearchFilter<JalderiaEventField>[]
                {
                    new JalderiaSearchFilter<JalderiaEventField>
                                {
                                    field          = JalderiaEventField.SourceComputer,
                                    filterOperator = JalderiaSearchFilterOperator.Equal,
                                    values         = new object[] { computerInfo.machineName }
                                },
                    new JalderiaSearchFilter<JalderiaEventField>
                                {
                                    field          = JalderiaEventField.Id,
                                    filterOperator = JalderiaSearchFilterOperator.EqualAny,
                                    values         = new object[] {
                                                         (long)JalderiaInfrastructureEventId.TaskManagerTaskFailed,
                                                         (long)JalderiaInfrastructureEventId.TaskManagerTaskStateError
                                                     }
                                },
                    new JalderiaSearchFilter<JalderiaEventField>
                                {
                                    field          = JalderiaEventField.TimeStamp,
                                    filterOperator = JalderiaSearchFilterOperator.Greater,
                                    values         = new object[] { DateTime.UtcNow.AddDays(-10) }
                                }
                };

                // Newest events come first, so when several events share a task id, the check
                // below keeps the most recent one.
                JalderiaSearchOrder<JalderiaEventField>[] eventOrder = new JalderiaSearchOrder<JalderiaEventField>[]
                {
                    new JalderiaSearchOrder<JalderiaEventField> { field = JalderiaEventField.TimeStamp, ascendant = false }
                };

                IList<JalderiaEventInfo> events = eventManager.EnumEvents(
                        fields, eventFilter, eventOrder);

                foreach (JalderiaEventInfo eventInfo in events)
                {
                    // Events without data, or without an entry named after JalderiaTaskInfo, are
                    // skipped; that entry is cast directly, so it must hold that type.
                    if ((eventInfo.data != null)
                        && (eventInfo.data.Contains(typeof(JalderiaTaskInfo).Name)))
                    {
                        JalderiaTaskInfo taskInfo = (JalderiaTaskInfo)eventInfo.data[typeof(JalderiaTaskInfo).Name];
                        // The list is scanned for each event, so a task id already added from a
                        // newer event is not added again.
                        if (journal.Count(x => x.Id == taskInfo.id) == 0)
                        {
                            JalderiaOfflineTaskActivity task = new JalderiaOfflineTaskActivity(taskInfo);
                            journal.Add(task);
                        }
                    }
                }
            }

            return journal.ToArray();
        }
    }
}
