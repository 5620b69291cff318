/*
 * Creates and looks up named progress counters scoped to a policy; a lookup uses the same policy
 * id and name given at creation.
 */
using System;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    public interface IJalderiaAgentProgress
    {
        JalderiaTaskProgressCounter          CreateProgressCounter(Guid policyId, string name, JalderiaTaskProgressCounterType type);
        JalderiaTaskProgressCounter          GetProgressCounter(Guid policyId, string name);
    }
}
