/*
 * Speaker data used by log selection. An activity preference pairs an activity flag set with a
 * non-negative weight. Localized text keeps one string per locale index and falls back to the
 * first entry when a locale is missing or blank. The speaker profile clamps its personality traits
 * to 0 to 1, copies its preferences, and turns the strongest matching preference weight into the
 * affinity that selection scoring multiplies by 1.5.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public readonly struct CafeLogActivityPreference
    {
        public CafeLogActivity Activity { get; }
        public int Weight { get; }

        public CafeLogActivityPreference(CafeLogActivity activity, int weight)
        {
            Activity = activity;
            // Negative weights become 0, which Prefers treats as no preference.
            Weight = Math.Max(0, weight);
        }
    }

    public sealed class CafeLogLocalizedText
    {
        private readonly string[] textByLocale;

        public IReadOnlyList<string> TextByLocale => textByLocale;
        /// <summary>
        /// True only when the entry count equals the locale count exactly, blank entries included.
        /// </summary>
        public bool HasCompleteCoverage => textByLocale.Length == CafeLogLocales.Count;

        public CafeLogLocalizedText(params string[] textByLocale)
        {
            // The array is cloned, so later edits to the caller's array do not change the stored
            // text; null gives an empty set.
            this.textByLocale = textByLocale != null ? (string[])textByLocale.Clone() : Array.Empty<string>();
        }

        public string Resolve(string languageCode)
        {
            // An index outside the array, or a blank entry, falls back to the first entry; with no
            // entries the result is empty.
            var index = CafeLogLocales.GetIndex(languageCode);
            if (index >= 0 && index < textByLocale.Length && !string.IsNullOrWhiteSpace(textByLocale[index]))
            {
                return textByLocale[index];
            }

            return textByLocale.Length > 0 ? textByLocale[0] : string.Empty;
        }
    }

    public sealed class CafeLogSpeakerProfile
    {
        private readonly CafeLogActivityPreference[] activityPreferences;

        public string StableId { get; }
        public string Id => StableId;
        public string Name { get; }
        public CafeLogLocalizedText LocalizedName { get; }
        public CafeLogSpeakerArchetype Archetype { get; }
        public CafeLogWritingStyle Style { get; }
        public CafeLogKnowledgeLevel Knowledge { get; }
        public float Patience { get; }
        public float Competitiveness { get; }
        public float Optimism { get; }
        public float Humor { get; }
        public float Profanity { get; }
        public float Verbosity { get; }
        public float TypoRate { get; }
        public CafeLogCasingStyle Casing { get; }
        public CafeLogPunctuationStyle Punctuation { get; }
        public CafeLogMessageFrequency MessageFrequency { get; }
        public float MessagesPerMinute { get; }
        public bool CallbackEligible { get; }
        public IReadOnlyList<CafeLogActivityPreference> ActivityPreferences => activityPreferences;

        public CafeLogSpeakerProfile(
            string stableId,
            string name,
            CafeLogSpeakerArchetype archetype,
            CafeLogWritingStyle style,
            CafeLogKnowledgeLevel knowledge,
            float patience,
            float competitiveness,
            float optimism,
            float humor,
            float profanity,
            float verbosity,
            float typoRate,
            CafeLogCasingStyle casing,
            CafeLogPunctuationStyle punctuation,
            CafeLogMessageFrequency messageFrequency,
            float messagesPerMinute,
            bool callbackEligible,
            IReadOnlyList<CafeLogActivityPreference> activityPreferences,
            CafeLogLocalizedText localizedName = null)
        {
            StableId = stableId ?? string.Empty;
            Name = name ?? string.Empty;
            Archetype = archetype;
            Style = style;
            Knowledge = knowledge;
            Patience = Clamp01(patience);
            Competitiveness = Clamp01(competitiveness);
            Optimism = Clamp01(optimism);
            Humor = Clamp01(humor);
            Profanity = Clamp01(profanity);
            Verbosity = Clamp01(verbosity);
            TypoRate = Clamp01(typoRate);
            Casing = casing;
            Punctuation = punctuation;
            MessageFrequency = messageFrequency;
            MessagesPerMinute = Math.Max(0f, messagesPerMinute);
            CallbackEligible = callbackEligible;
            // Without a localized name, every locale slot repeats the plain name.
            LocalizedName = localizedName ?? EnglishName(name);
            // Preferences are copied into a private array, and null becomes an empty one.
            this.activityPreferences = activityPreferences != null ? CopyPreferences(activityPreferences) : Array.Empty<CafeLogActivityPreference>();
        }

        /// <summary>
        /// Matches by flag overlap and takes the largest matching weight rather than a sum. With
        /// preferences (A, 3) and (A|B, 7), asking for B gives 7, and asking for an unrelated flag
        /// gives 0.
        /// </summary>
        public int GetActivityWeight(CafeLogActivity activity)
        {
            var weight = 0;
            for (var index = 0; index < activityPreferences.Length; index++)
            {
                if ((activityPreferences[index].Activity & activity) != 0)
                {
                    weight = Math.Max(weight, activityPreferences[index].Weight);
                }
            }

            return weight;
        }

        /// <summary>
        /// Divides by 10 and caps at 1, so weight 7 gives 0.7 and weight 15 gives 1.
        /// </summary>
        public float GetActivityAffinity(CafeLogActivity activity)
        {
            var weight = GetActivityWeight(activity);
            return Math.Min(1f, weight / 10f);
        }

        public bool Prefers(CafeLogActivity activity)
        {
            return GetActivityWeight(activity) > 0;
        }

        private static CafeLogActivityPreference[] CopyPreferences(IReadOnlyList<CafeLogActivityPreference> values)
        {
            var copy = new CafeLogActivityPreference[values.Count];
            for (var index = 0; index < values.Count; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }

        private static CafeLogLocalizedText EnglishName(string name)
        {
            var value = name ?? string.Empty;
            // Fifteen identical entries, so Resolve returns the name for any locale index from 0
            // to 14.
            return new CafeLogLocalizedText(value, value, value, value, value, value, value, value, value, value, value, value, value, value, value);
        }

        private static float Clamp01(float value)
        {
            return value < 0 ? 0 : value > 1 ? 1 : value;
        }
    }
}
