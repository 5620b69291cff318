/*
 * Describes agent components as a type string plus string-keyed string parameters, gathered in a
 * dictionary keyed by a caller-chosen type T.
 */
using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    public struct JalderiaAgentComponentInfo
    {
        public string type;
        public JalderiaAgentComponentParams parameters;
    }

    public class JalderiaAgentComponentParams : Dictionary<string, string>
    {        
    }

    public class JalderiaAgentComponentInfoCollection<T> : Dictionary<T, JalderiaAgentComponentInfo>
    {
    }
}
