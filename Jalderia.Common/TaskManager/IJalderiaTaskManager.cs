/*
 * Declares the task manager's operations: submit a task with a parameter and a timing, read or
 * list task snapshots, cancel, pause or continue a task by id, and wait, with a timeout, for a
 * state.
 */
using System;

namespace Jalderia.Common
{
    /// <summary>
    /// The task manager as other components and computers reach it.
    /// </summary>
    public interface IJalderiaTaskManager
    {
        void SubmitTask(JalderiaTaskId id, object parameter, DateTime taskTiming);
        bool GetTask(ref JalderiaTaskInfo taskInfo);
        JalderiaTaskInfo[] EnumTasks(JalderiaTaskId parentId);
        JalderiaTaskInfo[] EnumTasks();
        void CancelTask(JalderiaTaskId id);
        void PauseTask(JalderiaTaskId id);
        void ContinueTask(JalderiaTaskId id);
        bool WaitForTaskState(JalderiaTaskId id, JalderiaTaskState taskStateToWaitFor, int timeout);
    }
}
