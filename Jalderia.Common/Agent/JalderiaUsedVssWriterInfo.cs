/*
 * Records which VSS writers an application used: each writer's id and instance, plus its
 * components with their type and usage kind.
 */
using System;
using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public enum JalderiaVssComponentType
    {
        Unknown = 0,
        Database,
        FileGroup
    }

    [Serializable]
    public enum JalderiaVssComponentUsageType
    {
        /// <summary>
        /// Direct is zero, so a default component info counts as direct use.
        /// </summary>
        Direct = 0,
        DependOn
    }

    [Serializable]
    public struct JalderiaUsedVssComponentInfo
    {
        public string name;
        public JalderiaVssComponentType type;
        public JalderiaVssComponentUsageType usageType;
    }

    [Serializable]
    public struct JalderiaUsedVssWriterInfo
    {
        public Guid id;
        public string name;

        public Guid instanceId;
        public string instanceName;

        public List<JalderiaUsedVssComponentInfo> components;
    }
}
