/*
 * Holds the task lifecycle as a fixed table that maps a state and a command to the next state.
 * StateTransit looks up one step, IsStateValid checks a flag combination against the known bits,
 * and IsStateReachable walks the table breadth-first from a state. Only states that are keys of
 * the table have outgoing transitions, so Completed, Error, Cancelling|Error and any other
 * combination are end states. Paused is the combined value Executed|Breaked, not a bit of its own.
 */
using System.Collections.Generic;

namespace Jalderia.Common
{
    /// <summary>
    /// Task state transition diagram.
    /// </summary>
    public static class JalderiaTaskStateMachine
    {
        /// <summary>
        /// Executing and Executed share one value, so Running stands for both names.
        /// </summary>
        private const JalderiaTaskState Running = JalderiaTaskState.Executed;
        /// <summary>
        /// Pausing keeps the Executed bit and adds Breaked, so a test of Executed alone still sees
        /// a paused task as running.
        /// </summary>
        private const JalderiaTaskState Paused = JalderiaTaskState.Executed | JalderiaTaskState.Breaked;

        /// <summary>
        /// Every named bit except None and Undefined, used by IsStateValid as a mask.
        /// </summary>
        private const JalderiaTaskState AllStates = JalderiaTaskState.Created | JalderiaTaskState.Queued |
            JalderiaTaskState.Executed | JalderiaTaskState.Breaked | JalderiaTaskState.Cancelling |
            JalderiaTaskState.Completed | JalderiaTaskState.Error | JalderiaTaskState.Rolledback;

        /// <summary>
        /// Keys are exact state values, so a combined state such as Executed|Breaked matches only
        /// its own entry and never the entries of its single bits.
        /// </summary>
        private static readonly Dictionary<JalderiaTaskState, Dictionary<JalderiaTaskCommand, JalderiaTaskState>> transitions =
            new Dictionary<JalderiaTaskState, Dictionary<JalderiaTaskCommand, JalderiaTaskState>>
            {
                { JalderiaTaskState.None, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    { { JalderiaTaskCommand.Install, JalderiaTaskState.Created } } },
                { JalderiaTaskState.Created, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    { { JalderiaTaskCommand.Submit, JalderiaTaskState.Queued } } },
                { JalderiaTaskState.Queued, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    { { JalderiaTaskCommand.Start, JalderiaTaskState.Executed } } },
                { Running, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    {
                        { JalderiaTaskCommand.Complete, JalderiaTaskState.Completed },
                        { JalderiaTaskCommand.Fail, JalderiaTaskState.Error },
                        { JalderiaTaskCommand.Expire, JalderiaTaskState.Error },
                        { JalderiaTaskCommand.Pause, Paused },
                        { JalderiaTaskCommand.Cancel, JalderiaTaskState.Cancelling }
                    } },
                { Paused, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    {
                        { JalderiaTaskCommand.Complete, JalderiaTaskState.Completed },
                        { JalderiaTaskCommand.Fail, JalderiaTaskState.Error },
                        { JalderiaTaskCommand.Expire, JalderiaTaskState.Error },
                        { JalderiaTaskCommand.Continue, Running },
                        { JalderiaTaskCommand.Cancel, JalderiaTaskState.Cancelling }
                    } },
                { JalderiaTaskState.Cancelling, new Dictionary<JalderiaTaskCommand, JalderiaTaskState>
                    {
                        { JalderiaTaskCommand.Complete, JalderiaTaskState.Completed },
                        { JalderiaTaskCommand.Fail, JalderiaTaskState.Cancelling | JalderiaTaskState.Error }
                    } }
            };

        /// <summary>
        /// Calculates the state that a command leads to from the current state.
        /// </summary>
        /// <returns>false if the command has no transition from the current state</returns>
        public static bool StateTransit(JalderiaTaskState state, JalderiaTaskCommand command, out JalderiaTaskState newState)
        {
            Dictionary<JalderiaTaskCommand, JalderiaTaskState> commands;
            // On failure newState keeps the old state only when the state has no entry. When the
            // state has an entry but not the command, TryGetValue resets newState to None.
            // Example: Completed with Start returns false and leaves Completed, while Queued with
            // Pause returns false and gives None.
            newState = state;
            return transitions.TryGetValue(state, out commands) && commands.TryGetValue(command, out newState);
        }

        /// <summary>
        /// Checks that a state is made of known task states.
        /// </summary>
        public static bool IsStateValid(JalderiaTaskState state)
        {
            // Example: Executed|Breaked (0x000C) passes, 0x0100 has a bit outside the mask and
            // fails, and None passes because it has no bits.
            return state != JalderiaTaskState.Undefined && (state & ~AllStates) == 0;
        }

        /// <summary>
        /// Checks whether a task in the state 'from' is or can come into the state 'to'.
        /// </summary>
        public static bool IsStateReachable(JalderiaTaskState from, JalderiaTaskState to)
        {
            // The visited set ends the walk on cycles such as Running to Paused and back.
            var visited = new HashSet<JalderiaTaskState>();
            var pending = new Queue<JalderiaTaskState>();
            pending.Enqueue(from);

            while (pending.Count > 0)
            {
                var state = pending.Dequeue();
                // A state can be queued more than once before it is dequeued; Add returns false on
                // a repeat, so each state is expanded only once.
                if (!visited.Add(state))
                {
                    continue;
                }

                // This tests containment, not equality: every bit of 'to' must be set. The start
                // state is tested first, so from equal to to returns true. Example: from Queued, a
                // target of Breaked is found in Paused after Start and then Pause, and a target of
                // None is true at once.
                if ((state & to) == to)
                {
                    return true;
                }

                Dictionary<JalderiaTaskCommand, JalderiaTaskState> commands;
                // A state with no entry adds nothing, which ends that branch.
                if (transitions.TryGetValue(state, out commands))
                {
                    foreach (var next in commands.Values)
                    {
                        pending.Enqueue(next);
                    }
                }
            }

            // Example: from Completed to Executed gives false, because Completed has no
            // transitions.
            return false;
        }
    }
}
