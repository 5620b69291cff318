using System;
using System.Threading;
using System.Security.Permissions;
using System.Collections;

namespace Jalderia.Common
{
    /// <summary>
    /// This class provides a mechanism of reverting a task in case of dynamic allocation failure.
    /// </summary> 
    
    internal sealed class JalderiaTaskReverter : IDisposable
    {
        private Queue tasks;
        private JalderiaTaskQueue taskQueue;
        private Thread thread;

        /// <summary>
        /// The worker thread starts here and is not a background thread, so it runs until Dispose
        /// interrupts it.
        /// </summary>
        public JalderiaTaskReverter(JalderiaTaskQueue taskQueue)
        {
            this.tasks = new Queue();
            this.taskQueue = taskQueue;

            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }

        /// <summary>
        /// Only queues the task and returns; the revert runs later on the worker thread, and the
        /// event is logged after the lock is released.
        /// </summary>
        public void Add(JalderiaTaskActivity task)
        {
            lock(this)
            {
                this.tasks.Enqueue(task);
                Monitor.Pulse(this); // tasks.Count can be still =0, after we pull one item from there
                // Pulse informs the thread, running Run about the new item
            }

            JalderiaTaskManager.TaskManager.LogEvent(null, task.Policy.name, JalderiaEventSeverity.Notice, JalderiaEventType.Info, null, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_SCHEDULED_TO_REVERT, task.Policy.name, task.Id.componentFlag);
        }

        public void Run()
        {
            while(true)
            {
                // Extract one instance or wait for a new one
                try
                {
                    JalderiaTaskActivity task = null;

                    lock(this)
                    {
                        // Wait can return while the queue is still empty, so the count, not the
                        // pulse, decides whether a task is taken.
                        while (task == null)
                        {
                            if (this.tasks.Count > 0)
                                task = (JalderiaTaskActivity)this.tasks.Dequeue();
                            else
                                Monitor.Wait(this);
                        }
                    }

                    // Revert runs outside the lock, so a slow revert never blocks Add.
                    if (task != null) this.taskQueue.Revert(task);
                }
                catch (ThreadInterruptedException)
                {
                    // Dispose interrupts the thread, also while it waits in Monitor.Wait, and that
                    // ends the loop; any other exception is logged and the loop goes on.
                    return;
                }
                catch(Exception e)
                {
                    JalderiaTaskManager.TaskManager.LogException(null, null, JalderiaEventSeverity.Error, JalderiaEventType.Error, e, JalderiaEventId.JALDERIA_TASK_MANAGER_TASK_EXCEPTION, e.Message);
                }

                // If the queue is empty, wait for a new instance
                // arriving (Pulse)
            }
        }

        public void Dispose()
        {
            this.thread.Interrupt();
        }
    
    }
}
