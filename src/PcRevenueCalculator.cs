/*
 * Turns a PC's list of components into a weighted quality score and a per-minute revenue, and
 * estimates how revenue changes when one component is swapped. Each component's quality is
 * multiplied by a per-type weight, taken from a BalanceConfig when one is supplied and from a
 * built-in table otherwise, and the sum is divided by the total weight of the required types.
 * Revenue grows exponentially with the score's distance from the starter PC's score, scaled from
 * the starter revenue. An instance caches the starter score at construction, while the static
 * helpers recompute it from the starter list on every call.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class PcRevenueCalculator
    {
        /// <summary>
        /// Base of the exponential growth per point of weighted score, used whenever the multiplier
        /// passed in is 1 or less.
        /// </summary>
        private const float DefaultPcRevenueGainMultiplierValue = 1.125f;

        private readonly BalanceConfig balanceConfig;
        /// <summary>
        /// Reference score that revenue is measured against; it is forced to 1.0 when the starter
        /// components score zero or less, so a bad starter list still gives a usable reference
        /// point.
        /// </summary>
        private readonly double starterWeightedScore;

        /// <summary>
        /// With no BalanceConfig, every weight comes from the fixed fallback table.
        /// </summary>
        public PcRevenueCalculator(IReadOnlyList<PcComponentDefinition> starterComponents)
            : this(starterComponents, null)
        {
        }

        public PcRevenueCalculator(IReadOnlyList<PcComponentDefinition> starterComponents, BalanceConfig balanceConfig)
        {
            this.balanceConfig = balanceConfig;
            starterWeightedScore = CalculateWeightedScore(starterComponents, balanceConfig);
            if (starterWeightedScore <= 0.0)
            {
                starterWeightedScore = 1.0;
            }
        }

        /// <summary>
        /// Prices revenue against a starter revenue of One with the default multiplier, so the
        /// result is the ratio to the starter PC's revenue.
        /// </summary>
        public PcRevenueCalculation Calculate(IReadOnlyList<PcComponentDefinition> components)
        {
            return Calculate(components, BigDouble.One, DefaultPcRevenueGainMultiplierValue);
        }

        public PcRevenueCalculation Calculate(
            IReadOnlyList<PcComponentDefinition> components,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier)
        {
            bool complete = IsComplete(components);
            double weightedScore = CalculateWeightedScore(components, balanceConfig);
            BigDouble revenue = BigDouble.Zero;

            // Incomplete builds still report their score but earn nothing, and a complete build
            // scoring zero also earns zero.
            if (complete && weightedScore > 0.0)
            {
                revenue = CalculateRevenueForWeightedScore(
                    weightedScore,
                    starterWeightedScore,
                    starterRevenue,
                    pcRevenueGainMultiplier);
            }

            return new PcRevenueCalculation(complete, weightedScore, revenue);
        }

        /// <summary>
        /// Prices any score against the cached starter score with no completeness check.
        /// </summary>
        internal BigDouble CalculateProjectedRevenue(
            double weightedScore,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier)
        {
            return CalculateRevenueForWeightedScore(
                weightedScore,
                starterWeightedScore,
                starterRevenue,
                pcRevenueGainMultiplier);
        }

        public static bool IsComplete(IReadOnlyList<PcComponentDefinition> components)
        {
            // The length must match the required count first, so an extra or missing entry fails
            // before the per-type check; a null entry counts toward the length but matches no
            // type.
            if (components == null || components.Count != PcComponentRules.RequiredComponentCount)
            {
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                // Each required type must appear exactly once, so a duplicate of one type fails
                // even when the length is right.
                if (!ContainsExactlyOneComponent(components, requiredTypes[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static double CalculateWeightedScore(IReadOnlyList<PcComponentDefinition> components)
        {
            return CalculateWeightedScore(components, null);
        }

        /// <summary>
        /// A null list gives 0, and null entries and non-gameplay types are skipped. Example with
        /// fallback weights: a Processor of quality 10 adds 10 × 0.20 = 2.0 to the sum before the
        /// division.
        /// </summary>
        public static double CalculateWeightedScore(
            IReadOnlyList<PcComponentDefinition> components,
            BalanceConfig balanceConfig)
        {
            if (components == null)
            {
                return 0.0;
            }

            double weightedScore = 0.0;
            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component == null || !PcComponentRules.IsGameplayComponentType(component.ComponentType))
                {
                    continue;
                }

                weightedScore += component.QualityScore * GetWeight(component.ComponentType, balanceConfig);
            }

            // Dividing by the weight of all required types, not only those present, makes a
            // missing part lower the score as if its quality were zero.
            double totalWeight = GetTotalGameplayWeight(balanceConfig);
            if (totalWeight <= 0.0)
            {
                return 0.0;
            }

            return weightedScore / totalWeight;
        }

        internal static BigDouble CalculateComponentRevenueDelta(
            PcComponentType componentType,
            double oldQualityScore,
            double newQualityScore,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> currentComponents = null)
        {
            return CalculateComponentRevenueDelta(
                componentType,
                oldQualityScore,
                newQualityScore,
                starterComponents,
                starterRevenue,
                pcRevenueGainMultiplier,
                currentComponents,
                null);
        }

        /// <summary>
        /// Estimates the revenue change when one slot's quality goes from oldQualityScore to
        /// newQualityScore, working from the current build's score instead of rebuilding the list.
        /// Each quality point moves the score by weight / totalWeight. Example: weight 0.20, total
        /// 1.0, current score 50 with the slot at 40, old 40 and new 60 give scores 50 and 54, so
        /// the delta is starterRevenue × (1.125^(54 − s) − 1.125^(50 − s)) for starter score s. A
        /// negative result means the change loses revenue.
        /// </summary>
        internal static BigDouble CalculateComponentRevenueDelta(
            PcComponentType componentType,
            double oldQualityScore,
            double newQualityScore,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> currentComponents,
            BalanceConfig balanceConfig)
        {
            if (!PcComponentRules.IsGameplayComponentType(componentType))
            {
                return BigDouble.Zero;
            }

            double weight = GetWeight(componentType, balanceConfig);
            double totalWeight = GetTotalGameplayWeight(balanceConfig);
            if (weight <= 0.0 || totalWeight <= 0.0)
            {
                return BigDouble.Zero;
            }

            // Recomputed on each call because this method is static and cannot read the cached
            // field; it falls back to 1.0 the same way the constructor does.
            double starterWeightedScore = CalculateWeightedScore(starterComponents, balanceConfig);
            if (starterWeightedScore <= 0.0)
            {
                starterWeightedScore = 1.0;
            }

            // With no current list, or one scoring zero or less, the starter build becomes the
            // baseline.
            IReadOnlyList<PcComponentDefinition> scoreComponents = currentComponents ?? starterComponents;
            double currentWeightedScore = CalculateWeightedScore(scoreComponents, balanceConfig);
            if (currentWeightedScore <= 0.0)
            {
                scoreComponents = starterComponents;
                currentWeightedScore = starterWeightedScore;
            }

            // Quality now in that slot (first match, sanitized), or 0 if the slot is empty; it is
            // subtracted so the old and new qualities replace it rather than add to it.
            double oldQuality = FindQuality(scoreComponents, componentType);
            // Negative, NaN and infinite inputs count as quality 0.
            double safeOldQuality = SanitizeQuality(oldQualityScore);
            double safeNewQuality = SanitizeQuality(newQualityScore);
            double oldWeightedScore = currentWeightedScore + ((safeOldQuality - oldQuality) * weight / totalWeight);
            double newWeightedScore = currentWeightedScore + ((safeNewQuality - oldQuality) * weight / totalWeight);

            BigDouble oldRevenue = CalculateRevenueForWeightedScore(
                oldWeightedScore,
                starterWeightedScore,
                starterRevenue,
                pcRevenueGainMultiplier);
            BigDouble newRevenue = CalculateRevenueForWeightedScore(
                newWeightedScore,
                starterWeightedScore,
                starterRevenue,
                pcRevenueGainMultiplier);

            // Both revenues go through the same curve, so only their difference is returned.
            return newRevenue - oldRevenue;
        }

        public static BigDouble CalculateRevenueContribution(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentDefinition component,
            BigDouble totalRevenue)
        {
            return CalculateRevenueContribution(components, component, totalRevenue, null);
        }

        /// <summary>
        /// Splits totalRevenue in proportion to each component's quality × weight. Example: if the
        /// component's weighted value is 2 and the list's sum is 8, it gets 25% of totalRevenue.
        /// The division by total weight would cancel in this ratio, so it is not applied. The
        /// component need not be in the list; a non-positive total, sum or weighted value gives
        /// zero.
        /// </summary>
        public static BigDouble CalculateRevenueContribution(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentDefinition component,
            BigDouble totalRevenue,
            BalanceConfig balanceConfig)
        {
            if (components == null || component == null || totalRevenue <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            double totalWeightedScore = 0.0;
            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition current = components[i];
                if (current == null || !PcComponentRules.IsGameplayComponentType(current.ComponentType))
                {
                    continue;
                }

                totalWeightedScore += current.QualityScore * GetWeight(current.ComponentType, balanceConfig);
            }

            double componentWeightedScore = component.QualityScore * GetWeight(component.ComponentType, balanceConfig);
            if (totalWeightedScore <= 0.0 || componentWeightedScore <= 0.0)
            {
                return BigDouble.Zero;
            }

            BigDouble contributionFactor = BigDouble.Divide(
                new BigDouble(componentWeightedScore),
                new BigDouble(totalWeightedScore));
            return BigDouble.Multiply(totalRevenue, contributionFactor);
        }

        internal static BigDouble CalculateMarginalRevenueContribution(
            PcComponentDefinition component,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> currentComponents)
        {
            return CalculateMarginalRevenueContribution(
                component,
                starterComponents,
                starterRevenue,
                pcRevenueGainMultiplier,
                currentComponents,
                null);
        }

        /// <summary>
        /// Revenue the component adds over an empty slot: the delta from quality 0 to its own
        /// quality against the current build.
        /// </summary>
        internal static BigDouble CalculateMarginalRevenueContribution(
            PcComponentDefinition component,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> currentComponents,
            BalanceConfig balanceConfig)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            return CalculateComponentRevenueDelta(
                component.ComponentType,
                0.0,
                component.QualityScore,
                starterComponents,
                starterRevenue,
                pcRevenueGainMultiplier,
                currentComponents,
                balanceConfig);
        }

        internal static BigDouble CalculatePreviewComponentRevenueDelta(
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> previewComponents)
        {
            return CalculatePreviewComponentRevenueDelta(
                oldComponent,
                newComponent,
                starterComponents,
                starterRevenue,
                pcRevenueGainMultiplier,
                previewComponents,
                null);
        }

        internal static BigDouble CalculatePreviewComponentRevenueDelta(
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            IReadOnlyList<PcComponentDefinition> starterComponents,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier,
            IReadOnlyList<PcComponentDefinition> previewComponents,
            BalanceConfig balanceConfig)
        {
            if (newComponent == null)
            {
                return BigDouble.Zero;
            }

            // An old component of a different type does not occupy the new one's slot, so the
            // change is priced as filling that slot from quality 0.
            double oldQuality = oldComponent != null && oldComponent.ComponentType == newComponent.ComponentType
                ? oldComponent.QualityScore
                : 0.0;

            return CalculateComponentRevenueDelta(
                newComponent.ComponentType,
                oldQuality,
                newComponent.QualityScore,
                starterComponents,
                starterRevenue,
                pcRevenueGainMultiplier,
                previewComponents,
                balanceConfig);
        }

        /// <summary>
        /// Revenue = starterRevenue × multiplier^(weightedScore − starterScore). Example: starter
        /// score 50, score 52 and multiplier 1.125 give 1.125² = 1.265625 × starterRevenue, while
        /// score 48 gives about 0.79 × starterRevenue.
        /// </summary>
        private static BigDouble CalculateRevenueForWeightedScore(
            double weightedScore,
            double starterWeightedScore,
            BigDouble starterRevenue,
            float pcRevenueGainMultiplier)
        {
            if (weightedScore <= 0.0)
            {
                return BigDouble.Zero;
            }

            double baseScore = starterWeightedScore > 0.0 ? starterWeightedScore : 1.0;
            // Non-positive inputs fall back to neutral values: starter revenue One and, for
            // multipliers of 1 or less, the default 1.125, so revenue rises with score.
            BigDouble baseRevenue = starterRevenue > BigDouble.Zero ? starterRevenue : BigDouble.One;
            double multiplier = pcRevenueGainMultiplier > 1f
                ? pcRevenueGainMultiplier
                : DefaultPcRevenueGainMultiplierValue;
            double scoreDelta = weightedScore - baseScore;
            // Snaps rounding noise to zero so a build scoring the same as the starter returns
            // exactly the starter revenue.
            if (Math.Abs(scoreDelta) < 0.000000001)
            {
                scoreDelta = 0.0;
            }
            double scoreMultiplier = Math.Pow(multiplier, scoreDelta);
            // An overflowing power yields zero revenue rather than an infinite value.
            if (double.IsNaN(scoreMultiplier) || double.IsInfinity(scoreMultiplier) || scoreMultiplier < 0.0)
            {
                return BigDouble.Zero;
            }
            return baseRevenue * scoreMultiplier;
        }

        private static double FindQuality(IReadOnlyList<PcComponentDefinition> components, PcComponentType componentType)
        {
            if (components == null)
            {
                return 0.0;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    return SanitizeQuality(component.QualityScore);
                }
            }

            return 0.0;
        }

        private static double SanitizeQuality(double qualityScore)
        {
            if (qualityScore <= 0.0 || double.IsNaN(qualityScore) || double.IsInfinity(qualityScore))
            {
                return 0.0;
            }

            return qualityScore;
        }

        /// <summary>
        /// Counts every match instead of stopping at the first, so duplicates can be detected.
        /// </summary>
        private static bool ContainsExactlyOneComponent(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentType componentType)
        {
            int count = 0;
            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    count++;
                }
            }

            return count == 1;
        }

        /// <summary>
        /// Per-type weight from the BalanceConfig category when one exists, otherwise from the
        /// fixed table.
        /// </summary>
        private static double GetWeight(PcComponentType componentType, BalanceConfig balanceConfig)
        {
            ComponentCategoryBalance category;
            if (balanceConfig != null && balanceConfig.TryGetComponentCategory(componentType, out category) && category != null)
            {
                return category.ScoreWeight;
            }

            return GetFallbackWeight(componentType);
        }

        private static double GetFallbackWeight(PcComponentType componentType)
        {
            // Types not listed, including non-gameplay ones, weigh 0 and add nothing to a score.
            switch (componentType)
            {
                case PcComponentType.Processor:
                    return 0.20;
                case PcComponentType.DisplayAdapter:
                    return 0.20;
                case PcComponentType.Memory:
                    return 0.15;
                case PcComponentType.SystemBoard:
                    return 0.10;
                case PcComponentType.DiskDrive:
                    return 0.10;
                case PcComponentType.Monitor:
                    return 0.08;
                case PcComponentType.ComputerCase:
                    return 0.04;
                case PcComponentType.Keyboard:
                    return 0.03;
                case PcComponentType.Mouse:
                    return 0.03;
                case PcComponentType.AudioDevice:
                    return 0.02;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Sum over the required types only; it is the denominator of every score, so all scores
        /// and deltas depend on this set.
        /// </summary>
        private static double GetTotalGameplayWeight(BalanceConfig balanceConfig)
        {
            double total = 0.0;
            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                total += GetWeight(requiredTypes[i], balanceConfig);
            }

            return total;
        }
    }
}
