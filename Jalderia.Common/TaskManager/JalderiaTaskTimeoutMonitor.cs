/*
 * Watches deadlines for timed operations run on task slot threads and interrupts a slot whose
 * deadline passes. Code on a slot thread registers one deadline with BeginTimedOperation and
 * removes it with EndTimedOperation, and the slot loop also clears any entry once a task returns.
 * CheckTimeouts arms a one-shot timer for the earliest deadline, or sets a manual-reset event when
 * a deadline is already due. The monitor's own thread waits on that event, takes one due entry at
 * a time, marks its task expired and interrupts the slot thread. All access to the entry list is
 * under its SyncRoot, which the timer callback, slot threads and the monitor thread share.
 */
using System;
using System.Collections;
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Entries are boxed into an ArrayList and removed with ArrayList.Remove. That call matches
    /// them through the struct's default field-by-field Equals.
    /// </summary>
    internal struct JalderiaTaskTimeoutInfo
    {
        public DateTime          expirationTime; 
        public String            comment;
        public JalderiaTaskActivity   task;
        public JalderiaTaskSlot       slot;
    };
    public sealed class JalderiaTaskTimeoutMonitor : IDisposable
    {
        private ArrayList       timeoutInfos; 
        private Timer           timeoutTimer;
        private TimeSpan        AccuracyInterval;
        private ManualResetEvent timeoutEvent;
        private Thread          thread;
        
        internal JalderiaTaskTimeoutMonitor() 
        {
            this.timeoutInfos = new ArrayList();
            this.timeoutEvent = new ManualResetEvent(false);
            // Deadlines within this 2 ms margin of the current time are treated as already due.
            this.AccuracyInterval = new TimeSpan(0, 0,0,0,2);
            // Created with no due time, so it stays idle until CheckTimeouts calls Change.
            this.timeoutTimer = new Timer(new TimerCallback(this.CheckTimeouts));
            
            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }
        /// <summary>
        /// Registers a deadline of now plus timeout for the calling slot's current task. For
        /// example, a 5 s timeout expires 5 s from the call. Only one entry per slot is allowed,
        /// and a second call throws before anything is added. CheckTimeouts then re-arms the timer
        /// in case the new deadline is the earliest.
        /// </summary>
        public void BeginTimedOperation(TimeSpan timeout, String comment) 
        {
            JalderiaTaskSlot currentSlot = JalderiaTaskSlot.CurrentSlot;
            if (currentSlot == null) {
                String err_string = "Begin timed operation failed. The task slot cannot be detected.";
                throw new InvalidOperationException(err_string);
            }

            lock (this.timeoutInfos.SyncRoot)
            {
                foreach (JalderiaTaskTimeoutInfo TimeoutInfo in this.timeoutInfos)
                {
                    if (TimeoutInfo.slot.Equals(currentSlot))
                    {
                        String err_string = string.Format("Timed operation already started for task #{0}.", currentSlot.task.Id);
                        throw new InvalidOperationException(err_string);
                    }
                }

                JalderiaTaskTimeoutInfo timeoutInfo;

                timeoutInfo.expirationTime = DateTime.UtcNow + timeout;
                timeoutInfo.comment = comment;
                timeoutInfo.task = currentSlot.task;
                timeoutInfo.slot = currentSlot;

                this.timeoutInfos.Add(timeoutInfo);
                this.CheckTimeouts(this.timeoutTimer);
            }
        }
        /// <summary>
        /// Removes the calling slot's entry if one exists. If none exists it does nothing; it only
        /// throws when called off a slot thread.
        /// </summary>
        public void EndTimedOperation() 
        {
            JalderiaTaskSlot currentSlot = JalderiaTaskSlot.CurrentSlot;

            if (currentSlot == null) {
                String err_string = "End timed operation failed. The task slot cannot be detected.";
                throw new InvalidOperationException(err_string);
            }

            JalderiaTaskTimeoutInfo? DesiredTimeoutInfo = null;

            lock (this.timeoutInfos.SyncRoot)
            {
                foreach (JalderiaTaskTimeoutInfo TimeoutInfo in this.timeoutInfos)
                {
                    if (TimeoutInfo.slot.Equals(currentSlot))
                    {
                        DesiredTimeoutInfo = TimeoutInfo;
                        break;
                    }
                }

                if (DesiredTimeoutInfo != null)
                    this.timeoutInfos.Remove(DesiredTimeoutInfo);
            }

        }

        /// <summary>
        /// Same removal as EndTimedOperation, but for a given slot, so the slot loop can call it
        /// after a task returns whether or not the task ended its timed operation.
        /// </summary>
        internal void ClearTimedOperation(JalderiaTaskSlot taskSlot)
        {
            JalderiaTaskTimeoutInfo? timeoutInfo = null;

            lock (this.timeoutInfos.SyncRoot)
            {
                foreach (JalderiaTaskTimeoutInfo item in this.timeoutInfos)
                {
                    if (item.slot.Equals(taskSlot))
                    {
                        timeoutInfo = item;
                        break;
                    }
                }

                if (timeoutInfo != null)
                    this.timeoutInfos.Remove(timeoutInfo);
            }
            // в thread'е произошла какая-то задержка... необходимо включить его
            // не попадая в рекурсию, вообще не ясна смысл его остальной работы....
            // поэтому всего лишь отдаём ему  time slice и идём дальше
            Thread.Sleep(0);
        }

        /// <summary>
        /// Loop run by the monitor thread. Each pass expires at most one due entry under the lock
        /// and loops again at once. When nothing is due, it re-arms the timer and waits for the
        /// event.
        /// </summary>
        public void Run()
        {
            while(true)
            {
                try
                {
                    JalderiaTaskTimeoutInfo? timeoutInfo = null;

                lock( this.timeoutInfos.SyncRoot )
                {
                    foreach ( JalderiaTaskTimeoutInfo item in this.timeoutInfos )
                    {
                        if ( item.expirationTime < DateTime.UtcNow + AccuracyInterval )
                        {
                            timeoutInfo = item;
                            break;
                        }
                    }

                    if ( timeoutInfo != null )
                    {
                        this.timeoutInfos.Remove( timeoutInfo );
                        // Runs inside the list lock, so the slot's entry cannot be changed while
                        // its task is being expired.
                        ExpireTask( (JalderiaTaskTimeoutInfo)timeoutInfo );
                    }
                }

                if(timeoutInfo == null) 
                { 
                    this.CheckTimeouts( this.timeoutTimer );
                    this.timeoutEvent.WaitOne();
                    // The event is manual-reset and stays signalled until reset here.
                    this.timeoutEvent.Reset();
                }
                } catch (ThreadInterruptedException)
                {
                    // Interrupt is the stop signal sent by Dispose. Other exceptions are swallowed
                    // so the loop keeps running.
                    return;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// The state change to Expired may be refused, and that refusal is ignored. The slot thread
        /// is interrupted anyway, and its ProcessTasks then fails the task and Run starts a
        /// replacement slot.
        /// </summary>
        private void ExpireTask(JalderiaTaskTimeoutInfo timeoutInfo)
        {
            JalderiaTaskActivity task = timeoutInfo.task; 
            JalderiaTaskActivity currentTask = timeoutInfo.slot.task; 

            //We should check if the task is the same to avoid interraption of 
            //subsequent task
            if (task.Equals(currentTask))
            {
                try
                {
                    JalderiaTaskManager.TaskManager.ChangeState(task, JalderiaTaskCommand.Expire);
                }
                catch (InvalidOperationException)
                {
                }

                timeoutInfo.slot.thread.Interrupt();
            }
        }

        /// <summary>
        /// Finds the earliest deadline. If it is due within the margin, this sets the event for the
        /// monitor thread. Otherwise it arms the timer once, with period 0, for the remaining time.
        /// Example: the earliest deadline is 1500 ms away, so the call is Change(1500, 0). With an
        /// empty list the minimum stays DateTime.MaxValue, and the wait is capped at int.MaxValue
        /// milliseconds.
        /// </summary>
        private void CheckTimeouts(Object timer)
        {
            lock( this.timeoutInfos.SyncRoot )
            {   
                // The timer callback can still run after Dispose has closed the event, so it
                // returns here instead of touching the closed handle.
                if (this.timeoutEvent.SafeWaitHandle.IsClosed)
                {
                    return;
                }

                // 1. min(E) (E .. expiration time)
                DateTime minExpirationTime = DateTime.MaxValue;
                foreach(JalderiaTaskTimeoutInfo item in this.timeoutInfos)
                {
                    if ( item.expirationTime < minExpirationTime )
                    {
                        minExpirationTime = item.expirationTime;
                    }
                }       

                //  check for min(E) <= (t:current_time)
                if ( minExpirationTime < DateTime.UtcNow + AccuracyInterval)
                {
                    this.timeoutEvent.Set();
                }
                else
                {
                   TimeSpan timeLeft = minExpirationTime - DateTime.UtcNow;
                   ((Timer)timer).Change( Math.Min((long)timeLeft.TotalMilliseconds, int.MaxValue), 0 );  // a longer wait is armed again when the timer fires
                }
            }
        }
        /// <summary>
        /// Stops and joins the monitor thread first. The timer and event are then released under
        /// the list lock, so a CheckTimeouts call already inside the lock finishes before they
        /// close.
        /// </summary>
        public void Dispose()
        {
            this.thread.Interrupt();
            this.thread.Join();
            lock (this.timeoutInfos.SyncRoot)
            {
                this.timeoutTimer.Dispose();
                this.timeoutEvent.Close();
            }
        }
    }
}
