/*
 * Collects the outcome of one balance simulation run. Code inside the assembly sets the final
 * totals, counts and ratios through internal setters. Milestones, timeline rows, warnings and
 * assumptions accumulate in collections created with the object. ToConsoleSummary renders the
 * final figures as a multi-line log text. ToCsv renders the recorded timeline rows as CSV beneath
 * a fixed header.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class BalanceSimulationResult
    {
        public BalanceSimulationPlayerProfile PlayerProfile { get; internal set; }
        public int DurationMinutes { get; internal set; }
        public float TickSeconds { get; internal set; }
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
        /// These four are get-only and created once with the result, so they are never replaced;
        /// producers add to them and every reader sees the same instances.
        /// </summary>
        public BalanceSimulationMilestones Milestones { get; } = new();
        public List<BalanceSimulationTimelineRow> TimelineRows { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Assumptions { get; } = new();

        /// <summary>
        /// Builds eight lines in a fixed order. Ratio and quality values use invariant culture so
        /// the decimal separator does not follow the machine locale; for example, a ratio of 0.5
        /// always prints "0.50". Warnings prints "(none)" when the list is empty, but Assumptions
        /// has no such fallback, so an empty list leaves nothing after the label.
        /// </summary>
        public string ToConsoleSummary()
        {
            StringBuilder builder = new();
            builder.AppendLine($"[BalanceSimulation] {PlayerProfile} profile, {DurationMinutes} minutes");
            builder.AppendLine($"Money {BigDoubleFormatter.FormatMoney(CurrentMoney)} | Earned {BigDoubleFormatter.FormatMoney(TotalEarned)} | Spent {BigDoubleFormatter.FormatMoney(TotalSpent)}");
            builder.AppendLine($"Manual {BigDoubleFormatter.FormatMoney(ManualIncomeTotal)} | Customers {BigDoubleFormatter.FormatMoney(CustomerIncomeTotal)} | Manual/passive {ManualPassiveRatio.ToString("0.00", CultureInfo.InvariantCulture)}");
            builder.AppendLine($"PCs {ActivePcCount} | Avg quality {AveragePcQuality.ToString("0.0", CultureInfo.InvariantCulture)} | Best revenue {BigDoubleFormatter.FormatMoneyPerSecond(BestPcRevenue)} | PCStore purchases {PcStorePurchases}");
            // The active research id prints as "(none)" when null, empty or whitespace. RP earned
            // is rounded to a whole number by the "0" format, so 12.6 prints as "13".
            builder.AppendLine($"Research completed {CompletedResearchCount} | Active {(string.IsNullOrWhiteSpace(ActiveResearchId) ? "(none)" : ActiveResearchId)} | RP earned {ResearchPointsEarned.ToString("0", CultureInfo.InvariantCulture)} | Unlocked tier {UnlockedHardwareTier}");
            builder.AppendLine("Milestones: " + Milestones.ToSummaryString());
            builder.AppendLine("Warnings: " + (Warnings.Count == 0 ? "(none)" : string.Join(" | ", Warnings)));
            builder.AppendLine("Assumptions: " + string.Join(" | ", Assumptions));
            return builder.ToString();
        }

        /// <summary>
        /// Writes the header, then each row's own ToCsvRow text on its own line. The header names
        /// 18 columns, so every row must emit its fields in that same order for the columns to line
        /// up. With no rows, the output is the header line alone.
        /// </summary>
        public string ToCsv()
        {
            StringBuilder builder = new();
            builder.AppendLine("timeMinute,currentMoney,totalEarned,totalSpent,manualIncomeTotal,customerIncomeTotal,manualPassiveRatio,activePCCount,averagePCQuality,bestPCRevenue,customersServed,marketRefreshCount,unlockedHardwareTier,completedResearchCount,activeResearchId,researchPointsEarned,manualUpgradesOwned,pcStorePurchases");
            for (int i = 0; i < TimelineRows.Count; i++)
            {
                builder.AppendLine(TimelineRows[i].ToCsvRow());
            }

            return builder.ToString();
        }
    }
}
