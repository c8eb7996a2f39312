/*
 * Holds a point-in-time copy of runtime values for debug logging, filled in through internal
 * setters. It covers cafe identity and status, wallet totals, game time, slot and network counts,
 * customer and income metrics, nearest-action cost and timing, research state, and packet storm
 * event data. ToLogString turns the values into one multi-line report, using FormatGameTime for
 * the clock and FormatSeconds for durations. FormatSeconds turns negative or infinite durations
 * into markers instead of numbers.
 */
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class CoreRuntimeDebugSnapshot
    {
        public string CafeName { get; internal set; }
        public CafeStatus CafeStatus { get; internal set; }
        public BigDouble CurrentMoney { get; internal set; }
        public BigDouble TotalEarned { get; internal set; }
        public BigDouble TotalSpent { get; internal set; }
        public RuntimeGameTime GameTime { get; internal set; }
        public int PhysicalSlotCount { get; internal set; }
        public int NetworkCapacity { get; internal set; }
        public int AvailableSlotCount { get; internal set; }
        public int ActivePcCount { get; internal set; }
        public int ActiveCustomerCount { get; internal set; }
        public int BlockedCustomerAttempts { get; internal set; }
        public BigDouble TotalManualIncome { get; internal set; }
        public BigDouble TotalCustomerIncome { get; internal set; }
        public BigDouble StarterPcMinuteRevenue { get; internal set; }
        public BigDouble AveragePcMinuteRevenue { get; internal set; }
        public BigDouble BestPcMinuteRevenue { get; internal set; }
        public float BestPcRevenueToStarterRatio { get; internal set; }
        public BigDouble ManualIncomeLast5s { get; internal set; }
        public BigDouble CustomerIncomeLast5s { get; internal set; }
        public float ManualPassiveIncomeRatio { get; internal set; }
        public BigDouble ActiveIncomePerSecond { get; internal set; }
        public BigDouble PassiveIncomePerSecond { get; internal set; }
        public string NearestMeaningfulActionName { get; internal set; }
        public BigDouble NearestMeaningfulActionCost { get; internal set; }
        /// <summary>
        /// Both TTNMA values print through FormatSeconds, so a negative value shows as "(none)" and
        /// positive infinity as "inf".
        /// </summary>
        public float NearestMeaningfulActionActiveTTNMA { get; internal set; }
        public float NearestMeaningfulActionPassiveTTNMA { get; internal set; }
        public bool IsResearchPanelRevealed { get; internal set; }
        public int ResearcherCount { get; internal set; }
        public string ActiveResearchId { get; internal set; }
        public ResearchProgressSnapshot ActiveResearchProgress { get; internal set; }
        /// <summary>
        /// May be null or empty; ToLogString prints "(none)" in both cases rather than an empty
        /// list.
        /// </summary>
        public IReadOnlyList<string> CompletedResearchIds { get; internal set; }

        public bool PacketStormGameplayEnabled { get; internal set; }
        public bool PacketStormIsActive { get; internal set; }
        public float PacketStormRemainingSeconds { get; internal set; }
        public float PacketStormDurationSeconds { get; internal set; }
        /// <summary>
        /// Defaults to 1.0, so a snapshot whose storm fields are never set reports a neutral
        /// multiplier. The "0.##" format prints that as "x1", and 1.5 as "x1.5".
        /// </summary>
        public double PacketStormCustomerIncomeMultiplier { get; internal set; } = 1.0;
        public bool PacketStormFreezeCustomerTimers { get; internal set; }
        public float PacketStormAddSessionSecondsOnEndMultiplier { get; internal set; }
        public bool PacketStormDoubleRemainingSessionOnce { get; internal set; }
        public int PacketStormTriggeredTotal { get; internal set; }
        public BigDouble PacketStormBonusIncomeEarnedTotal { get; internal set; }
        public int PacketStormAffectedCustomersThisEvent { get; internal set; }
        public float PacketStormExtraSessionSecondsGrantedTotal { get; internal set; }
        public float PacketStormBonusIncomeCustomerIncomeRatio { get; internal set; }

        /// <summary>
        /// Produces twelve newline-separated lines with no trailing newline. Money totals use
        /// FormatMoney, rate values use FormatMoneyPerSecond, and the action cost uses
        /// FormatMoneyCost. Ratios use invariant-culture "0.00", so 0.5 always prints "0.50". Blank
        /// action names and research ids print as "(none)".
        /// </summary>
        public string ToLogString()
        {
            string completedResearchList = CompletedResearchIds == null || CompletedResearchIds.Count == 0
                ? "(none)"
                : string.Join(", ", CompletedResearchIds);

            return
                $"InternetCafeIdle Snapshot\n" +
                $"Cafe: {CafeName} ({CafeStatus})\n" +
                $"Money: {BigDoubleFormatter.FormatMoney(CurrentMoney)} | Earned: {BigDoubleFormatter.FormatMoney(TotalEarned)} | Spent: {BigDoubleFormatter.FormatMoney(TotalSpent)}\n" +
                $"Time: {FormatGameTime()}\n" +
                $"Slots: {AvailableSlotCount}/{PhysicalSlotCount} available | Network: {NetworkCapacity} | Active PCs: {ActivePcCount}\n" +
                $"Customers: active {ActiveCustomerCount} | blocked {BlockedCustomerAttempts} | income {BigDoubleFormatter.FormatMoney(TotalCustomerIncome)}\n" +
                $"Manual income: {BigDoubleFormatter.FormatMoney(TotalManualIncome)}\n" +
                $"Balance metrics: starterPcMinuteRevenue {BigDoubleFormatter.FormatMoneyPerSecond(StarterPcMinuteRevenue)} | averagePcMinuteRevenue {BigDoubleFormatter.FormatMoneyPerSecond(AveragePcMinuteRevenue)} | bestPcMinuteRevenue {BigDoubleFormatter.FormatMoneyPerSecond(BestPcMinuteRevenue)} | bestPcRevenueToStarterRatio {BestPcRevenueToStarterRatio.ToString("0.00", CultureInfo.InvariantCulture)}\n" +
                $"Income window: manualIncomeLast5s {BigDoubleFormatter.FormatMoney(ManualIncomeLast5s)} | customerIncomeLast5s {BigDoubleFormatter.FormatMoney(CustomerIncomeLast5s)} | manualPassiveIncomeRatio {ManualPassiveIncomeRatio.ToString("0.00", CultureInfo.InvariantCulture)} | activeIncomePerSecond {BigDoubleFormatter.FormatMoneyPerSecond(ActiveIncomePerSecond)} | passiveIncomePerSecond {BigDoubleFormatter.FormatMoneyPerSecond(PassiveIncomePerSecond)}\n" +
                $"TTNMA: nearestMeaningfulActionName {(string.IsNullOrWhiteSpace(NearestMeaningfulActionName) ? "(none)" : NearestMeaningfulActionName)} | nearestMeaningfulActionCost {BigDoubleFormatter.FormatMoneyCost(NearestMeaningfulActionCost)} | nearestMeaningfulActionActiveTTNMA {FormatSeconds(NearestMeaningfulActionActiveTTNMA)} | nearestMeaningfulActionPassiveTTNMA {FormatSeconds(NearestMeaningfulActionPassiveTTNMA)}\n" +
                $"Research: panel {(IsResearchPanelRevealed ? "revealed" : "hidden")} | researchers {ResearcherCount} | active {(string.IsNullOrWhiteSpace(ActiveResearchId) ? "(none)" : ActiveResearchId)} | progress {ActiveResearchProgress.CurrentPoints}/{ActiveResearchProgress.RequiredPoints} | completed {completedResearchList}\n" +
                $"PacketStorm: enabled {PacketStormGameplayEnabled} | active {PacketStormIsActive} | remaining {FormatSeconds(PacketStormRemainingSeconds)} | duration {FormatSeconds(PacketStormDurationSeconds)} | customerIncome x{PacketStormCustomerIncomeMultiplier.ToString("0.##", CultureInfo.InvariantCulture)} | freezeTimers {PacketStormFreezeCustomerTimers} | addSessionMultiplier {PacketStormAddSessionSecondsOnEndMultiplier.ToString("0.##", CultureInfo.InvariantCulture)} | doubleRemainingOnce {PacketStormDoubleRemainingSessionOnce} | triggered {PacketStormTriggeredTotal} | affectedThisEvent {PacketStormAffectedCustomersThisEvent} | bonusIncome {BigDoubleFormatter.FormatMoney(PacketStormBonusIncomeEarnedTotal)} | bonus/customerIncome {PacketStormBonusIncomeCustomerIncomeRatio.ToString("0.00", CultureInfo.InvariantCulture)} | extraSessionSeconds {PacketStormExtraSessionSecondsGrantedTotal.ToString("0.0", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Prints a zero-padded date and time without seconds. The year is padded to four digits
        /// and the other parts to two, so a month of 3 and a minute of 5 appear as "03" and "05".
        /// </summary>
        private string FormatGameTime()
        {
            return
                $"{GameTime.Year:0000}-{GameTime.Month:00}-{GameTime.Day:00} " +
                $"{GameTime.Hour:00}:{GameTime.Minute:00}";
        }

        /// <summary>
        /// Negative values print "(none)" and positive infinity prints "inf". Negative infinity is
        /// caught by the first check and also prints "(none)". Any other value gets one decimal and
        /// an "s" suffix, so 12.34 prints as "12.3s".
        /// </summary>
        private static string FormatSeconds(float seconds)
        {
            if (seconds < 0f)
            {
                return "(none)";
            }

            if (float.IsInfinity(seconds))
            {
                return "inf";
            }

            return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
        }
    }
}
