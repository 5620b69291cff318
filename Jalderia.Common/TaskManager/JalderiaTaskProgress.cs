using System;
using System.Collections.Generic;

namespace Jalderia.Common
{
    /// <summary>
    /// Describes, provedes and controls task progress
    /// </summary>
    [Serializable()]
    public sealed class JalderiaTaskProgress
    {
        /// <summary>
        /// Task progress class initialization
        /// </summary>
        internal JalderiaTaskProgress()
        {
            counters = new System.Collections.Hashtable();
        }

        /// <summary>
        /// Recontruct task progress information from context data. Used for remote and deserialized tasks.
        /// </summary>
        /// <param name="progressList"></param>
        internal JalderiaTaskProgress(JalderiaTaskProgressCounterInfo[] progressList)
        {
            // progressList must not be null; its length only presizes the table.
            counters = new System.Collections.Hashtable(progressList.Length);
            foreach(JalderiaTaskProgressCounterInfo pci in progressList)
            {
                JalderiaTaskProgressCounter counter = new JalderiaTaskProgressCounter(pci.name, pci.type);
                counter.Description = pci.description;
                counter.MaxValue    = pci.maxValue;
                counter.Value       = pci.value;
                counter.SetTime(pci.time);

                // Hashtable.Add throws on a duplicate key, so names in progressList must be
                // unique.
                counters.Add(pci.name, counter);
            }
        }

        /// <summary>
        /// Creates new or opens existed progress counter
        /// </summary>
        /// <param name="name">Counter name. Should be unique for current task</param>
        /// <param name="type">Coiunter type. @see JalderiaTaskProgressCounterType</param>
        /// <returns> Progress counter</returns>
        public JalderiaTaskProgressCounter Create(string name, JalderiaTaskProgressCounterType type)
        {
            JalderiaTaskProgressCounter pc;
            lock(counters.SyncRoot)
            {
                // An existing counter is returned unchanged and the requested type is ignored. The
                // lock makes the check and add atomic, so concurrent callers get one counter per
                // name.
                if (counters.Contains(name))
                {
                    pc = (JalderiaTaskProgressCounter)counters[name];
                }
                else
                {
                    pc = new JalderiaTaskProgressCounter(name, type);

                    counters.Add(name, pc);
                }
            }
            return pc;
        }

        /// <summary>
        /// Gets progress counter by it name
        /// </summary>
        /// <param name="name"></param>
        /// <returns>Progress counter or null if counter is not found</returns>
        public JalderiaTaskProgressCounter Get(string name)
        {
            JalderiaTaskProgressCounter pc = null;
            lock (counters.SyncRoot)
            {
                if (counters.Contains(name))
                {
                    pc = (JalderiaTaskProgressCounter)counters[name];
                }
            }
            return pc;
        }

        /// <summary>
        /// Gets all registered progress counters
        /// </summary>
        /// <returns>Array of counters</returns>
        public JalderiaTaskProgressCounter[] Enumerate()
        {
            JalderiaTaskProgressCounter[] cntrs;
            // Copying under the lock gives a snapshot that later Create calls won't change. The
            // counters themselves are still shared, and their order follows the Hashtable, not the
            // order they were created.
            lock(counters.SyncRoot)
            {
                cntrs = new JalderiaTaskProgressCounter[counters.Count];
                counters.Values.CopyTo(cntrs, 0);
            }

            return cntrs;
        }

        private System.Collections.Hashtable counters;
    }
}
