using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Represents task lock object.
    /// </summary>
    public class JalderiaTaskLockObject
    {
        #region Implementation
        protected int refCounter;
        protected object key;
        #endregion

        internal JalderiaTaskLockObject(object key)
        {
            this.key = key;
        }

        internal int AddRef()
        {
            Interlocked.Increment(ref refCounter);
            return refCounter;
        }

        internal int Release()
        {
            Interlocked.Decrement(ref refCounter);
            return refCounter;
        }

        public object Key
        {
            get { return key; }
        }
    }
}
