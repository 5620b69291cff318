/*
 * Defines serializable value types that carry task data: a task snapshot that nests its child
 * tasks, progress counters and state history, and the counter and history records it holds.
 */
using System;

namespace Jalderia.Common
{
    /// <summary>
    /// Snapshot of a task, as the task manager gives it out.
    /// </summary>
    [Serializable]
    public struct JalderiaTaskInfo
    {
        public JalderiaTaskId id;
        public JalderiaTaskState state;
        /// <summary>
        /// An array of the same struct, so snapshots can nest to any depth.
        /// </summary>
        public JalderiaTaskInfo[] childTasks;
        public JalderiaTaskProgressCounterInfo[] progressCounters;
        public JalderiaTaskStateHistoryItemInfo[] stateHistory;
        public JalderiaPolicyInfo policy;
        public JalderiaPolicyRuleInfo[] policyRules;
    }

    [Serializable]
    public struct JalderiaTaskProgressCounterInfo
    {
        public string name;
        public string description;
        public JalderiaTaskProgressCounterType type;
        public long maxValue;
        public long value;
        public DateTime time;
    }

    [Serializable]
    public struct JalderiaTaskStateHistoryItemInfo
    {
        public JalderiaTaskState state;
        public DateTime time;
    }

    [Serializable]
    public enum JalderiaTaskProgressCounterType
    {
        /// <summary>
        /// Count has the value zero, so it is the type of any counter whose type is never set.
        /// </summary>
        Count,
        Percent
    }
}
