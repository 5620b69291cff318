/*
 * Declares a public void callback type taking a Guid, a DateTime and an object array.
 */
using System;


namespace Jalderia.Common.Scheduler
{
    public delegate void TimerAction(Guid policyId, DateTime plannedActionStart, object[] parameters);
}
