/*
 * Declares an internal callback type that takes no arguments and returns nothing.
 */
using Jalderia.Common.HelperClasses;

namespace Jalderia.Common.Scheduler
{
    internal delegate void TimeChangedHandler();
}
