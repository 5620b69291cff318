using System;

namespace Jalderia.Common
{
    /// <summary>
    /// Task states. A task starts as None; JalderiaTaskStateMachine says how commands change them.
    /// </summary>
    [Flags]
    [Serializable]
    public enum JalderiaTaskState
    {
        None        = 0x0000,
        Created     = 0x0001,
        Queued      = 0x0002,
        Executed    = 0x0004,
        /// <summary>
        /// Executing is an alias of Executed, not its own bit.
        /// </summary>
        Executing   = Executed,
        Breaked     = 0x0008,
        Cancelling  = 0x0010,
        Completed   = 0x0020,
        Error       = 0x0040,
        Rolledback  = 0x0080,
        /// <summary>
        /// Lies outside the task state bits; IsStateValid rejects it.
        /// </summary>
        Undefined   = 0x1000
    }

    /// <summary>
    /// Commands that change a task state.
    /// </summary>
    [Serializable]
    public enum JalderiaTaskCommand
    {
        Install,
        Submit,
        Start,
        Complete,
        Fail,
        Expire,
        Pause,
        Continue,
        Cancel,
        Stop,
        RetryStop,
        RetryStart,
        Replace,
        RollbackStart
    }
}
