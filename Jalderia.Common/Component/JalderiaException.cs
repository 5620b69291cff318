/*
 * Defines a product exception whose message is built from an error id and format parameters. The
 * id travels through binary serialization under the name "ErrorId".
 */
using System;
using System.Runtime.Serialization;

namespace Jalderia.Common
{
    [Serializable]
    public enum JalderiaErrorId
    {
        Unknown = 0,
        PolicyNotFound,
        PolicyDisabled
    }

    /// <summary>
    /// An error of the product; its message comes from an error id and its parameters.
    /// </summary>
    [Serializable]
    public class JalderiaException : Exception
    {
        public JalderiaErrorId ErrorId { get; private set; }

        /// <summary>
        /// This constructor leaves ErrorId at its default, Unknown (0).
        /// </summary>
        public JalderiaException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The format is chosen before the base constructor runs. For example, PolicyNotFound with
        /// "Backup" gives "Policy Backup is not found". Passing no parameter for {0} makes
        /// string.Format throw FormatException. The default format has no placeholder, so any
        /// parameters are ignored.
        /// </summary>
        public JalderiaException(JalderiaErrorId errorId, params object[] parameters)
            : base(string.Format(GetMessageFormat(errorId), parameters))
        {
            ErrorId = errorId;
        }

        protected JalderiaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must read the same key that GetObjectData writes, or deserialization throws.
            ErrorId = (JalderiaErrorId)info.GetInt32("ErrorId");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorId", (int)ErrorId);
        }

        private static string GetMessageFormat(JalderiaErrorId errorId)
        {
            switch (errorId)
            {
                case JalderiaErrorId.PolicyNotFound:
                    return "Policy {0} is not found";
                case JalderiaErrorId.PolicyDisabled:
                    return "Policy {0} is disabled";
                default:
                    return "Error " + errorId;
            }
        }
    }
}
