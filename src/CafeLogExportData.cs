/*
 * Holds the static tables and helpers behind cafe log text and lore. There is a fixed list of
 * language codes, and a factory that lines up per-language strings in that same order. A swappable
 * resolver turns localization keys into text and returns an empty string when a key is unresolved.
 * A table of lore facts gives each one a year window, allowed activities and a minimum knowledge
 * level. Callers pass a lore flags value to FilterForContext to keep only the facts that fit an
 * activity, knowledge level and year, or to Validate to split it into known and unknown bits.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class CafeLogLocales
    {
        /// <summary>
        /// The order here matters: Variant builds its string array in exactly this order, so an
        /// index from GetIndex lines up with it. Adding a locale means changing this list and
        /// Variant's parameters together.
        /// </summary>
        private static readonly string[] Codes =
        {
            "en",
            "de",
            "es-419", "es-es",
            "fr",
            "it",
            "ja",
            "ko",
            "pl",
            "pt-br", "pt-pt",
            "ru",
            "sc",
            "tc",
            "tr"
        };

        public static int Count => Codes.Length;

        /// <summary>
        /// Returns a new copy on each call, so callers cannot reorder or overwrite the shared
        /// table.
        /// </summary>
        public static string[] SupportedCodes => (string[])Codes.Clone();

        public static int GetIndex(string languageCode)
        {
            // Null or blank input defaults to "en". Other input is trimmed and lowercased, so "
            // PT-BR " matches "pt-br" and returns 9.
            string requested = string.IsNullOrWhiteSpace(languageCode) ? "en" : languageCode.Trim().ToLowerInvariant();
            for (int i = 0; i < Codes.Length; i++)
            {
                // The ordinal comparison needs the full code, so "pt" or "es" alone matches
                // nothing and falls through to 0.
                if (string.Equals(Codes[i], requested, StringComparison.Ordinal))
                    return i;
            }

            // Unknown codes fall back to index 0, the "en" entry, the same as blank input.
            return 0;
        }

        public static CafeLogLocalizedVariant Variant(
            string variantId,
            string en,
            string de,
            string es419,
            string esEs,
            string fr,
            string it,
            string ja,
            string ko,
            string pl,
            string ptBr,
            string ptPt,
            string ru,
            string sc,
            string tc,
            string tr)
        {
            // The array order mirrors Codes. Swapping two parameters here gives strings to the
            // wrong languages with no error.
            return new CafeLogLocalizedVariant(
                variantId,
                new[]
                {
                    en, de,
                    es419, esEs,
                    fr,
                    it,
                    ja,
                    ko,
                    pl,
                    ptBr, ptPt,
                    ru,
                    sc,
                    tc,
                    tr
                });
        }

        public static CafeLogLocalizedVariant Keyed(string variantId, string locKey)
        {
            // Carries a localization key and no inline strings, unlike Variant, which fills every
            // language slot.
            return new CafeLogLocalizedVariant(variantId, locKey, Array.Empty<string>());
        }
    }

    public static class CafeLogTextSource
    {
        /// <summary>
        /// This is a public, reassignable field. The default ignores languageCode and passes only
        /// the key to Loc.Get.
        /// </summary>
        public static Func<string, string, string> KeyResolver =
            (languageCode, key) => Loc.Get(key);

        public static string Resolve(string languageCode, string key)
        {
            // Reads the field once into a local, so a reassignment between the null check and the
            // call cannot lead to invoking null.
            Func<string, string, string> resolver = KeyResolver;
            if (resolver == null || string.IsNullOrEmpty(key))
                return string.Empty;

            string value = resolver(languageCode, key);
            // A resolver that echoes the key back counts as a miss. For example, "ui.title"
            // resolving to "ui.title" yields an empty string rather than the raw key.
            return string.IsNullOrEmpty(value) || string.Equals(value, key, StringComparison.Ordinal)
                ? string.Empty
                : value;
        }
    }

    /// <summary>
    /// Describes one lore fact: its flag, the inclusive year window where it is plausible, the
    /// activities it fits, and the knowledge level it needs.
    /// </summary>
    public sealed class CafeLogLoreFactDefinition
    {
        private readonly string[] evidenceSourceIds;

        public string StableId { get; }
        public string Id => StableId;
        public CafeLogLoreFact Fact { get; }
        public int EarliestPlausibleYear { get; }
        public int LatestPlausibleYear { get; }
        public CafeLogActivity AllowedActivities { get; }
        public CafeLogKnowledgeLevel MinimumKnowledge { get; }
        public IReadOnlyList<string> EvidenceSourceIds => evidenceSourceIds;

        public CafeLogLoreFactDefinition(
            string stableId,
            CafeLogLoreFact fact,
            int earliestPlausibleYear,
            int latestPlausibleYear,
            CafeLogActivity allowedActivities,
            CafeLogKnowledgeLevel minimumKnowledge,
            params string[] evidenceSourceIds)
        {
            // A null id is stored as an empty string.
            StableId = stableId ?? string.Empty;
            Fact = fact;
            EarliestPlausibleYear = earliestPlausibleYear;
            // Clamps an inverted range so it is never empty; for example, 1990 and 1985 become a
            // window of 1990 to 1990.
            LatestPlausibleYear = Math.Max(earliestPlausibleYear, latestPlausibleYear);
            AllowedActivities = allowedActivities;
            MinimumKnowledge = minimumKnowledge;
            // Copied so that later writes to the caller's array cannot change this definition.
            this.evidenceSourceIds = evidenceSourceIds == null
                ? Array.Empty<string>()
                : (string[])evidenceSourceIds.Clone();
        }

        public bool IsActivityAllowed(CafeLogActivity activity)
        {
            // Any, or no flags at all, means unrestricted. Otherwise one shared bit is enough: an
            // allowed set of LanShooter|Racing passes Racing. Under a specific allowed set, an
            // activity of 0 fails.
            return AllowedActivities == CafeLogActivity.Any
                || AllowedActivities == 0
                || (AllowedActivities & activity) != 0;
        }
    }

    /// <summary>
    /// Result of Validate: the known bits, the unknown bits, and those unknown bits as a list.
    /// </summary>
    public readonly struct CafeLogLoreValidationResult
    {
        private readonly CafeLogLoreFact[] rejectedFacts;

        public CafeLogLoreFact AcceptedFacts { get; }
        public CafeLogLoreFact RejectedFacts { get; }
        public IReadOnlyList<CafeLogLoreFact> RejectedFactList => rejectedFacts;
        public bool IsValid => RejectedFacts == CafeLogLoreFact.None;

        public CafeLogLoreValidationResult(
            CafeLogLoreFact acceptedFacts,
            CafeLogLoreFact rejectedFacts,
            CafeLogLoreFact[] rejectedFactList)
        {
            AcceptedFacts = acceptedFacts;
            RejectedFacts = rejectedFacts;
            // A null list becomes an empty array, so any constructed result exposes a non-null
            // list.
            this.rejectedFacts = rejectedFactList ?? Array.Empty<CafeLogLoreFact>();
        }
    }

    public static class CafeLogLoreFacts
    {
        /// <summary>
        /// Each entry's Fact is a single flag, and every LatestPlausibleYear is 1998, the default
        /// year in FilterForContext.
        /// </summary>
        private static readonly CafeLogLoreFactDefinition[] Definitions =
        {
            new CafeLogLoreFactDefinition(
                "lore.local_lan_client",
                CafeLogLoreFact.LocalLanClient,
                1985,
                1998,
                CafeLogActivity.LanShooter | CafeLogActivity.Strategy | CafeLogActivity.Racing,
                CafeLogKnowledgeLevel.Familiar,
                "CafeLogTypes.CafeLogLoreFact.LocalLanClient"),
            new CafeLogLoreFactDefinition(
                "lore.crt_displays",
                CafeLogLoreFact.CrtDisplays,
                1980,
                1998,
                CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice,
                "CafeLogTypes.CafeLogLoreFact.CrtDisplays"),
            new CafeLogLoreFactDefinition(
                "lore.floppy_media",
                CafeLogLoreFact.FloppyMedia,
                1971,
                1998,
                CafeLogActivity.Download | CafeLogActivity.FloppyCopy | CafeLogActivity.Document,
                CafeLogKnowledgeLevel.Novice,
                "CafeLogTypes.CafeLogLoreFact.FloppyMedia"),
            new CafeLogLoreFactDefinition(
                "lore.dial_up_and_isdn",
                CafeLogLoreFact.DialUpAndIsdn,
                1984,
                1998,
                CafeLogActivity.Email
                    | CafeLogActivity.WebBrowsing
                    | CafeLogActivity.Download
                    | CafeLogActivity.StaticWebPage,
                CafeLogKnowledgeLevel.Familiar,
                "CafeLogTypes.CafeLogLoreFact.DialUpAndIsdn"),
            new CafeLogLoreFactDefinition(
                "lore.coin_or_timed_sessions",
                CafeLogLoreFact.CoinOrTimedSessions,
                1980,
                1998,
                CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice,
                "CafeLogTypes.CafeLogLoreFact.CoinOrTimedSessions"),
            new CafeLogLoreFactDefinition(
                "lore.physical_pc_components",
                CafeLogLoreFact.PhysicalPcComponents,
                1981,
                1998,
                CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice,
                "CafeLogTypes.CafeLogLoreFact.PhysicalPcComponents")
        };

        public static IReadOnlyList<CafeLogLoreFactDefinition> All => Definitions;
        public static int Count => Definitions.Length;

        /// <summary>
        /// Must name the same flags as Definitions. A new definition left out of this mask is
        /// stripped by Normalize and reported as rejected by Validate.
        /// </summary>
        public static CafeLogLoreFact AllowedMask =>
            CafeLogLoreFact.LocalLanClient
            | CafeLogLoreFact.CrtDisplays
            | CafeLogLoreFact.FloppyMedia
            | CafeLogLoreFact.DialUpAndIsdn
            | CafeLogLoreFact.CoinOrTimedSessions
            | CafeLogLoreFact.PhysicalPcComponents;

        /// <summary>
        /// Uses exact equality, so a combined flags value, or one with no definition, returns null.
        /// </summary>
        public static CafeLogLoreFactDefinition Get(CafeLogLoreFact fact)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                if (Definitions[i].Fact == fact)
                    return Definitions[i];
            }

            return null;
        }

        public static CafeLogLoreFactDefinition GetById(string stableId)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                if (string.Equals(Definitions[i].StableId, stableId, StringComparison.Ordinal))
                    return Definitions[i];
            }

            return null;
        }

        public static bool IsRepoProven(CafeLogLoreFact fact)
        {
            // None, and any value with bits outside AllowedMask, is rejected before the loop runs.
            if (fact == CafeLogLoreFact.None || (fact & ~AllowedMask) != 0)
                return false;

            // Clears each definition's bit in turn. The result is true only if nothing is left;
            // for example, CrtDisplays|FloppyMedia ends as None.
            CafeLogLoreFact remaining = fact;
            for (int i = 0; i < Definitions.Length; i++)
                remaining &= ~Definitions[i].Fact;
            return remaining == CafeLogLoreFact.None;
        }

        public static CafeLogLoreFact Normalize(CafeLogLoreFact facts)
        {
            return facts & AllowedMask;
        }

        public static CafeLogLoreFact FilterForContext(
            CafeLogLoreFact facts,
            CafeLogActivity activity,
            CafeLogKnowledgeLevel knowledge,
            int year = 1998)
        {
            CafeLogLoreFact accepted = CafeLogLoreFact.None;
            // Bits outside AllowedMask are dropped first, so they can never be accepted.
            CafeLogLoreFact normalized = Normalize(facts);
            for (int i = 0; i < Definitions.Length; i++)
            {
                CafeLogLoreFactDefinition definition = Definitions[i];
                // Knowledge is compared by enum order, and the year bounds are inclusive. Example:
                // LocalLanClient with Email, Familiar, 1998 is skipped because Email is not in
                // LanShooter|Strategy|Racing; with LanShooter in 1984 it is skipped because the
                // window starts at 1985.
                if ((normalized & definition.Fact) == 0
                    || knowledge < definition.MinimumKnowledge
                    || year < definition.EarliestPlausibleYear
                    || year > definition.LatestPlausibleYear
                    || !definition.IsActivityAllowed(activity))
                {
                    continue;
                }

                accepted |= definition.Fact;
            }

            return accepted;
        }

        public static CafeLogLoreValidationResult Validate(CafeLogLoreFact facts)
        {
            CafeLogLoreFact accepted = Normalize(facts);
            // All unknown bits stay together in one combined value, so the rejected list holds at
            // most one entry, not one per bit.
            CafeLogLoreFact rejected = facts & ~AllowedMask;
            var rejectedFacts = new List<CafeLogLoreFact>();
            if (rejected != CafeLogLoreFact.None)
                rejectedFacts.Add(rejected);
            return new CafeLogLoreValidationResult(accepted, rejected, rejectedFacts.ToArray());
        }
    }
}
