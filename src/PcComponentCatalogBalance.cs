/*
 * Two serializable balance rows. One is per hardware tier: name, quality band, price multiplier
 * and research gate. The other is per component category: base price and score weight. Both keep
 * the raw serialized fields and correct out-of-range values in their getters.
 */
using System;
using System.Globalization;
using UnityEngine;
using Numbers = InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class HardwareTierBalance
    {
        [SerializeField]
        [Min(0)]
        [Tooltip("Hardware tier number.")]
        private int tier;

        [SerializeField]
        [Tooltip("Player-facing tier name.")]
        private string displayName;

        [SerializeField]
        [Min(0)]
        [Tooltip("Minimum generated quality for this tier.")]
        private int minQuality;

        [SerializeField]
        [Min(0)]
        [Tooltip("Maximum generated quality for this tier. Tiers 6-10 go above 100.")]
        private int maxQuality = 100;

        [SerializeField]
        [Tooltip("Price multiplier used by component price generation.")]
        private float priceMultiplier = 1f;

        [SerializeField]
        [Tooltip("Optional research id expected to unlock this tier.")]
        private string requiredResearchId;

        public HardwareTierBalance()
        {
        }

        public HardwareTierBalance(int tier, string displayName, int minQuality, int maxQuality, float priceMultiplier, string requiredResearchId)
        {
            this.tier = tier;
            this.displayName = displayName;
            this.minQuality = minQuality;
            this.maxQuality = maxQuality;
            this.priceMultiplier = priceMultiplier;
            this.requiredResearchId = requiredResearchId;
        }

        public int Tier
        {
            get { return Mathf.Max(0, tier); }
        }

        public string DisplayName
        {
            get
            {
                // The key is built from the clamped tier, e.g. tier 3 gives
                // "so.hardware_tier.3.name", and the serialized name is passed along with it. If
                // the result is blank, the generic tier label formatted with the tier number is
                // used instead.
                string localized = Loc.GetContent("so.hardware_tier." + Tier.ToString(CultureInfo.InvariantCulture) + ".name", displayName);
                return string.IsNullOrWhiteSpace(localized) ? Loc.Format("pcstore.fallback.tier", Tier) : localized;
            }
        }

        public int MinQuality
        {
            get { return Mathf.Max(0, minQuality); }
        }

        public int MaxQuality
        {
            // Bounded below by the clamped minimum, so an inverted band collapses to a single
            // value; e.g. min 80 with max 60 reads as 80 to 80.
            get { return Mathf.Max(MinQuality, maxQuality); }
        }

        public float PriceMultiplier
        {
            // Zero or negative multipliers read as 1.
            get { return priceMultiplier <= 0f ? 1f : priceMultiplier; }
        }

        public string RequiredResearchId
        {
            get { return requiredResearchId ?? string.Empty; }
        }
    }

    [Serializable]
    public sealed class ComponentCategoryBalance
    {
        [SerializeField]
        [Tooltip("PC component category.")]
        private PcComponentType category;

        [SerializeField]
        [Tooltip("Category base price.")]
        private Numbers.BigDoubleSerialized basePrice = new Numbers.BigDoubleSerialized(Numbers.BigDouble.Zero);

        [SerializeField]
        [Tooltip("Score weight used by PC quality, revenue, and part contribution calculations.")]
        private float scoreWeight = 1f;

        public ComponentCategoryBalance()
        {
        }

        public ComponentCategoryBalance(PcComponentType category, int basePrice, float scoreWeight)
        {
            this.category = category;
            // The int base price is widened to double before it is wrapped.
            this.basePrice = new Numbers.BigDoubleSerialized((double)basePrice);
            this.scoreWeight = scoreWeight;
        }

        public PcComponentType Category
        {
            get { return category; }
        }

        public Numbers.BigDouble BasePrice
        {
            // A null or negative base price reads as zero.
            get { return basePrice == null ? Numbers.BigDouble.Zero : Numbers.BigDouble.Max(Numbers.BigDouble.Zero, basePrice.ToBigDouble()); }
        }

        public float ScoreWeight
        {
            // Negative weights read as zero; positive values pass through unchanged.
            get { return scoreWeight < 0f ? 0f : scoreWeight; }
        }
    }
}
