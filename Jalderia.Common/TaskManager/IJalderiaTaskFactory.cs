using System;
using System.Security.Permissions;

namespace Jalderia.Common
{
	/// <summary>
	/// The interface of task factory.
	/// </summary>
	public interface IJalderiaTaskFactory
	{
        /// <summary>
        /// Create a new instance of task activity.
        /// </summary>
        /// <param name="policyId">
        /// The id of a policy.
        /// </param>
        /// <param name="parameter">
        /// Can be used to pass additional information about the task activity.
        /// </param>
        /// <param name="taskTiming">
        /// The earliest DateTime for the task activity to be activated.
        /// taskTiming == DateTime.MinValue means, that the task's activation
        /// can be arbitrary
        /// </param>
        /// <returns>
        /// A new instance of task activity (JalderiaTask or JalderiaCompositeTask).
        /// </returns>
        JalderiaTaskActivity CreateTask(Guid policyId, Object parameter,
                                         DateTime taskTiming);

	}
}
