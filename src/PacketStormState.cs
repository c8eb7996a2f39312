/*
 * Tracks one packet storm at a time. Research modifiers configure its length and effects, Begin or
 * BeginLineRetrain starts a countdown, Tick runs it down, and End clears it. Tick stops at zero
 * but never ends the storm itself, so the caller must check RemainingSeconds and call End. The
 * trigger, bonus income and extra session second totals only grow; nothing here resets them.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// 네트워크 폭주 PC 이벤트의 지속 시간(최소 7초)과 누적 통계를 관리하는 게임플레이 상태다.
    /// </summary>
    public sealed class PacketStormState
    {
        private const float DefaultDurationSeconds = 7f;
        /// <summary>
        /// SanitizeDurationSeconds raises durations at or below this value, and NaN, to this value;
        /// for example, 5 becomes 7 while 10 stays 10.
        /// </summary>
        private const float MinimumDurationSeconds = 7f;

        public bool GameplayEnabled { get; private set; }
        public bool IsActive { get; private set; }
        public float RemainingSeconds { get; private set; }
        public float DurationSeconds { get; private set; } = DefaultDurationSeconds;
        public double CustomerIncomeMultiplier { get; private set; } = 1d;
        public BigDouble BonusIncomeEarnedTotal { get; private set; } = BigDouble.Zero;

        public bool FreezeCustomerSessionTimers { get; private set; }
        public float AddSessionSecondsOnEndMultiplier { get; private set; }
        public bool DoubleRemainingSessionOnce { get; private set; }
        public int CompletedUpgradeTier { get; private set; }
        public int TriggeredTotal { get; private set; }
        public float ExtraSessionSecondsGrantedTotal { get; private set; }

        /// <summary>
        /// 라인 조정 폭주 여부.
        /// </summary>
        public bool IsLineRetrain { get; private set; }

        internal void ApplyModifiers(ResearchModifiers modifiers)
        {
            // Null modifiers reset the configuration to its defaults but leave the active
            // countdown, the line retrain flag and the running totals as they are.
            if (modifiers == null)
            {
                GameplayEnabled = false;
                DurationSeconds = DefaultDurationSeconds;
                CustomerIncomeMultiplier = 1d;
                FreezeCustomerSessionTimers = false;
                AddSessionSecondsOnEndMultiplier = 0f;
                DoubleRemainingSessionOnce = false;
                CompletedUpgradeTier = 0;
                return;
            }

            GameplayEnabled = modifiers.PacketStormGameplayEnabled;
            DurationSeconds = SanitizeDurationSeconds(modifiers.PacketStormDurationSeconds);
            // A zero or negative multiplier falls back to 1, so a storm never zeroes or flips
            // customer income.
            CustomerIncomeMultiplier = modifiers.PacketStormCustomerIncomeMultiplier > 0d
                ? modifiers.PacketStormCustomerIncomeMultiplier : 1d;
            FreezeCustomerSessionTimers = modifiers.PacketStormFreezeCustomerSessionTimers;
            AddSessionSecondsOnEndMultiplier = modifiers.PacketStormAddSessionSecondsOnEndMultiplier < 0f
                ? 0f : modifiers.PacketStormAddSessionSecondsOnEndMultiplier;
            DoubleRemainingSessionOnce = modifiers.PacketStormDoubleRemainingSessionOnce;
            CompletedUpgradeTier = modifiers.PacketStormCompletedUpgradeTier < 0
                ? 0 : modifiers.PacketStormCompletedUpgradeTier;
        }

        /// <summary>
        /// Restarts the countdown from the full duration even if a storm is already active, and
        /// counts it as a new trigger.
        /// </summary>
        internal void Begin()
        {
            DurationSeconds = SanitizeDurationSeconds(DurationSeconds);
            RemainingSeconds = DurationSeconds;
            IsActive = true;
            TriggeredTotal++;
        }

        /// <summary>
        /// 라인 조정 폭주 시작. 전달받은 시간(0 이하면 0)으로 카운트다운을 시작하고
        /// IsLineRetrain을 true로 마킹한다.
        /// </summary>
        internal void BeginLineRetrain(float durationSeconds)
        {
            // Uses the given time without the 7-second minimum and leaves DurationSeconds
            // unchanged, so a line retrain can be shorter than a normal storm.
            RemainingSeconds = durationSeconds > 0f ? durationSeconds : 0f;
            IsActive = true;
            IsLineRetrain = true;
            TriggeredTotal++;
        }

        internal void Tick(float deltaTime)
        {
            // Does nothing while inactive or for a non-positive delta. RemainingSeconds clamps at
            // 0 instead of going negative.
            if (!IsActive || deltaTime <= 0f) return;

            RemainingSeconds -= deltaTime;
            if (RemainingSeconds < 0f) RemainingSeconds = 0f;
        }

        internal void End()
        {
            IsActive = false;
            IsLineRetrain = false;
            RemainingSeconds = 0f;
        }

        /// <summary>
        /// Non-positive amounts are ignored, so these totals never decrease.
        /// </summary>
        internal void AddBonusIncome(BigDouble amount)
        {
            if (amount > BigDouble.Zero) BonusIncomeEarnedTotal += amount;
        }

        internal void AddExtraSessionSeconds(float seconds)
        {
            if (seconds > 0f) ExtraSessionSecondsGrantedTotal += seconds;
        }

        private static float SanitizeDurationSeconds(float durationSeconds)
        {
            return durationSeconds > MinimumDurationSeconds
                ? durationSeconds
                : MinimumDurationSeconds;
        }
    }
}
