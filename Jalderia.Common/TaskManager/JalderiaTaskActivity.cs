/*
 * Abstract base for a unit of work run through a task slot; subclasses supply Run. It holds the
 * task's id, owning component, optional parameter, scheduled timing, state, retry count, progress
 * and state history. Policy details and policy rules are fetched lazily from the policy manager
 * component, reached through the task manager's component manager, and then cached. The logging
 * methods forward to the owning component and tag each event with the task's policy name or policy
 * id. Cancel needs TaskSlot to be assigned first.
 */
using System;
using System.Collections.Generic;

namespace Jalderia.Common
{
    public abstract class JalderiaTaskActivity
    {
        JalderiaTaskId id;
        JalderiaComponent component;
        /// <summary>
        /// Exposed read-only through Error; only code in this assembly can write it.
        /// </summary>
        internal System.Exception error = null;
        private int retryCount = 0; 
		protected JalderiaTaskState state;
		/// <summary>
		/// Public read/write byte data with no use inside this class.
		/// </summary>
		public byte[] RetryData { get; set; }
        JalderiaTaskSlot taskSlot;
        protected JalderiaTaskProgress progress = new JalderiaTaskProgress();
        protected JalderiaTaskStateHistory stateHistory = new JalderiaTaskStateHistory();
        private JalderiaPolicyInfo policyInfo = new JalderiaPolicyInfo();

        public DateTime TaskTiming { get; private set; }

        public object Parameter { get; private set; }

        /// <summary>
        /// Uses no parameter and the current UTC time as the task timing.
        /// </summary>
        public JalderiaTaskActivity(JalderiaTaskId id, JalderiaComponent component)
            : this(id, component, null, DateTime.UtcNow)
        {
        }
        public JalderiaTaskActivity(JalderiaTaskId id, JalderiaComponent component, object parameter, DateTime taskTiming)
        {
            this.id = id;
            this.component = component;
            this.Parameter = parameter;
            this.TaskTiming = taskTiming;
            // Only the policy id is known at construction; Policy later uses this id to fill in
            // the rest.
            this.policyInfo.id = id.policyId;
            // Nothing has assigned state yet, so the first history entry records the field's
            // default value.
            stateHistory.Add(new JalderiaTaskStateHistoryItem(state));
        }
        internal JalderiaTaskSlot TaskSlot
        {
            // Write-only, and internal to the assembly; Cancel dereferences the slot this sets.
            set { taskSlot = value; }
        }
        public virtual void Cancel()
        {
            // Hands cancellation to the slot by task id instead of stopping the task here.
            taskSlot.InterruptTask(id);
        }

        public virtual bool OnSubmitting()
        {
            return true;
        }

        public virtual void OnSubmitted()
        {
        }

        public abstract void Run();

        /// <summary>
        /// 작업 실행시간 계산.
        /// </summary>
        /// <returns>실행시간</returns>
        public TimeSpan RunTime()
        {
            // The run time is derived entirely from the recorded state history entries.
            return stateHistory.CalculateRunTime();
        }
        public JalderiaTaskStateHistory StateHistory 
        {
            get { return stateHistory; }
        }
        public JalderiaTaskState State 
        {
            get { return state; }
            // Only code in this assembly can change the state; subclasses read it through the
            // protected field.
            internal set { state = value; }
        }


        public JalderiaTaskProgress Progress
        {
            get { return progress; }
        }

        List<JalderiaPolicyRuleInfo> policyRuleInfos;        

        public virtual List<JalderiaPolicyRuleInfo> PolicyRules
        {
            get
            {
                // The rules are cached after the first lookup; a null result from EnumPolicyRules
                // means the lookup is repeated on the next access.
                if (policyRuleInfos == null)
                {
                    IJalderiaPolicyManager policy_manager = (IJalderiaPolicyManager)
                        JalderiaTaskManager.TaskManager.ComponentManager.GetComponent(JalderiaComponentFlag.PolicyManager);
                    policyRuleInfos = policy_manager.EnumPolicyRules(this.Id.policyId);
                }
                return policyRuleInfos;
            }
        }

        public virtual JalderiaPolicyInfo Policy
        {
            get
            {
                // A null name marks the policy as not yet loaded; GetPolicy fills the struct or
                // object by ref, keyed by the id set in the constructor.
                if (policyInfo.name == null)
                {
                    IJalderiaPolicyManager policy_manager = (IJalderiaPolicyManager)
                        JalderiaTaskManager.TaskManager.ComponentManager.GetComponent(JalderiaComponentFlag.PolicyManager);
                    policy_manager.GetPolicy(ref policyInfo);
                }
                return policyInfo;
            }
        }


        public JalderiaTaskId Id
        {
            get { return id; }
        }

        public JalderiaComponent Component
        {
            get { return component; }
        }

        public System.Exception Error
        {
            get { return error; }
        }

        public int RetryCount
        {
            get { return retryCount; }
            // Only code in this assembly adjusts the retry count.
            internal set { retryCount = value; }
        }

        public virtual void LogEvent(string targetName, JalderiaEventSeverity severity,
            JalderiaEventType type, object dataObject, JalderiaEventId eventId, params object[] parameters)
        {                
            // Name-based overloads read Policy.name, which can trigger the lazy policy lookup on
            // first use.
            Component.LogEvent(targetName, Policy.name, severity, type, dataObject, eventId, parameters
                );
        }

        public virtual void LogEvent(System.Guid targetId, JalderiaEventSeverity severity,
            JalderiaEventType type, object dataObject, JalderiaEventId eventId, params object[] parameters)
        {
            // Id-based overloads pass the policy id directly, so no policy manager lookup is
            // needed.
            Component.LogEvent(targetId, policyInfo.id, severity, type, dataObject, eventId, parameters
                );
        }

        public virtual void LogException(string targetName, JalderiaEventSeverity severity,
            JalderiaEventType type,  System.Exception e, JalderiaEventId eventId, params object[] parameters)
        {
            Component.LogException(targetName, Policy.name, severity, type, e, eventId, parameters
                );
        }

        public virtual void LogException(System.Guid targetId, JalderiaEventSeverity severity,
            JalderiaEventType type, System.Exception e, JalderiaEventId eventId, params object[] parameters)
        {
            Component.LogException(targetId, policyInfo.id, severity, type, e, eventId, parameters
                );
        }
    }
}
