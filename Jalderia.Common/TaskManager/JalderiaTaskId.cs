using System;

namespace Jalderia.Common
{
    /// <summary>
    /// Identifies a task: the policy it runs for, the computer it runs on and the component that runs it.
    /// An empty computer id stands for the group task of the policy.
    /// </summary>
    [Serializable]
    public struct JalderiaTaskId
    {
        public Guid policyId;
        public Guid computerId;
        public JalderiaComponentFlag componentFlag;

        /// <summary>
        /// Group id of a policy: the computer id is empty and the component is None.
        /// </summary>
        public JalderiaTaskId(Guid policyId)
            : this(policyId, Guid.Empty, JalderiaComponentFlag.None)
        {
        }

        public JalderiaTaskId(Guid policyId, Guid computerId, JalderiaComponentFlag componentFlag)
        {
            this.policyId = policyId;
            this.computerId = computerId;
            this.componentFlag = componentFlag;
        }

        /// <summary>
        /// All three fields must match. The same policy on two computers, or for two components,
        /// gives two different ids.
        /// </summary>
        public static bool operator ==(JalderiaTaskId left, JalderiaTaskId right)
        {
            return left.policyId == right.policyId && left.computerId == right.computerId && left.componentFlag == right.componentFlag;
        }

        public static bool operator !=(JalderiaTaskId left, JalderiaTaskId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is JalderiaTaskId && this == (JalderiaTaskId)obj;
        }

        public override int GetHashCode()
        {
            // Must agree with ==, because the task journal uses the id as a dictionary key.
            return policyId.GetHashCode() ^ computerId.GetHashCode() ^ componentFlag.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}/{1}/{2}", policyId, computerId, componentFlag);
        }
    }
}
