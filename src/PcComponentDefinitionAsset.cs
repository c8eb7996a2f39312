/*
 * Authoring data for one PC component and for one hardware tier, edited in the Unity inspector.
 * The component asset's getters clean the serialized values on read: price and tier are floored at
 * zero and null strings become empty ones. ToRuntimeDefinition copies those cleaned values into a
 * PcComponentDefinition for game code. OnValidate clamps the same fields in the editor and logs
 * warnings for missing or badly formed ids and names. HardwareTierDefinition is a plain
 * serializable entry whose getters keep its quality range inside 0 to 100.
 */
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_PcComponentDefinition", menuName = "Internet Cafe Idle/PC Components/Component Definition", order = 100)]
    public sealed class PcComponentDefinitionAsset : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Stable component id used by catalogs and future save/runtime lookups. Do not rename after release.")]
        private string id;

        [SerializeField]
        [Tooltip("Designer-facing component name shown in UI.")]
        private string displayName;

        [SerializeField]
        [Tooltip("PC component category/type. Reuses the runtime PcComponentType enum.")]
        private PcComponentType category;

        [SerializeField]
        [Tooltip("Optional icon shown by PC Parts UI.")]
        private Sprite icon;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Component quality. Levels 1-10 stay at or below 100; levels 11-15 go above it.")]
        private int qualityScore;

        [SerializeField]
        [Tooltip("Component price stored with the existing BigDouble serializer.")]
        private BigDoubleSerialized basePrice = new BigDoubleSerialized(100d);

        [SerializeField]
        [Min(0f)]
        [Tooltip("Hardware progression tier. Tier 0 Starter parts are available from the beginning.")]
        private int tier;

        [SerializeField]
        [Tooltip("Optional research id that unlocks this specific component. Leave empty for tier/tag based unlocks.")]
        private string requiredResearchId;

        [SerializeField]
        [Tooltip("When enabled, this component ignores research tier/tag locks and is always available.")]
        private bool alwaysUnlocked;

        [SerializeField]
        [Tooltip("Optional PC Store tag used by research to unlock special tagged component groups.")]
        private string storeTag;

        public string Id => id;

        public string DisplayName
        {
            get
            {
                // With a non-blank id the name comes from Loc.GetContent under the key
                // so.component.<id>.name, with the serialized displayName passed as the second
                // argument. A blank id returns displayName unchanged.
                if (!string.IsNullOrWhiteSpace(id))
                    return Loc.GetContent("so.component." + id + ".name", displayName);
                return displayName;
            }
        }

        public PcComponentType ComponentType => category;

        public Sprite Icon => icon;

        public int Quality => qualityScore;

        /// <summary>
        /// A missing serializer yields zero, and BigDouble.Max raises a negative stored price to
        /// zero, so callers never see a price below zero.
        /// </summary>
        public BigDouble Price => basePrice != null ? BigDouble.Max(BigDouble.Zero, basePrice.ToBigDouble()) : BigDouble.Zero;

        /// <summary>
        /// A negative serialized tier reads as 0 even if OnValidate has not run.
        /// </summary>
        public int Tier => tier >= 0 ? tier : 0;

        /// <summary>
        /// Null strings read as empty here and in StoreTag, so callers can test the length without
        /// a null check.
        /// </summary>
        public string RequiredResearchId => requiredResearchId ?? string.Empty;

        public bool AlwaysUnlocked => alwaysUnlocked;

        public string StoreTag => storeTag ?? string.Empty;

        public PcComponentDefinition ToRuntimeDefinition()
        {
            // Name, price, tier and the string fields go through the sanitizing getters, so the
            // runtime copy gets the localized name and a non-negative price and tier. The id and
            // qualityScore are passed as stored.
            return new PcComponentDefinition(id, DisplayName, category, qualityScore, Price, Tier, RequiredResearchId,
                AlwaysUnlocked, StoreTag);
        }

        /// <summary>
        /// Unity calls this in the editor when the asset is loaded or edited. It clamps quality and
        /// tier to at least 0 and replaces a null price with zero before it checks the text fields.
        /// </summary>
        private void OnValidate()
        {
            qualityScore = Mathf.Max(0, qualityScore);
            tier = Mathf.Max(0, tier);
            if (basePrice == null)
                basePrice = new BigDoubleSerialized(BigDouble.Zero);
            // A blank id gets its own warning. Otherwise any leading or trailing whitespace, or
            // any space inside the id, triggers the formatting warning.
            if (string.IsNullOrWhiteSpace(id))
                Debug.LogWarning("PcComponentDefinitionAsset has no stable id.", this);
            else if (id.Trim() != id || id.IndexOf(' ') >= 0)
                Debug.LogWarning("PcComponentDefinitionAsset id should be stable, trimmed, and contain no spaces: " + id, this);
            if (string.IsNullOrWhiteSpace(displayName))
                Debug.LogWarning("PcComponentDefinitionAsset has no display name: " + name, this);
        }
    }

    /// <summary>
    /// Serializable as a nested object; each getter corrects the stored value on read without
    /// changing the field itself.
    /// </summary>
    [System.Serializable]
    public sealed class HardwareTierDefinition
    {
        [SerializeField]
        [Min(0f)]
        [Tooltip("Hardware tier number unlocked by research. Tier 0 is Starter.")]
        private int tier;

        [SerializeField]
        [Tooltip("Player-facing tier name.")]
        private string displayName;

        [SerializeField]
        [Range(0f, 100f)]
        [Tooltip("Minimum component quality expected for this tier.")]
        private int minQuality;

        [SerializeField]
        [Range(0f, 100f)]
        [Tooltip("Maximum component quality expected for this tier.")]
        private int maxQuality = 100;

        [SerializeField]
        [Tooltip("Optional research id that unlocks this hardware tier.")]
        private string requiredResearchId;

        public int Tier => tier >= 0 ? tier : 0;

        /// <summary>
        /// A blank name falls back to Loc.Format with the key pcstore.fallback.tier and the
        /// sanitized Tier.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? Loc.Format("pcstore.fallback.tier", Tier) : displayName;

        public int MinQuality => Mathf.Clamp(minQuality, 0, 100);

        /// <summary>
        /// The lower clamp bound is MinQuality, so the range never inverts: minQuality 60 with
        /// maxQuality 40 reads as 60 to 60.
        /// </summary>
        public int MaxQuality => Mathf.Clamp(maxQuality, MinQuality, 100);

        public string RequiredResearchId => requiredResearchId ?? string.Empty;
    }
}
