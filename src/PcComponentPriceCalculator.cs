/*
 * Derives a component's shop price from the starter component of the same type. The price grows
 * geometrically with the quality gap to the starter. It is then scaled by an optional early
 * multiplier that fades out as quality approaches an end point, a late-tier multiplier from tier 4
 * upward, and a per-category factor that uses a softer table up to tier 3. WithCalculatedPrice
 * applies this to produce a copy of a definition with the new price, and the list overload only
 * adds the starter lookup.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public static class PcComponentPriceCalculator
    {
        /// <summary>
        /// Indexed by tier minus 4; tiers past the end reuse the last entry.
        /// </summary>
        private static readonly double[] LateTierPriceMultipliers =
        {
            18d,
            220d,
            93d,
            91d,
            40d,
            22d,
            9.1d
        };

        /// <summary>
        /// Indexed by the integer value of PcComponentType and used for tiers above
        /// SoftCategoryPriceMaxTier.
        /// </summary>
        private static readonly double[] CategoryPriceFactors =
        {
            1.8164d,
            1.1219d,
            1.7472d,
            1.3855d,
            0.7655d,
            0.4017d,
            1d,
            0.5929d,
            0.2476d,
            0.4986d,
            0.748d
        };

        /// <summary>
        /// Same indexing, used for tiers up to and including SoftCategoryPriceMaxTier.
        /// </summary>
        private static readonly double[] SoftCategoryPriceFactors =
        {
            1.3477d,
            1.0592d,
            1.3218d,
            1.1771d,
            0.8749d,
            0.6338d,
            1d,
            0.77d,
            0.4976d,
            0.7061d,
            0.8649d
        };

        private const int SoftCategoryPriceMaxTier = 3;

        public static BigDouble Calculate(PcComponentDefinition component, IReadOnlyList<PcComponentDefinition> starterComponents, float priceGainMultiplier, float earlyPriceMaxMultiplier = 1f, int earlyPriceEndQuality = 0, string earlyPriceExcludedComponentId = null)
        {
            if (component == null)
                return BigDouble.Zero;

            // Only the first non-null entry of the matching type is used. When none matches, the
            // starter is null and the other overload returns the component's own base price.
            PcComponentDefinition starter = FindComponent(starterComponents, component.ComponentType);
            return Calculate(component, starter, priceGainMultiplier, earlyPriceMaxMultiplier, earlyPriceEndQuality, earlyPriceExcludedComponentId);
        }

        public static BigDouble Calculate(PcComponentDefinition component, PcComponentDefinition starterComponent, float priceGainMultiplier, float earlyPriceMaxMultiplier = 1f, int earlyPriceEndQuality = 0, string earlyPriceExcludedComponentId = null)
        {
            if (component == null)
                return BigDouble.Zero;

            // Without a starter of the same type that has a positive base price there is nothing
            // to scale from, so the stored base price is returned as is.
            if (starterComponent == null
                || starterComponent.ComponentType != component.ComponentType
                || starterComponent.BasePrice <= BigDouble.Zero)
                return component.BasePrice;

            double qualityDelta = component.QualityScore - starterComponent.QualityScore;
            // Equal quality returns the starter's price exactly, skipping the early, tier and
            // category factors.
            if (Math.Abs(qualityDelta) < 0.0000001d)
                return starterComponent.BasePrice;

            // A multiplier of 1 or below falls back to 1.15. The delta may be negative, so a part
            // below starter quality costs less: starter price 100, gain 1.2 and a delta of -1 give
            // about 83 before the other factors.
            BigDouble gainMultiplier = BigDouble.Pow(new BigDouble(priceGainMultiplier > 1f ? priceGainMultiplier : 1.15f), qualityDelta);
            float earlyPriceMultiplier = CalculateEarlyPriceMultiplier(
                component.Id,
                starterComponent.QualityScore,
                component.QualityScore,
                earlyPriceMaxMultiplier,
                earlyPriceEndQuality,
                earlyPriceExcludedComponentId);
            // Worked example: starter price 100 at quality 10 and part quality 12 with gain 1.2
            // give a gain factor of 1.44. Early max 2 with end quality 20 adds 1.8, and tier 2 has
            // a late factor of 1. The result is Round(259.2 times the soft category factor), never
            // below zero.
            return BigDouble.Max(BigDouble.Zero, BigDouble.Round(starterComponent.BasePrice
                                                                 * gainMultiplier
                                                                 * earlyPriceMultiplier
                                                                 * GetLateTierPriceMultiplier(component.Tier)
                                                                 * GetCategoryPriceFactor(component)));
        }

        public static double GetLateTierPriceMultiplier(int tier)
        {
            // Tiers 0 to 3 are unscaled; tier 5 reads index 1, and tier 20 clamps to the last
            // index, 6.
            if (tier < 4)
                return 1d;

            int multiplierIndex = Math.Min(tier - 4, LateTierPriceMultipliers.Length - 1);
            return LateTierPriceMultipliers[multiplierIndex];
        }

        public static double GetCategoryPriceFactor(PcComponentDefinition component)
        {
            int categoryIndex = (int)component.ComponentType;
            // Out-of-range enum values and the id cpu_amx_k6x_266 get a factor of 1.
            if (categoryIndex < 0
                || categoryIndex >= CategoryPriceFactors.Length
                || string.Equals(component.Id, "cpu_amx_k6x_266", StringComparison.Ordinal))
                return 1d;

            return component.Tier > SoftCategoryPriceMaxTier
                ? CategoryPriceFactors[categoryIndex]
                : SoftCategoryPriceFactors[categoryIndex];
        }

        /// <summary>
        /// Copies every field except the price, which Calculate replaces; a null component returns
        /// null.
        /// </summary>
        public static PcComponentDefinition WithCalculatedPrice(PcComponentDefinition component, PcComponentDefinition starterComponent, float priceGainMultiplier, float earlyPriceMaxMultiplier = 1f, int earlyPriceEndQuality = 0, string earlyPriceExcludedComponentId = null)
        {
            if (component == null)
                return null;

            return new PcComponentDefinition(
                component.Id,
                component.DisplayName,
                component.ComponentType,
                component.QualityScore,
                Calculate(component, starterComponent, priceGainMultiplier, earlyPriceMaxMultiplier, earlyPriceEndQuality, earlyPriceExcludedComponentId),
                component.Tier,
                component.RequiredResearchId,
                component.AlwaysUnlocked,
                component.StoreTag);
        }

        private static float CalculateEarlyPriceMultiplier(string componentId, double starterQuality, double componentQuality, float maxMultiplier, int endQuality, string excludedComponentId)
        {
            // Returns 1 when max is at or below 1 or the excluded id matches. It also returns 1
            // when the part is not above starter quality, has reached endQuality, or endQuality is
            // not above the starter. The default endQuality of 0 therefore turns it off for any
            // part whose quality is zero or more.
            if (maxMultiplier <= 1f
                || componentQuality <= starterQuality
                || componentQuality >= endQuality
                || endQuality <= starterQuality
                || (!string.IsNullOrWhiteSpace(excludedComponentId) && string.Equals(componentId, excludedComponentId, StringComparison.Ordinal)))
                return 1f;

            // Progress runs from just above 0 near the starter toward 1 at endQuality, so the
            // multiplier fades linearly from maxMultiplier down to 1: starter 10, end 20, part 12
            // and max 2 give progress 0.2 and a multiplier of 1.8.
            double progress = (componentQuality - starterQuality) / (endQuality - starterQuality);
            return 1f + (maxMultiplier - 1f) * (float)(1d - progress);
        }

        private static PcComponentDefinition FindComponent(IReadOnlyList<PcComponentDefinition> components, PcComponentType componentType)
        {
            if (components == null)
                return null;

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                    return component;
            }

            return null;
        }
    }
}
