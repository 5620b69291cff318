/*
 * Describes an application the agent backs up, which is itself a node in the backup item tree. It
 * names the engines it enumerates with and those it requires, and receives lifecycle calls:
 * initialization, snapshot bracketing per engine, the operation, completion and teardown.
 */
using System;
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentApplication : IJalderiaBackupItem
    {
        JalderiaAgentApplicationType             Type { get; }

        IEnumerable<JalderiaAgentEngineType>     EnumerationEngines { get; }
        IEnumerable<JalderiaAgentEngineType>     RequiredEngines { get; }

        JalderiaPolicyType SupportedPolicyType { get; }
        
        void                                Initialize();
        void                                Initialize(JalderiaPolicyInfo policyInfo);

        /// <summary>
        /// The engine type tells the application which engine's snapshot is being bracketed when it
        /// uses more than one.
        /// </summary>
        void                                PreSnapshot(JalderiaAgentEngineType engineType);
        void                                PostSnapshot(JalderiaAgentEngineType engineType);

        void                                DoOperation();

        void                                CompleteOperation();
        void                                Uninitialize();

        /**
        * Return used vss writers informatoin.
        * Method must be called after Uninitialize.
        */
        List<JalderiaUsedVssWriterInfo>          GetUsedVssWritersInfo();

        List<string> GetProtectedFiles();
    }
}
