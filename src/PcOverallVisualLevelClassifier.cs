/*
 * Maps a PC's overall quality number to a PcComponentClass, and quality values to progress
 * fractions between 0 and 1. The two-argument ResolveClass first asks ResolveNewGenerationTier
 * whether every required component type is filled at tier 6 or above. If so, the class comes from
 * the weakest such tier; otherwise it comes from the quality thresholds. These thresholds differ
 * from those in PcQualityClassifier, which returns text classes.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class PcOverallVisualLevelClassifier
    {
        public const int Level1MinimumQuality = 0;
        public const int Level2MinimumQuality = 25;
        public const int Level3MinimumQuality = 34;
        public const int Level4MinimumQuality = 41;
        public const int Level5MinimumQuality = 49;
        public const int Level6MinimumQuality = 58;
        public const int Level7MinimumQuality = 85;
        public const int Level8MinimumQuality = 100;
        public const int Level9MinimumQuality = 115;
        public const int Level10MinimumQuality = 130;
        public const int FullProgressQuality = 209;
        public const int FullPartProgressQuality = 168;
        public const int FirstNewGenerationTier = 6;
        public const int LastNewGenerationTier = 10;

        /// <summary>
        /// Checks thresholds from the highest down, so the first match wins. For example, 60 is at
        /// least 58 but below 85, giving Premium, and any negative value gives Basic.
        /// </summary>
        public static PcComponentClass ResolveClass(int overallQuality)
        {
            if (overallQuality >= Level10MinimumQuality) return PcComponentClass.Quantum;
            if (overallQuality >= Level9MinimumQuality) return PcComponentClass.Overclocked;
            if (overallQuality >= Level8MinimumQuality) return PcComponentClass.Turbo;
            if (overallQuality >= Level7MinimumQuality) return PcComponentClass.Elite;
            if (overallQuality >= Level6MinimumQuality) return PcComponentClass.Premium;
            if (overallQuality >= Level5MinimumQuality) return PcComponentClass.Professional;
            if (overallQuality >= Level4MinimumQuality) return PcComponentClass.Performance;
            if (overallQuality >= Level3MinimumQuality) return PcComponentClass.Reliable;
            if (overallQuality >= Level2MinimumQuality) return PcComponentClass.Standard;
            return PcComponentClass.Basic;
        }

        public static PcComponentClass ResolveClass(
            int overallQuality,
            IReadOnlyList<PcComponentDefinition> components)
        {
            int newGenerationTier = ResolveNewGenerationTier(components);
            if (newGenerationTier < FirstNewGenerationTier)
                return ResolveClass(overallQuality);

            return ResolveNewGenerationClass(newGenerationTier);
        }

        /// <summary>
        /// Returns the lowest tier across the required types, or 0 as soon as one type is missing
        /// or below tier 6. A null or empty list gives 0.
        /// </summary>
        public static int ResolveNewGenerationTier(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
                return 0;

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            int weakestTier = int.MaxValue;

            for (int i = 0; i < requiredTypes.Count; i++)
            {
                // -1 marks a missing type. Only the first component of each type counts, so later
                // duplicates of that type are ignored.
                int tier = -1;
                for (int j = 0; j < components.Count; j++)
                {
                    PcComponentDefinition component = components[j];
                    if (component == null || component.ComponentType != requiredTypes[i])
                        continue;

                    tier = component.Tier;
                    break;
                }

                if (tier < FirstNewGenerationTier)
                    return 0;
                if (tier < weakestTier)
                    weakestTier = tier;
            }

            // MaxValue can only remain if the required-type list is empty.
            return weakestTier == int.MaxValue ? 0 : weakestTier;
        }

        public static PcComponentClass ResolveNewGenerationClass(int tier)
        {
            int clampedTier = tier < FirstNewGenerationTier
                ? FirstNewGenerationTier
                : (tier > LastNewGenerationTier ? LastNewGenerationTier : tier);

            // Clamps the tier to 6..10 and offsets it, so tier 6 maps to enum value 10 and tier 10
            // to 14. For example, tier 8 becomes (PcComponentClass)12.
            return (PcComponentClass)(LastNewGenerationTier + (clampedTier - FirstNewGenerationTier));
        }

        /// <summary>
        /// NaN, infinities and values at or below 0 give 0, and values at or above 209 give 1. For
        /// example, 104.5 gives 0.5.
        /// </summary>
        public static float NormalizeProgress(double overallQuality)
        {
            if (double.IsNaN(overallQuality) || double.IsInfinity(overallQuality) || overallQuality <= 0d)
                return 0f;

            if (overallQuality >= FullProgressQuality)
                return 1f;

            return (float)(overallQuality / FullProgressQuality);
        }

        /// <summary>
        /// Same rules measured against 168 instead of 209; for example, 84 gives 0.5.
        /// </summary>
        public static float NormalizePartProgress(double partQuality)
        {
            if (double.IsNaN(partQuality) || double.IsInfinity(partQuality) || partQuality <= 0d)
                return 0f;

            if (partQuality >= FullPartProgressQuality)
                return 1f;

            return (float)(partQuality / FullPartProgressQuality);
        }
    }
}
