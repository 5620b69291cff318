/*
 * Signals a schedule entry that cannot be used. The protected constructor rebuilds the exception
 * when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Jalderia.Common.Scheduler
{
    [Serializable]
    public class InvalidScheduleEntryException : ApplicationException
    {
        public InvalidScheduleEntryException(string message)
            : base(message)
        {
        }

        protected InvalidScheduleEntryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
