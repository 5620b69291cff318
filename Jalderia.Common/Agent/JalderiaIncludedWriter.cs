using System.Collections.Generic;

namespace Jalderia.Agent.Common
{
    public class JalderiaIncludedComponent
    {
        public string ComponentName;
        public string LogicalPath;
        /// <summary>
        /// Backup options are kept as a raw string per component.
        /// </summary>
        public string BackupOptions;
    }

    // Each writer will be counted separately even if it has the same instanceName
    public class JalderiaIncludedWriter
    {
        public string                   WriterName;
        public string                   InstanceName;
        public List<JalderiaIncludedComponent> Components;

        /// <summary>
        /// The constructor ensures Components is non-null right after construction.
        /// </summary>
        public JalderiaIncludedWriter()
        {
            Components = new List<JalderiaIncludedComponent>();
        }
    }
}
