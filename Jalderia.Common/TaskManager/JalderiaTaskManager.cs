/*
 * Manages tasks for a component-based agent: a single static instance, set by the constructor,
 * turns policy-driven requests into task activities and drives them through a state machine. Group
 * requests (an empty computer id, or another computer's id) require the administration-server role
 * and are fanned out in parallel to each computer's task manager, whose own call then takes the
 * local path. Locally, component task factories create activities; Submit installs each one
 * through ChangeState and then queues it. ChangeState holds the task's monitor while it checks the
 * transition, updates journal and history, and pulses any WaitForTaskState waiters. On start,
 * ProcessPolicies builds schedule and activation rules, resets the shared scheduler and hooks the
 * event journal so that matching events resubmit policies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Jalderia.Common.Scheduler;

namespace Jalderia.Common
{
    /// <summary>
    /// Interface members are implemented explicitly, so logging and cross-computer routing are
    /// reached only through IJalderiaTaskManager. The public Submit, Cancel, Pause, Continue and
    /// WaitForTaskState act directly on activities held in this computer's journal.
    /// </summary>
    public class JalderiaTaskManager : JalderiaComponent, IJalderiaTaskManager
    {
        #region static members

        /// <summary>
        /// Holds the single instance. The constructor sets it and throws if it is already set, and
        /// no shown code clears it, so a second construction always fails.
        /// </summary>
        private static JalderiaTaskManager taskManager;

        /// <summary>
        /// Entry point to JALDERIA.TaskManager
        /// </summary>
        public static JalderiaTaskManager TaskManager
        {
            get
            {
                // Callers that reach the manager before the constructor has run get an exception
                // rather than null.
                if (taskManager == null)
                {
                    throw new InvalidOperationException("task manager is not initialized");
                }

                return taskManager;
            }
        }

        #endregion

        #region IJalderiaTaskManager Members

        #region static functions

        /// <summary>
        /// Translates JalderiaTaskActivity to JalderiaTaskInfo
        /// </summary>
        internal static void TaskBaseToTaskInfo(JalderiaTaskActivity task, ref JalderiaTaskInfo taskInfo)
        {
            // Only the fields below are written. childTasks is always an empty array here, so
            // per-computer infos never carry children; only CreateCompositeTaskInfo fills that
            // field.
            taskInfo.id = task.Id;
            taskInfo.state = task.State;
            taskInfo.childTasks = new JalderiaTaskInfo[0];

            //Create JalderiaTaskInfo.progressCounters from task.Progress
            var progressCounters = task.Progress.Enumerate();

            // Each counter is copied field by field through the array index, which updates the
            // element in place. This relies on JalderiaTaskProgressCounterInfo being a value type,
            // since a reference type would leave null elements. The array length matches the
            // snapshot returned by Enumerate.
            taskInfo.progressCounters = new JalderiaTaskProgressCounterInfo[progressCounters.Length];
            for (int i = 0; i < progressCounters.Length; i++)
            {
                taskInfo.progressCounters[i].name = progressCounters[i].Name;
                taskInfo.progressCounters[i].description = progressCounters[i].Description;
                taskInfo.progressCounters[i].type = progressCounters[i].Type;
                taskInfo.progressCounters[i].maxValue = progressCounters[i].MaxValue;
                taskInfo.progressCounters[i].value = progressCounters[i].Value;
                taskInfo.progressCounters[i].time = progressCounters[i].Time;
            }

            //Create JalderiaTaskInfo.stateHistory from task.StateHistory
            var stateHistory = task.StateHistory.Enumerate();
            
            // State history is copied the same way, in the order Enumerate returns it.
            taskInfo.stateHistory = new JalderiaTaskStateHistoryItemInfo[stateHistory.Length];
            for (int i = 0; i < stateHistory.Length; i++)
            {
                taskInfo.stateHistory[i].state = stateHistory[i].State;
                taskInfo.stateHistory[i].time = stateHistory[i].Time;
            }

            taskInfo.policy = task.Policy;
            // PolicyRules is copied into a new array, so the info gets its own array rather than
            // the activity's collection.
            taskInfo.policyRules = task.PolicyRules.ToArray();
        }
        #endregion

        #region public functions
        /// <summary>
        /// Submit new task action(JalderiaTaskActivity) from composite task(JalderiaTaskId) with certain parameter
        /// </summary>
        void IJalderiaTaskManager.SubmitTask(JalderiaTaskId id, object parameter, DateTime taskTiming)
        {
            // get policy info
            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            // Only the id is set. GetPolicy fills in the rest through the ref argument and returns
            // false when no policy has this id.
            var policyInfo = new JalderiaPolicyInfo { id = id.policyId };

            var policyManager = (IJalderiaPolicyManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            if (!policyManager.GetPolicy(ref policyInfo))
            {
                throw new JalderiaException(JalderiaErrorId.PolicyNotFound, id.policyId);
            }

            // A disabled policy is refused before any computer or component is touched, for group
            // and concrete requests alike.
            if (policyInfo.disable)
            {
                throw new JalderiaException(JalderiaErrorId.PolicyDisabled, policyInfo.name);
            }

            // Both branches need the local computer. The group branch uses it to choose between
            // the local and a remote task manager, and the concrete branch uses it to reject ids
            // meant for another computer. The call throws if the directory cannot identify this
            // computer.
            var localComp = GetLocalComputerInfo(ref directoryManager);
            // An empty computer id marks a group task. The request is re-issued once per policy
            // computer; each copy keeps the policy id and component flag but names one computer,
            // so on the target it takes the concrete path below.
            if (id.computerId == Guid.Empty)//Group task
            {
                // Only an administration server may fan out; on any other computer this throws
                // before any computer is contacted.
                CheckGroupTaskRights();

                //enum computers of the policy
                var computers = policyManager.EnumPolicyComputers(id.policyId);

                //execute task on each computer
                Parallel.ForEach(computers, (compInfo) =>
                {
                    // Each computer is handled independently. A failure to reach or submit on one
                    // computer is logged with that computer's machine name and does not stop the
                    // others, and the method returns normally once every iteration has finished.
                    try
                    {
                        //get computer task manager
                        var taskManager = GetComputerTaskManager(compInfo, ref directoryManager, ref localComp);

                        //start submit task on asigned computer
                        var remoteComputerTaskId = new JalderiaTaskId(
                            id.policyId,
                            compInfo.id,
                            id.componentFlag);

                        taskManager.SubmitTask(remoteComputerTaskId, parameter, taskTiming);
                    }
                    catch (Exception e)
                    {
                        LogException(compInfo.machineName,
                            policyInfo.name,
                            JalderiaEventSeverity.Error,
                            JalderiaEventType.Unknown,
                            e,
                            JalderiaEventId.TaskManager_TaskAssignFailed,
                            policyInfo.name,
                            id.componentFlag
                            );
                    }
                }); // end of Parallel.ForEach()

                return;
            } // end of Group task submission

            // Concrete tasks addressed to another computer are not forwarded; the caller must send
            // them to that computer's task manager.
            if (id.computerId != localComp.id)
            {
                throw new JalderiaException(string.Format("Submitted task not for this computer: policyId = {0}, computerId = {1}", id.policyId, id.computerId));
            }
            // enum computer policies
            var computerPolicies = policyManager.EnumPolicyComputers(policyInfo.id);
            // When this computer is not among the policy's computers, nothing is created: a
            // verbose cancellation event is logged and the call returns without error.
            if (computerPolicies.Count(x => x.id == id.computerId) == 0)
            {
                LogEvent(null,
                    policyInfo.name,
                    JalderiaEventSeverity.Verbose,
                    JalderiaEventType.TaskManagement,
                    new JalderiaEventPolicyInfo(policyInfo),
                    JalderiaEventId.TaskManager_TaskAssignCancelled,
                    policyInfo.name,
                    localComp.machineName);
                return;
            }

            // Three masks decide which components get a task. componentMask holds the components
            // created here, policyComponentMask those the policy type allows, and taskMask the
            // requested ones; a None flag in the id means the policy's own component mask.
            // Example: a request with None, a policy mask of A|B and a type mask of B|C yields a
            // task only for B, and only if B was created.
            var componentMask = ComponentManager.ComponentMask;
            var policyComponentMask = JalderiaPolicyInfo.GetPolicyComponentMask(policyInfo.type);
            var taskMask = id.componentFlag == JalderiaComponentFlag.None ? policyInfo.componentMask : id.componentFlag;

            // over all created JALDERIA componets
            foreach (JalderiaComponentFlag componentFlag in Enum.GetValues(typeof(JalderiaComponentFlag)))
            {
                // Every value of the flag enum is tried in turn, each in its own try block.
                // Skipped values are None, All, any value whose bits are not all present in
                // componentMask, and any value with the 0x80000000 bit set.
                try
                {
                    // Proccess only created & existing components in list
                    if (componentFlag == JalderiaComponentFlag.None ||
                        componentFlag == JalderiaComponentFlag.All ||
                        (componentFlag & componentMask) != componentFlag ||
                        (((long)componentFlag & 0x80000000) == 0x80000000)
                    )
                    {
                        continue;
                    }

                    // check if component is in specified mask
                    if ((taskMask & policyComponentMask & componentFlag) != componentFlag)
                    {
                        // All bits of the value must lie in both the requested mask and the
                        // policy-type mask; a partial overlap skips the component.
                        continue;
                    }

                    // get component
                    var component = ComponentManager.GetComponent(componentFlag);

                    // check if task factory is supported
                    JalderiaTaskActivity taskActivity = null;
                    // Components that do not implement IJalderiaTaskFactory leave taskActivity
                    // null, so they get neither an event nor a submission.
                    var taskFactory = component as IJalderiaTaskFactory;
                    if (taskFactory != null)
                    {
                        //Check if RunAlways task is already running 
                        if (JalderiaPolicyInfo.IsRunAlwaysPolicy(policyInfo.type))
                        {
                            //If task is running DO NOT submit new one
                            var testTask = new JalderiaTaskInfo();
                            // For run-always policies the concrete id (policy, this computer, this
                            // component) is looked up. Its computer id is not empty, so GetTask
                            // searches only this computer's journal. A hit means the component
                            // already runs such a task, and the component is skipped.
                            testTask.id = new JalderiaTaskId(id.policyId, id.computerId, componentFlag);
                            if (((IJalderiaTaskManager)this).GetTask(ref testTask))
                            {
                                continue; //do not break foreach, continue with next JALDERIA.Component
                            }
                        }
                       
                        // run task with parameter
                        taskActivity = taskFactory.CreateTask(id.policyId, parameter, taskTiming);
                    }

                    // trace
                    if (taskActivity != null)
                    {
                        // A factory may return null; in that case neither this creation event nor
                        // the submission below happens.
                        LogEvent(null,
                            policyInfo.name,
                            JalderiaEventSeverity.Verbose,
                            JalderiaEventType.TaskManagement,
                            new JalderiaEventPolicyInfo(policyInfo),
                            JalderiaEventId.TaskManager_TaskCreated,
                            policyInfo.name,
                            componentFlag,
                            taskActivity.GetType().Name);
                    }

                    // assign task for this computer
                    if (taskActivity != null)
                    {
                        // The single-argument Submit installs the activity, which registers it in
                        // the journal, and then queues it, waiting up to int.MaxValue milliseconds
                        // for queue space.
                        TaskManager.Submit(taskActivity); 
                    }
                }
                catch (Exception e)
                {
                    // A failure in one component, including an invalid Install transition thrown
                    // by Submit, is logged, and the loop continues with the next flag.
                    LogException(null,
                        policyInfo.name,
                        JalderiaEventSeverity.Error,
                        JalderiaEventType.Unknown,
                        e,
                        JalderiaEventId.TaskManager_TaskAssignFailed,
                        policyInfo.name,
                        componentFlag
                        );
                }
            }

            return; //SubmitTask()
        }

        /// <summary>
        /// Get composite task : for group tasks composite them by policyId
        /// </summary>
        bool IJalderiaTaskManager.GetTask(ref JalderiaTaskInfo taskInfo)
        {
            // A group request returns a composite built from all computers' tasks for the policy
            // and is false when none exist. A concrete request copies this computer's journal
            // entry and is false when the id is not journaled, leaving taskInfo as it was passed.
            bool res = false;
            if (taskInfo.id.computerId == Guid.Empty)// group task requested
            {
                // A group lookup needs a policy id, because the composite is keyed by it.
                if (taskInfo.id.policyId == Guid.Empty)
                {
                    // invalid task id passed
                    throw new JalderiaException("Cannot get TaskInfo without valid policyId");
                }

                // EnumTasks performs the administration-server check, so a group GetTask throws on
                // other computers. With an empty computer id it asks every directory computer and
                // keeps only this policy's tasks.
                var taskList = ((IJalderiaTaskManager)this).EnumTasks(taskInfo.id);
                res = CreateCompositeTaskInfo(ref taskInfo, taskInfo.id.policyId, taskList);
            }
            else //Task for concrete computer
            {
                // ChangeState removes completed tasks from the journal, so they are reported as
                // not found here.
                var taskActivity = this.TaskJournal.Get(taskInfo.id);
                if (taskActivity != null)
                {
                    JalderiaTaskManager.TaskBaseToTaskInfo(taskActivity, ref taskInfo);
                    res = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Enum composite tasks: Group by PolicyId composition of CompositeTask with same PolicyId
        /// </summary>
        JalderiaTaskInfo[] IJalderiaTaskManager.EnumTasks(JalderiaTaskId parentId)
        {
            // Rights are checked first, so even a request for a single computer's tasks fails on a
            // computer that is not an administration server.
            CheckGroupTaskRights();

            // get directory & local computer
            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var localComp = GetLocalComputerInfo(ref directoryManager);

            var taskList = new List<JalderiaTaskInfo>();

            // A set computer id yields that one computer, or throws if the directory does not know
            // it; an empty one yields every computer in the directory.
            JalderiaComputerInfo[] computers = GetTaskComputers(parentId);

            Parallel.ForEach(computers, compInfo =>
            {
                try
                {
                    // Each computer is asked for its local list through the parameterless
                    // EnumTasks. Iterations run concurrently, so additions to the shared List are
                    // made under its lock.
                    var taskMgr = GetComputerTaskManager(compInfo, ref directoryManager, ref localComp);
                    var remotePolicyTasks = taskMgr.EnumTasks();

                    lock (taskList)
                    {
                        taskList.AddRange(remotePolicyTasks);
                    }
                }
                catch (Exception e)
                {
                    // When a computer cannot be reached or fails, the list falls back to task
                    // snapshots that this manager's TaskJournal recovers from the event journal
                    // for that computer id. If that also fails, the computer contributes nothing
                    // and no error is reported.
                    try
                    {
                        //Use EventJournal (task snapshot stored in event data atribute)
                        var activity = this.TaskJournal.GetTasksFromEventJournal(compInfo.id);
                        var taskInfoList = new JalderiaTaskInfo[activity.Length];
                        for (int i = 0; i < taskInfoList.Length; i++)
                            TaskBaseToTaskInfo(activity[i], ref taskInfoList[i]);

                        lock (taskList)
                        {
                            taskList.AddRange(taskInfoList);
                        }
                    }
                    catch (Exception e2) { }
                }

            }); //end of Parallel.ForEach

            //Create composite tasks for policyId
            if (parentId.policyId == Guid.Empty)
            {
                // With no policy id, tasks are grouped into one composite per policy. Example:
                // tasks (P1, c1), (P1, c2) and (P2, c1) give two composites, P1 with two children
                // and P2 with one. With a policy id, the flat per-computer list is filtered to
                // that policy instead. Order follows parallel completion, so it can differ between
                // calls.
                var taskListDictionary = taskList.GroupBy(x => x.id.policyId); //dictionary policyid:tasklist
                var compositeTasks = new List<JalderiaTaskInfo>(taskListDictionary.Count());

                foreach (var item in taskListDictionary)
                {
                    var compositeTask = new JalderiaTaskInfo();
                    CreateCompositeTaskInfo(ref compositeTask, item.Key, item.ToArray());
                    compositeTasks.Add(compositeTask);
                }

                return compositeTasks.ToArray();
            }

            return taskList.Where(x => x.id.policyId == parentId.policyId).ToArray();
        }

        /// <summary>
        /// Enum all tasks assign to local JALDERIA.Component
        /// </summary>
        JalderiaTaskInfo[] IJalderiaTaskManager.EnumTasks()
        {
            // This local overload does no rights check and returns a snapshot of the journal at
            // the moment of the call.
            var taskActivityList = TaskJournal.Enum();

            JalderiaTaskInfo[] taskInfoList = new JalderiaTaskInfo[taskActivityList.Length];

            for (int i = 0; i < taskInfoList.Length; i++)
            {
                JalderiaTaskManager.TaskBaseToTaskInfo(taskActivityList[i], ref taskInfoList[i]);
            }

            return taskInfoList;
        }

        private void CheckGroupTaskRights()
        {
            JalderiaComputerInfo compInfo;
            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);

            // Throws unless the directory identifies the local computer and its role includes the
            // AdministrationServer bit; other role bits do not matter.
            if (directoryManager.GetLocalComputer(out compInfo))
            {
                if ((compInfo.role & JalderiaComputerRole.AdministrationServer) != JalderiaComputerRole.AdministrationServer)
                {
                    throw new JalderiaException("Local computer is not admin server. Group task is unavaliable.");
                }

            }
            else
            {
                throw new JalderiaException("Cannot check local computer role");
            }

        }
        #region private functions
        /// <summary>
        /// Get list of computers holding asigned to jalderia.component with computerId;
        /// if computer id is not defined than get policy computer list
        /// </summary>
        private JalderiaComputerInfo[] GetTaskComputers(JalderiaTaskId task)
        {
            // get directory
            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);

            // get computer list
            if (task.computerId != Guid.Empty)
            {
                // Only the id is set before the lookup; GetComputer fills in the rest through the
                // ref argument.
                var taskCompInfo = new JalderiaComputerInfo { id = task.computerId };
                if (directoryManager.GetComputer(ref taskCompInfo))
                {
                    return new JalderiaComputerInfo[] { taskCompInfo };
                }
                else
                    throw new JalderiaException(string.Format("Requested computer not found: {0}",task.computerId));
            }
            else
                return directoryManager.EnumComputers().ToArray();
        }

        /// <summary>
        /// Get jalderia.component's TaskManager on any computer lok or remote
        /// </summary>
        private IJalderiaTaskManager GetComputerTaskManager(JalderiaComputerInfo computerInfo, ref IJalderiaDirectoryManager directoryManager, ref JalderiaComputerInfo localComp)
        {
            // get computer task manager
            if (computerInfo.id == localComp.id)
            {
                // For the local computer, this computer's own TaskManager component is returned
                // and no remote hop is made. Any other computer's component manager comes from the
                // directory.
                return (IJalderiaTaskManager)ComponentManager.GetComponent(JalderiaComponentFlag.TaskManager);
            }

            var remoteComputerManager = directoryManager.GetComponentManager(computerInfo.id);
            var remoteComputerTaskManager = (IJalderiaTaskManager)remoteComputerManager.GetComponent(JalderiaComponentFlag.TaskManager);
            return remoteComputerTaskManager;
        }

        private JalderiaComputerInfo GetLocalComputerInfo(ref IJalderiaDirectoryManager directoryManager)
        {
            // The directory manager is passed by ref but only read here. An unidentified local
            // computer raises an exception instead of returning a default record.
            JalderiaComputerInfo localComp;
            if (!directoryManager.GetLocalComputer(out localComp))
            {
                throw new JalderiaException(string.Format( "Cannot identify local computer"));
            }

            return localComp;
        }

        private bool CreateCompositeTaskInfo(ref JalderiaTaskInfo compositeTask, Guid policyId, JalderiaTaskInfo[] taskList)
        {
            // get composite id : client policy + task action assigned per computer
            compositeTask.id = new JalderiaTaskId(policyId);

            // The composite id carries only the policy. With a null or empty list, only childTasks
            // is reset and false is returned; state, counters and history keep whatever the caller
            // passed.
            if (taskList == null || taskList.Length == 0)
            {
                compositeTask.childTasks = new JalderiaTaskInfo[0];
                return false;
            }

            var stateHistory = new List<JalderiaTaskStateHistoryItemInfo>();
            var progressCounters = new List<JalderiaTaskProgressCounterInfo>();

            // States are combined with bitwise OR, so the composite holds every bit any matching
            // child has. For example, children in states A and B give A|B, and with no matching
            // child the state stays None. Counters and history are concatenated in list order, not
            // merged or sorted.
            JalderiaTaskState state = JalderiaTaskState.None;
            foreach (var item in taskList.Where(x => x.id.policyId == policyId))
            {
                state |= item.state;

                // merge progress
                progressCounters.AddRange(item.progressCounters);

                // merge state history
                stateHistory.AddRange(item.stateHistory);
            }

            compositeTask.progressCounters = progressCounters.ToArray();
            compositeTask.state = state;
            compositeTask.stateHistory = stateHistory.ToArray();

            // childTasks receives the list as passed, while the merged fields above use only
            // entries with the given policy id. Both callers pass lists already limited to that
            // policy.
            compositeTask.childTasks = taskList.ToArray();
            return true;
        }
        #endregion // private functions

        /// <summary>
        /// The cancel request is logged before routing, even if routing then fails.
        /// </summary>
        void IJalderiaTaskManager.CancelTask(JalderiaTaskId id)
        {
            LogEvent(Guid.Empty,
                id.policyId,
                JalderiaEventSeverity.Info,
                JalderiaEventType.SoftwareManagement,
                null,
                JalderiaEventId.TaskManager_TaskCancel,
                id.policyId,
                id.componentFlag);

            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var localComp = GetLocalComputerInfo(ref directoryManager);

            //Cancel group task, or a task of another computer
            if (id.computerId == Guid.Empty || id.policyId == Guid.Empty || id.computerId != localComp.id)
            {
                // Fan-out happens for a group id, an empty policy id, or another computer's id,
                // and the component flag in the id plays no part in choosing tasks. On each
                // targeted computer, the policy's tasks (or all tasks, when the policy id is
                // empty) are cancelled one by one by their concrete ids, so the call takes the
                // local path on the target.
                CheckGroupTaskRights();

                // With a set computer id only that computer is contacted; otherwise every
                // directory computer is.
                var computers = GetTaskComputers(id);

                Parallel.ForEach(computers, compInfo =>
                {
                    try
                    {
                        var taskManager = GetComputerTaskManager(compInfo, ref directoryManager, ref localComp);
                        var taskList = taskManager.EnumTasks();

                        //Cancel every JALDERIA.Component by policyId
                        foreach (var task in taskList)
                        {
                            if (id.policyId == task.id.policyId
                                || id.policyId == Guid.Empty
                                )
                                taskManager.CancelTask(task.id);
                        }

                    }
                    catch (Exception e)
                    {
                        // A failure on one computer, including a task that rejects Cancel, is
                        // logged and ends the work for that computer only. The tasks after it in
                        // that computer's list are not attempted.
                        LogException(compInfo.machineName, null, JalderiaEventSeverity.Error, JalderiaEventType.SoftwareManagement, e,
                            JalderiaEventId.TaskManager_TaskCancel, id.policyId, id.componentFlag);
                    }
                });

                return;
            } // end of Group task cancelation

            //Cancel concrete task                          
            TaskManager.Cancel(id);
        }

        /// <summary>
        /// Pausing mirrors CancelTask, except that only the computer id decides fan-out. An empty
        /// policy id combined with this computer's id goes straight to the local Pause, which
        /// throws ArgumentException when no journaled task has that id.
        /// </summary>
        void IJalderiaTaskManager.PauseTask(JalderiaTaskId id)
        {
            LogEvent(Guid.Empty,
               id.policyId,
               JalderiaEventSeverity.Info,
               JalderiaEventType.SoftwareManagement,
               null,
               JalderiaEventId.TaskManager_TaskPause,
               id.policyId,
               id.componentFlag);

            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var localComp = GetLocalComputerInfo(ref directoryManager);

            //Pause group task
            if (id.computerId == Guid.Empty || id.computerId != localComp.id)
            {
                CheckGroupTaskRights();

                var computers = GetTaskComputers(id);
                Parallel.ForEach(computers, compInfo =>
                {
                    try
                    {
                        var taskManager = GetComputerTaskManager(compInfo, ref directoryManager, ref localComp);
                        var taskList = taskManager.EnumTasks();

                        //Pause concrete JALDERIA.Component on concrete computer
                        foreach (var task in taskList)
                        {
                            if (id.policyId == task.id.policyId
                                || id.policyId == Guid.Empty
                                )
                                    taskManager.PauseTask(task.id);
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors are logged per computer under the pause event id, and the other
                        // computers continue.
                        LogException(compInfo.machineName, null, JalderiaEventSeverity.Error, JalderiaEventType.SoftwareManagement, e,
                            JalderiaEventId.TaskManager_TaskPause, id.policyId, id.componentFlag);
                    }
                });

                return;
            } // end of Group task pausing

            // Pause goes through ChangeState, which throws InvalidOperationException when the
            // current state does not accept the command.
            TaskManager.Pause(id);
        }

        /// <summary>
        /// Continuing follows the same routing as PauseTask, including fan-out decided only by the
        /// computer id.
        /// </summary>
        void IJalderiaTaskManager.ContinueTask(JalderiaTaskId id)
        {
            LogEvent(Guid.Empty,
               id.policyId,
               JalderiaEventSeverity.Info,
               JalderiaEventType.SoftwareManagement,
               null,
               JalderiaEventId.TaskManager_TaskContinue,
               id.policyId,
               id.componentFlag);

            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var localComp = GetLocalComputerInfo(ref directoryManager);

            //Continue group task
            if (id.computerId == Guid.Empty || id.computerId != localComp.id)
            {
                CheckGroupTaskRights();

                var computers = GetTaskComputers(id);
                Parallel.ForEach(computers, compInfo =>
                {
                    try
                    {
                        var taskManager = GetComputerTaskManager(compInfo, ref directoryManager, ref localComp);
                        var taskList = taskManager.EnumTasks();

                        //Continue concrete JALDERIA.Component on concrete computer
                        foreach (var task in taskList)
                        {
                            if (id.policyId == task.id.policyId
                                || id.policyId == Guid.Empty
                                )
                                taskManager.ContinueTask(task.id);
                        }

                    }
                    catch (Exception e)
                    {
                        LogException(compInfo.machineName, null, JalderiaEventSeverity.Error, JalderiaEventType.SoftwareManagement, e,
                            JalderiaEventId.TaskManager_TaskContinue, id.policyId, id.componentFlag);
                    }
                });

                return;
            } //end of Group task continue


            // Locally this reaches ChangeState with Continue, which also puts a task in the
            // rollback queue when it was rolled back and now moves to Cancelling.
            TaskManager.Continue(id);
        }

        /// <summary>
        /// Waiting is never routed to other computers, so the id must name a task in this
        /// computer's journal. The request and its boolean result are logged around the blocking
        /// wait.
        /// </summary>
        bool IJalderiaTaskManager.WaitForTaskState(JalderiaTaskId id, JalderiaTaskState taskStateToWaitFor, int timeout)
        {
            LogEvent(Guid.Empty,
                id.policyId,
                JalderiaEventSeverity.Info,
                JalderiaEventType.SoftwareManagement,
                null,
                JalderiaEventId.TaskManager_TaskWaitForState,
                id.policyId,
                id.componentFlag,
                taskStateToWaitFor,
                timeout);


            bool res = TaskManager.WaitForTaskState(id, taskStateToWaitFor, timeout);

            LogEvent(Guid.Empty,
                id.policyId,
                JalderiaEventSeverity.Info,
                JalderiaEventType.SoftwareManagement,
                null,
                JalderiaEventId.TaskManager_TaskWaitForStateResult,
                id.policyId,
                id.componentFlag,
                taskStateToWaitFor,
                res);

            return res;
        }
        #endregion
        #endregion

        #region private members

        #region private locks & queues
        /// <summary>
        /// Created on first access through the accessors below. Dispose releases retryMonitor and
        /// timeoutMonitor only if they exist, and does not touch lockManager.
        /// </summary>
        private JalderiaTaskLockManager lockManager;
        private JalderiaTaskRetryMonitor retryMonitor;

        /// <summary>
        /// Maps each activation-event rule to the policies it submits. ProcessPolicies replaces the
        /// whole dictionary under activationRuleLock instead of editing it. The event handler reads
        /// the reference once and enumerates that instance, so a swap never alters a dictionary
        /// being enumerated.
        /// </summary>
        Dictionary<JalderiaPolicyRuleInfo, List<Guid>> activationRuleList = new Dictionary<JalderiaPolicyRuleInfo, List<Guid>>();
        /// <summary>
        /// Serializes the dictionary swap with subscribing and unsubscribing the event handler.
        /// </summary>
        private readonly object activationRuleLock = new object();

        private JalderiaTaskJournal taskJournal;
        private JalderiaTaskTimeoutMonitor timeoutMonitor;
        private JalderiaTaskQueue taskQueue;
        #endregion

        #endregion
        #region accessors

        private JalderiaTaskQueue TaskQueue
        {
            get
            {
                // Created on first use with capacity 100 and 16 slots per processor; with 8
                // processors that gives 128 slots.
                if (taskQueue == null)
                {
                    taskQueue = new JalderiaTaskQueue(
                        capacity: 100,
                        slotNumber: Environment.ProcessorCount * 16
                        );
                }

                return taskQueue;
            }
        }

        /// <summary>
        /// Within this class, the journal is where tasks are found by id. ChangeState adds entries
        /// on Install and removes them on Complete.
        /// </summary>
        public JalderiaTaskJournal TaskJournal
        {
            get
            {
                if (taskJournal == null)
                {
                    taskJournal = new JalderiaTaskJournal();
                }

                return taskJournal;
            }
        }

        public JalderiaTaskTimeoutMonitor TimeoutMonitor
        {
            get
            {
                if (timeoutMonitor == null)
                {
                    timeoutMonitor = new JalderiaTaskTimeoutMonitor();
                }

                return timeoutMonitor;
            }
        }

        public JalderiaTaskLockManager LockManager
        {
            get
            {
                if (lockManager == null)
                {
                    lockManager = new JalderiaTaskLockManager();
                }

                return lockManager;
            }
        }

        public JalderiaTaskRetryMonitor RetryMonitor
        {
            get
            {
                if (retryMonitor == null)
                {
                    retryMonitor = new JalderiaTaskRetryMonitor();
                }

                return retryMonitor;
            }
        }

        public JalderiaScheduler TaskScheduler
        {
            get
            {
                // The scheduler is a shared instance that is not created here; ProcessPolicies
                // resets it and OnStop stops it.
                return JalderiaScheduler.Instance;
            }
        }
        #endregion

        #region life cycle

        /// <summary>
        /// Construction publishes this instance to the static TaskManager property; a second
        /// construction throws before changing it.
        /// </summary>
        public JalderiaTaskManager(IJalderiaComponentManager componentManager)
            : base(componentManager)
        {
            if (JalderiaTaskManager.taskManager != null)
            {
                throw new InvalidOperationException("The task manager is initialized already.");
            }

            // save pointer
            taskManager = this;
        }

        public bool Submit(JalderiaTaskActivity task, int timeout)
        {
            TimeSpan timeoutSpan;

            // A negative timeout means waiting up to int.MaxValue milliseconds (about 24.8 days);
            // other values are passed to the queue as given.
            if (timeout < 0)
            {
                timeoutSpan = new TimeSpan(0, 0, 0, 0, int.MaxValue);
            }
            else
            {
                timeoutSpan = new TimeSpan(0, 0, 0, 0, timeout);
            }

            // The task is installed, and thereby journaled, before it is queued. If Enqueue
            // returns false, the task stays journaled in its installed state. An invalid Install
            // transition throws before anything is queued.
            ChangeState(task, JalderiaTaskCommand.Install);
            return TaskQueue.Enqueue(task, (int)timeoutSpan.TotalMilliseconds);
        }

        /// <summary>
        /// Passes int.MaxValue directly, the same bound a negative timeout maps to.
        /// </summary>
        public bool Submit(JalderiaTaskActivity task)
        {
            return Submit(task, int.MaxValue);
        }

        public void Cancel(JalderiaTaskId id)
        {
            // Looks only in this computer's journal. An unknown id throws ArgumentException, and a
            // state that rejects the command throws InvalidOperationException from ChangeState.
            var task = TaskJournal.Get(id);

            if (task == null)
            {
                string errMsg = string.Format(
                    "Cancel operation failed. Task {0}-{1} does not exist.", id.policyId, id.componentFlag);

                throw new ArgumentException(errMsg);
            }

            ChangeState(task, JalderiaTaskCommand.Cancel);
        }

        public void Pause(JalderiaTaskId id)
        {
            // Same lookup and failure rules as Cancel, with the Pause command.
            var task = TaskJournal.Get(id);

            if (task == null)
            {
                string errMsg = string.Format(
                    "Pause operation failed. Task {0}-{1} does not exist.", id.policyId, id.componentFlag);

                throw new ArgumentException(errMsg);
            }

            ChangeState(task, JalderiaTaskCommand.Pause);
        }

        public void Continue(JalderiaTaskId id)
        {
            // Same lookup and failure rules as Cancel, with the Continue command.
            var task = TaskJournal.Get(id);

            if (task == null)
            {
                string errMsg = string.Format(
                    "Continue operation failed. Task {0}-{1} does not exist.", id.policyId, id.componentFlag);

                throw new ArgumentException(errMsg);
            }

            ChangeState(task, JalderiaTaskCommand.Continue);
        }

        public bool WaitForTaskState(JalderiaTaskId id, JalderiaTaskState taskStateToWaitFor, int timeout)
        {
            // A completed task is no longer journaled, so waiting by id for a finished task throws
            // instead of returning true.
            var task = TaskJournal.Get(id);
            if (task == null)
            {
                string errMsg = string.Format(
                    "Task #{0} does not exist. Task {0}-{1} does not exist.", id.policyId, id.componentFlag);

                throw new ArgumentException(errMsg);
            }

            return WaitForTaskState(task, taskStateToWaitFor, timeout);
        }

        /// <remarks>
        /// This method guarantees that there are no missed pulse signals. It works within
        /// or outside task activity context.
        /// </remarks>
        public bool WaitForTaskState(JalderiaTaskActivity task, JalderiaTaskState taskStateToWaitFor, int timeout)
        {
            // check the task state
            if (!JalderiaTaskStateMachine.IsStateValid(taskStateToWaitFor))
            {
                // Only states the state machine knows are accepted; anything else throws before
                // any waiting.
                string errMsg = string.Format("Task state #{0} is invalid.", taskStateToWaitFor);
                throw new ArgumentException(errMsg);
            }

            // setup the timeout
            TimeSpan timeoutSpan;
            // A negative timeout means up to int.MaxValue milliseconds; the remaining span is
            // reduced after each wake-up.
            if (timeout < 0)
            {
                timeoutSpan = new TimeSpan(0, 0, 0, 0, int.MaxValue);
            }
            else
            {
                timeoutSpan = new TimeSpan(0, 0, 0, 0, timeout);
            }

            // outside the task activity context
            if (JalderiaTaskSlot.CurrentSlot == null)
            {
                // Outside a task slot the caller waits on the task's own monitor. ChangeState
                // holds that same lock while it changes state and pulses, so checking and waiting
                // under the lock cannot miss a change.
                lock (task)
                {
                    // The wanted state is met when all its bits are set in the current state. A
                    // reachable but unmet state leads to a wait; an unreachable one throws.
                    do
				    {
                        // check if the task is already in expected state
                        if ((task.State & taskStateToWaitFor) == taskStateToWaitFor)
                        {
                            return true;
                        }

					    // is it still feasable?
					    // handle the situation where task state was changed before we entered the critical section
					    if (!JalderiaTaskStateMachine.IsStateReachable(task.State, taskStateToWaitFor))
					    {
						    string errMsg = string.Format(
							    "Task state '{0}' is unreachable. Task #{1}, current state '{2}'.", taskStateToWaitFor, task.Id, task.State);

						    throw new ArgumentException(errMsg);
					    }

					    // correct the timeout
					    DateTime startTime = DateTime.UtcNow;

					    // Monitor.Wait releases the lock while blocked and returns false when the
					    // span elapses without a pulse.
					    if (!Monitor.Wait(task, timeoutSpan))
					    {
						    return false;
					    }

					    DateTime newTime = DateTime.UtcNow;
					    // Any pulse wakes every waiter, so the elapsed time is subtracted and the
					    // loop checks again. Example: a 1000 ms wait woken after 300 ms by some
					    // other state keeps 700 ms. Once less than 0.5 ms remain, the method
					    // returns false.
					    timeoutSpan = timeoutSpan.Subtract(newTime.Subtract(startTime));
				    }
                    while (timeoutSpan.TotalMilliseconds >= 0.5);

                    return false;
                }
            }
            else // inside the task activity context
            {
                // Inside a slot, the index of the last history entry is taken before committing.
                // States the task passes through after this point can then still be found in its
                // history, even if the current state has already moved on.
                int lastStateIndex = task.StateHistory.LastStateIndex;

                // Each round commits the slot again before taking the monitor, so slot-locked
                // objects are released while this thread blocks.
                while (true)
                {
                    // commit the task slot and release all the locked objects
                    // including the events we may wait for
                    JalderiaTaskSlot.CurrentSlot.Commit();

                    try
                    {
                        // Monitor.Enter sits inside the try, and the finally exits the monitor
                        // once per round, on return, throw and continue alike.
                        Monitor.Enter(task);

                        // check whether a new state was already reached - we may miss a pulse!!
                        // don't proceed if the task already has the state we wait for
                        var taskState = task.StateHistory.TaskLastState;

                        // IsStateRegistered searches history entries from lastStateIndex onward,
                        // whereas the outside-slot branch tests only the current state.
                        if (task.StateHistory.IsStateRegistered(lastStateIndex, taskStateToWaitFor))
                        {
                            return true;
                        }

                        // check is the state reachable
                        if (!JalderiaTaskStateMachine.IsStateReachable(taskState, taskStateToWaitFor))
                        {
                            string errMsg = string.Format(
                                "Task state '{0}' is unreachable. Task #{1}-{2}, current state '{3}'.",
                                taskStateToWaitFor, task.Id.policyId, task.Id.componentFlag, taskState);

                            throw new ArgumentException(errMsg);
                        }

                        // correct the timeout
                        DateTime startTime = DateTime.UtcNow;

                        // wait outside the slot
                        if (Monitor.Wait(task, timeoutSpan))
                        {
                            // After a pulse the remaining time shrinks by the elapsed time, and
                            // another round starts if at least 0.5 ms remain; a timeout returns
                            // false at once.
                            timeoutSpan = timeoutSpan.Subtract((DateTime.UtcNow.Subtract(startTime)));

                            if (timeoutSpan.TotalMilliseconds >= 0.5)
                            {
                                continue;
                            }
                            return false;
                        }

                        return false;
                    }
                    finally
                    {
                        Monitor.Exit(task);
                    }
                }
            }
        }

        internal JalderiaTaskState ChangeState(JalderiaTaskActivity task, JalderiaTaskCommand taskCommand)
        {
            // Runs entirely under the task's monitor, the same one WaitForTaskState waits on. Side
            // effects such as task.Cancel and queue additions therefore also run while the lock is
            // held.
            lock (task)
            {
                JalderiaTaskState newState;
                // oldState is kept for the Continue case below. A Stop issued while the retry
                // monitor holds the task becomes RetryStop, which has no case in the switch and so
                // no side effect.
                var oldState = task.State;

                //Do not allow to change task state to Stopped if RetryKeeper is holding the task - use RetryState
                if (taskCommand == JalderiaTaskCommand.Stop && RetryMonitor.Exists(task))
                    taskCommand = JalderiaTaskCommand.RetryStop; 

                // calculate new state according to address space transition diagram
                bool ok = JalderiaTaskStateMachine.StateTransit(task.State, taskCommand, out newState);

                // Every valid Install registers the task in the journal, even when the state does
                // not change. History gets a record only when the state actually changes, so
                // repeated no-op commands add nothing.
                if (ok)
                {
                    // if the command is Install and the task state is Registered, add task to task journal
                    if (taskCommand == JalderiaTaskCommand.Install)
                    {
                        TaskJournal.Register(task);
                    }

                    // change the task state and insert new task state history record
                    if (task.State != newState)
                    {
                        task.State = newState;
                        task.StateHistory.Add(new JalderiaTaskStateHistoryItem(task.State));
                    }
                }
                else
                {
                    // An invalid transition throws before any journal, state or queue change, and
                    // without pulsing waiters.
                    string errMsg = string.Format("The task state does not allow '{0}' command. Task #{1}-{2}, state = {3}.",
                            taskCommand, task.Id.policyId, task.Id.componentFlag, task.State);

                    throw new InvalidOperationException(errMsg);
                }

                // The command after the Stop rewrite selects the side effect; commands without a
                // case here have none.
                switch (taskCommand)
                {
                    case JalderiaTaskCommand.Cancel:
                        task.Cancel();
                        break;

                    // A continued task goes to the rollback queue only when its old state had the
                    // Rolledback bit and the transition leads to Cancelling.
                    case JalderiaTaskCommand.Continue:
                        // put the task being continued into the rollback queue
                        if (newState == JalderiaTaskState.Cancelling && ((oldState & JalderiaTaskState.Rolledback) == JalderiaTaskState.Rolledback))
                        {
                            TaskQueue.TaskReverter.Add(task);
                        }
                        break;

                    case JalderiaTaskCommand.RollbackStart:
                        TaskQueue.TaskReverter.Add(task);
                        break;
                    case JalderiaTaskCommand.Install: break;
                    // Completion removes the task from the journal; after that, GetTask, Cancel,
                    // Pause, Continue and WaitForTaskState by id no longer find it.
                    case JalderiaTaskCommand.Complete: TaskJournal.Remove(task.Id); break;
                    case JalderiaTaskCommand.Pause: break;
                    case JalderiaTaskCommand.Stop: break;
                    case JalderiaTaskCommand.RetryStart: break;
                    case JalderiaTaskCommand.Replace: break;
                }

                // Every valid change wakes all waiters, and each then rechecks its own condition.
                Monitor.PulseAll(task);

                return newState;
            } // end of lock section
        }

        #endregion

        #region overriden base class methods

        /// <summary>
        /// The component manager returns this manager when other code here calls GetComponent with
        /// this flag.
        /// </summary>
        public override JalderiaComponentFlag ComponentFlag
        {
            get { return JalderiaComponentFlag.TaskManager; }
        }

        /// <summary>
        /// JALDERIA.TaskManager start up. The main configuration tasks will be read here - TaskConfigurator part
        /// </summary>
        protected override void OnStart()
        {
            // Policies are processed after the base start and after a new retry monitor is
            // assigned, so ChangeState uses that monitor for any task submitted during processing.
            base.OnStart();
            this.retryMonitor = new JalderiaTaskRetryMonitor();

            this.ProcessPolicies();

        }

        /// <summary>
        /// JALDERIA.TaskManager shutting down.
        /// </summary>
        protected override void OnStop()
        {
            // Only the scheduler is stopped here. An error while stopping it is traced and not
            // rethrown, so the stop still completes.
            base.OnStop();
            try
            {
                // stop task scheduler observer
                TaskScheduler.Stop();
            }
            catch (Exception e)
            {
                JalderiaInfrastructure.TraceException(e, "task manager is failed to stop task scheduler");
            }
        }

        #endregion

        #region cpolicy submission & scheduler support

        /// <summary>
        /// configurator - used by TaskManager.OnStart() and CPolicies.SubmitPolicies() 
        /// to process calendar based policies
        /// </summary>
        public void ProcessPolicies()
        {
            // Each call rebuilds the activation rules and resets the scheduler from the
            // directory's current state.
            var directoryManager = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);

            // get local computer
            JalderiaComputerInfo localComputerUnit;

            // When the local computer is unknown, nothing changes: the previous activation rules
            // and scheduler configuration stay in effect.
            if (!directoryManager.GetLocalComputer(out localComputerUnit))
            {
                // cannot configure task manager as long as we do not know local computer id
                return;
            }

            // enum computer policies
            var scheduledPolicies = new Dictionary<Guid, JalderiaScheduleRule[]>();

            // The directory manager is cast to the policy manager as well, so it must implement
            // both interfaces or the cast throws.
            var policyManager = (IJalderiaPolicyManager)directoryManager;
            var computerPolicies = policyManager.EnumComputerPolicies(localComputerUnit.id);
            var allPolicies = policyManager.EnumPolicies();

            //Add other policies holding both an event-based rule and a schedule rule
            foreach (var policy in allPolicies)
            {
                // A policy not assigned to this computer is added only when it has at least one
                // event-based rule and at least one schedule rule. Example: such a policy with a
                // schedule rule but no event-based rule is left out.
                if ((computerPolicies.Count(x => x.id == policy.id)) == 0)
                {
                    var policyRules = policyManager.EnumPolicyRules(policy.id);
                    if (policyRules.Count(x => x.type == JalderiaPolicyRuleType.EventBasedRule) > 0)   //Event based rule present
                    {
                        if (policyRules.Count(x => x.type == JalderiaPolicyRuleType.ScheduleRule) > 0)  //Schedule rule present
                        {
                            computerPolicies.Add(policy);
                        }
                    }
                }
            }

            //Collect activation rules of enabled computer policies
            var dictionaryActivationRule = new Dictionary<JalderiaPolicyRuleInfo, List<Guid>>();
            var newActivationRule = new JalderiaPolicyRuleInfo();
            foreach (var policyInfo in computerPolicies)
            {
                if (!policyInfo.disable)
                {
                    var policyRuleList = policyManager.EnumPolicyRules(policyInfo.id);

                    foreach (var policyRule in policyRuleList)
                    {
                        //Add activation rule
                        if (policyRule.type == JalderiaPolicyRuleType.ActivationEventRule)
                        {
                            // Only enabled policies contribute. Keys are matched by rule id, not
                            // by dictionary equality: an id already present gets this policy id
                            // appended once, otherwise the rule becomes a new key. Example: one
                            // activation rule shared by policies P1 and P2 ends up as a single key
                            // mapped to both.
                            newActivationRule.id = Guid.Empty;
                            foreach (var activationRule in dictionaryActivationRule.Keys)
                                if (activationRule.id == policyRule.id)
                                { newActivationRule = activationRule; break; }

                            if (newActivationRule.id != Guid.Empty)
                            { 
                                if (!dictionaryActivationRule[newActivationRule].Contains(policyInfo.id))
                                    dictionaryActivationRule[newActivationRule].Add(policyInfo.id);
                            }
                            else
                                dictionaryActivationRule.Add(policyRule, new List<Guid>() { policyInfo.id });
                        }
                    }
                }
            }

            IJalderiaEventManager eventManager = (IJalderiaEventManager)base.ComponentManager.GetComponent(JalderiaComponentFlag.EventJournal);
            lock (activationRuleLock)
            {
                activationRuleList = dictionaryActivationRule;  // a new list: the event handler may still enumerate the former one
                // Removing the handler before adding it keeps exactly one subscription however
                // often this runs, because delegate removal matches the same target and method.
                // With no rules the handler is simply detached.
                if (dictionaryActivationRule.Count > 0)
                {
                    eventManager.Logged -= new JalderiaEventHandler(eventManager_Logged);
                    eventManager.Logged += new JalderiaEventHandler(eventManager_Logged);
                }
                else
                {
                    eventManager.Logged -= new JalderiaEventHandler(eventManager_Logged);
                }
            }


            //Execute policies
            foreach (var policyInfo in computerPolicies)
            {
                // execute task only if policy is enabled
                if (!policyInfo.disable)
                {
                    // Run-always policies are submitted at once with the None flag, meaning every
                    // component the policy allows; SubmitTask itself skips components already
                    // running such a task. An exception here is not caught, so it leaves
                    // ProcessPolicies before the scheduler is reset.
                    if (JalderiaPolicyInfo.IsRunAlwaysPolicy(policyInfo.type))
                    {
                        // if task with this policyId exists do not submit new 
                        var testTask = new JalderiaTaskInfo();
                        testTask.id = new JalderiaTaskId(policyInfo.id, localComputerUnit.id, JalderiaComponentFlag.None);
                        ((IJalderiaTaskManager)this).SubmitTask(testTask.id, null, DateTime.Now);
                    }
                    else
                    {
                        try
                        {
                            // configure task manager action by timer
                            var scheduleRuleList = new List<JalderiaScheduleRule>();

                            // Only schedule rules whose parameters are a JalderiaScheduleRule are
                            // kept. The policy still gets an entry, possibly empty, and a failure
                            // while reading its rules is logged and leaves the policy out.
                            var policyRuleList = policyManager.EnumPolicyRules(policyInfo.id);

                            foreach (var policyRule in policyRuleList)
                            {
                                if (policyRule.type == JalderiaPolicyRuleType.ScheduleRule &&
                                    policyRule.parameters != null &&
                                    policyRule.parameters is JalderiaScheduleRule
                                    )
                                    scheduleRuleList.Add((JalderiaScheduleRule)policyRule.parameters);
                            }

                            scheduledPolicies[policyInfo.id] = scheduleRuleList.ToArray();
                        }
                        catch (Exception e)
                        {
                            LogException(null, policyInfo.name, JalderiaEventSeverity.Error, JalderiaEventType.Unknown, e, JalderiaEventId.TaskManager_TaskScheduleConfigurationError, policyInfo.name);
                        }
                    }
                }//end of computerPolicies Compute task actions
            } //end of foreach(policyInfo in computerPolicies)
            // NOTE: ProcessPolicies will be re-entered from scheduler after specified time range passes

            // start scheduler
            try
            {
                // Reset receives every scheduled policy of this pass. Each firing submits a
                // concrete task for this computer with the None flag, the first scheduler
                // parameter or null, and the planned start as the task timing. The callback
                // captures the local computer found in this call.
                TaskScheduler.Reset(scheduledPolicies, delegate (Guid policyId, DateTime plannedActionStart, object[] parameters)
                {
                    // error prevents us from the event and scheduler not running since this time!!
                    // take care about exceptions

                    // the task action - submit new task
                    try
                    {
                        // submit new task 
                        ((IJalderiaTaskManager)this).SubmitTask(new JalderiaTaskId(policyId, localComputerUnit.id, JalderiaComponentFlag.None), parameters != null && parameters.Length > 0 ? parameters[0] : null, plannedActionStart);
                    }
                    catch (Exception e)
                    {
                        LogException(localComputerUnit.id,
                            policyId,
                            JalderiaEventSeverity.Error,
                            JalderiaEventType.Unknown,
                            e,
                            JalderiaEventId.TaskManager_TaskSchedulingFailedByException
                        );
                    }
                });
            }
            catch (Exception e)
            {
                // A failure in Reset itself is logged, not rethrown, so OnStart still completes.
                LogException(
                    null,
                    null,
                    JalderiaEventSeverity.Error,
                    JalderiaEventType.Unknown,
                    e,
                    JalderiaEventId.TaskManager_TaskSchedulingActivationFailedByException
                );
            }
        }

        /// <summary>
        /// Runs for each logged event while subscribed. The dictionary reference is read once
        /// without the lock, which works because ProcessPolicies only ever swaps in a fully built
        /// dictionary.
        /// </summary>
        void eventManager_Logged(JalderiaEventInfo eventInfo)
        {
            IJalderiaPolicyManager policyManager = null; //local computer policy manager

            //Submitt policies for activation by event
            Dictionary<JalderiaPolicyRuleInfo, List<Guid>> activationRules = activationRuleList;
            foreach (var item in activationRules)
            {
                // A rule matches when the event id is equal and each of the policy, source and
                // target ids is either empty, acting as a wildcard, or equal to the event's.
                // Example: a rule with event E and only source S set fires for any event E from S,
                // whatever its policy or target.
                if (item.Key.parameters != null && item.Key.parameters is JalderiaActivationEventRule)
                {
                    var activationRule = (JalderiaActivationEventRule)item.Key.parameters;
                    if ((int)activationRule.eventId == eventInfo.eventId)
                        if (activationRule.policyId == Guid.Empty || activationRule.policyId == eventInfo.policyId)
                            if (activationRule.sourceId == Guid.Empty || activationRule.sourceId == eventInfo.sourceId)
                                if (activationRule.targetId == Guid.Empty || activationRule.targetId == eventInfo.targetId)
                                {
                                    // The policy manager is fetched once, and only when some rule
                                    // matches. Every mapped policy is then submitted with no
                                    // parameter, and any exception propagates to the code that
                                    // raised the event.
                                    if (policyManager == null)
                                        policyManager = (IJalderiaPolicyManager)base.ComponentManager.GetComponent(JalderiaComponentFlag.Directory);

                                    //Submit coresponding policies by event id
                                    foreach (var policyId in item.Value)
                                        policyManager.SubmitPolicy(policyId, null);
                                }
                }
            }
        }


        /// <summary>
        /// Shutdown order: the queue first, then cancellation of each journaled task with any
        /// failure ignored, then the retry and timeout monitors if they were ever created, and the
        /// base class last.
        /// </summary>
        protected override void Dispose()
        {
            //stop recieving queued tasks
            if (taskQueue != null)
            {
                taskQueue.Dispose();
            }

            //cancel all tasks - stop task activities
            var currentTasks = this.TaskJournal.Enum();
            // Enum returns an array snapshot, so cancellations that change or remove tasks do not
            // disturb this loop.
            foreach (var taskActivity in currentTasks)
            {
                try
                {
                    this.Cancel(taskActivity.Id);
                }
                catch { }
            }

            //dispose RetryMonitor and TimeoutMonitor
            if (this.retryMonitor != null)
            {
                retryMonitor.Dispose();
            }

            if (timeoutMonitor != null)
            {
                timeoutMonitor.Dispose();
            }

            base.Dispose();
        }

        #endregion
    }
}
