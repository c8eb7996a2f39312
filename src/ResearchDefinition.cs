/*
 * Holds one research entry's authored data and exposes it through read-only properties that
 * localize text, fill in defaults and clamp numbers. Text properties go through
 * GetLocalizedContent, which builds a key from the raw research id and falls back to the
 * serialized string. Sprite properties prefer a per-entry image over the database default. Entries
 * come either from Unity serialization or from CreateRuntime, which copies the lists it is given.
 * Choice entries receive the parent research id before Choices or TryGetChoice hands them out, so
 * their own localization can use it.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class ResearchDefinition
    {
        /// <summary>
        /// Also serves as the key segment for every localized text field and as the id handed to
        /// each choice.
        /// </summary>
        [SerializeField]
        [Tooltip("Stable research id used by runtime state and saves. Do not rename after release.")]
        private string researchId;

        [SerializeField]
        [Tooltip("Player-facing research name.")]
        private string displayName;

        [SerializeField]
        [Tooltip("Research category used for grouping and filtering.")]
        private ResearchCategory category;

        [SerializeField]
        [Tooltip("Short locked/available summary.")]
        private string shortDescription;

        [SerializeField]
        [Tooltip("Hint shown while this research is locked.")]
        private string lockedHint;

        [SerializeField]
        [Tooltip("Description shown after this research is decoded.")]
        private string decodedDescription;

        [SerializeField]
        [Tooltip("Optional tooltip title for this research.")]
        private string tooltipTitle;

        [SerializeField]
        [Tooltip("Optional tooltip body for this research.")]
        private string tooltipBody;

        [SerializeField]
        [Tooltip("Optional image shown while this research is actively decoding.")]
        private Sprite decodingImage;

        [SerializeField]
        [Tooltip("Optional image shown after this research is decoded or completed.")]
        private Sprite completedImage;

        [SerializeField]
        [Tooltip("Default decoding image supplied by the research database.")]
        private Sprite defaultDecodingImage;

        [SerializeField]
        [Tooltip("Default decoded/completed image supplied by the research database.")]
        private Sprite defaultCompletedImage;

        [SerializeField]
        [Tooltip("Money cost stored with the existing BigDouble serializer.")]
        private BigDoubleSerialized moneyCost = new BigDoubleSerialized(BigDouble.Zero);

        [SerializeField]
        [Tooltip("Single applies the parent effects. Choice A/B records one selected option and skips the other options.")]
        private ResearchChoiceMode choiceMode;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Research points required to decode this research.")]
        private float requiredResearchPoints;

        [SerializeField]
        [Tooltip("When enabled, this research can be completed more than once. Default is false.")]
        private bool repeatable;

        [SerializeField]
        [Tooltip("When enabled, completing this research writes a Cafe Log line. Only research that unlocks something visible does.")]
        private bool writesCafeLog;

        [SerializeField]
        [Tooltip("Conditions required before this research can become available.")]
        private List<ResearchUnlockCondition> unlockConditions = new List<ResearchUnlockCondition>();

        [SerializeField]
        [Tooltip("Data-only effects for Single choice research. They are not applied in this prompt.")]
        private List<ResearchEffectDefinition> singleChoiceEffects = new List<ResearchEffectDefinition>();

        [SerializeField]
        [Tooltip("A/B options for ChoiceAorB research.")]
        private List<ResearchChoiceDefinition> choices = new List<ResearchChoiceDefinition>();

        /// <summary>
        /// Blank or whitespace ids read as "research_unknown", but the localization lookups use the
        /// raw field, so an entry without an id gets no localized text at all.
        /// </summary>
        public string ResearchId => string.IsNullOrWhiteSpace(researchId) ? "research_unknown" : researchId;
        /// <summary>
        /// The property pattern rejects null and the whitespace test rejects blanks, so an entry
        /// with no usable name shows its id instead, e.g. "research_unknown" when both are empty.
        /// </summary>
        public string DisplayName => GetLocalizedContent("display_name", displayName) is { } name && !string.IsNullOrWhiteSpace(name)
            ? name
            : ResearchId;
        public ResearchCategory Category => category;
        /// <summary>
        /// Null results become empty strings here and in the next two properties, so UI code can
        /// bind them without null checks.
        /// </summary>
        public string ShortDescription => GetLocalizedContent("short_description", shortDescription) ?? string.Empty;
        public string LockedHint => GetLocalizedContent("locked_hint", lockedHint) ?? string.Empty;
        public string DecodedDescription => GetLocalizedContent("decoded_description", decodedDescription) ?? string.Empty;
        /// <summary>
        /// Falls back to DisplayName, which itself ends at a non-blank id, so the title is never
        /// blank.
        /// </summary>
        public string TooltipTitle
        {
            get
            {
                string title = GetLocalizedContent("tooltip_title", tooltipTitle);
                return string.IsNullOrWhiteSpace(title) ? DisplayName : title;
            }
        }
        /// <summary>
        /// Tests only the tooltip body itself, so this can be false while TooltipBody still returns
        /// the decoded description.
        /// </summary>
        public bool HasTooltipBody => !string.IsNullOrWhiteSpace(GetLocalizedContent("tooltip_body", tooltipBody));
        public string TooltipBody
        {
            get
            {
                string body = GetLocalizedContent("tooltip_body", tooltipBody);
                return string.IsNullOrWhiteSpace(body) ? DecodedDescription : body;
            }
        }
        /// <summary>
        /// Unity's overloaded != also treats a destroyed sprite as missing, so that case falls back
        /// to the database default too.
        /// </summary>
        public Sprite DecodingImage => decodingImage != null ? decodingImage : defaultDecodingImage;
        public Sprite CompletedImage => completedImage != null ? completedImage : defaultCompletedImage;
        public Sprite DefaultDecodingImage => defaultDecodingImage;
        public Sprite DefaultCompletedImage => defaultCompletedImage;
        public ResearchChoiceMode ChoiceMode => choiceMode;
        /// <summary>
        /// A missing serialized value reads as zero and a negative one is raised to zero, so
        /// callers can compare it against money without checking the sign.
        /// </summary>
        public BigDouble MoneyCost => moneyCost == null
            ? BigDouble.Zero
            : BigDouble.Max(BigDouble.Zero, moneyCost.ToBigDouble());
        /// <summary>
        /// Clamped on read as well as in CreateRuntime, because a serialized asset can still hold a
        /// negative value.
        /// </summary>
        public float RequiredResearchPoints => requiredResearchPoints < 0f ? 0f : requiredResearchPoints;
        public bool Repeatable => repeatable;
        public bool WritesCafeLog => writesCafeLog;
        /// <summary>
        /// The cast returns the backing list itself rather than a copy, and the empty array covers
        /// a null field.
        /// </summary>
        public IReadOnlyList<ResearchUnlockCondition> UnlockConditions => (IReadOnlyList<ResearchUnlockCondition>)unlockConditions ?? Array.Empty<ResearchUnlockCondition>();
        public IReadOnlyList<ResearchEffectDefinition> SingleChoiceEffects => (IReadOnlyList<ResearchEffectDefinition>)singleChoiceEffects ?? Array.Empty<ResearchEffectDefinition>();
        public IReadOnlyList<ResearchChoiceDefinition> Choices
        {
            get
            {
                // Runs on every read, so each choice carries this entry's raw id even when the
                // list came from serialization. A blank id is passed on unchanged.
                PrepareChoicesForLocalization();
                return (IReadOnlyList<ResearchChoiceDefinition>)choices ?? Array.Empty<ResearchChoiceDefinition>();
            }
        }

        /// <summary>
        /// Convenience overload that leaves the tooltips empty and the images unset, and marks the
        /// entry as neither repeatable nor writing a Cafe Log line. It picks the mode from the
        /// choices: two choices give ChoiceAorB, while null or empty gives Single.
        /// </summary>
        public static ResearchDefinition CreateRuntime(
            string researchId,
            string displayName,
            ResearchCategory category,
            string shortDescription,
            string lockedHint,
            string decodedDescription,
            BigDouble moneyCost,
            float requiredResearchPoints,
            IReadOnlyList<ResearchUnlockCondition> unlockConditions,
            IReadOnlyList<ResearchEffectDefinition> singleChoiceEffects,
            IReadOnlyList<ResearchChoiceDefinition> choices)
        {
            return CreateRuntime(
                researchId,
                displayName,
                category,
                shortDescription,
                lockedHint,
                decodedDescription,
                string.Empty,
                string.Empty,
                null,
                null,
                null,
                null,
                choices != null && choices.Count > 0 ? ResearchChoiceMode.ChoiceAorB : ResearchChoiceMode.Single,
                moneyCost,
                requiredResearchPoints,
                false,
                unlockConditions,
                singleChoiceEffects,
                choices);
        }

        /// <summary>
        /// Builds an entry without Unity serialization. Points are clamped here, while the money
        /// cost is wrapped as given and only clamped when MoneyCost is read.
        /// </summary>
        public static ResearchDefinition CreateRuntime(
            string researchId,
            string displayName,
            ResearchCategory category,
            string shortDescription,
            string lockedHint,
            string decodedDescription,
            string tooltipTitle,
            string tooltipBody,
            Sprite decodingImage,
            Sprite completedImage,
            Sprite defaultDecodingImage,
            Sprite defaultCompletedImage,
            ResearchChoiceMode choiceMode,
            BigDouble moneyCost,
            float requiredResearchPoints,
            bool repeatable,
            IReadOnlyList<ResearchUnlockCondition> unlockConditions,
            IReadOnlyList<ResearchEffectDefinition> singleChoiceEffects,
            IReadOnlyList<ResearchChoiceDefinition> choices,
            bool writesCafeLog = false)
        {
            return new ResearchDefinition
            {
                researchId = researchId,
                displayName = displayName,
                category = category,
                shortDescription = shortDescription,
                lockedHint = lockedHint,
                decodedDescription = decodedDescription,
                tooltipTitle = tooltipTitle,
                tooltipBody = tooltipBody,
                decodingImage = decodingImage,
                completedImage = completedImage,
                defaultDecodingImage = defaultDecodingImage,
                defaultCompletedImage = defaultCompletedImage,
                choiceMode = choiceMode,
                moneyCost = new BigDoubleSerialized(moneyCost),
                requiredResearchPoints = requiredResearchPoints < 0f ? 0f : requiredResearchPoints,
                repeatable = repeatable,
                unlockConditions = CopyList(unlockConditions),
                singleChoiceEffects = CopyList(singleChoiceEffects),
                choices = CopyList(choices),
                writesCafeLog = writesCafeLog
            };
        }

        /// <summary>
        /// Uses ordinal string equality and returns the first match, so a duplicated choice id
        /// hides any later entries. A blank id, a null list or null entries never match. The found
        /// choice receives the parent id the same way Choices provides it.
        /// </summary>
        public bool TryGetChoice(string choiceId, out ResearchChoiceDefinition choice)
        {
            choice = null;
            if (string.IsNullOrWhiteSpace(choiceId) || choices == null)
            {
                return false;
            }

            for (int i = 0; i < choices.Count; i++)
            {
                ResearchChoiceDefinition candidate = choices[i];
                if (candidate != null && candidate.ChoiceId == choiceId)
                {
                    candidate.SetLocalizationResearchId(researchId);
                    choice = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With a non-blank id the key is "so.research.&lt;id&gt;.&lt;field&gt;". For example, id
        /// "abc" and field "locked_hint" give "so.research.abc.locked_hint", with the serialized
        /// text passed as the fallback.
        /// </summary>
        private string GetLocalizedContent(string fieldName, string fallback)
        {
            return string.IsNullOrWhiteSpace(researchId)
                ? fallback
                : Loc.GetContent($"so.research.{researchId}.{fieldName}", fallback);
        }

        private void PrepareChoicesForLocalization()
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

        /// <summary>
        /// Makes a shallow copy that drops null entries, so later edits to the caller's list do not
        /// reach this entry, although the items themselves are shared. A null source yields an
        /// empty list, never null.
        /// </summary>
        private static List<T> CopyList<T>(IReadOnlyList<T> source)
        {
            List<T> copy = new List<T>();
            if (source == null)
            {
                return copy;
            }

            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] != null)
                {
                    copy.Add(source[i]);
                }
            }

            return copy;
        }
    }
}
