/*
 * Holds at most one engine per engine type, since dictionary keys are unique.
 */
using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    public class JalderiaAgentEngineCollection : Dictionary<JalderiaAgentEngineType, IJalderiaAgentEngine>
    {
    }
}
