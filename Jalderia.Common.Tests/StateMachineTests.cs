/*
 * Checks the task state machine as a function of state and command alone. Allowed transitions give
 * the expected new state, and disallowed ones return false. States are valid only when built from
 * known flags, and reachability follows the commands. Paused is the combined value that Pause
 * produces and Continue leaves.
 */
using Xunit;

namespace Jalderia.Common.Tests
{
    public class StateMachineTests
    {
        /// <summary>
        /// Pausing adds Breaked to Executed instead of replacing it, so the paused state is a
        /// combination of flags.
        /// </summary>
        private const JalderiaTaskState Paused = JalderiaTaskState.Executed | JalderiaTaskState.Breaked;

        /// <summary>
        /// Cancel from Executed or Paused leads to Cancelling. Fail while cancelling keeps
        /// Cancelling and adds Error, whereas Complete while cancelling ends in plain Completed.
        /// </summary>
        [Theory]
        [InlineData(JalderiaTaskState.None, JalderiaTaskCommand.Install, JalderiaTaskState.Created)]
        [InlineData(JalderiaTaskState.Created, JalderiaTaskCommand.Submit, JalderiaTaskState.Queued)]
        [InlineData(JalderiaTaskState.Queued, JalderiaTaskCommand.Start, JalderiaTaskState.Executed)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Complete, JalderiaTaskState.Completed)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Fail, JalderiaTaskState.Error)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Expire, JalderiaTaskState.Error)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Pause, Paused)]
        [InlineData(Paused, JalderiaTaskCommand.Continue, JalderiaTaskState.Executed)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Cancel, JalderiaTaskState.Cancelling)]
        [InlineData(Paused, JalderiaTaskCommand.Cancel, JalderiaTaskState.Cancelling)]
        [InlineData(JalderiaTaskState.Cancelling, JalderiaTaskCommand.Fail, JalderiaTaskState.Cancelling | JalderiaTaskState.Error)]
        [InlineData(JalderiaTaskState.Cancelling, JalderiaTaskCommand.Complete, JalderiaTaskState.Completed)]
        public void CommandLeadsToItsState(JalderiaTaskState state, JalderiaTaskCommand command, JalderiaTaskState expected)
        {
            JalderiaTaskState newState;
            Assert.True(JalderiaTaskStateMachine.StateTransit(state, command, out newState));
            Assert.Equal(expected, newState);
        }

        /// <summary>
        /// Cancel of a task that is only Queued, Continue of a task that is not paused, and Start
        /// of a completed task have no transition.
        /// </summary>
        [Theory]
        [InlineData(JalderiaTaskState.Queued, JalderiaTaskCommand.Cancel)]
        [InlineData(JalderiaTaskState.Executed, JalderiaTaskCommand.Continue)]
        [InlineData(JalderiaTaskState.Completed, JalderiaTaskCommand.Start)]
        public void CommandWithoutTransitionIsRefused(JalderiaTaskState state, JalderiaTaskCommand command)
        {
            JalderiaTaskState newState;
            Assert.False(JalderiaTaskStateMachine.StateTransit(state, command, out newState));
        }

        [Fact]
        public void ValidStatesAreMadeOfKnownStates()
        {
            Assert.True(JalderiaTaskStateMachine.IsStateValid(JalderiaTaskState.Cancelling | JalderiaTaskState.Error));
            // Undefined and the unknown bit 0x4000 are both invalid, while the Cancelling|Error
            // combination that transitions produce is valid.
            Assert.False(JalderiaTaskStateMachine.IsStateValid(JalderiaTaskState.Undefined));
            Assert.False(JalderiaTaskStateMachine.IsStateValid((JalderiaTaskState)0x4000));
        }

        [Fact]
        public void ReachableStatesFollowTheCommands()
        {
            Assert.True(JalderiaTaskStateMachine.IsStateReachable(JalderiaTaskState.Created, JalderiaTaskState.Completed));
            // Breaked counts as reachable from Paused, whose value already includes it.
            Assert.True(JalderiaTaskStateMachine.IsStateReachable(Paused, JalderiaTaskState.Breaked));
            Assert.True(JalderiaTaskStateMachine.IsStateReachable(JalderiaTaskState.Queued, JalderiaTaskState.Cancelling | JalderiaTaskState.Error));
            Assert.False(JalderiaTaskStateMachine.IsStateReachable(JalderiaTaskState.Completed, JalderiaTaskState.Executed));
            // Nothing leads out of Completed back to Executed, and Rolledback is not reachable
            // from Created.
            Assert.False(JalderiaTaskStateMachine.IsStateReachable(JalderiaTaskState.Created, JalderiaTaskState.Rolledback));
        }
    }
}
