/*
 * Holds a lock key and a reference count that the lock manager changes through AddRef and Release;
 * Interlocked makes each change atomic and returns the new count.
 */
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents task lock object.
    /// </summary>
    public class JalderiaTaskLockObject
    {
        #region Implementation
        /// <summary>
        /// Starts at zero when the object is constructed.
        /// </summary>
        protected int refCounter;
        protected object key;
        #endregion

        internal JalderiaTaskLockObject(object key)
        {
            this.key = key;
        }

        internal int AddRef()
        {
            return Interlocked.Increment(ref refCounter);
        }

        internal int Release()
        {
            return Interlocked.Decrement(ref refCounter);
        }

        public object Key
        {
            get { return key; }
        }
    }
}
