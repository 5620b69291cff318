using System;
using System.Collections.Generic;
using System.Threading;

using Jalderia.Common;

namespace Jalderia.Example
{
    /// <summary>
    /// An example of the components that give tasks (the product's backup agents): the start loads it from
    /// its config, and the task manager asks it for a task of each policy it submits.
    /// Properties: "Example.StepMilliseconds" (the time of one step) and "Example.TimeoutSeconds" (the time a task may run).
    /// </summary>
    public class JalderiaExampleComponent : JalderiaComponent, IJalderiaTaskFactory
    {
        internal TimeSpan stepTime = TimeSpan.FromMilliseconds(200);
        internal TimeSpan timeout = TimeSpan.FromMinutes(1);

        public JalderiaExampleComponent(IJalderiaComponentManager componentManager)
            : base(componentManager)
        {
        }

        public override JalderiaComponentFlag ComponentFlag
        {
            get { return JalderiaComponentFlag.Agent; }
        }

        protected override void Initialize(IDictionary<string, string> properties)
        {
            string value;
            if (properties.TryGetValue("Example.StepMilliseconds", out value))
            {
                stepTime = TimeSpan.FromMilliseconds(int.Parse(value));
            }

            if (properties.TryGetValue("Example.TimeoutSeconds", out value))
            {
                timeout = TimeSpan.FromSeconds(int.Parse(value));
            }
        }

        public JalderiaTaskActivity CreateTask(Guid policyId, object parameter, DateTime taskTiming)
        {
            JalderiaComputerInfo localComputer;
            DirectoryManager.GetLocalComputer(out localComputer);

            return new JalderiaExampleTask(new JalderiaTaskId(policyId, localComputer.id, ComponentFlag), this, parameter, taskTiming);
        }
    }

    /// <summary>
    /// Runs as many steps as its parameter says (5 without one), counts them in the progress counter "steps",
    /// waits while it is paused, and runs as a timed operation that the timeout monitor ends.
    /// </summary>
    public class JalderiaExampleTask : JalderiaTaskActivity
    {
        public JalderiaExampleTask(JalderiaTaskId id, JalderiaExampleComponent component, object parameter, DateTime taskTiming)
            : base(id, component, parameter, taskTiming)
        {
        }

        public override void Run()
        {
            var component = (JalderiaExampleComponent)Component;
            var steps = Progress.Create("steps", JalderiaTaskProgressCounterType.Count);
            steps.MaxValue = Parameter == null ? 5 : Convert.ToInt64(Parameter);

            var timeoutMonitor = JalderiaTaskManager.TaskManager.TimeoutMonitor;
            timeoutMonitor.BeginTimedOperation(component.timeout, "example steps");
            while (steps.Value < steps.MaxValue)
            {
                Thread.Sleep(component.stepTime);
                if ((State & JalderiaTaskState.Breaked) != JalderiaTaskState.Breaked)
                {
                    steps.Increment(1);
                }
            }

            timeoutMonitor.EndTimedOperation();
        }
    }
}
