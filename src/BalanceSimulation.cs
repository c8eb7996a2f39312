/*
 * Holds two kinds of balance-simulation output: a per-minute snapshot that turns itself into one
 * CSV line, and a set of milestone times that render as a one-line summary. Properties can be read
 * publicly but set only inside the assembly. Numbers are written with the invariant culture, so
 * the decimal point stays a dot and commas only ever separate columns.
 */
using System.Globalization;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class BalanceSimulationTimelineRow
    {
        public int TimeMinute { get; internal set; }
        public BigDouble CurrentMoney { get; internal set; }
        public BigDouble TotalEarned { get; internal set; }
        public BigDouble TotalSpent { get; internal set; }
        public BigDouble ManualIncomeTotal { get; internal set; }
        public BigDouble CustomerIncomeTotal { get; internal set; }
        public float ManualPassiveRatio { get; internal set; }
        public int ActivePcCount { get; internal set; }
        public float AveragePcQuality { get; internal set; }
        public BigDouble BestPcRevenue { get; internal set; }
        public int CustomersServed { get; internal set; }
        public int MarketRefreshCount { get; internal set; }
        public int UnlockedHardwareTier { get; internal set; }
        public int CompletedResearchCount { get; internal set; }
        public string ActiveResearchId { get; internal set; }
        public float ResearchPointsEarned { get; internal set; }
        public int ManualUpgradesOwned { get; internal set; }
        public int PcStorePurchases { get; internal set; }

        /// <summary>
        /// Writes 18 columns in a fixed order, from TimeMinute through PcStorePurchases, so any CSV
        /// header must list them in this same order. Ratios get three decimals and the quality and
        /// research-point floats get one.
        /// </summary>
        public string ToCsvRow()
        {
            return string.Join(",",
                TimeMinute.ToString(CultureInfo.InvariantCulture),
                FormatMoney(CurrentMoney),
                FormatMoney(TotalEarned),
                FormatMoney(TotalSpent),
                FormatMoney(ManualIncomeTotal),
                FormatMoney(CustomerIncomeTotal),
                ManualPassiveRatio.ToString("0.000", CultureInfo.InvariantCulture),
                ActivePcCount.ToString(CultureInfo.InvariantCulture),
                AveragePcQuality.ToString("0.0", CultureInfo.InvariantCulture),
                FormatMoney(BestPcRevenue),
                CustomersServed.ToString(CultureInfo.InvariantCulture),
                MarketRefreshCount.ToString(CultureInfo.InvariantCulture),
                UnlockedHardwareTier.ToString(CultureInfo.InvariantCulture),
                CompletedResearchCount.ToString(CultureInfo.InvariantCulture),
                Escape(ActiveResearchId),
                ResearchPointsEarned.ToString("0.0", CultureInfo.InvariantCulture),
                ManualUpgradesOwned.ToString(CultureInfo.InvariantCulture),
                PcStorePurchases.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Compact money text with two decimals is quoted, so any separator or suffix the formatter
        /// puts in it stays inside one column.
        /// </summary>
        private static string FormatMoney(BigDouble value) => Escape(BigDoubleFormatter.FormatCompact(value, 2));
        /// <summary>
        /// Null becomes an empty quoted field, and embedded quotes are doubled in the usual CSV
        /// way, so a"b is written as "a""b".
        /// </summary>
        private static string Escape(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    public sealed class BalanceSimulationMilestones
    {
        /// <summary>
        /// Each milestone is a time in seconds, and -1 means the milestone was never reached. Any
        /// time that is not set keeps this value.
        /// </summary>
        public float TimeToDoubleClick { get; internal set; } = -1f;
        public float TimeToHoldClick { get; internal set; } = -1f;
        public float TimeToFastHold { get; internal set; } = -1f;
        public float TimeToOpenCafe { get; internal set; } = -1f;
        public float TimeToFirstCustomer { get; internal set; } = -1f;
        public float TimeToResearchUnlock { get; internal set; } = -1f;
        public float TimeToFirstResearchCompleted { get; internal set; } = -1f;
        public float TimeToTier1 { get; internal set; } = -1f;
        public float TimeToTier2 { get; internal set; } = -1f;
        public float TimeToSecondPC { get; internal set; } = -1f;
        public float TimeToThirdPC { get; internal set; } = -1f;

        /// <summary>
        /// Every milestone appears in a fixed order under a short label, separated by commas, so
        /// each line comes out the same even when some milestones were never reached.
        /// </summary>
        public string ToSummaryString()
        {
            return "DoubleClick " + Format(TimeToDoubleClick) +
                ", HoldClick " + Format(TimeToHoldClick) +
                ", FastHold " + Format(TimeToFastHold) +
                ", OpenCafe " + Format(TimeToOpenCafe) +
                ", FirstCustomer " + Format(TimeToFirstCustomer) +
                ", ResearchUnlock " + Format(TimeToResearchUnlock) +
                ", FirstResearch " + Format(TimeToFirstResearchCompleted) +
                ", Tier1 " + Format(TimeToTier1) +
                ", Tier2 " + Format(TimeToTier2) +
                ", SecondPC " + Format(TimeToSecondPC) +
                ", ThirdPC " + Format(TimeToThirdPC);
        }

        /// <summary>
        /// Negative times print as "never", and every other value is converted from seconds to
        /// minutes with one decimal, so 90 seconds gives "1.5m" and 0 gives "0.0m".
        /// </summary>
        private static string Format(float seconds) => !(seconds < 0f) ? (seconds / 60f).ToString("0.0", CultureInfo.InvariantCulture) + "m" : "never";
    }
}
