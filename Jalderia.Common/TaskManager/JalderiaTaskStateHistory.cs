using System;
using System.Collections;

namespace Jalderia.Common
{
    /// <summary>
    /// The JalderiaTaskStateHistoryItem class store information about one 
    /// transition of task to another state.
    /// </summary>
    /// <remarks>
    /// All methods and properties of this class can be safely called from 
    /// multiple threads.
    /// </remarks>
    [Serializable]
    public sealed class JalderiaTaskStateHistoryItem
    {
        #region ctor's

        //for using object of this class as event info
        public JalderiaTaskStateHistoryItem(JalderiaTaskState state)
            :this(state, DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Takes an explicit time so stored history can be rebuilt with its original timestamps.
        /// </summary>
        internal JalderiaTaskStateHistoryItem(JalderiaTaskState state, DateTime time)
        {
            this.state = state;
            this.time  = time;

        }
        #endregion

        #region properties

        /// <summary>
        /// Gets current state of task.
        /// </summary>
        public JalderiaTaskState State
        {
            get { return this.state; }
        }

        /// <summary>
        /// Gets current time of task.
        /// </summary>
        public DateTime Time
        {
            get { return this.time; }
        }
        #endregion

        #region data members

        private JalderiaTaskState state;
        private DateTime time;

        #endregion
    }
    /// <summary>
    /// The JalderiaTaskStateHistory class store information about all the transition of task from
    /// one to another state.
    /// </summary>
    /// <remarks>
    /// All methods and properties of this class can be safely called from 
    /// multiple threads.
    /// </remarks>
    [Serializable]
    public class JalderiaTaskStateHistory
    {
        #region ctor's
        /// <summary>
        /// Initializes a new instance of the JalderiaTaskStateHistory class, which
        /// contains no initial information
        /// </summary>
        internal JalderiaTaskStateHistory()
        {
            this.historyItems = new ArrayList();
        }

        /// <summary>
        /// Initializes a new instance of the JalderiaTaskStateHistory class, which
        /// contains the initial information
        /// </summary>
        internal JalderiaTaskStateHistory(JalderiaTaskStateHistoryItemInfo[] stateHistory)
        {
            this.historyItems = new ArrayList();

            JalderiaTaskStateHistoryItem historyItem;

            // Items keep the order of the array, so it must already be chronological. A null array
            // throws here.
            foreach (JalderiaTaskStateHistoryItemInfo item in stateHistory)
            {
                historyItem = new JalderiaTaskStateHistoryItem(item.state, item.time);
                this.historyItems.Add(historyItem);
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets the index of the last state of the task.
        /// </summary>
        internal int LastStateIndex
        {
            get 
            {
                lock (this.historyItems.SyncRoot)
                {
                    // Returns -1 when no state has been recorded yet.
                    return this.historyItems.Count - 1;
                }
            }
        }

        /// <summary>
        /// Gets the last state of the task.
        /// </summary>
        internal JalderiaTaskState TaskLastState
        {
            get 
            { 
                lock (this.historyItems.SyncRoot)
                {
                    int count = this.historyItems.Count;

                
                    if (count <= 0)
                        return JalderiaTaskState.Undefined;

                    return ((JalderiaTaskStateHistoryItem)this.historyItems[count - 1]).State;
                }
            }
        }

        /// <summary>
        /// Gets the time of the last task change
        /// </summary>
        internal DateTime TimeOfLastState
        {
            get
            {
                lock (this.historyItems.SyncRoot)
                {
                    int count = this.historyItems.Count;


                    if (count <= 0)
                        return DateTime.MinValue;

                    return ((JalderiaTaskStateHistoryItem)this.historyItems[count - 1]).Time;
                }
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Determines whether a task has been in a given state
        /// </summary>
        /// <param name="taskState">The state to check</param>
        internal bool IsStateRegistered(int startIndex, JalderiaTaskState taskState)
        {
            bool found = false;
            lock (this.historyItems.SyncRoot)
            {
                // A startIndex at or beyond Count yields false. A negative one throws on the
                // indexer.
                for (int i = startIndex; i < this.historyItems.Count; i++)
                {
                    // All bits of taskState must be present in the item's state. A combined
                    // taskState only matches items carrying every one of its flags.
                    if ((taskState & ((JalderiaTaskStateHistoryItem)this.historyItems[i]).State) == taskState)
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Registers a state change
        /// </summary>
        /// <param name="historyItem">Structure representing a change</param>
        internal void Add(JalderiaTaskStateHistoryItem historyItem)
        {
            lock (this.historyItems.SyncRoot)
            {
                this.historyItems.Add(historyItem);
            }
        }

        /// <summary>
        /// Enumerates all state changes
        /// </summary>
        public JalderiaTaskStateHistoryItem[] Enumerate()
        {
            JalderiaTaskStateHistoryItem[] enumeration;
            lock (this.historyItems.SyncRoot)
            {
                // Copied under the lock so callers can iterate without holding it while Add keeps
                // running.
                enumeration = (JalderiaTaskStateHistoryItem[])this.historyItems.ToArray(typeof(JalderiaTaskStateHistoryItem));
            }
            return enumeration;
        }

        /// <summary>
        /// Gets the total task run time
        /// </summary>
        public TimeSpan CalculateRunTime()
        {
            // Sums every interval spent in Executing. Example: Executing at 10:00, another state
            // at 10:05, Executing at 10:20, another state at 10:30 gives 15 minutes.
            lock (this.historyItems.SyncRoot)
            {
                TimeSpan timeSpan = TimeSpan.Zero;
                if (this.historyItems.Count == 0) return timeSpan;

                bool executing = false;
                // This value is always replaced before use, because an interval only opens on an
                // Executing item.
                DateTime startTime = ((JalderiaTaskStateHistoryItem)this.historyItems[0]).Time;

                for (int i = 0; i < this.historyItems.Count; i++)
                {
                    JalderiaTaskStateHistoryItem item = (JalderiaTaskStateHistoryItem)this.historyItems[i];

                    if ((item.State & JalderiaTaskState.Executing) == JalderiaTaskState.Executing)
                    {
                        // Consecutive Executing items extend one interval rather than restarting
                        // it.
                        if (!executing)
                        {
                            startTime = item.Time;
                            executing = true;
                        }
                        if (i == this.historyItems.Count - 1)
                        //if this is the last state, we calculate these time points in order to see current task run time
                        {
                            // An interval still open at the last item is measured to now, so
                            // repeated calls return growing values. Stored times must be UTC for
                            // this to be correct.
                            timeSpan = timeSpan + DateTime.UtcNow.Subtract(startTime);
                        }
                    }
                    else
                    {
                        if (executing)
                        {
                            timeSpan = timeSpan + item.Time.Subtract(startTime);
                            executing = false;
                        }
                    }
                }

                return timeSpan;
            }
        }

        /// <summary>
        /// Gets the first arrival of the task state.
        /// </summary>
        internal Object GetFirstArrivalOfTaskState(JalderiaTaskState state)
        {
            // The result is boxed. A DateTime? without a value boxes to null, so callers test for
            // null and otherwise cast to DateTime.
            DateTime? timeOfFirstArrival = null;

            lock (this.historyItems.SyncRoot)
            {
                JalderiaTaskStateHistoryItem HistoryItem;

                for (int i = 0; i < this.historyItems.Count; i++)
                {
                    HistoryItem = (JalderiaTaskStateHistoryItem)this.historyItems[i];

                    // Same all-flags match as in IsStateRegistered.
                    if ((state & HistoryItem.State) == state)
                    {
                        timeOfFirstArrival = HistoryItem.Time;
                        break;
                    }
                }
            }

            return timeOfFirstArrival;
        }
        #endregion

        #region data members

        /// <summary>
        /// Derived classes must lock SyncRoot too, or the locking in this class no longer holds.
        /// </summary>
        protected ArrayList historyItems;

        #endregion
    }
}
