using System;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// Schedule periods; each has two names.
    /// </summary>
    [Serializable]
    public enum JalderiaSchedulePeriod
    {
        /// <summary>Undefined periodic: times are offsets from the start, the cycle starts again after the last</summary>
        None = 0,
        /// <summary>
        /// An alias shares its member's value, so both names parse to the same member and a switch
        /// can list only one of them.
        /// </summary>
        Once = None,
        Minutely = 1,
        EveryMinute = Minutely,
        Hourly = 2,
        EveryHour = Hourly,
        Daily = 3,
        EveryDay = Daily,
        Weekly = 4,
        EveryWeek = Weekly,
        Monthly = 5,
        EveryMonth = Monthly,
        /// <summary>Runs once at the start time</summary>
        Single = 6,
        OnceAtSetTime = Single
    }
}
