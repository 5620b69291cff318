/*
 * Runs tasks on dedicated background threads, one thread per slot object, each looping to take a
 * task from its queue, move it through Start, Complete or Fail state changes via the task manager,
 * run it and log its start and termination. A thread-static reference lets code running on the
 * slot's thread, such as the queue's Dequeue and the timeout monitor, find the current slot. When
 * the thread is interrupted or aborted, or a non-task exception escapes, Run fails any task it
 * still holds and starts a replacement slot on the same queue, so the number of running threads
 * stays the same. A null from Dequeue ends the loop, and the thread exits without a replacement.
 * Other threads reach a running task through InterruptTask, which uses the slot lock to agree with
 * the loop on which task is current.
 */
using System;
using System.Threading;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents a task slot.
    /// </summary> 
    public sealed class JalderiaTaskSlot
    {
        #region constructors

        internal JalderiaTaskSlot(JalderiaTaskQueue taskQueue)
        {
            this.taskQueue = taskQueue;
            this.thread = new Thread(new ThreadStart(this.Run));
            this.thread.IsBackground = true;

            // The id is read here after the field initializer has already drawn it from NextId, so
            // each thread name carries a unique number, e.g. "TaskSlot_1" for the first slot
            // created in the process.
            this.thread.Name = "TaskSlot_" + Id.ToString();

            // Started last, so Run sees taskQueue already set.
            this.thread.Start();
        }

        #endregion

        #region methods

        /// <summary>
        /// The check and the interrupt happen under the slot lock, and ProcessTasks replaces the
        /// task field under the same lock. So an interrupt aimed at one task cannot land after the
        /// slot has moved to another. Tasks are matched by id.
        /// </summary>
        internal void InterruptTask(JalderiaTaskId taskId)
        {
            lock (this)
            {
                if (this.task != null && taskId == this.task.Id)
                    this.thread.Interrupt();
            }
        }

        public void Commit()
        {
            Thread.Sleep(0);
        }

        /// <summary>
        /// Thread entry point. currentSlot must be set before ProcessTasks because Dequeue returns
        /// null at once for a thread with no current slot.
        /// </summary>
        private void Run()
        {
            currentSlot = this;
            try
            {
                ProcessTasks();
            }
            catch (ThreadInterruptedException)
            {
                JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.Run: interrupted, slot id = {0}, restart the slot", this.Id);

                
                // A held task is failed before the replacement starts, so it does not stay in the
                // Executed state. The new slot is not counted by the coordinator, because it only
                // replaces this thread, which ends after this handler.
                if (taskQueue != null)  // this way, we don't restart interupted slot during deactivation
                {
                    if (this.task != null) //the task could already be dequeued by Dequeue method
                    {
                        FinishCurrentTask(true);
                    }

                    new JalderiaTaskSlot(this.taskQueue);
                }
            
            }
            catch (ThreadAbortException)
            {
                JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.Run: aborted, slot id = {0}, restart the slot", this.Id);

                // No restart once runtime shutdown has begun, since aborts then come from the
                // process ending.
                if (taskQueue != null && !Environment.HasShutdownStarted)  // this way, we don't restart interupted slot during deactivation
                {
                    if (this.task != null)  //the task could already be dequeued by Dequeue method
                    {
                        FinishCurrentTask(true);
                    }

                    new JalderiaTaskSlot(this.taskQueue);
                }
            }
            catch (Exception e)
            {
                JalderiaTaskManager.TaskManager.TraceException(e, "JalderiaTaskSlot.Run: failed, slot id = {0}", this.Id);

                // Any other exception that escapes ProcessTasks ends up here. The held task is
                // failed and, unless the queue was disposed, a replacement slot is started.
                if (taskQueue != null && this.task != null)
                    FinishCurrentTask(true);

                if (taskQueue != null && !(e is ObjectDisposedException))  // a disposed queue has no work for a new slot
                    new JalderiaTaskSlot(this.taskQueue);
            }
        }

        /// <summary>
        /// Main loop. It exits only when Dequeue returns null, which happens when the coordinator
        /// tells this slot to deactivate. Interrupts and aborts raised while a task runs are
        /// rethrown to Run.
        /// </summary>
        private void ProcessTasks()
        {
            JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: enter, slot id = {0}", this.Id);

            while (true)
            {
                JalderiaTaskActivity dequeuedTask = null;
                JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: try to get task, slot id = {0}", this.Id);
                if (taskQueue != null)
                    dequeuedTask = taskQueue.Dequeue();  // waits outside the slot lock, so that an interrupt request does not wait for a task
                else JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Error, "JalderiaTaskSlot.ProcessTasks: queue is null, slot id = {0}", this.Id);

                // Written under the lock that InterruptTask uses, so an interrupt request sees
                // either the old task or the new one.
                lock (this)
                {
                    this.task = dequeuedTask;
                }

                
                // A null task is the normal deactivation signal, so the loop breaks and Run
                // returns without creating a new slot.
                if (task == null)
                {
                    JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Error, "JalderiaTaskSlot.ProcessTasks: task is null, slot id = {0}", this.Id);
                    break;
                }

                JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: task is dequeued, slot id = {0}, policy = {1}, component = {2}", this.Id, this.task.Policy.name, this.task.Id.componentFlag);

                // When Start is refused, PrepareToStartCurrentTask has already tried the Fail
                // transition, so the task is neither run nor finished here. The loop moves on to
                // the next task.
                if( !PrepareToStartCurrentTask())
                {
                    JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: prepare to start returns false, slot id = {0}, policy = {1}, component = {2}", this.Id, this.task.Policy.name, this.task.Id.componentFlag);
                }
                else
                {
                    bool aborted = false;
                    JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: prepare is successefull, slot id = {0}, policy = {1}, component = {2}", this.Id, this.task.Policy.name, this.task.Id.componentFlag);

                    try
                    {
                        JalderiaTaskInfo taskInfo = new JalderiaTaskInfo();
                        JalderiaTaskManager.TaskBaseToTaskInfo(this.task, ref taskInfo);
                        JalderiaTaskManager.TaskManager.LogEvent(null, this.task.Policy.name, JalderiaEventSeverity.Notice, JalderiaEventType.Info, taskInfo, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_STARTED, this.task.Policy.name, this.task.Id.componentFlag, this.Id);
                        // Cleared so that the finally block only logs and fails on errors from
                        // this run.
                        this.task.error = null;

                        // Lets the running task reach the slot that executes it.
                        this.task.TaskSlot = this;

                        this.task.Run();

                        // Removes any timeout entry that the task's own timed operation left
                        // registered, so the monitor cannot later interrupt this slot for a task
                        // that has returned. This only runs when Run returns normally.
                        JalderiaTaskManager.TaskManager.TimeoutMonitor.ClearTimedOperation(currentSlot);
                    }
                    catch (ThreadInterruptedException e) //Cannot exit
                    {
                        // Interrupts come from InterruptTask or the timeout monitor. The rethrow
                        // lets Run restart the slot, and the aborted flag forces a failed finish
                        // first.
                        this.task.error = e;
                        aborted = true;
                        throw;
                    }
                    catch (ThreadAbortException e) //Cannot exit
                    {
                        this.task.error = e;
                        aborted = true;
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Other task exceptions are recorded, and the slot keeps running and takes
                        // the next task.
                        this.task.error = e;
                    }
                    finally
                    {
                        // Logged before finishing, so the log shows the error ahead of the
                        // termination event.
                        if(this.task.error != null) this.task.LogException(null, JalderiaEventSeverity.Notice, JalderiaEventType.Error, this.task.error, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_EXCEPTION, this.task.error.Message);
                        // An aborted task is always failed. Otherwise it is completed only if no
                        // error was recorded.
                        if (aborted)
                            FinishCurrentTask(true);
                        else
                            FinishCurrentTask(this.task.error != null);

                        lock (this)
                        {
                            // A task stopped by an interrupt or abort is finished here and then
                            // cleared, so Run's handlers do not finish it a second time.
                            this.task = null;  // finished: Run does not finish it again, and interrupt requests for it do not reach the slot
                        }
                    }
                }
            }
            JalderiaTaskManager.TaskManager.TraceMessage(JalderiaEventType.Debug, "JalderiaTaskSlot.ProcessTasks: exit, slot id = {0}", this.Id);
        }

        /// <summary>
        /// Asks the task manager to apply Start and returns true only if the resulting state is
        /// Executed. If Start throws InvalidOperationException, the exception is stored on the task
        /// and Fail is attempted, with its own refusal ignored. The result then reflects the state
        /// Fail produced, or Undefined if Fail also threw. Either way that is not Executed, so the
        /// task is skipped.
        /// </summary>
        private bool PrepareToStartCurrentTask()
        {
            JalderiaTaskState taskState = JalderiaTaskState.Undefined;
            bool error = false;
            try
            {
                taskState = JalderiaTaskManager.TaskManager.ChangeState(this.task, JalderiaTaskCommand.Start);
            }
            catch (InvalidOperationException e)
            {
                this.task.error = e;
                error = true;
            }
            // The try below is the body of this if, so Fail is attempted only after Start was
            // refused.
            if(error)
            try
            {
                taskState = JalderiaTaskManager.TaskManager.ChangeState(this.task, JalderiaTaskCommand.Fail);
            }
            catch (InvalidOperationException)
            {
                //ignore
            }

            return taskState == JalderiaTaskState.Executed;
        }

        /// <summary>
        /// Applies Complete for a successful task and Fail for a failed one, then always logs
        /// termination. A refused Complete is stored in the task's error but does not fall back to
        /// Fail. A refused Fail is ignored.
        /// </summary>
        private void FinishCurrentTask(bool taskIsFailed)
        {
            if (!taskIsFailed)
            {
                try
                {
                    JalderiaTaskManager.TaskManager.ChangeState(this.task, JalderiaTaskCommand.Complete);
                }
                catch (InvalidOperationException e)
                {
                    this.task.error = e;
                }
            }
            else
            {
                try
                {
                    JalderiaTaskManager.TaskManager.ChangeState(this.task, JalderiaTaskCommand.Fail);
                }
                catch (InvalidOperationException)
                {
                    //ignore
                }
            }

            // The termination event is logged even when the state change above was refused.
            JalderiaTaskInfo taskInfo = new JalderiaTaskInfo();
            JalderiaTaskManager.TaskBaseToTaskInfo(this.task, ref taskInfo);
            JalderiaTaskManager.TaskManager.LogEvent(null, this.task.Policy.name, JalderiaEventSeverity.Notice, JalderiaEventType.Info, taskInfo, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_TERMINATED, this.task.Policy.name, this.task.Id.componentFlag, this.Id);

        }

        #endregion

        #region properties

        /// <summary>
        /// The current task slot
        /// </summary>
        public static JalderiaTaskSlot CurrentSlot
        {
            get 
            { 
                // Returns the slot running on the calling thread, or null on any thread whose Run
                // has not set it.
                return JalderiaTaskSlot.currentSlot; 
            }
        }

        #endregion

        #region slot id

        /// <summary>
        /// Each thread has its own copy, and only Run assigns it.
        /// </summary>
        [ThreadStatic]
        private static JalderiaTaskSlot currentSlot;

        /// <summary>
        /// Gets the modifiable slot id. 
        /// </summary>	
        public int Id
        {
            get { return this.id; }
        }

        #endregion

        #region data members

        internal Thread thread;
        /// <summary>
        /// The task being handled, or null. ProcessTasks writes it under the slot lock, and the
        /// timeout monitor reads it when checking an expiry.
        /// </summary>
        internal JalderiaTaskActivity task;
        internal JalderiaTaskQueue taskQueue;
        /// <summary>
        /// Assigned once at construction from NextId.
        /// </summary>
        private readonly int id = NextId; 
        private static int nextId = 0;
        #endregion

        #region statics
        /// <summary>
        /// Interlocked.Increment returns the incremented value, so ids start at 1 and stay unique
        /// even when slots are built on several threads at once.
        /// </summary>
        private static int NextId
        {
            get { return Interlocked.Increment(ref nextId); }
        }
        #endregion
    }    
}
