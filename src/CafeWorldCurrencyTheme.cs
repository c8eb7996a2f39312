/*
 * Holds an optional sprite and size multiplier for each of ten money tiers, loaded from Resources
 * by path. The sprite catalog calls Load once, reads GetTierSprite for each tier index and asks
 * GetTierSizeScale only when that sprite is present. A missing asset or a null sprite makes the
 * catalog use generated art.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenuAttribute(
        fileName = "CafeWorldCurrencyTheme",
        menuName = "Internet Cafe Idle/Cafe World/Currency Theme")]
    public sealed class CafeWorldCurrencyTheme : ScriptableObject
    {
        // Loaded from Resources; no asset assigned means the built-in generated tiers are used.
        public const string ResourcePath = "InternetCafeIdle/CafeWorldCurrencyTheme";

        public const int TierCount = 10;

        /// <summary>
        /// Upper bound of every returned scale, and the value returned when a tier has no
        /// configured entry.
        /// </summary>
        private const float MaximumTierSizeScale = 0.9f;

        [SerializeField]
        [TooltipAttribute("One sprite per money tier, in order: 1, 10, 100, 1K, 10K, 100K, 1M, 10M, 100M, 1B. Amounts above 1B keep using the last one.")]
        private Sprite[] tierSprites = new Sprite[TierCount];

        [SerializeField]
        [TooltipAttribute("Rendered size per money tier, as a multiplier of the old 1.1x sprite size (the size the tier-1 coin was drawn at before this ladder). The default ladder makes the longest visible side of each tier 0.50x (tier 1) to 0.90x (1B) of the old coin's, in even steps. Rebuild the theme asset to recompute it from the sprites.")]
        private float[] tierSizeScales = new float[]
        {
            0.50f, 0.445f, 0.366f, 0.393f, 0.421f, 0.448f, 0.627f, 0.521f, 0.592f, 0.523f
        };

        public static CafeWorldCurrencyTheme Load()
        {
            return Resources.Load<CafeWorldCurrencyTheme>(ResourcePath);
        }

        public Sprite GetTierSprite(int tierIndex)
        {
            // A null array, a short array or an index out of range all yield null, which the
            // catalog treats as having no theme sprite.
            if (tierSprites == null || tierIndex < 0 || tierIndex >= tierSprites.Length)
            {
                return null;
            }

            return tierSprites[tierIndex];
        }

        public float GetTierSizeScale(int tierIndex)
        {
            if (tierSizeScales == null || tierIndex < 0 || tierIndex >= tierSizeScales.Length)
            {
                return MaximumTierSizeScale;
            }

            // Out-of-range authored values are pulled into 0.05 to 0.9, so 1.5 becomes 0.9 and 0
            // becomes 0.05.
            return Mathf.Clamp(tierSizeScales[tierIndex], 0.05f, MaximumTierSizeScale);
        }
    }
}
