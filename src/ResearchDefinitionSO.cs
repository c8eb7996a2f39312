/*
 * Stores one research entry as an editable asset: its text, images, costs, unlock conditions, and
 * either direct effects or two choices. The public text properties look up localized content under
 * so.research.{researchId}.{field}, fall back to the serialized text, and skip the lookup when the
 * id is blank. ToRuntimeDefinition builds the runtime definition from the raw serialized text, the
 * clamped cost values and, depending on the choice mode, either the effects or the first two
 * choices. OnValidate clamps negative research points and warns when a ChoiceAorB entry does not
 * have two choices.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_ResearchDefinition", menuName = "Internet Cafe Idle/Research/Research Definition", order = 129)]
    public sealed class ResearchDefinitionSO : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Stable research id used by runtime state and saves. Do not rename after release.")]
        string researchId;

        [SerializeField]
        [Tooltip("Player-facing research name.")]
        string displayName;

        [SerializeField]
        [Tooltip("Research category used for grouping and filtering.")]
        ResearchCategory category;

        [SerializeField]
        [Tooltip("Short locked/available summary.")]
        string shortDescription;

        [SerializeField]
        [Tooltip("Hint shown while this research is locked.")]
        string lockedHint;

        [SerializeField]
        [Tooltip("Description shown after this research is decoded.")]
        string decodedDescription;

        [SerializeField]
        [Tooltip("Optional tooltip title for this research.")]
        string tooltipTitle;

        [SerializeField]
        [TextArea]
        [Tooltip("Optional tooltip body for this research.")]
        string tooltipBody;

        [SerializeField]
        [Tooltip("Optional image shown while this research is actively decoding. Uses the research database default when empty.")]
        Sprite decodingImage;

        [SerializeField]
        [Tooltip("Optional image shown in decoded/completed research panels. Uses the research database default when empty.")]
        Sprite completedImage;

        [SerializeField]
        [Tooltip("Single applies the parent effects. Choice A/B records one selected option and skips the other option.")]
        ResearchChoiceMode choiceMode;

        [SerializeField]
        [Tooltip("Money cost stored with the existing BigDouble serializer.")]
        BigDoubleSerialized moneyCost = new BigDoubleSerialized(BigDouble.Zero);

        [SerializeField]
        [Min(0f)]
        [Tooltip("Research points required to decode this research.")]
        float requiredResearchPoints;

        [SerializeField]
        [Tooltip("Conditions required before this research can become available.")]
        List<ResearchUnlockCondition> unlockConditions = new List<ResearchUnlockCondition>();

        [SerializeField]
        [Tooltip("When enabled, this research can be completed more than once. Default is false.")]
        bool repeatable;

        [SerializeField]
        [Tooltip("When enabled, completing this research writes a Cafe Log line. Only research that unlocks something visible does (panel, room, machine, part tier, network level, researcher tier, Gold Master).")]
        bool writesCafeLog;

        [SerializeField]
        [Tooltip("Data-only effects for Single choice research.")]
        List<ResearchEffectDefinition> effects = new List<ResearchEffectDefinition>();

        [SerializeField]
        [Tooltip("Exactly two options for ChoiceAorB research.")]
        List<ResearchChoiceDefinition> choices = new List<ResearchChoiceDefinition>();

        /// <summary>
        /// A blank id falls back to research_unknown here, while the localization keys and choice
        /// tagging use the raw field.
        /// </summary>
        public string ResearchId => string.IsNullOrWhiteSpace(researchId) ? "research_unknown" : researchId;
        public string DisplayName
        {
            get
            {
                string localizedDisplayName = GetLocalizedContent("display_name", displayName);
                // Falls back from the localized name to the serialized name to ResearchId, so it
                // is never blank.
                return string.IsNullOrWhiteSpace(localizedDisplayName) ? ResearchId : localizedDisplayName;
            }
        }
        public ResearchCategory Category => category;
        public string ShortDescription => GetLocalizedContent("short_description", shortDescription) ?? string.Empty;
        public string LockedHint => GetLocalizedContent("locked_hint", lockedHint) ?? string.Empty;
        public string DecodedDescription => GetLocalizedContent("decoded_description", decodedDescription) ?? string.Empty;
        public string TooltipTitle
        {
            get
            {
                string localizedTooltipTitle = GetLocalizedContent("tooltip_title", tooltipTitle);
                // Falls back to DisplayName when no title is set, and TooltipBody below falls back
                // to DecodedDescription.
                return string.IsNullOrWhiteSpace(localizedTooltipTitle) ? DisplayName : localizedTooltipTitle;
            }
        }
        public string TooltipBody
        {
            get
            {
                string localizedTooltipBody = GetLocalizedContent("tooltip_body", tooltipBody);
                return string.IsNullOrWhiteSpace(localizedTooltipBody) ? DecodedDescription : localizedTooltipBody;
            }
        }
        public Sprite DecodingImage => decodingImage;
        public Sprite CompletedImage => completedImage;
        public ResearchChoiceMode ChoiceMode => choiceMode;
        /// <summary>
        /// A null or negative serialized cost reads as zero.
        /// </summary>
        public BigDouble MoneyCost => moneyCost == null ? BigDouble.Zero : BigDouble.Max(BigDouble.Zero, moneyCost.ToBigDouble());
        public float RequiredResearchPoints => requiredResearchPoints < 0f ? 0f : requiredResearchPoints;
        public bool Repeatable => repeatable;
        public bool WritesCafeLog => writesCafeLog;
        public IReadOnlyList<ResearchUnlockCondition> UnlockConditions => (IReadOnlyList<ResearchUnlockCondition>)unlockConditions ?? Array.Empty<ResearchUnlockCondition>();
        public IReadOnlyList<ResearchEffectDefinition> Effects => (IReadOnlyList<ResearchEffectDefinition>)effects ?? Array.Empty<ResearchEffectDefinition>();
        public IReadOnlyList<ResearchChoiceDefinition> Choices
        {
            get
            {
                // Reading Choices re-tags every non-null choice with this research id each time,
                // as a side effect.
                PrepareChoicesForLocalization();
                return (IReadOnlyList<ResearchChoiceDefinition>)choices ?? Array.Empty<ResearchChoiceDefinition>();
            }
        }

        public ResearchDefinition ToRuntimeDefinition(Sprite defaultDecodingImage = null, Sprite defaultCompletedImage = null)
        {
            bool choiceAorB = choiceMode == ResearchChoiceMode.ChoiceAorB;
            return ResearchDefinition.CreateRuntime(
                ResearchId,
                displayName,
                category,
                shortDescription,
                lockedHint,
                decodedDescription,
                tooltipTitle,
                tooltipBody,
                decodingImage,
                completedImage,
                defaultDecodingImage,
                defaultCompletedImage,
                choiceMode,
                MoneyCost,
                RequiredResearchPoints,
                repeatable,
                UnlockConditions,
                choiceAorB ? Array.Empty<ResearchEffectDefinition>() : Effects,
                choiceAorB ? GetFirstTwoChoices() : Array.Empty<ResearchChoiceDefinition>(),
                writesCafeLog);
        }

        IReadOnlyList<ResearchChoiceDefinition> GetFirstTwoChoices()
        {
            var result = new List<ResearchChoiceDefinition>();
            if (choices == null)
            {
                return result;
            }

            // Null entries are skipped and anything after two valid choices is dropped. For
            // example, [null, A, B, C] gives [A, B].
            for (int i = 0; i < choices.Count && result.Count < 2; i++)
            {
                if (choices[i] != null)
                {
                    choices[i].SetLocalizationResearchId(researchId);
                    result.Add(choices[i]);
                }
            }

            return result;
        }

        string GetLocalizedContent(string fieldName, string fallback)
        {
            return string.IsNullOrWhiteSpace(researchId)
                ? fallback
                : Loc.GetContent($"so.research.{researchId}.{fieldName}", fallback);
        }

        void PrepareChoicesForLocalization()
        {
            if (choices == null)
            {
                return;
            }

            for (int i = 0; i < choices.Count; i++)
            {
                choices[i]?.SetLocalizationResearchId(researchId);
            }
        }

        void OnValidate()
        {
            if (requiredResearchPoints < 0f)
            {
                requiredResearchPoints = 0f;
            }

            // This only warns and does not trim or pad. The count includes null entries, while
            // conversion skips them.
            if (choiceMode == ResearchChoiceMode.ChoiceAorB && choices != null && choices.Count != 2)
            {
                Debug.LogWarning($"ChoiceAorB research should have exactly two choices: {name}.", this);
            }
        }
    }
}
#pragma warning restore CS0618
