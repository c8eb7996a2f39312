/*
 * Holds the mutable state of one customer's timed session in a slot: the remaining countdown,
 * money earned, the income counted as qualifying recurring income, a rate snapshot clamped to
 * 0..1, and a seconds accumulator for income ticks. Advance counts time down, AddIncomeTickTime
 * fills the accumulator, ConsumeIncomeTick takes one second from it, and
 * ConsumePendingIncomeTickTime drains what is left. Restore rebuilds a session from saved values
 * and raises negative values to zero. The add and multiply mutators ignore non-positive inputs,
 * but Advance and AddIncomeTickTime apply any value.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class CustomerSessionRuntime
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public float DurationSeconds { get; }
        public float RemainingSeconds { get; private set; }
        public float ImmersionBaseRateSnapshot { get; private set; }
        public BigDouble EarnedThisSession { get; private set; } = BigDouble.Zero;
        public BigDouble QualifyingRecurringIncome { get; private set; } = BigDouble.Zero;
        internal float IncomeTickAccumulatorSeconds { get; private set; }

        public CustomerSessionRuntime(int customerId, int slotIndex, float durationSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            DurationSeconds = durationSeconds;
            RemainingSeconds = durationSeconds;
        }

        internal static CustomerSessionRuntime Restore(
            int customerId,
            int slotIndex,
            float durationSeconds,
            float remainingSeconds,
            BigDouble earnedThisSession,
            float incomeTickAccumulatorSeconds,
            BigDouble qualifyingRecurringIncome,
            float immersionBaseRateSnapshot)
        {
            // Remaining time is clamped first so that duration can then be raised to at least that
            // value, e.g. saved duration 30 with remaining 45 restores as duration 45 and
            // remaining 45.
            float safeRemaining = remainingSeconds < 0f ? 0f : remainingSeconds;
            float safeDuration = durationSeconds < safeRemaining ? safeRemaining : durationSeconds;
            safeDuration = safeDuration < 0f ? 0f : safeDuration;
            // The constructor sets RemainingSeconds to the full duration, and the initializer then
            // overwrites it with the saved remaining time.
            return new CustomerSessionRuntime(customerId, slotIndex, safeDuration)
            {
                RemainingSeconds = safeRemaining,
                EarnedThisSession = earnedThisSession < BigDouble.Zero ? BigDouble.Zero : earnedThisSession,
                IncomeTickAccumulatorSeconds = incomeTickAccumulatorSeconds < 0f ? 0f : incomeTickAccumulatorSeconds,
                QualifyingRecurringIncome = qualifyingRecurringIncome < BigDouble.Zero ? BigDouble.Zero : qualifyingRecurringIncome,
                ImmersionBaseRateSnapshot = Clamp01(immersionBaseRateSnapshot)
            };
        }

        internal void SetImmersionBaseRateSnapshot(float baseRate)
        {
            ImmersionBaseRateSnapshot = Clamp01(baseRate);
        }

        internal void AddQualifyingRecurringIncome(BigDouble amount)
        {
            if (amount > BigDouble.Zero)
            {
                QualifyingRecurringIncome += amount;
            }
        }

        internal void AddIncomeTickTime(float seconds)
        {
            IncomeTickAccumulatorSeconds += seconds;
        }

        internal void AddEarnedIncome(BigDouble amount)
        {
            if (amount > BigDouble.Zero)
            {
                EarnedThisSession += amount;
            }
        }

        internal void ConsumeIncomeTick()
        {
            // Removes exactly one second and keeps any fraction, so an accumulator of 2.4 becomes
            // 1.4.
            IncomeTickAccumulatorSeconds -= 1f;
        }

        internal float ConsumePendingIncomeTickTime()
        {
            // Resets the accumulator to zero and returns its old value, raised to zero if it was
            // negative.
            float pending = IncomeTickAccumulatorSeconds;
            IncomeTickAccumulatorSeconds = 0f;
            return pending < 0f ? 0f : pending;
        }

        internal void Advance(float seconds)
        {
            // No lower bound is applied here, so RemainingSeconds can drop below zero.
            RemainingSeconds -= seconds;
        }

        internal void AddRemainingSeconds(float seconds)
        {
            if (seconds > 0f)
            {
                RemainingSeconds += seconds;
            }
        }

        internal void MultiplyRemainingSeconds(float multiplier)
        {
            // A multiplier of 0.5 halves the time left, while DurationSeconds stays unchanged.
            if (multiplier > 0f)
            {
                RemainingSeconds *= multiplier;
            }
        }

        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }

            return value > 1f ? 1f : value;
        }
    }
}
