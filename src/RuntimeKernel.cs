/*
 * Per-customer countdown timers for arriving and departing, plus the event payloads published as
 * customers are scheduled, arrive, sit, earn, repeat and leave. A timer is built with non-negative
 * durations, restored from saved values through Restore, and counted down by internal Advance
 * calls. Remaining time starts equal to the duration. Display names come from
 * CafeLogSpeakerAssignmentService.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Arrival timer for one customer bound to a slot. PlannedSessionDurationSeconds is kept apart
    /// from the arrival countdown, and both are clamped to zero from below.
    /// </summary>
    public sealed class CustomerArrivalRuntime
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float PlannedSessionDurationSeconds { get; }
        public float DurationSeconds { get; }
        public float RemainingSeconds { get; private set; }

        public CustomerArrivalRuntime(int customerId, int slotIndex, float plannedSessionDurationSeconds, float durationSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            PlannedSessionDurationSeconds = plannedSessionDurationSeconds < 0f ? 0f : plannedSessionDurationSeconds;
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            RemainingSeconds = DurationSeconds;
        }

        /// <summary>
        /// A negative saved remaining time becomes 0, and the duration is raised to at least the
        /// remaining time. For example, duration 5 with remaining 8 restores as 8 and 8. The
        /// initializer then replaces the remaining time the constructor had set to the full
        /// duration.
        /// </summary>
        internal static CustomerArrivalRuntime Restore(int customerId, int slotIndex, float plannedSessionDurationSeconds, float durationSeconds, float remainingSeconds)
        {
            float restoredRemaining = remainingSeconds < 0f ? 0f : remainingSeconds;
            float restoredDuration = durationSeconds < restoredRemaining ? restoredRemaining : durationSeconds;
            return new CustomerArrivalRuntime(customerId, slotIndex, plannedSessionDurationSeconds, restoredDuration)
            {
                RemainingSeconds = restoredRemaining
            };
        }

        /// <summary>
        /// Has no lower bound, so RemainingSeconds can go negative. For example, 0.5 seconds
        /// advanced by 0.75 leaves -0.25.
        /// </summary>
        internal void Advance(float seconds)
        {
            RemainingSeconds -= seconds;
        }
    }

    public sealed class CustomerDepartureRuntime
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float DurationSeconds { get; }
        public float RemainingSeconds { get; private set; }

        public CustomerDepartureRuntime(int customerId, int slotIndex, float durationSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            DurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            RemainingSeconds = DurationSeconds;
        }

        /// <summary>
        /// Same restore rules as the arrival timer: the remaining time is clamped to zero or more,
        /// and the duration is raised to cover it, so remaining never exceeds duration.
        /// </summary>
        internal static CustomerDepartureRuntime Restore(int customerId, int slotIndex, float durationSeconds, float remainingSeconds)
        {
            float restoredRemaining = remainingSeconds < 0f ? 0f : remainingSeconds;
            float restoredDuration = durationSeconds < restoredRemaining ? restoredRemaining : durationSeconds;
            return new CustomerDepartureRuntime(customerId, slotIndex, restoredDuration)
            {
                RemainingSeconds = restoredRemaining
            };
        }

        /// <summary>
        /// Subtracts without clamping, like the arrival timer, so the remaining time may drop below
        /// zero.
        /// </summary>
        internal void Advance(float seconds)
        {
            RemainingSeconds -= seconds;
        }
    }

    public static class CustomerDisplayNames
    {
        /// <summary>
        /// Passes both arguments to CafeLogSpeakerAssignmentService, so that service alone decides
        /// customer names.
        /// </summary>
        public static string GetDisplayName(int customerId, string cafeName)
        {
            return CafeLogSpeakerAssignmentService.GetCustomerDisplayName(customerId, cafeName);
        }
    }

    public readonly struct CustomerSpawnScheduled
    {
        public float SecondsUntilAttempt { get; }
        public bool IsFirstCustomerAfterOpen { get; }

        public CustomerSpawnScheduled(float secondsUntilAttempt, bool isFirstCustomerAfterOpen)
        {
            SecondsUntilAttempt = secondsUntilAttempt;
            IsFirstCustomerAfterOpen = isFirstCustomerAfterOpen;
        }
    }

    public readonly struct CustomerSeated
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float DurationSeconds { get; }

        public CustomerSeated(int customerId, int slotIndex, float durationSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            DurationSeconds = durationSeconds;
        }
    }

    public readonly struct CustomerArriving
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float ArrivalSeconds { get; }

        public CustomerArriving(int customerId, int slotIndex, float arrivalSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            ArrivalSeconds = arrivalSeconds;
        }
    }

    public readonly struct CustomerIncomeEarned
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public Numbers.BigDouble Amount { get; }
        public Numbers.BigDouble TotalCustomerIncome { get; }
        public Numbers.BigDouble PcTotalCustomerRevenue { get; }

        /// <summary>
        /// Amount is this single payment. The two totals are running figures that the publisher
        /// supplies as they stand after the payment.
        /// </summary>
        public CustomerIncomeEarned(int customerId, int slotIndex, Numbers.BigDouble amount, Numbers.BigDouble totalCustomerIncome, Numbers.BigDouble pcTotalCustomerRevenue)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            Amount = amount;
            TotalCustomerIncome = totalCustomerIncome;
            PcTotalCustomerRevenue = pcTotalCustomerRevenue;
        }
    }

    public readonly struct CustomerTipEarned
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public Numbers.BigDouble Amount { get; }
        public Numbers.BigDouble TotalCustomerIncome { get; }
        public Numbers.BigDouble PcTotalCustomerRevenue { get; }

        /// <summary>
        /// Same shape as CustomerIncomeEarned. Amount is the tip alone, and the totals are the
        /// publisher's running figures.
        /// </summary>
        public CustomerTipEarned(int customerId, int slotIndex, Numbers.BigDouble amount, Numbers.BigDouble totalCustomerIncome, Numbers.BigDouble pcTotalCustomerRevenue)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            Amount = amount;
            TotalCustomerIncome = totalCustomerIncome;
            PcTotalCustomerRevenue = pcTotalCustomerRevenue;
        }
    }

    public readonly struct CustomerLeft
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }

        public CustomerLeft(int customerId, int slotIndex)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
        }
    }

    public readonly struct CustomerSessionRepeated
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }

        public CustomerSessionRepeated(int customerId, int slotIndex)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
        }
    }

    public readonly struct CustomerDeparting
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float DepartureSeconds { get; }

        public CustomerDeparting(int customerId, int slotIndex, float departureSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            DepartureSeconds = departureSeconds;
        }
    }
}
