/*
 * Holds one prebuilt PC listed in the store, with its parts, quality, revenue, cost and price. The
 * constructor normalizes its inputs so that later readers never see null lists, blank ids or
 * negative amounts. The sold flag is the only value that can change after construction.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ReadyPcOffer
    {
        public ReadyPcOffer(
            string offerId,
            string displayName,
            Sprite icon,
            IReadOnlyList<PcComponentDefinition> components,
            int overallQuality,
            string pcClass,
            BigDouble pcMinuteRevenue,
            BigDouble basePartsCost,
            BigDouble price,
            int markupBasisPoints,
            string fingerprint,
            bool isPinnedStarter,
            bool isSold,
            float discountPercent = 0f)
        {
            // A blank offer id becomes "ready_pc_unknown", so several offers built without ids
            // would share that id.
            OfferId = string.IsNullOrWhiteSpace(offerId) ? "ready_pc_unknown" : offerId;
            // A blank display name falls back to Loc.Get with the pcstore.fallback.ready_pc key.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Loc.Get("pcstore.fallback.ready_pc") : displayName;
            Icon = icon;
            Components = CopyComponents(components);
            OverallQuality = ClampQuality(overallQuality);
            // A blank class is derived from the already clamped quality. For example, an input
            // quality of −5 is classified as 0.
            PcClass = string.IsNullOrWhiteSpace(pcClass) ? PcQualityClassifier.GetClass(OverallQuality) : pcClass;
            // Revenue, parts cost, price and discount are only clamped from below at zero. No
            // upper bound is applied.
            PcMinuteRevenue = pcMinuteRevenue < BigDouble.Zero ? BigDouble.Zero : pcMinuteRevenue;
            BasePartsCost = basePartsCost < BigDouble.Zero ? BigDouble.Zero : basePartsCost;
            Price = price < BigDouble.Zero ? BigDouble.Zero : price;
            DiscountPercent = discountPercent < 0f ? 0f : discountPercent;
            // The markup is stored as given, without clamping.
            MarkupBasisPoints = markupBasisPoints;
            // A blank fingerprint, including whitespace-only text, is stored as the empty string.
            Fingerprint = string.IsNullOrWhiteSpace(fingerprint) ? string.Empty : fingerprint;
            IsPinnedStarter = isPinnedStarter;
            IsSold = isSold;
        }

        public string OfferId { get; }

        public string DisplayName { get; }

        public Sprite Icon { get; }

        public IReadOnlyList<PcComponentDefinition> Components { get; }

        public int OverallQuality { get; }

        public string PcClass { get; }

        public BigDouble PcMinuteRevenue { get; }

        public BigDouble BasePartsCost { get; }

        public BigDouble Price { get; }

        public float DiscountPercent { get; }
        public bool HasDiscount => DiscountPercent > 0f;

        public int MarkupBasisPoints { get; }

        public string Fingerprint { get; }

        public bool IsPinnedStarter { get; }

        public bool IsSold { get; private set; }

        public void SetSold(bool isSold)
        {
            IsSold = isSold;
        }

        /// <summary>
        /// Copies the parts into a new read-only list, so later changes to the caller's list do not
        /// affect the offer. Null entries and types that PcComponentRules does not treat as
        /// gameplay types are dropped. A null input gives an empty list.
        /// </summary>
        private static IReadOnlyList<PcComponentDefinition> CopyComponents(IReadOnlyList<PcComponentDefinition> components)
        {
            List<PcComponentDefinition> copy = new List<PcComponentDefinition>();

            if (components == null)
            {
                return copy.AsReadOnly();
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != null && PcComponentRules.IsGameplayComponentType(components[i].ComponentType))
                {
                    copy.Add(components[i]);
                }
            }

            return copy.AsReadOnly();
        }

        private static int ClampQuality(int quality)
        {
            return quality < 0 ? 0 : quality;
        }
    }
}
