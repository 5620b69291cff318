/*
 * Builds a read-only activity from a stored JalderiaTaskInfo, so that tasks known only from event
 * records can be listed next to live ones.
 */
using System;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents presentation of offline task. Used in monitoring.
    /// </summary>
    public class JalderiaOfflineTaskActivity : JalderiaTaskActivity
    {
        #region Init
        internal JalderiaOfflineTaskActivity(JalderiaTaskInfo taskInfo) : base(taskInfo.id, null)
        {
            state        = taskInfo.state;
            progress     = new JalderiaTaskProgress(taskInfo.progressCounters);
            stateHistory = new JalderiaTaskStateHistory(taskInfo.stateHistory);
        }
        #endregion

        /// <summary>
        /// Always throws InvalidOperationException, so these activities must never be submitted or
        /// run.
        /// </summary>
        public override void Run()
        {
            throw new InvalidOperationException();
        }
    }
}
