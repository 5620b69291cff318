using System;
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents task progress
    /// </summary>
    public sealed class JalderiaTaskProgressCounter
    {
        /// <summary>
        /// Timestamps are UTC ticks. Time starts at construction and is refreshed by Increment.
        /// </summary>
        public JalderiaTaskProgressCounter(string name, JalderiaTaskProgressCounterType type)
        {
            this.name = name;
            this.description = string.Empty;
            this.value       = 0;
            this.maxValue    = 0;
            this.type        = type;
            this.ticks        = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Increments counter value and updates counter timestamp
        /// </summary>
        /// <param name="value"></param>
        public void Increment(long value)
        {
            // Interlocked.Add keeps concurrent increments from being lost, and a negative value
            // lowers the counter. The timestamp is written separately afterwards, so a reader may
            // briefly see the new value with the old time.
            Interlocked.Add(ref this.value, value);
            Interlocked.Exchange(ref this.ticks, DateTime.UtcNow.Ticks);
        }

        public string Name
        {
            get { return name; }
        }

        public JalderiaTaskProgressCounterType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Gets or sets current counter value
        /// </summary>
        public long Value
        {
            // Interlocked.Read keeps the 64-bit value from being read torn in a 32-bit process.
            get { return Interlocked.Read(ref value); }
            set { Interlocked.Exchange(ref this.value, value);}
        }

        /// <summary>
        /// Gets time of last counter update
        /// </summary>
        public DateTime Time
        {
            get { return new DateTime(Interlocked.Read(ref ticks)); }
        }

        /// <summary>
        /// Set last update time. Internal use only.
        /// </summary>
        /// <param name="time"></param>
        internal void SetTime(DateTime time)
        {
            this.ticks = time.Ticks;
        }

        /// <summary>
        /// Gets or sets maximum value
        /// </summary>
        public long MaxValue
        {
            get { return Interlocked.Read(ref maxValue); }
            set { Interlocked.Exchange(ref maxValue, value); }
        }

        /// <summary>
        /// Gets or sets user defined sescription
        /// </summary>
        public string Description
        {
            get
            {
                lock (this)
                {
                    return description;
                }
            }
            set
            {
                lock (this)
                {
                    // Null is stored as empty, so Description never returns null.
                    description = value != null ? value : string.Empty;
                }
            }
        }

        #region Impleentation
        private string  name;
        private long    value;
        private long    maxValue;
        private string  description;
        private JalderiaTaskProgressCounterType type;
        private long        ticks;
        #endregion
    }
}
