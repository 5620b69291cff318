/*
 * Keeps the number of active slot threads for a queue in line with a target count. It tracks the
 * target, the slots currently working, and the slots waiting to come back. Two auto-reset events
 * tell waiting slots when working plus reactivating slots exceed the target, so one should leave,
 * or when working slots fall below it, so one may return. Slots idle in Dequeue wake on the
 * deactivate event and ask ShallDeactivate. A slot that stepped out calls WantToReactivate and
 * then waits on the reactivate event until ShallReactivate agrees. Raising the target creates new
 * slots directly, and Dispose lowers it to zero so the slots leave one by one.
 */
using System;
using System.Threading;

namespace Jalderia.Common
{
    internal sealed class JalderiaTaskSlotCoordinator : IDisposable
    {
        #region ctor's
        public JalderiaTaskSlotCoordinator(int slotNumber, JalderiaTaskQueue taskQueue)
        {
            // Auto-reset events wake one waiter per Set. Each accepted change calls UpdateEvents
            // again, so further waiters are woken in turn while the imbalance remains.
            this.deactivateEvent = new AutoResetEvent(false);
            this.reactivateEvent = new AutoResetEvent(false);
            this.slotNumber = slotNumber;
            this.workingSlotNumber = slotNumber;
            this.reactivatingSlotNumber = 0;

            this.taskSlotCreator = new JalderiaTaskSlotCreator(taskQueue);
        }
        #endregion

        #region methods

        public void WantToReactivate()
        {
            lock (this)
            {
                this.reactivatingSlotNumber++;
                UpdateEvents();
            }
        }

        public bool ShallDeactivate()
        {
            lock (this)
            {
                // Example: target 2, working 3, reactivating 0 gives 2 < 3, so this slot leaves
                // and working becomes 2. After that UpdateEvents no longer sets the deactivate
                // event.
                if (this.slotNumber < this.workingSlotNumber + this.reactivatingSlotNumber)
                {
                    this.workingSlotNumber--;
                    UpdateEvents();
                    // The count only reaches zero after Dispose when the last waiting slot leaves,
                    // so the events are closed there rather than in Dispose.
                    if (this.disposed && this.workingSlotNumber + this.reactivatingSlotNumber == 0)
                    {
                        // the last slot is deactivated: nobody waits on the events any more
                        this.deactivateEvent.Close();
                        this.reactivateEvent.Close();
                    }
                    return true;
                }
                return false;
            }
        }
        public bool ShallReactivate()
        {
            lock (this)
            {
                // Example: target 3, working 2 gives 2 < 3, so this slot moves from reactivating
                // to working. A second waiter would then see 3 < 3 fail and keep waiting.
                if (this.workingSlotNumber < this.slotNumber)
                {
                    this.reactivatingSlotNumber--;
                    this.workingSlotNumber++;
                    UpdateEvents();
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region properties

        public int SlotNumber
        {
            get
            {
                return slotNumber;
            }
            set
            {
                lock (this)
                {
                    this.slotNumber = value;

                    // Example: the target is raised from 2 to 5 with 2 working and 1 reactivating.
                    // diff is 2, so two new slots are created and working becomes 4. UpdateEvents
                    // then sets the reactivate event because 4 < 5, which lets the waiting slot
                    // back in.
                    if (this.slotNumber > this.workingSlotNumber + this.reactivatingSlotNumber)
                    {
                        int diff = this.slotNumber - (this.workingSlotNumber + this.reactivatingSlotNumber);
                        for (int i = 0; i < diff; i++)
                            this.taskSlotCreator.CreateTaskSlot();
                        this.workingSlotNumber += diff;
                    }

                    UpdateEvents();
                }

            }
        }
        /// <summary>
        /// Called when a slot steps out of service. If that leaves the total below the target, a
        /// new slot is created at once and counted as working, so capacity is kept while the
        /// leaving slot waits to reactivate.
        /// </summary>
        public void MarkDeactivation()
        {
            lock (this)
            {
                this.workingSlotNumber--;
                if (this.slotNumber > this.workingSlotNumber + this.reactivatingSlotNumber)
                {
                    this.taskSlotCreator.CreateTaskSlot();
                    this.workingSlotNumber++;
                }
                
                UpdateEvents();

            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Only ever sets the events, never resets them. Callers hold the coordinator lock, so the
        /// counts it reads are consistent.
        /// </summary>
        private void UpdateEvents()
        {
            if (this.workingSlotNumber < this.slotNumber)
                this.reactivateEvent.Set();

            if (this.slotNumber < this.workingSlotNumber + this.reactivatingSlotNumber)
                this.deactivateEvent.Set();
        }

        #endregion

        #region data members
        public AutoResetEvent deactivateEvent;
        public AutoResetEvent reactivateEvent;

        private int slotNumber;

        private int workingSlotNumber;
        private int reactivatingSlotNumber;
        private bool disposed;
        private JalderiaTaskSlotCreator taskSlotCreator;
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // disposed is set before the target drops, so the final ShallDeactivate sees it and
            // closes the events.
            this.disposed = true;
            this.SlotNumber = 0; //to deactivate all: the last slot that deactivates closes the events
        }

        #endregion

        /// <summary>
        /// Builds a new slot bound to the queue. A slot starts its thread from its own constructor,
        /// so creating one is enough to add a worker.
        /// </summary>
        private class JalderiaTaskSlotCreator
        {
            private JalderiaTaskQueue taskQueue;

            public JalderiaTaskSlotCreator(JalderiaTaskQueue taskQueue)
            {
                this.taskQueue = taskQueue;
            }

            public void CreateTaskSlot()
            {
                new JalderiaTaskSlot(this.taskQueue);
            }
        }
    }
}
