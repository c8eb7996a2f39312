/*
 * Asset holding the market refresh interval, the discount chance and range, and the number of
 * guaranteed affordable items. Getters clamp the values whenever they are read. OnValidate writes
 * clamped values back after inspector edits.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_MarketGenerationConfig", menuName = "Internet Cafe Idle/Balance/Market Generation Config", order = 141)]
    public sealed class MarketGenerationConfig : ScriptableObject
    {
        [SerializeField, Tooltip("Market refresh cadence in seconds.")]
        private float refreshSeconds = 90f;

        [SerializeField, Range(0f, 1f), Tooltip("Chance an item receives a discount.")]
        private float discountChance = 0.30f;

        [SerializeField, Range(0f, 1f), Tooltip("Minimum discount percent.")]
        private float discountMinPercent = 0.05f;

        [SerializeField, Range(0f, 1f), Tooltip("Maximum discount percent.")]
        private float discountMaxPercent = 0.40f;

        [SerializeField, Min(0), Tooltip("Number of affordable items guaranteed by future market generation.")]
        private int guaranteedAffordableItems = 2;

        /// <summary>
        /// Zero or negative reads as 90 seconds, although OnValidate already raises edited values
        /// to at least 0.1.
        /// </summary>
        public float RefreshSeconds => refreshSeconds <= 0f ? 90f : refreshSeconds;
        public float DiscountChance => Mathf.Clamp01(discountChance);

        public float DiscountMinPercent => Mathf.Clamp01(discountMinPercent);

        /// <summary>
        /// The maximum is clamped against the already-clamped minimum, so it never reads below it;
        /// e.g. min 0.5 with max 0.3 reads as 0.5.
        /// </summary>
        public float DiscountMaxPercent => Mathf.Clamp(discountMaxPercent, DiscountMinPercent, 1f);

        public int GuaranteedAffordableItems => guaranteedAffordableItems < 0 ? 0 : guaranteedAffordableItems;

        private void OnValidate()
        {
            refreshSeconds = Mathf.Max(0.1f, refreshSeconds);
            discountChance = Mathf.Clamp01(discountChance);
            discountMinPercent = Mathf.Clamp01(discountMinPercent);
            // This relies on discountMinPercent being clamped on the line above, so the order of
            // these assignments matters.
            discountMaxPercent = Mathf.Clamp(discountMaxPercent, discountMinPercent, 1f);
            guaranteedAffordableItems = Mathf.Max(0, guaranteedAffordableItems);
        }
    }
}
