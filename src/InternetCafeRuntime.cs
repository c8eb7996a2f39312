/*
 * Keeps one game session's state and announces changes to it through an event dispatcher. Each
 * action checks its preconditions, updates the state, publishes a matching event and returns
 * success. A rejected action goes through Warn, which publishes a RuntimeWarning and returns a
 * failure with the same reason and message. StartGame succeeds once per instance, because
 * HasStarted is never reset.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class InternetCafeRuntime
    {
        public GameRuntimeState State { get; }
        public RuntimeEventDispatcher Events { get; }
        public bool HasStarted { get; private set; }

        /// <summary>
        /// Builds a fresh session state and a new dispatcher, so listeners must subscribe on this
        /// instance's Events.
        /// </summary>
        public InternetCafeRuntime()
            : this(GameRuntimeState.CreateNewSession(), new RuntimeEventDispatcher())
        {
        }

        public InternetCafeRuntime(GameRuntimeState state, RuntimeEventDispatcher events)
        {
            State = state ?? throw new ArgumentNullException(nameof(state));
            Events = events ?? throw new ArgumentNullException(nameof(events));
        }

        public RuntimeActionResult StartGame()
        {
            if (HasStarted)
            {
                return Warn(
                    RuntimeFailureReason.RuntimeAlreadyStarted,
                    "Runtime has already started.");
            }

            HasStarted = true;
            Events.Publish(new GameStarted(
                State.CafeName,
                State.CafeStatus,
                State.PhysicalPcSlotCount,
                State.NetworkCapacity,
                State.CurrentDate,
                State.CurrentTime));

            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult SetCafeStatus(CafeStatus cafeStatus)
        {
            // Bankruptcy is checked first, so a bankrupt cafe gets BankruptcyLocked even when the
            // requested status is its current one.
            if (State.IsBankrupt)
            {
                return Warn(
                    RuntimeFailureReason.BankruptcyLocked,
                    "Cafe status cannot change while bankruptcy is active.");
            }

            if (State.CafeStatus == cafeStatus)
            {
                // For example, requesting Open while already open gives CafeAlreadyOpen; every
                // other repeated value maps to CafeAlreadyClosed.
                var reason = cafeStatus == CafeStatus.Open
                    ? RuntimeFailureReason.CafeAlreadyOpen
                    : RuntimeFailureReason.CafeAlreadyClosed;

                return Warn(reason, "Cafe is already in the requested status.");
            }

            // Captured before SetCafeStatus overwrites it, so the event carries both the old and
            // the new status.
            var previousStatus = State.CafeStatus;
            State.SetCafeStatus(cafeStatus);
            Events.Publish(new CafeStatusChanged(previousStatus, cafeStatus));

            return RuntimeActionResult.Success();
        }

        // Compatibility hook for the old placeholder calendar flow.
        public RuntimeActionResult AdvanceGameTimePlaceholder(RuntimeGameDate newDate)
        {
            var previousDate = State.CurrentDate;
            State.SetCurrentDate(newDate);
            Events.Publish(new GameTimeAdvanced(previousDate, newDate));

            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult AdvanceGameTime(RuntimeGameTime newTime, int advancedGameMinutes)
        {
            // Neither newTime nor advancedGameMinutes is checked, so negative or backward values
            // reach the state and the event unchanged.
            var previousTime = State.CurrentTime;
            State.SetCurrentTime(newTime);
            Events.Publish(new GameTimeAdvanced(previousTime, newTime, advancedGameMinutes));

            return RuntimeActionResult.Success();
        }

        private RuntimeActionResult Warn(RuntimeFailureReason reason, string message)
        {
            Events.Publish(new RuntimeWarning(reason, message));
            return RuntimeActionResult.Failure(reason, message);
        }
    }
}
