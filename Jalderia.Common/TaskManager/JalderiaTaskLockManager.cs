/*
 * Hands out one shared JalderiaTaskLockObject per key with reference counting: Register creates or
 * reuses the object and adds a reference, and Unregister drops one and forgets the key when the
 * count reaches zero. Both run under the hashtable's SyncRoot, so the lookup and the count change
 * happen together. Register and Unregister calls must be paired for each key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Provides functionality for task colocation.
    /// </summary>
    public class JalderiaTaskLockManager
    {
        /// <summary>
        /// Maps each key to its lock object using the key's Equals and GetHashCode.
        /// </summary>
        protected Hashtable lockObjects;

        #region Init
        internal JalderiaTaskLockManager()
        {
            lockObjects = new Hashtable();
        }
        #endregion

        /// <summary>
        /// Registers lock ofject.
        /// </summary>
        /// <param name="key">Lock key</param>
        /// <returns>Lock object</returns>
        public JalderiaTaskLockObject Register(object key)
        {
            JalderiaTaskLockObject lockObject;

            lock (lockObjects.SyncRoot)
            {
                if (lockObjects.Contains(key))
                {
                    lockObject = (JalderiaTaskLockObject)lockObjects[key];
                    lockObject.AddRef();
                }
                else
                {
                    // A new object starts with a count of zero, so AddRef brings it to one.
                    lockObject = new JalderiaTaskLockObject(key);
                    lockObjects.Add(key, lockObject);
                    lockObject.AddRef();
                }
            }

            return lockObject;
        }

        /// <summary>
        /// Unregisters lock object.
        /// </summary>
        /// <param name="key">Lock key.</param>
        public void Unregister(object key)
        {
            lock (lockObjects.SyncRoot)
            {
                if (lockObjects.Contains(key))
                {
                    JalderiaTaskLockObject lockObject = (JalderiaTaskLockObject)lockObjects[key];
                    // Release returns the count after decrementing; for example, two Register
                    // calls and then one Unregister leave 1 and keep the entry, and a second
                    // Unregister brings it to 0 and removes it.
                    int refCounter = lockObject.Release();
                    if (refCounter == 0)
                    {
                        lockObjects.Remove(key);
                    }
                }
                else
                {
                    // Unregistering a key with no entry, whether never registered or already
                    // released to zero, throws ArgumentException.
                    string message = String.Format("Unregistration failed. Key '{0}' is invalid.", key.ToString());
                    throw new ArgumentException(message);
                }
            }
        }
    }
}
