/*
 * Editor-authored settings asset for generating Ready PC offers. It holds the component catalog
 * and an optional balance config, bounds on how many offers to generate, and a markup range in
 * basis points. It also holds a seed, an attempt budget and quality spread and separation rules.
 * GetGeneratedOfferCount scales the offer count between the floor and ceiling by how many parts
 * beyond the minimum are unlocked. OnValidate clamps edited values so each range stays ordered.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(
        fileName = "SO_ReadyPcGenerationConfig",
        menuName = "Internet Cafe Idle/Ready PCs/Generation Config",
        order = 120)]
    public sealed class ReadyPcGenerationConfig : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Component catalog used to build generated Ready PC offers.")]
        private PcComponentCatalog componentCatalog;

        [SerializeField]
        [Tooltip("Optional balance config used for global and Ready PC price multipliers. Markup range remains owned by this config.")]
        private BalanceConfig balanceConfig;

        [SerializeField]
        [Tooltip("Target floor for generated Ready PC offers. Actual count cannot exceed the number of unique unlocked component combinations.")]
        private int minGeneratedCount = 7;

        [SerializeField]
        [Tooltip("Ceiling number of generated Ready PC offers, reached once every catalog part is unlocked.")]
        private int maxGeneratedCount = 16;

        /// <summary>
        /// Basis points are hundredths of a percent, so 10000 is 1x. OnValidate raises anything
        /// below 10000 to 10000, so the markup cannot fall below the summed component price.
        /// </summary>
        [SerializeField]
        [Tooltip("Minimum price multiplier in basis points. 11500 means 115% of summed component price.")]
        private int minMarkupBasisPoints = 11500;

        [SerializeField]
        [Tooltip("Maximum price multiplier in basis points. 13500 means 135% of summed component price.")]
        private int maxMarkupBasisPoints = 13500;

        [SerializeField]
        [Tooltip("Base deterministic seed. The generator uses baseSeed + generationIndex.")]
        private int baseSeed = 1998;

        [SerializeField]
        [Tooltip("Maximum generation attempts equals requested offer count multiplied by this value.")]
        private int maxAttemptsMultiplier = 50;

        [SerializeField]
        [Tooltip("Quality spread for support parts around each offer's target quality.")]
        private int normalQualitySpread = 9;

        [SerializeField]
        [Tooltip("Quality spread for important parts around each offer's target quality.")]
        private int importantPartQualitySpread = 6;

        [SerializeField]
        [Tooltip("Preferred overall-quality gap between offers. Closer offers are allowed only when enough component slots differ.")]
        private int minQualitySeparation = 8;

        /// <summary>
        /// OnValidate keeps this between 1 and PcComponentRules.RequiredComponentCount.
        /// </summary>
        [SerializeField]
        [Tooltip("When two offers are closer than the quality separation, they must differ in at least this many component slots.")]
        private int minDifferentComponents = 3;

        [SerializeField]
        [Tooltip("Optional fallback icon for generated Ready PC offers.")]
        private Sprite defaultReadyPcIcon;

        public PcComponentCatalog ComponentCatalog => componentCatalog;
        public BalanceConfig BalanceConfig => balanceConfig;
        public int MinGeneratedCount => minGeneratedCount;
        public int MaxGeneratedCount => maxGeneratedCount;
        public int MinMarkupBasisPoints => minMarkupBasisPoints;
        public int MaxMarkupBasisPoints => maxMarkupBasisPoints;
        public int BaseSeed => baseSeed;
        public int MaxAttemptsMultiplier => maxAttemptsMultiplier;
        public int NormalQualitySpread => normalQualitySpread;
        public int ImportantPartQualitySpread => importantPartQualitySpread;
        public int MinQualitySeparation => minQualitySeparation;
        public int MinDifferentComponents => minDifferentComponents;
        public Sprite DefaultReadyPcIcon => defaultReadyPcIcon;

        /// <summary>
        /// Interpolates linearly from the floor to the ceiling by the fraction of parts above the
        /// minimum that are unlocked. Example: counts 7 and 16, minimum 6, total 24, unlocked 12.
        /// The range is 18 and progress is 6/18, so Lerp gives 10.
        /// </summary>
        public int GetGeneratedOfferCount(
            int unlockedPartCount,
            int totalPartCount,
            int minimumPartCount)
        {
            // Repeats OnValidate's ordering locally, so a negative floor becomes 0 and a ceiling
            // below the floor collapses to the floor.
            int floor = Mathf.Max(0, minGeneratedCount);
            int ceiling = Mathf.Max(floor, maxGeneratedCount);
            int minimumComponents = Mathf.Max(0, minimumPartCount);
            int totalComponents = Mathf.Max(minimumComponents, totalPartCount);
            // Unlocked counts below the minimum give the floor, and counts above the total give
            // the ceiling.
            int unlockedComponents = Mathf.Clamp(unlockedPartCount, minimumComponents, totalComponents);
            int range = totalComponents - minimumComponents;
            // When the total equals the minimum there is nothing left to unlock. Progress is then
            // treated as complete and the ceiling is returned.
            float progress = range > 0
                ? (float)(unlockedComponents - minimumComponents) / range
                : 1f;

            return Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(floor, ceiling, progress)),
                floor,
                ceiling);
        }

        /// <summary>
        /// The Unity editor calls this when the asset is loaded or edited, and it rewrites the
        /// fields in place. Each max is clamped after its min, so the max is compared against the
        /// already-corrected min.
        /// </summary>
        private void OnValidate()
        {
            minGeneratedCount = Mathf.Max(0, minGeneratedCount);
            maxGeneratedCount = Mathf.Max(minGeneratedCount, maxGeneratedCount);
            minMarkupBasisPoints = Mathf.Max(10000, minMarkupBasisPoints);
            maxMarkupBasisPoints = Mathf.Max(minMarkupBasisPoints, maxMarkupBasisPoints);
            maxAttemptsMultiplier = Mathf.Max(1, maxAttemptsMultiplier);
            normalQualitySpread = Mathf.Clamp(normalQualitySpread, 0, 100);
            importantPartQualitySpread = Mathf.Clamp(importantPartQualitySpread, 0, 100);
            minQualitySeparation = Mathf.Clamp(minQualitySeparation, 0, 100);
            // An offer cannot differ from another in more slots than the required component count.
            minDifferentComponents = Mathf.Clamp(minDifferentComponents, 1, PcComponentRules.RequiredComponentCount);
        }
    }
}
