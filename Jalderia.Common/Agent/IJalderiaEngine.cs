/*
 * Names the three engine kinds and the lifecycle all agent engines share: initialize, optionally
 * per policy, snapshot, mark completion, uninitialize.
 */
using System;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public enum JalderiaAgentEngineType
    {
        /// <summary>
        /// Explicit values keep serialized engine types stable.
        /// </summary>
        Hdm = 0,
        Vss = 1,
        Vim = 2,
    }

    public interface IJalderiaAgentEngine
    {
        JalderiaAgentEngineType  Type { get; }

        void                Initialize();
        void                Initialize(Jalderia.Common.JalderiaPolicyInfo policyInfo);

        void                DoSnapshot();

        void                SetOperationCompleted();
        void                Uninitialize();
    }
}
