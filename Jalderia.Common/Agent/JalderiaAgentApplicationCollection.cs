/*
 * Holds at most one application per application type, since dictionary keys are unique.
 */
using System.Collections.Generic;

using Jalderia.Common;

namespace Jalderia.Agent.Common
{
    public class JalderiaAgentApplicationCollection : Dictionary<JalderiaAgentApplicationType, IJalderiaAgentApplication>
    {
    }
}
