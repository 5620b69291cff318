using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    // JalderiaExcludedWriter will reflect results of IVssExamineWriterMetadata.GetIdentity().
    // Each writer will be counted separately ( if it occurs several times ).
    public class JalderiaExcludedWriter
    {
        public string WriterName;
        public List<string> InstanceNames;

        /// <summary>
        /// The constructor ensures InstanceNames is non-null right after construction.
        /// </summary>
        public JalderiaExcludedWriter()
        {
            InstanceNames = new List<string>();
        }
    }
}
