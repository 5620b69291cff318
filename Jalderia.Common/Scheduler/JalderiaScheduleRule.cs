using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// A schedule as a policy rule carries it and the XML schedule file holds it: time spans are strings
    /// that TimeSpan.Parse reads. JalderiaScheduleEntry.FromScheduleRule makes an entry of it.
    /// </summary>
    [Serializable]
    public class JalderiaScheduleRule
    {
        public JalderiaSchedulePeriod period;
        public DateTime startTime;
        public DateTime expirationTime;
        /// <summary>
        /// Each array item becomes an element of this name, such as
        /// &lt;times&gt;&lt;time&gt;08:00&lt;/time&gt;&lt;/times&gt;.
        /// </summary>
        [XmlArrayItem("time")]
        public string[] times;
        public int recurEvery;
        /// <summary>
        /// An empty or missing span is read as zero. Any other text must parse as a TimeSpan.
        /// </summary>
        public string repetitiveSpan;
        public string duration;
        [XmlArrayItem("minute")]
        public int[] minutesExcluded;
        [XmlArrayItem("hour")]
        public int[] hoursExcluded;
        [XmlArrayItem("day")]
        public DayOfWeek[] weekDaysExcluded;
        [XmlArrayItem("date")]
        public DateTime[] datesExcluded;
        [XmlArrayItem("month")]
        public int[] monthsExcluded;
        [XmlArrayItem("date")]
        public JalderiaFloatingDate[] calculatedDates;
        public object[][] parameters;
    }

    /// <summary>
    /// A schedule of the XML schedule file: the rule with the id of its policy.
    /// </summary>
    [Serializable]
    public class JalderiaScheduleXmlEntry : JalderiaScheduleRule
    {
        /// <summary>
        /// The policy id is stored as an attribute of the Entry element.
        /// </summary>
        [XmlAttribute]
        public Guid Id;
    }

    /// <summary>
    /// The XML schedule file.
    /// </summary>
    [Serializable]
    [XmlRoot("Schedule")]
    public class JalderiaScheduleXmlConfig
    {
        [XmlArrayItem("Entry")]
        public List<JalderiaScheduleXmlEntry> Entries = new List<JalderiaScheduleXmlEntry>();
    }

    /// <summary>
    /// Reads an XML file with XmlSerializer; a relative path is taken from the application folder.
    /// </summary>
    public class JalderiaScheduleXmlLoader
    {
        private readonly string file;

        public JalderiaScheduleXmlLoader(string file)
        {
            // Path.Combine returns file unchanged when it is already rooted.
            this.file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        public object Load(Type type)
        {
            // The file is read again on each call. A missing file or invalid XML throws, and the
            // caller casts the result to type.
            using (var stream = File.OpenRead(file))
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }
    }

    [Serializable]
    public enum JalderiaWeekOfMonth
    {
        /// <summary>
        /// First is 1, so (int)week - 1 gives the whole weeks to add in GetSpan. Last is handled on
        /// its own.
        /// </summary>
        First = 1,
        Second,
        Third,
        Fourth,
        Last
    }

    /// <summary>
    /// A floating monthly date: the first to fourth, or last, given week day of a month at a time of day.
    /// </summary>
    [Serializable]
    public struct JalderiaFloatingDate : IComparable<JalderiaFloatingDate>
    {
        public JalderiaWeekOfMonth week;
        public DayOfWeek dayOfWeek;
        /// <summary>
        /// XmlSerializer writes no value for a TimeSpan, so the time goes to and from XML through
        /// TimeOfDayText.
        /// </summary>
        [XmlIgnore]
        public TimeSpan timeOfDay;

        [XmlElement("time")]
        public string TimeOfDayText
        {
            get { return timeOfDay.ToString(); }
            set { timeOfDay = TimeSpan.Parse(value); }
        }

        public JalderiaFloatingDate(JalderiaWeekOfMonth week, DayOfWeek dayOfWeek, TimeSpan timeOfDay)
        {
            this.week = week;
            this.dayOfWeek = dayOfWeek;
            this.timeOfDay = timeOfDay;
        }

        /// <summary>
        /// The offset of the date from the 1st 00:00 of a month.
        /// </summary>
        public TimeSpan GetSpan(int year, int month)
        {
            int days = DateTime.DaysInMonth(year, month);
            int day;
            if (week == JalderiaWeekOfMonth.Last)
            {
                var last = new DateTime(year, month, days);
                // Steps back from the last day to the wanted weekday. For example, last Friday
                // when the last day is a Sunday: (7 + 0 - 5) % 7 = 2, so days - 2.
                day = days - ((7 + (int)last.DayOfWeek - (int)dayOfWeek) % 7);
            }
            else
            {
                var first = new DateTime(year, month, 1);
                // For example, third Tuesday in a month that starts on a Thursday: 1 + (7 + 2 - 4)
                // % 7 = 6, plus 14 gives the 20th. First to Fourth always fall on days 1 to 28.
                day = 1 + ((7 + (int)dayOfWeek - (int)first.DayOfWeek) % 7) + 7 * ((int)week - 1);
            }

            // The 1st is offset zero.
            return TimeSpan.FromDays(day - 1) + timeOfDay;
        }

        /// <summary>
        /// Orders by week, then by weekday number (Sunday first), then by time. This is not the
        /// order of the dates within a month.
        /// </summary>
        public int CompareTo(JalderiaFloatingDate other)
        {
            int result = week.CompareTo(other.week);
            if (result == 0)
            {
                result = dayOfWeek.CompareTo(other.dayOfWeek);
            }

            return result != 0 ? result : timeOfDay.CompareTo(other.timeOfDay);
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", week, dayOfWeek, timeOfDay);
        }
    }
}
