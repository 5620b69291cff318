using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Permissions;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents a collection of task activities.
    /// </summary>
    public sealed class JalderiaTaskQueue : IDisposable
    {
        #region constructors

        /// <summary>
        /// lengthSemaphore counts free places. It starts at capacity; Enqueue and Revert take a
        /// place and Dequeue returns one. The queue does not store the slots it creates.
        /// </summary>
        internal JalderiaTaskQueue(int capacity, int slotNumber)
        {
            this.capacity = capacity;
            this.tasks = new Queue<JalderiaTaskActivity>(capacity);
            this.lengthSemaphore = new Semaphore(capacity, capacity);
            this.slotCoordinator = new JalderiaTaskSlotCoordinator(slotNumber, this);

            for (int i = 0; i < slotNumber; i++)
            {
                new JalderiaTaskSlot(this);
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Enqueues an instance of task activity.
        /// </summary>
        /// <param name="task">
        /// An instance of task activity (JalderiaTask or JalderiaCompositeTask) 
        /// that should be enqueued. 
        /// </param>	
        /// <param name="timeout">
        /// The Enqueue method blocks the current thread until specified 
        /// time interval elapses or until a task is enqueued.  
        /// A value of zero indicates that the method should wait 
        /// indefinitely. 
        /// </param> 
        /// <returns>	
        /// True if the task is enqueued successfully; otherwise, false.
        /// </returns>
        internal bool Enqueue(JalderiaTaskActivity task, int timeout)
        {
            // A place is reserved before anything else. On timeout the queue is unchanged and
            // false is returned.
            if (!this.lengthSemaphore.WaitOne(timeout, false))
                return false;

            bool succeeded = false;
            try
            {
                if (!task.OnSubmitting())
                    return false;

                // The state change and the enqueue share the lock that Dequeue takes, so no slot
                // can take the task before its Submit state change.
                lock (this)
                {
                    JalderiaTaskManager.TaskManager.ChangeState(task, JalderiaTaskCommand.Submit);
                    this.tasks.Enqueue(task);
                    succeeded = true;
                    // queueNotEmptyEvent is auto-reset, so each Set wakes one waiting slot.
                    this.queueNotEmptyEvent.Set();
                }
                    
                // Runs outside the lock, so a slot may already be running the task.
                task.OnSubmitted();

                return succeeded;
            }
            finally
            {
                // Gives the reserved place back when OnSubmitting refused the task or an exception
                // came before it was queued.
                if (!succeeded)
                    this.lengthSemaphore.Release();
            }
        }
        
       
        /// <summary>
        /// Removes the oldest task activity from the top of the queue.
        /// </summary>
        /// <returns>
        /// The task activity enqueued first or null, if task slot, which is calling
        /// this method is deactivated
        /// </returns>
        internal JalderiaTaskActivity Dequeue()
        {
            if (JalderiaTaskSlot.CurrentSlot == null) return null;

            // WaitAny reports the lowest signaled index, so a pending deactivation is seen before
            // queued work.
            WaitHandle[] waitHandles = new WaitHandle[] { slotCoordinator.deactivateEvent, 
                                                        queueNotEmptyEvent };
            while (true)
            {
                int index = WaitHandle.WaitAny(waitHandles);
                if (index == 0)
                {
                    if (slotCoordinator.ShallDeactivate())
                        return null;
                } 
                else lock (this)
                {
                    // another slot woken by the same event may have taken the task: wait again
                    if (this.tasks.Count == 0)
                        continue;

                    JalderiaTaskActivity task = this.tasks.Dequeue();
                
                    // The place is freed when the task leaves the queue, not when it finishes.
                    this.lengthSemaphore.Release();

                    // This wakeup consumed the auto-reset event. It is set again while tasks
                    // remain so that another slot wakes.
                    if (this.tasks.Count == 0)
                    {
                        this.queueNotEmptyEvent.Reset();
                    }
                    else
                    {
                        this.queueNotEmptyEvent.Set();
                    }

                    return task;
                }

            }

        }

        /// <summary>
        /// Puts the task back at the tail and waits without limit for a free place. Only Created or
        /// exactly Queued|Breaked tasks are accepted; any other state throws and the place is
        /// released.
        /// </summary>
        internal void Revert(JalderiaTaskActivity task)
        {
            if (!this.lengthSemaphore.WaitOne())
                return;

            bool succeeded = false;
            try
            {
                lock (this)
                {
                    switch (task.State)
                    {
                        case JalderiaTaskState.Created:
                        case (JalderiaTaskState.Queued | JalderiaTaskState.Breaked):
                            this.tasks.Enqueue(task);
                            succeeded = true;
                            
                            this.queueNotEmptyEvent.Set();
                            return;
                    }
                    string err_string = string.Format("Task #{0} can't be reverted, because its state is '{1}'.", task.Id, task.State);
                    throw new InvalidOperationException(err_string);
                }
            }
            finally
            {
                if (!succeeded)
                    this.lengthSemaphore.Release();
            }
        }

        internal void Deactivate(JalderiaTaskSlot slot)
        {
            this.slotCoordinator.MarkDeactivation();
        }

        internal void Reactivate(JalderiaTaskSlot slot)
        {
            this.slotCoordinator.WantToReactivate();
            // A signal on reactivateEvent is not enough on its own; the loop waits until
            // ShallReactivate agrees.
            do
            {
                this.slotCoordinator.reactivateEvent.WaitOne();
            } while (!this.slotCoordinator.ShallReactivate());

        }

        /// <summary>
        /// Sets the number of task slots.
        /// </summary>
        /// <param name="slotNumber">
        /// The new number of task slots.
        /// </param>
        public void SetSlotNumber(int priority, int slotNumber)
        {
            this.slotCoordinator.SlotNumber = slotNumber;
        }

        #endregion

        #region properties

        internal JalderiaTaskReverter TaskReverter
        {
            get
            {
                // Created on first use. Dispose disposes it only if it was created.
                if (this.taskReverter == null)
                {
                    this.taskReverter = new JalderiaTaskReverter(this);
                }
                return this.taskReverter;
            }
        }

        #endregion

        #region properties

        /// Gets the maximum number of tasks in the queue.
        public int Capacity 
        {
            get { return this.capacity; }
        }

        /// <summary>
        /// Gets the actual number of tasks in the queue.
        /// </summary>
        public int Count 
        {
            get { return this.tasks.Count; }
        }

        #endregion

        #region data members

        private int capacity;
        private System.Threading.Semaphore lengthSemaphore;
        private AutoResetEvent queueNotEmptyEvent = new AutoResetEvent(false);
        private Queue<JalderiaTaskActivity> tasks;
        private JalderiaTaskSlotCoordinator slotCoordinator;
        private JalderiaTaskReverter taskReverter;

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            lock (this)
            {
                if (this.queueNotEmptyEvent != null)
                    this.queueNotEmptyEvent.Close();
                if (this.lengthSemaphore != null)
                    this.lengthSemaphore.Close();
                if (this.slotCoordinator != null)
                    this.slotCoordinator.Dispose();
                if (this.taskReverter != null)
                    this.taskReverter.Dispose();
            }
        }

        #endregion
    }
}
