/*
 * Defines serializable data that describes research: effects with a target, tier and numeric
 * values, unlock conditions with id, integer and money thresholds, and selectable choices with
 * text, tag, optional cost override and effects. Values are stored in Unity-serialized private
 * fields, and the public getters normalize them on read. Null strings become empty, missing or
 * negative money becomes zero, and negative integer thresholds become zero. Choice text is also
 * resolved through Loc, using a key built from a research id supplied at runtime and the choice
 * id. The serialized text is passed as the fallback.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class ResearchEffectDefinition
    {
        [Tooltip("Generic effect kind. Effects are data-only in this prompt and are not applied yet.")]
        [SerializeField] private ResearchEffectType effectType;

        [Tooltip("Stable id for the affected target, such as a hardware family, service id, network id, or balance key.")]
        [SerializeField] private string targetId;

        /// <summary>
        /// Since componentType always holds some enum value, this flag is what separates "no
        /// component target" from the enum's default member.
        /// </summary>
        [Tooltip("Optional PC component category target for hardware/store effects.")]
        [SerializeField] private bool hasComponentType;

        [Tooltip("Optional PC component category target for hardware/store effects.")]
        [SerializeField] private PcComponentType componentType;

        [Tooltip("Optional tier value used by tier unlock or tier-scaled effects.")]
        [SerializeField] private int tier;

        [Tooltip("Percent value for multiplier-style effects. Interpretation is owned by the future effect applier.")]
        [SerializeField] private float percentValue;

        [Tooltip("Flat numeric value for non-economy effects such as capacity or count.")]
        [SerializeField] private float flatValue;

        /// <summary>
        /// Initialized to zero so that instances built in code, rather than loaded, still have a
        /// wrapper to read.
        /// </summary>
        [Tooltip("Money value for economy effects, stored with the existing BigDouble serializer.")]
        [SerializeField] private BigDoubleSerialized moneyValue = new BigDoubleSerialized(BigDouble.Zero);

        public ResearchEffectType EffectType => effectType;
        public string TargetId => targetId ?? string.Empty;
        public bool HasComponentType => hasComponentType;
        public PcComponentType ComponentType => componentType;
        public int Tier => tier;
        public float PercentValue => percentValue;
        public float FlatValue => flatValue;
        /// <summary>
        /// A null wrapper reads as zero, and negative stored amounts are raised to zero, so
        /// consumers never see a negative money value.
        /// </summary>
        public BigDouble MoneyValue => moneyValue == null ? BigDouble.Zero : BigDouble.Max(BigDouble.Zero, moneyValue.ToBigDouble());
    }

    [Serializable]
    public sealed class ResearchUnlockCondition
    {
        [Tooltip("Condition kind that controls whether a research definition is available.")]
        [SerializeField] private ResearchUnlockConditionType conditionType;

        [Tooltip("Stable id used by id-based conditions. For choices, use either choiceId or researchId:choiceId.")]
        [SerializeField] private string idValue;

        [Tooltip("Integer threshold used by count/tier conditions.")]
        [SerializeField] private int intValue;

        [Tooltip("Money threshold used by economy conditions, stored with the existing BigDouble serializer.")]
        [SerializeField] private BigDoubleSerialized moneyValue = new BigDoubleSerialized(BigDouble.Zero);

        public ResearchUnlockConditionType ConditionType => conditionType;
        public string IdValue => idValue ?? string.Empty;
        /// <summary>
        /// Negative thresholds read as 0, so a count or tier check can never demand less than
        /// nothing.
        /// </summary>
        public int IntValue => intValue < 0 ? 0 : intValue;
        /// <summary>
        /// Applies the same null and negative handling as the effect money value.
        /// </summary>
        public BigDouble MoneyValue => moneyValue == null ? BigDouble.Zero : BigDouble.Max(BigDouble.Zero, moneyValue.ToBigDouble());
    }

    [Serializable]
    public sealed class ResearchChoiceDefinition
    {
        /// <summary>
        /// This field is not serialized and stays empty until SetLocalizationResearchId runs. Until
        /// then, every text getter returns the raw serialized field.
        /// </summary>
        [System.NonSerialized] private string localizationResearchId;

        [Tooltip("Stable choice id saved when this option is selected. Do not rename after release.")]
        [SerializeField] private string choiceId;

        [Tooltip("Player-facing choice name.")]
        [SerializeField] private string displayName;

        [Tooltip("Short choice summary for compact UI.")]
        [SerializeField] private string shortDescription;

        [Tooltip("Optional tooltip title for this choice.")]
        [SerializeField] private string tooltipTitle;

        /// <summary>
        /// Data saved under the field name "tooltip" still loads into this field.
        /// </summary>
        [FormerlySerializedAs("tooltip")]
        [Tooltip("Longer tooltip text for this choice.")]
        [SerializeField] private string tooltipBody;

        [Tooltip("Small tag text such as CHEAP, FAST, or SAFE.")]
        [SerializeField] private string tagText;

        [Tooltip("Optional choice-specific money cost stored with the existing BigDouble serializer.")]
        [SerializeField] private BigDoubleSerialized optionalMoneyCostOverride = new BigDoubleSerialized(BigDouble.Zero);

        [Tooltip("When enabled, this choice uses its own money cost instead of the parent research cost.")]
        [SerializeField] private bool hasMoneyCostOverride;

        [Tooltip("Data-only effects for this choice. They are not applied in this prompt.")]
        [SerializeField] private List<ResearchEffectDefinition> effects = new List<ResearchEffectDefinition>();

        /// <summary>
        /// A blank id reports "choice_unknown". The localization key, however, uses the raw
        /// choiceId, so a blank id never gets a localized lookup.
        /// </summary>
        public string ChoiceId => string.IsNullOrWhiteSpace(choiceId) ? "choice_unknown" : choiceId;
        /// <summary>
        /// The lookup result is captured with "is var". If it is blank, the name falls back to
        /// ChoiceId, so an unlocalized choice with an empty displayName shows "choice_unknown".
        /// </summary>
        public string DisplayName => GetLocalizedContent("display_name", displayName) is var name && !string.IsNullOrWhiteSpace(name) ? name : ChoiceId;
        public string ShortDescription => GetLocalizedContent("short_description", shortDescription) ?? string.Empty;
        /// <summary>
        /// Forms a fallback chain: localized title, then the raw title, then DisplayName, which in
        /// turn falls back to ChoiceId.
        /// </summary>
        public string TooltipTitle => GetLocalizedContent("tooltip_title", tooltipTitle) is var title && !string.IsNullOrWhiteSpace(title) ? title : DisplayName;
        /// <summary>
        /// Reads TooltipBody, so each check performs its own lookup.
        /// </summary>
        public bool HasTooltipBody => !string.IsNullOrWhiteSpace(TooltipBody);
        public string TooltipBody => GetLocalizedContent("tooltip_body", tooltipBody) ?? string.Empty;
        public string Tooltip => TooltipBody;
        public string TagText => GetLocalizedContent("tag_text", tagText) ?? string.Empty;
        public bool HasMoneyCostOverride => hasMoneyCostOverride;
        public BigDouble OptionalMoneyCostOverride => optionalMoneyCostOverride == null
            ? BigDouble.Zero
            : BigDouble.Max(BigDouble.Zero, optionalMoneyCostOverride.ToBigDouble());
        /// <summary>
        /// The cast gives both operands of ?? the same type. A null list, for example one assigned
        /// null by serialization, yields an empty array.
        /// </summary>
        public IReadOnlyList<ResearchEffectDefinition> Effects => (IReadOnlyList<ResearchEffectDefinition>)effects ?? Array.Empty<ResearchEffectDefinition>();

        /// <summary>
        /// Sets the research id that forms the middle of every localization key for this choice.
        /// </summary>
        internal void SetLocalizationResearchId(string researchId)
        {
            localizationResearchId = researchId;
        }

        private string GetLocalizedContent(string fieldName, string fallback)
        {
            // Without both ids no key can be built, so the serialized text is returned unchanged.
            if (string.IsNullOrWhiteSpace(localizationResearchId) || string.IsNullOrWhiteSpace(choiceId))
            {
                return fallback;
            }

            // For research "r1", choice "fast" and field "display_name", the key is
            // "so.research.r1.choice.fast.display_name".
            return Loc.GetContent($"so.research.{localizationResearchId}.choice.{choiceId}.{fieldName}", fallback);
        }
    }
}
