/*
 * A serializable enum that declares no named values at all.
 */
using System;

namespace Jalderia.Agent.Common
{
    [Serializable]
    public enum JalderiaAgentApplicationType
    {
    }
}
