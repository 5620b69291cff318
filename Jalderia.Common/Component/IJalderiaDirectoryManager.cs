using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Jalderia.Common.Scheduler;

namespace Jalderia.Common
{
    /// <summary>
    /// Computers and their component managers.
    /// </summary>
    public interface IJalderiaDirectoryManager
    {
        bool GetLocalComputer(out JalderiaComputerInfo computerInfo);
        bool GetComputer(ref JalderiaComputerInfo computerInfo);
        List<JalderiaComputerInfo> EnumComputers();
        IJalderiaComponentManager GetComponentManager(Guid computerId);
    }

    /// <summary>
    /// Policies, their computers and their rules.
    /// </summary>
    public interface IJalderiaPolicyManager
    {
        bool GetPolicy(ref JalderiaPolicyInfo policyInfo);
        List<JalderiaPolicyInfo> EnumPolicies();
        List<JalderiaPolicyInfo> EnumComputerPolicies(Guid computerId);
        List<JalderiaComputerInfo> EnumPolicyComputers(Guid policyId);
        List<JalderiaPolicyRuleInfo> EnumPolicyRules(Guid policyId);
        void SubmitPolicy(Guid policyId, object parameter);
    }

    [Flags]
    [Serializable]
    public enum JalderiaComputerRole
    {
        /// <summary>
        /// Flags enum, so None must stay zero and roles must stay single bits.
        /// </summary>
        None                = 0x0,
        AdministrationServer = 0x1
    }

    [Serializable]
    public struct JalderiaComputerInfo
    {
        public Guid id;
        public string machineName;
        public JalderiaComputerRole role;

        /// <summary>
        /// Remoting address of the computer's component manager.
        /// </summary>
        public string address;
    }

    [Serializable]
    public enum JalderiaPolicyType
    {
        /// <summary>
        /// Explicit numbers; stored policies keep the number, so keep each fixed.
        /// </summary>
        Scheduled = 0,
        RunAlways = 1
    }

    [Serializable]
    public struct JalderiaPolicyInfo
    {
        public Guid id;
        public string name;
        public JalderiaPolicyType type;
        public bool disable;
        public JalderiaComponentFlag componentMask;

        /// <summary>
        /// Components that take tasks of a policy type.
        /// </summary>
        public static JalderiaComponentFlag GetPolicyComponentMask(JalderiaPolicyType type)
        {
            // Every component except the task manager, directory, event journal and settings,
            // whatever the policy type.
            return JalderiaComponentFlag.All & ~(JalderiaComponentFlag.TaskManager | JalderiaComponentFlag.Directory |
                JalderiaComponentFlag.EventJournal | JalderiaComponentFlag.Settings);
        }

        /// <summary>
        /// A run-always policy has one task that runs as long as the component does.
        /// </summary>
        public static bool IsRunAlwaysPolicy(JalderiaPolicyType type)
        {
            return type == JalderiaPolicyType.RunAlways;
        }
    }

    [Serializable]
    public enum JalderiaPolicyRuleType
    {
        /// <summary>
        /// Values follow declaration order (0, 1, 2), so inserting a member renumbers the ones
        /// after it.
        /// </summary>
        ScheduleRule,
        EventBasedRule,
        ActivationEventRule
    }

    [Serializable]
    public struct JalderiaPolicyRuleInfo
    {
        public Guid id;
        public JalderiaPolicyRuleType type;

        /// <summary>
        /// XML element names pick the type: "schedule" for JalderiaScheduleRule, "activation" for
        /// JalderiaActivationEventRule; any other type fails XML serialization.
        /// </summary>
        [XmlElement("schedule", typeof(JalderiaScheduleRule))]
        [XmlElement("activation", typeof(JalderiaActivationEventRule))]
        public object parameters;
    }

    /// <summary>
    /// Starts the policies of the rule when an event is logged; an empty id matches any.
    /// </summary>
    [Serializable]
    public class JalderiaActivationEventRule
    {
        public JalderiaEventId eventId;
        public Guid policyId;
        public Guid sourceId;
        public Guid targetId;
    }
}
