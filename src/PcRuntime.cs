/*
 * Holds one PC's identity, its gameplay components and their total price, its base score and
 * per-minute revenue from the revenue calculator, and running totals of manual and customer
 * revenue. Score, revenue and components are fixed at construction, so a component change builds a
 * new instance through WithComponents, which carries over the revenue totals and overclock state.
 * Overclocking raises the reported score and revenue only while the PC is complete.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PcRuntime
    {
        public string PcId { get; }
        public string PcName { get; }
        public bool IsComplete { get; }
        /// <summary>
        /// Overclocking adds a flat 3.0 to the score, and BaseWeightedScore keeps the unboosted
        /// value.
        /// </summary>
        public double WeightedScore => HasOverclockBonus
            ? BaseWeightedScore + OverclockWeightedBonus
            : BaseWeightedScore;
        /// <summary>
        /// Overclocking multiplies revenue by overclockRevenueMultiplier, which stays One until it
        /// is set.
        /// </summary>
        public BigDouble PcMinuteRevenue => HasOverclockBonus
            ? BasePcMinuteRevenue * overclockRevenueMultiplier
            : BasePcMinuteRevenue;
        public bool IsOverclocked { get; private set; }
        internal double BaseWeightedScore { get; }
        internal BigDouble BasePcMinuteRevenue { get; }
        public BigDouble TotalManualRevenue { get; private set; }
        public BigDouble TotalCustomerRevenue { get; private set; }
        public IReadOnlyList<PcComponentDefinition> Components { get; }
        public BigDouble TotalComponentCost { get; }

        private const double OverclockWeightedBonus = 3.0;

        /// <summary>
        /// An incomplete PC gets no overclock bonus even when IsOverclocked is true.
        /// </summary>
        private bool HasOverclockBonus => IsOverclocked && IsComplete;
        private BigDouble overclockRevenueMultiplier = BigDouble.One;

        /// <summary>
        /// Builds a PC with score 0 and no components, so TotalComponentCost is zero.
        /// </summary>
        public PcRuntime(string pcId, string pcName, bool isComplete, BigDouble pcMinuteRevenue)
            : this(pcId, pcName, isComplete, 0.0, pcMinuteRevenue, new List<PcComponentDefinition>())
        {
        }

        public PcRuntime(string pcId, string pcName, IReadOnlyList<PcComponentDefinition> components, PcRevenueCalculation revenueCalculation)
            : this(pcId, pcName, revenueCalculation.IsComplete, revenueCalculation.WeightedScore, revenueCalculation.PcMinuteRevenue, components)
        {
        }

        private PcRuntime(string pcId, string pcName, bool isComplete, double weightedScore, BigDouble pcMinuteRevenue, IReadOnlyList<PcComponentDefinition> components)
        {
            // Blank ids and names fall back to a fixed id and a localized default name.
            PcId = string.IsNullOrWhiteSpace(pcId) ? "pc_unknown" : pcId;
            PcName = string.IsNullOrWhiteSpace(pcName) ? Loc.Get("pcstore.fallback.unnamed_pc") : pcName;
            IsComplete = isComplete;
            BaseWeightedScore = weightedScore;
            BasePcMinuteRevenue = pcMinuteRevenue;
            TotalManualRevenue = BigDouble.Zero;
            TotalCustomerRevenue = BigDouble.Zero;
            // Cost is summed from the filtered copy, so null and non-gameplay entries add no
            // price.
            Components = CopyGameplayComponents(components);
            TotalComponentCost = SumComponentCost(Components);
        }

        /// <summary>
        /// Rebuilds a PC from stored values without recalculating score or revenue; the overclock
        /// revenue multiplier stays One here.
        /// </summary>
        internal static PcRuntime Restore(string pcId, string pcName, bool isComplete, double weightedScore, BigDouble pcMinuteRevenue, BigDouble totalManualRevenue, BigDouble totalCustomerRevenue, IReadOnlyList<PcComponentDefinition> components, bool isOverclocked = false)
        {
            PcRuntime runtime = new PcRuntime(pcId, pcName, isComplete, weightedScore, pcMinuteRevenue, components);
            runtime.TotalManualRevenue = totalManualRevenue;
            runtime.TotalCustomerRevenue = totalCustomerRevenue;
            runtime.IsOverclocked = isOverclocked;
            return runtime;
        }

        internal static PcRuntime CreateFromComponents(
            string pcId,
            string pcName,
            IReadOnlyList<PcComponentDefinition> components,
            PcRevenueCalculation revenueCalculation)
        {
            return new PcRuntime(pcId, pcName, components, revenueCalculation);
        }

        /// <summary>
        /// Returns a new instance instead of changing this one; the id, name, totals, overclock
        /// flag and multiplier carry over, so earnings survive a component swap.
        /// </summary>
        internal PcRuntime WithComponents(IReadOnlyList<PcComponentDefinition> components, PcRevenueCalculation revenueCalculation)
        {
            PcRuntime next = new PcRuntime(PcId, PcName, components, revenueCalculation);
            next.TotalManualRevenue = TotalManualRevenue;
            next.TotalCustomerRevenue = TotalCustomerRevenue;
            next.IsOverclocked = IsOverclocked;
            next.overclockRevenueMultiplier = overclockRevenueMultiplier;
            return next;
        }

        internal void SetOverclocked(bool overclocked)
        {
            IsOverclocked = overclocked;
        }

        internal void SetOverclockRevenueMultiplier(BigDouble multiplier)
        {
            // Zero or negative multipliers reset to One, which leaves revenue unboosted.
            overclockRevenueMultiplier = multiplier > BigDouble.Zero ? multiplier : BigDouble.One;
        }

        internal void AddManualRevenue(BigDouble amount)
        {
            TotalManualRevenue += amount;
        }

        internal void AddCustomerRevenue(BigDouble amount)
        {
            TotalCustomerRevenue += amount;
        }

        private static BigDouble SumComponentCost(IReadOnlyList<PcComponentDefinition> components)
        {
            BigDouble total = BigDouble.Zero;
            if (components == null)
            {
                return total;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null)
                {
                    total += component.BasePrice;
                }
            }

            return total;
        }

        /// <summary>
        /// Builds a new list, so later changes to the caller's list do not affect this PC; only
        /// non-null gameplay components are kept.
        /// </summary>
        private static IReadOnlyList<PcComponentDefinition> CopyGameplayComponents(IReadOnlyList<PcComponentDefinition> components)
        {
            List<PcComponentDefinition> copy = new List<PcComponentDefinition>();
            if (components == null)
            {
                return copy;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && PcComponentRules.IsGameplayComponentType(component.ComponentType))
                {
                    copy.Add(component);
                }
            }

            return copy;
        }
    }
}
