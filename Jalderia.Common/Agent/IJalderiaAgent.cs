/*
 * Defines the host contract that applications and engines call back into. Most calls are keyed by
 * a policy id, covering task parameters, engine lookup, rules, sessions, event logging, restart
 * state and protected files. Other calls reach computer identity, components and storage by their
 * own ids or flags. It also inherits backup item navigation.
 */
using System;
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    /// <summary>
    /// Filled per policy by GetTaskParameters; parameter is an untyped object that the reader must
    /// cast, and no range is set here for retryCount.
    /// </summary>
    [Serializable]
    public struct JalderiaTaskParameters
    {
        public JalderiaTaskId id;
        public DateTime timing;
        public Object parameter;
        public int retryCount;
    }

    public interface IJalderiaAgent : IJalderiaBackupItemNavigator
    {
        void                                GetTaskParameters(Guid policyId, 
                                                   out JalderiaTaskParameters taskParameters);
    
        // Working with engine:
        bool                                IsRegistredEngine(JalderiaAgentEngineType engineType);
        /// <summary>
        /// LoadRegistredEngine needs only the engine type, while GetEngine also takes a policy id,
        /// so engines can be resolved per policy; IsRegistredEngine lets a caller test before
        /// loading.
        /// </summary>
        IJalderiaAgentEngine                     LoadRegistredEngine(JalderiaAgentEngineType engineType);
        IJalderiaAgentEngine                     GetEngine(Guid policyId, JalderiaAgentEngineType engineType);

        // Working with policy:
        IEnumerable<JalderiaPolicyInfo>          EnumPolicies(JalderiaPolicyType policyType);
        /// <summary>
        /// Overload that selects policies by rule id instead of by policy type.
        /// </summary>
        IEnumerable<JalderiaPolicyInfo>          EnumPolicies(Guid ruleId);

        // Working with rule:
        void                                GetRule(Guid ruleId, out JalderiaPolicyRuleInfo ruleInfo);
        IEnumerable<JalderiaPolicyRuleInfo>      EnumRules(Guid policyId);

        // Working with computers:
        Guid                                GetLocalComputerId();
        void                                GetLocalComputerInfo(out JalderiaComputerInfo localComputerInfo);

        // Work with components:
        IJalderiaComponent                       GetComponent(JalderiaComponentFlag componentFlag);

        // Work with sessions:
        Guid                                GetSessionId(Guid policyId, Guid storageId);

        // Work with storage:
        IJalderiaStorage                         GetStorage(Guid storageId);

        // Event logger:
        void                                LogEvent( Guid policyId, JalderiaEventSeverity severity, JalderiaEventType type, JalderiaEventId eventId, params object[] parameters );
        /// <summary>
        /// Unlike LogEvent, this takes the exception before the event id; both pass trailing params
        /// values along with the event id.
        /// </summary>
        void                                LogException(Guid policyId, JalderiaEventSeverity severity, JalderiaEventType type, Exception e, JalderiaEventId eventId, params object[] parameters);

        void                                ChangeRestartState(Guid policyId, bool clear);

        IJalderiaComponentManager                GetAdminServerComponentManager();

        /// <summary>
        /// The agent-level list is scoped by policy and application type, unlike the parameterless
        /// GetProtectedFiles on an application.
        /// </summary>
        List<string> GetProtectedFiles(Guid policyId, JalderiaAgentApplicationType type);
    }
}
