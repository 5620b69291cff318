/*
 * Holds the process-wide component manager and turns messages into trace lines. FormatMessage puts
 * the local time, the managed thread id and the event type in front of the text. FormatException
 * then appends one name, message and stack trace entry per exception in the InnerException chain.
 * TraceException sends the result to the Trace listeners.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Jalderia.Common
{
    /// <summary>
    /// Process-wide services: the local component manager, message formatting and tracing.
    /// </summary>
    public static class JalderiaInfrastructure
    {
        /// <summary>
        /// The component manager of this computer; the start sets it.
        /// </summary>
        public static IJalderiaComponentManager LocalComponentManager { get; set; }

        public static string FormatMessage(JalderiaEventType type, string message, params object[] parameters)
        {
            // The text is formatted only when parameters are given, so a message with literal
            // braces and no parameters passes through unchanged. For example, ("Done {0}", 5) on
            // thread 7 gives "<time> [7] Info: Done 5".
            if (parameters != null && parameters.Length > 0)
            {
                message = string.Format(message, parameters);
            }

            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, type, message);
        }

        public static string FormatException(Exception e, string message, params object[] parameters)
        {
            var text = new StringBuilder(FormatMessage(JalderiaEventType.Error, message, parameters));
            // Walks from the outermost exception inward. A null e leaves only the header line.
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                text.AppendLine();
                text.AppendFormat("{0}: {1}", inner.GetType().FullName, inner.Message);
                if (inner.StackTrace != null)
                {
                    text.AppendLine();
                    text.Append(inner.StackTrace);
                }
            }

            return text.ToString();
        }

        public static void TraceException(Exception e, string message, params object[] parameters)
        {
            Trace.WriteLine(FormatException(e, message, parameters));
        }
    }
}
