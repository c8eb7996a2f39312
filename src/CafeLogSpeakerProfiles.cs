/*
 * Holds a fixed table of speaker profiles and picks one per customer from the customer id and a
 * cafe seed, so a customer's voice can be rebuilt after a reload without saving it. Selection
 * seeds CafeLogDeterministicRandom with both values and uses its NextInt result, given the profile
 * count, directly as an array index. The profile array is built once when the class is first used,
 * so its order is part of every selection result. GetById and GetVoiceId add lookups by stable id
 * and a coarse voice grouping by archetype.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Cross-archetype identity for every voice allowed to say a combined cafe log message.
    /// Profiles are declarative presentation identities: they describe style, attitude, and plausible
    /// activities without changing cafe state. Runtime derivation selects a profile from live facts,
    /// so no cumulative social stat has to be serialized.
    /// </summary>
    public static class CafeLogSpeakerProfiles
    {
        /// <summary>
        /// Built once by the static initializer; All and Count expose this same array, and Select
        /// and SelectIndex depend on its length and order.
        /// </summary>
        private static readonly CafeLogSpeakerProfile[] Profiles = CreateProfiles();
        public static IReadOnlyList<CafeLogSpeakerProfile> All { get { return Profiles; } }
        public static int Count { get { return Profiles.Length; } }

        /// <summary>
        /// Returns the profile at SelectIndex for the pair, so the same customer id under the same
        /// seed always receives the same profile instance.
        /// </summary>
        public static CafeLogSpeakerProfile Select(int customerId, int cafeSeed)
        {
            int index = SelectIndex(customerId, cafeSeed);
            return Profiles[index];
        }

        /// <summary>
        /// The long seed is narrowed with a plain cast, which in the default unchecked context
        /// keeps only the low 32 bits: a seed of 4294967301 (2^32 + 5) selects exactly as a seed of
        /// 5 does.
        /// </summary>
        public static CafeLogSpeakerProfile Select(int customerId, long cafeSeed)
        { return Select(customerId, (int)cafeSeed); }

        /// <summary>Stable derivation: same customer+seed yields the same profile even after reload.</summary>
        public static int SelectIndex(int customerId, int cafeSeed)
        {
            // A fresh generator is seeded on every call, so nothing carries over between calls and
            // the result depends only on customerId, cafeSeed and the profile count.
            CafeLogDeterministicRandom random = new CafeLogDeterministicRandom(customerId, cafeSeed);
            // Adding, removing or reordering rows in CreateProfiles changes this index-to-profile
            // mapping, so existing customers would get a different voice on their next load.
            return random.NextInt(Profiles.Length);
        }

        /// <summary>
        /// Linear scan with ordinal, case-sensitive matching that returns the first profile whose
        /// StableId equals the argument, or null when none does; for example "SPK_REGULAR" finds
        /// nothing.
        /// </summary>
        public static CafeLogSpeakerProfile GetById(string stableId)
        {
            for (int i = 0; i < Profiles.Length; i++)
            {
                if (string.Equals(Profiles[i].StableId, stableId, StringComparison.Ordinal)) return Profiles[i];
            }
            return null;
        }

        /// <summary>
        /// Maps a speaker identity to an optional cast hint for <see cref="CafeLogMessageVariantResolver"/>.
        /// The voice id is a bounded presentation filter — never the source of truth for any fact or stat —
        /// and returns empty when the archetype has no cast pool, which the resolver treats as "no hint".
        /// </summary>
        public static string GetVoiceId(CafeLogSpeakerProfile profile)
        {
            // A null profile yields the same empty string as an archetype outside the switch, so
            // callers cannot tell the two apart.
            if (profile == null) return string.Empty;
            // Each of the thirteen archetypes used by the built-in profiles maps to one of four
            // voice ids: gamer, casual, plain or techie.
            switch (profile.Archetype)
            {
                case CafeLogSpeakerArchetype.CompetitiveLan:
                case CafeLogSpeakerArchetype.Impatient:
                    return "gamer";
                case CafeLogSpeakerArchetype.CasualPlayer:
                case CafeLogSpeakerArchetype.ChatSocial:
                case CafeLogSpeakerArchetype.Regular:
                    return "casual";
                case CafeLogSpeakerArchetype.NoviceEmailWeb:
                case CafeLogSpeakerArchetype.StudentResearch:
                case CafeLogSpeakerArchetype.NightBrowser:
                case CafeLogSpeakerArchetype.PriceSensitive:
                case CafeLogSpeakerArchetype.QuietLurker:
                    return "plain";
                case CafeLogSpeakerArchetype.HardwareEnthusiast:
                case CafeLogSpeakerArchetype.Downloader:
                case CafeLogSpeakerArchetype.SharewareScout:
                    return "techie";
                // Reached only by archetype values not listed above; none of the built-in profiles
                // land here.
                default:
                    return string.Empty;
            }
        }

        private static CafeLogSpeakerProfile[] CreateProfiles()
        {
            // Each row passes, in order, a stable id, display name, archetype, writing style,
            // knowledge level and seven trait values (patience, competitiveness, optimism, humor,
            // profanity, verbosity, typo rate). These are followed by casing, punctuation, message
            // frequency, messages per minute, callback eligibility and weighted activity
            // preferences. For example, the first row has patience .35, competitiveness .95 and
            // 0.55 messages per minute, while the quiet lurker row posts 0.07 per minute with Rare
            // frequency. The regular row is the only one with four preferences; every other row
            // has three.
            return new[]
            {
                Profile("spk_competitive_lan", "Drew", CafeLogSpeakerArchetype.CompetitiveLan, CafeLogWritingStyle.Direct, CafeLogKnowledgeLevel.Technical, .35f, .95f, .55f, .55f, .35f, .55f, .08f, CafeLogCasingStyle.Lowercase, CafeLogPunctuationStyle.Emphatic, CafeLogMessageFrequency.Frequent, .55f, true,
                    Pref(CafeLogActivity.LanShooter, 10), Pref(CafeLogActivity.Racing, 8), Pref(CafeLogActivity.Strategy, 6)),
                Profile("spk_casual_player", "Mika", CafeLogSpeakerArchetype.CasualPlayer, CafeLogWritingStyle.Conversational, CafeLogKnowledgeLevel.Familiar, .68f, .42f, .68f, .72f, .08f, .55f, .06f, CafeLogCasingStyle.Mixed, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .34f, true,
                    Pref(CafeLogActivity.Racing, 8), Pref(CafeLogActivity.Strategy, 6), Pref(CafeLogActivity.ChatRoom, 5)),
                Profile("spk_hardware_enthusiast", "Pat", CafeLogSpeakerArchetype.HardwareEnthusiast, CafeLogWritingStyle.Methodical, CafeLogKnowledgeLevel.Expert, .62f, .72f, .52f, .44f, .12f, .66f, .03f, CafeLogCasingStyle.Sentence, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .30f, true,
                    Pref(CafeLogActivity.Strategy, 7), Pref(CafeLogActivity.Document, 6), Pref(CafeLogActivity.LanShooter, 5)),
                Profile("spk_novice_email_web", "Nadia", CafeLogSpeakerArchetype.NoviceEmailWeb, CafeLogWritingStyle.Curious, CafeLogKnowledgeLevel.Novice, .66f, .12f, .64f, .38f, .02f, .58f, .16f, CafeLogCasingStyle.Sentence, CafeLogPunctuationStyle.Minimal, CafeLogMessageFrequency.Occasional, .18f, false,
                    Pref(CafeLogActivity.Email, 10), Pref(CafeLogActivity.WebBrowsing, 9), Pref(CafeLogActivity.StaticWebPage, 7)),
                Profile("spk_chat_social", "Jules", CafeLogSpeakerArchetype.ChatSocial, CafeLogWritingStyle.Playful, CafeLogKnowledgeLevel.Familiar, .74f, .25f, .72f, .86f, .06f, .84f, .11f, CafeLogCasingStyle.Lowercase, CafeLogPunctuationStyle.Emphatic, CafeLogMessageFrequency.Frequent, .72f, true,
                    Pref(CafeLogActivity.ChatRoom, 10), Pref(CafeLogActivity.Email, 6), Pref(CafeLogActivity.WebBrowsing, 4)),
                Profile("spk_student_research", "Chris", CafeLogSpeakerArchetype.StudentResearch, CafeLogWritingStyle.Observant, CafeLogKnowledgeLevel.Familiar, .71f, .20f, .61f, .36f, .03f, .70f, .05f, CafeLogCasingStyle.Sentence, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .29f, true,
                    Pref(CafeLogActivity.Homework, 10), Pref(CafeLogActivity.Document, 9), Pref(CafeLogActivity.WebBrowsing, 7)),
                Profile("spk_downloader", "Sam", CafeLogSpeakerArchetype.Downloader, CafeLogWritingStyle.Concise, CafeLogKnowledgeLevel.Technical, .48f, .36f, .47f, .29f, .06f, .42f, .08f, CafeLogCasingStyle.Lowercase, CafeLogPunctuationStyle.Minimal, CafeLogMessageFrequency.Occasional, .23f, false,
                    Pref(CafeLogActivity.Download, 10), Pref(CafeLogActivity.FloppyCopy, 7), Pref(CafeLogActivity.Email, 4)),
                Profile("spk_night_browser", "Rin", CafeLogSpeakerArchetype.NightBrowser, CafeLogWritingStyle.Observant, CafeLogKnowledgeLevel.Familiar, .82f, .15f, .58f, .52f, .02f, .49f, .04f, CafeLogCasingStyle.Lowercase, CafeLogPunctuationStyle.Ellipses, CafeLogMessageFrequency.Occasional, .16f, true,
                    Pref(CafeLogActivity.WebBrowsing, 10), Pref(CafeLogActivity.StaticWebPage, 8), Pref(CafeLogActivity.ChatRoom, 5)),
                Profile("spk_price_sensitive", "Avery", CafeLogSpeakerArchetype.PriceSensitive, CafeLogWritingStyle.Direct, CafeLogKnowledgeLevel.Familiar, .51f, .18f, .43f, .37f, .04f, .54f, .06f, CafeLogCasingStyle.Sentence, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .31f, true,
                    Pref(CafeLogActivity.Email, 7), Pref(CafeLogActivity.WebBrowsing, 7), Pref(CafeLogActivity.Strategy, 5)),
                Profile("spk_impatient", "Toby", CafeLogSpeakerArchetype.Impatient, CafeLogWritingStyle.Concise, CafeLogKnowledgeLevel.Familiar, .16f, .46f, .35f, .42f, .22f, .37f, .12f, CafeLogCasingStyle.UppercaseEmphasis, CafeLogPunctuationStyle.Emphatic, CafeLogMessageFrequency.Frequent, .62f, false,
                    Pref(CafeLogActivity.Download, 7), Pref(CafeLogActivity.LanShooter, 7), Pref(CafeLogActivity.WebBrowsing, 6)),
                Profile("spk_quiet_lurker", "Morgan", CafeLogSpeakerArchetype.QuietLurker, CafeLogWritingStyle.Concise, CafeLogKnowledgeLevel.Novice, .86f, .08f, .57f, .18f, .01f, .18f, .02f, CafeLogCasingStyle.Lowercase, CafeLogPunctuationStyle.Minimal, CafeLogMessageFrequency.Rare, .07f, false,
                    Pref(CafeLogActivity.WebBrowsing, 8), Pref(CafeLogActivity.Email, 6), Pref(CafeLogActivity.StaticWebPage, 6)),
                Profile("spk_regular", "Lee", CafeLogSpeakerArchetype.Regular, CafeLogWritingStyle.Familiar, CafeLogKnowledgeLevel.Familiar, .77f, .38f, .74f, .57f, .05f, .61f, .04f, CafeLogCasingStyle.Mixed, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .36f, true,
                    Pref(CafeLogActivity.ChatRoom, 7), Pref(CafeLogActivity.LanShooter, 6), Pref(CafeLogActivity.Email, 6), Pref(CafeLogActivity.WebBrowsing, 6)),
                Profile("spk_shareware_scout", "Casey", CafeLogSpeakerArchetype.SharewareScout, CafeLogWritingStyle.Curious, CafeLogKnowledgeLevel.Technical, .59f, .31f, .63f, .63f, .04f, .68f, .07f, CafeLogCasingStyle.Mixed, CafeLogPunctuationStyle.Standard, CafeLogMessageFrequency.Regular, .28f, true,
                    Pref(CafeLogActivity.Download, 9), Pref(CafeLogActivity.FloppyCopy, 8), Pref(CafeLogActivity.WebBrowsing, 6))
            };
        }

        /// <summary>
        /// Positional forwarder to the CafeLogSpeakerProfile constructor that keeps the table rows
        /// short; it adds no validation of its own.
        /// </summary>
        private static CafeLogSpeakerProfile Profile(string id, string name, CafeLogSpeakerArchetype archetype, CafeLogWritingStyle style, CafeLogKnowledgeLevel knowledge, float patience, float competitiveness, float optimism, float humor, float profanity, float verbosity, float typoRate, CafeLogCasingStyle casing, CafeLogPunctuationStyle punctuation, CafeLogMessageFrequency frequency, float messagesPerMinute, bool callbackEligible, params CafeLogActivityPreference[] preferences)
        { return new CafeLogSpeakerProfile(id, name, archetype, style, knowledge, patience, competitiveness, optimism, humor, profanity, verbosity, typoRate, casing, punctuation, frequency, messagesPerMinute, callbackEligible, preferences); }

        /// <summary>
        /// Pairs an activity with an integer weight; within one profile, for example, the
        /// downloader weights Download at 10 against Email at 4.
        /// </summary>
        private static CafeLogActivityPreference Pref(CafeLogActivity activity, int weight)
        { return new CafeLogActivityPreference(activity, weight); }
    }
}
