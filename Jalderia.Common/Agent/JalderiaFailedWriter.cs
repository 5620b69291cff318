using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    /// <summary>
    /// Component names a failed part by name and logical path only.
    /// </summary>
    public class JalderiaFailedComponent
    {
        public string ComponentName;
        public string LogicalPath;
    }

    // Each writer will be counted separately even if it has the same instanceName.
    public class JalderiaFailedWriter
    {
        public string                       WriterName;
        public string                       InstanceName;
        public List<JalderiaFailedComponent>     Components;

        /// <summary>
        /// The constructor ensures Components is non-null right after construction.
        /// </summary>
        public JalderiaFailedWriter()
        {
            Components = new List<JalderiaFailedComponent>();
        }
    }
}
