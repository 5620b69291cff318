/*
 * Keeps every logged event in an in-memory list and answers queries over it. Both LogEvent
 * overloads fill in the missing half of target and policy (names from ids, or ids from names)
 * through the directory when one is loaded, then hand off to Log. Log stamps the source computer
 * and UTC time, stores the event under the list lock and notifies Logged subscribers. EnumEvents
 * copies the list under the same lock, then filters and orders the copy, using GetField to pick a
 * value and Compare to compare it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalderia.Common
{
    /// <summary>
    /// The event journal of this process: logs the events of the components, raises Logged for each,
    /// and gives them out by filters and order.
    /// </summary>
    public class JalderiaEventJournal : JalderiaComponent, IJalderiaEventLogger, IJalderiaEventManager
    {
        /// <summary>
        /// Only ever appended to; every read and write locks on the list itself.
        /// </summary>
        private readonly List<JalderiaEventInfo> events = new List<JalderiaEventInfo>();

        public JalderiaEventJournal(IJalderiaComponentManager componentManager)
            : base(componentManager)
        {
        }

        public override JalderiaComponentFlag ComponentFlag
        {
            get { return JalderiaComponentFlag.EventJournal; }
        }

        public event JalderiaEventHandler Logged;

        public void LogEvent(JalderiaComponentFlag component, string targetName, string policyName, JalderiaEventSeverity severity,
            JalderiaEventType type, Hashtable data, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters)
        {
            var directory = ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var target = new JalderiaComputerInfo { machineName = targetName };
            var policy = new JalderiaPolicyInfo { name = policyName };
            if (directory != null)
            {
                // Names match exactly, with case; with no match FirstOrDefault yields the default
                // struct, so the logged id stays empty while the caller's own name is still
                // logged.
                target = ((IJalderiaDirectoryManager)directory).EnumComputers().FirstOrDefault(x => x.machineName == targetName);
                policy = ((IJalderiaPolicyManager)directory).EnumPolicies().FirstOrDefault(x => x.name == policyName);
            }

            Log(component, target.id, targetName, policy.id, policyName, severity, type, data, attachmentFiles, eventId, parameters);
        }

        public void LogEvent(JalderiaComponentFlag component, Guid targetId, Guid policyId, JalderiaEventSeverity severity,
            JalderiaEventType type, Hashtable data, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters)
        {
            var directory = ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            var target = new JalderiaComputerInfo { id = targetId };
            var policy = new JalderiaPolicyInfo { id = policyId };
            if (directory != null)
            {
                ((IJalderiaDirectoryManager)directory).GetComputer(ref target);
                ((IJalderiaPolicyManager)directory).GetPolicy(ref policy);
            }

            // The lookups' results are ignored, so an id the directory lacks is logged with a null
            // name.
            Log(component, targetId, target.machineName, policyId, policy.name, severity, type, data, attachmentFiles, eventId, parameters);
        }

        private void Log(JalderiaComponentFlag component, Guid targetId, string targetName, Guid policyId, string policyName,
            JalderiaEventSeverity severity, JalderiaEventType type, Hashtable data, string[] attachmentFiles, JalderiaEventId eventId, object[] parameters)
        {
            // Without a directory or a local match, the source stays empty: an empty id and a null
            // machine name.
            var source = new JalderiaComputerInfo();
            var directory = (IJalderiaDirectoryManager)ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
            if (directory != null)
            {
                directory.GetLocalComputer(out source);
            }

            // The time stamp is stored in UTC; TimeStamp filters should use UTC values, because
            // DateTime comparison ignores Kind.
            var eventInfo = new JalderiaEventInfo
            {
                eventId = (int)eventId,
                timeStamp = DateTime.UtcNow,
                severity = severity,
                type = type,
                component = component,
                sourceId = source.id,
                sourceComputer = source.machineName,
                targetId = targetId,
                targetName = targetName,
                policyId = policyId,
                policyName = policyName,
                parameters = parameters,
                data = data,
                attachmentFiles = attachmentFiles
            };

            lock (events)
            {
                events.Add(eventInfo);
            }

            // Handlers run on the logging thread, outside the list lock, from a single copy of the
            // delegate taken here.
            var logged = Logged;
            if (logged != null)
            {
                // Handlers are invoked one by one, so a throwing handler is traced and the rest
                // still receive the event.
                foreach (JalderiaEventHandler handler in logged.GetInvocationList())
                {
                    try
                    {
                        handler(eventInfo);
                    }
                    catch (Exception e)
                    {
                        TraceException(e, "event handler failed on event {0}", eventId);
                    }
                }
            }
        }

        public IList<JalderiaEventInfo> EnumEvents(JalderiaEventField[] fields, JalderiaSearchFilter<JalderiaEventField>[] filters,
            JalderiaSearchOrder<JalderiaEventField>[] order)
        {
            IEnumerable<JalderiaEventInfo> found;
            lock (events)
            {
                // A snapshot, so the lazy filters below run without holding the lock and cannot
                // see later events.
                found = events.ToArray();
            }

            foreach (var filter in filters ?? new JalderiaSearchFilter<JalderiaEventField>[0])
            {
                var condition = filter;
                // Each filter adds another Where, so all filters must match; a null filter array
                // means no filtering.
                found = found.Where(e => Matches(GetField(e, condition.field), condition));
            }

            IOrderedEnumerable<JalderiaEventInfo> ordered = null;
            foreach (var item in order ?? new JalderiaSearchOrder<JalderiaEventField>[0])
            {
                var field = item.field;
                Func<JalderiaEventInfo, object> key = e => GetField(e, field);
                var comparer = Comparer<object>.Create(Compare);
                // The first order item starts the sort and later ones break ties; for example,
                // Severity descending then TimeStamp ascending lists the most severe events first,
                // and the oldest first within each severity.
                ordered = ordered == null
                    ? (item.ascendant ? found.OrderBy(key, comparer) : found.OrderByDescending(key, comparer))
                    : (item.ascendant ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer));
            }

            // The query runs here on the snapshot; without order items the events keep the order
            // in which they were logged.
            return (ordered ?? found).ToList();
        }

        private static object GetField(JalderiaEventInfo e, JalderiaEventField field)
        {
            switch (field)
            {
                // Numeric fields become long so that Compare treats them as numbers; any field not
                // listed yields the event's data table.
                case JalderiaEventField.Id: return (long)e.eventId;
                case JalderiaEventField.TimeStamp: return e.timeStamp;
                case JalderiaEventField.Severity: return (long)e.severity;
                case JalderiaEventField.Type: return (long)e.type;
                case JalderiaEventField.SourceComputer: return e.sourceComputer;
                default: return e.data;
            }
        }

        private static bool Matches(object value, JalderiaSearchFilter<JalderiaEventField> filter)
        {
            switch (filter.filterOperator)
            {
                // Equal and Greater use only the first value, and a filter with an empty values
                // array throws here.
                case JalderiaSearchFilterOperator.Equal: return Compare(value, filter.values[0]) == 0;
                case JalderiaSearchFilterOperator.EqualAny: return filter.values.Any(x => Compare(value, x) == 0);
                case JalderiaSearchFilterOperator.Greater: return Compare(value, filter.values[0]) > 0;
                // Other operators throw NotSupportedException when the query runs.
                default: throw new NotSupportedException(filter.filterOperator.ToString());
            }
        }

        // ids, severities and types are compared as numbers, computer names without case
        private static int Compare(object value, object other)
        {
            // Filter values may be any integer type: Convert.ToInt64 turns an int 3 into 3L before
            // comparing it with a long severity.
            if (value is long)
            {
                return ((long)value).CompareTo(Convert.ToInt64(other));
            }

            if (value is string || value == null)
            {
                // A non-string other becomes null, and string.Compare puts null before any string,
                // so null names sort first.
                return string.Compare((string)value, other as string, StringComparison.OrdinalIgnoreCase);
            }

            // DateTime values such as TimeStamp reach here and use their default ordering.
            return Comparer.Default.Compare(value, other);
        }
    }
}
