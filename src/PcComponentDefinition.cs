/*
 * Immutable description of one purchasable PC component. The constructor normalizes bad input
 * instead of throwing, so every instance has a non-blank id and name, a non-negative quality,
 * price and tier, and a non-null research id and store tag.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PcComponentDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        public PcComponentType ComponentType { get; }
        public double QualityScore { get; }
        public BigDouble BasePrice { get; }
        public int Tier { get; }
        public string RequiredResearchId { get; }
        public bool AlwaysUnlocked { get; }
        public string StoreTag { get; }

        /// <summary>
        /// Shorthand for a tier 0 component with no required research, not always unlocked and with
        /// no store tag.
        /// </summary>
        public PcComponentDefinition(
            string id,
            string displayName,
            PcComponentType componentType,
            double qualityScore,
            BigDouble basePrice)
            : this(id, displayName, componentType, qualityScore, basePrice, 0, string.Empty, false, string.Empty)
        {
        }

        public PcComponentDefinition(
            string id,
            string displayName,
            PcComponentType componentType,
            double qualityScore,
            BigDouble basePrice,
            int tier,
            string requiredResearchId,
            bool alwaysUnlocked,
            string storeTag)
        {
            // Blank ids all collapse to one shared placeholder id, so several such components
            // match by Id in PCStoreProgressComparison.
            Id = string.IsNullOrWhiteSpace(id) ? "component_unknown" : id;
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Loc.Get("pcstore.fallback.unnamed_component") : displayName;
            ComponentType = componentType;
            QualityScore = qualityScore < 0d ? 0d : qualityScore;
            BasePrice = basePrice < BigDouble.Zero ? BigDouble.Zero : basePrice;
            Tier = tier < 0 ? 0 : tier;
            RequiredResearchId = requiredResearchId ?? string.Empty;
            AlwaysUnlocked = alwaysUnlocked;
            StoreTag = storeTag ?? string.Empty;
        }
    }
}
