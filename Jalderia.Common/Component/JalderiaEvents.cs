/*
 * Defines the contract for recording and querying component events. A logger takes the component,
 * target, policy, severity, type, free data, attachment files, an event id and format parameters.
 * It has one overload for names and one for Guids. A manager hands out events as JalderiaEventInfo
 * records, both through its Logged event and through EnumEvents. Field selection, filters and sort
 * order in EnumEvents are all keyed by JalderiaEventField. The small serializable classes at the
 * end carry a policy or an exception as event data.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalderia.Common
{
    /// <summary>
    /// Logs the events of the components.
    /// </summary>
    public interface IJalderiaEventLogger
    {
        /// <summary>
        /// The two overloads differ only in how target and policy are named: by display name here,
        /// by Guid below.
        /// </summary>
        void LogEvent(JalderiaComponentFlag component, string targetName, string policyName, JalderiaEventSeverity severity,
            JalderiaEventType type, Hashtable data, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters);

        void LogEvent(JalderiaComponentFlag component, Guid targetId, Guid policyId, JalderiaEventSeverity severity,
            JalderiaEventType type, Hashtable data, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters);
    }

    /// <summary>
    /// Gives out the logged events.
    /// </summary>
    public interface IJalderiaEventManager
    {
        /// <summary>
        /// Handlers get the whole JalderiaEventInfo by value, so changing its fields does not
        /// change the sender's copy.
        /// </summary>
        event JalderiaEventHandler Logged;

        /// <summary>
        /// Fields, filters and order all use JalderiaEventField, so only its six fields can be
        /// selected, filtered or sorted on.
        /// </summary>
        IList<JalderiaEventInfo> EnumEvents(JalderiaEventField[] fields, JalderiaSearchFilter<JalderiaEventField>[] filters,
            JalderiaSearchOrder<JalderiaEventField>[] order);
    }

    public delegate void JalderiaEventHandler(JalderiaEventInfo eventInfo);

    /// <summary>
    /// Serializing an instance also serializes the objects in parameters and data, so each of those
    /// must be serializable itself.
    /// </summary>
    [Serializable]
    public struct JalderiaEventInfo
    {
        public int eventId;
        public DateTime timeStamp;
        public JalderiaEventSeverity severity;
        public JalderiaEventType type;
        public JalderiaComponentFlag component;
        public Guid sourceId;
        public string sourceComputer;
        public Guid targetId;
        public string targetName;
        public Guid policyId;
        public string policyName;
        public object[] parameters;
        public Hashtable data;
        public string[] attachmentFiles;
    }

    [Serializable]
    public enum JalderiaEventSeverity
    {
        Verbose,
        Info,
        /// <summary>
        /// Information is only a second name for Info (1), so Notice gets 2 and Critical ends at 5.
        /// Order comparisons on severity therefore still run Verbose &lt; Info &lt; Notice &lt;
        /// Warning &lt; Error &lt; Critical.
        /// </summary>
        Information = Info,
        Notice,
        Warning,
        Error,
        Critical
    }

    [Serializable]
    public enum JalderiaEventType
    {
        Unknown,
        Default,
        Debug,
        Info,
        Error,
        TaskManagement,
        SoftwareManagement,
        MaintenanceEvent
    }

    [Serializable]
    public enum JalderiaEventId
    {
        /// <summary>
        /// Ids fall into ranges: 1–2 are component lifecycle, 100–110 task manager operations, and
        /// 200–203 task runs; 300–303 are added below as constants.
        /// </summary>
        ComponentInitialization = 1,
        ComponentFinalization = 2,

        TaskManager_TaskCreated = 100,
        TaskManager_TaskAssignCancelled = 101,
        TaskManager_TaskAssignFailed = 102,
        TaskManager_TaskCancel = 103,
        TaskManager_TaskPause = 104,
        TaskManager_TaskContinue = 105,
        TaskManager_TaskWaitForState = 106,
        TaskManager_TaskWaitForStateResult = 107,
        TaskManager_TaskScheduleConfigurationError = 108,
        TaskManager_TaskSchedulingFailedByException = 109,
        TaskManager_TaskSchedulingActivationFailedByException = 110,

        JALDERIA_TASK_MANAGER_TASK_STARTED = 200,
        JALDERIA_TASK_MANAGER_TASK_TERMINATED = 201,
        JALDERIA_TASK_MANAGER_TASK_EXCEPTION = 202,
        JALDERIA_TASK_MANAGER_TASK_SCHEDULED_TO_REVERT = 203
    }

    /// <summary>
    /// Events of the infrastructure: the task retry monitor and the task journal.
    /// </summary>
    public static class JalderiaInfrastructureEventId
    {
        /// <summary>
        /// These values are cast from int rather than declared in the enum. Enum.IsDefined is
        /// therefore false for them, and ToString gives the bare number, for example "300".
        /// </summary>
        public const JalderiaEventId TaskManagerTaskFailed = (JalderiaEventId)300;
        public const JalderiaEventId TaskManagerTaskStateError = (JalderiaEventId)301;
        public const JalderiaEventId TaskManagerTaskStateStoringFailed = (JalderiaEventId)302;
        public const JalderiaEventId TaskRetryMonitorTaskErased = (JalderiaEventId)303;
    }

    [Serializable]
    public enum JalderiaEventField
    {
        Id,
        TimeStamp,
        Severity,
        Type,
        SourceComputer,
        Data
    }

    [Serializable]
    public enum JalderiaSearchFilterOperator
    {
        Equal,
        EqualAny,
        Greater
    }

    [Serializable]
    public struct JalderiaSearchFilter<T>
    {
        public T field;
        public JalderiaSearchFilterOperator filterOperator;
        public object[] values;
    }

    [Serializable]
    public struct JalderiaSearchOrder<T>
    {
        public T field;
        public bool ascendant;
    }

    /// <summary>
    /// Event data: the policy the event is about.
    /// </summary>
    [Serializable]
    public class JalderiaEventPolicyInfo
    {
        public JalderiaPolicyInfo policy;

        public JalderiaEventPolicyInfo(JalderiaPolicyInfo policy)
        {
            this.policy = policy;
        }
    }

    /// <summary>
    /// Event data: an exception as text, so that it crosses any process.
    /// </summary>
    [Serializable]
    public class JalderiaEventExceptionInfo
    {
        public string type;
        public string message;
        public string text;

        /// <summary>
        /// Only strings are kept: the type's full name, Message, and ToString, which includes the
        /// stack trace and inner exceptions. The exception object itself never has to be
        /// serializable. A null e throws NullReferenceException.
        /// </summary>
        public JalderiaEventExceptionInfo(Exception e)
        {
            type = e.GetType().FullName;
            message = e.Message;
            text = e.ToString();
        }
    }
}
