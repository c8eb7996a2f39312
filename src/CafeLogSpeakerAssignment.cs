/*
 * Supplies the log director with its message catalog, its known lore and a speaker identity for
 * each customer. The two provider classes are singletons that hand calls straight to
 * CafeLogMessageCatalog and CafeLogLoreFacts. The assignment service folds customer IDs onto a
 * fixed roster of 64 regulars. It derives profile, activity, display name and lore from the roster
 * index and a seed hashed from the cafe name. A static cache lets other code get the same display
 * names without creating an instance.
 */
using System;
using System.Globalization;

namespace InternetCafeIdle
{
    public sealed class CafeLogDefinitionSource : ICafeLogDirectorDefinitionSource
    {
        public static readonly CafeLogDefinitionSource Instance = new CafeLogDefinitionSource();

        private CafeLogDefinitionSource()
        {
        }

        public System.Collections.Generic.IReadOnlyList<CafeLogMessageDefinition> All
        {
            get { return CafeLogMessageCatalog.All; }
        }

        public bool TryGetById(string definitionId, out CafeLogMessageDefinition definition)
        {
            return CafeLogMessageCatalog.TryGetById(definitionId, out definition);
        }
    }

    public sealed class CafeLogDefaultLoreProvider : ICafeLogDirectorLoreProvider
    {
        public static readonly CafeLogDefaultLoreProvider Instance =
            new CafeLogDefaultLoreProvider();

        private CafeLogDefaultLoreProvider()
        {
        }

        public CafeLogLoreFact GetKnownLore()
        {
            // Every allowed lore fact is reported as known.
            return CafeLogLoreFacts.AllowedMask;
        }
    }

    /// <summary>
    /// Derives per-customer voice and special-thanks identity deterministically from
    /// stable IDs and a cafe-specific seed.
    /// </summary>
    public sealed class CafeLogSpeakerAssignmentService
        : ICafeLogDirectorSpeakerAssignmentService
    {
        /// <summary>
        /// Customer IDs wrap onto this many roster entries, and the display name cache has one slot
        /// per entry.
        /// </summary>
        internal const int RegularRosterSize = 64;

        private readonly int cafeSeed;

        // Names are materialised lazily per roster index and then read-only.
        private sealed class NameCache
        {
            public readonly string CafeName;
            public readonly int CafeSeed;
            public readonly string[] Names = new string[RegularRosterSize];

            public NameCache(string cafeName)
            {
                CafeName = cafeName;
                CafeSeed = CafeLogDeterministicRandom.StableHash(cafeName);
            }
        }

        /// <summary>
        /// Holds names for one cafe name at a time, and volatile makes a replaced cache visible to
        /// other threads as a single write. Two threads can still fill the same slot, in which case
        /// the later write replaces the earlier.
        /// </summary>
        private static volatile NameCache displayNameCache;

        public CafeLogSpeakerAssignmentService(string cafeName)
        {
            // The seed uses the same null-to-empty rule and hash as NameCache, so TryAssign and
            // GetCustomerDisplayName build names from the same seed for a given cafe name.
            cafeSeed = CafeLogDeterministicRandom.StableHash(cafeName ?? string.Empty);
        }

        public bool TryAssign(int customerId, int slotIndex, out CafeLogSpeakerAssignment assignment)
        {
            // slotIndex is only checked for being non-negative; it does not otherwise affect the
            // assignment.
            if (customerId <= 0 || slotIndex < 0 || CafeLogSpeakerProfiles.Count <= 0)
            {
                assignment = default(CafeLogSpeakerAssignment);
                return false;
            }

            // IDs wrap every 64: customer 1 maps to roster index 0, customer 64 to 63 and customer
            // 65 back to 0. So customers 1 and 65 share a key, a profile and a display name, but
            // the activity is selected from the full customerId and can differ.
            var rosterIndex = PositiveModulo(customerId - 1, RegularRosterSize);
            var profile = CafeLogSpeakerProfiles.Select(rosterIndex + 1, cafeSeed);
            var activity = CafeLogActivities.SelectForSession(customerId, cafeSeed, profile, 0d);
            // The key is zero-padded to two digits with the invariant culture, so roster index 7
            // gives 'regular:07'.
            var customerKey = "regular:" + rosterIndex.ToString("00", CultureInfo.InvariantCulture);
            var displayName = BuildDisplayName(profile, rosterIndex);
            var lore = CafeLogLoreFacts.FilterForContext(
                CafeLogLoreFacts.AllowedMask,
                activity.Activity,
                profile.Knowledge,
                1998);
            assignment = new CafeLogSpeakerAssignment(
                customerKey,
                profile.StableId,
                displayName,
                activity.Activity,
                profile.Knowledge,
                lore);
            return true;
        }

        /// <summary>Deterministic display name for a customer.
        /// Unlike TryAssign(), it does not select activity or lore.</summary>
        public static string GetCustomerDisplayName(int customerId, string cafeName)
        {
            // A non-positive ID is treated as customer 1, whereas TryAssign refuses it.
            var rosterIndex = PositiveModulo((customerId > 0 ? customerId : 1) - 1, RegularRosterSize);
            var cache = displayNameCache;
            var safeName = cafeName ?? string.Empty;
            // A different cafe name discards the whole cache, so switching back and forth between
            // two names rebuilds the names each time.
            if (cache == null || !string.Equals(cache.CafeName, safeName, StringComparison.Ordinal))
            {
                cache = new NameCache(safeName);
                displayNameCache = cache;
            }

            var cached = cache.Names[rosterIndex];
            if (cached == null)
            {
                var profile = CafeLogSpeakerProfiles.Select(rosterIndex + 1, cache.CafeSeed);
                cached = BuildDisplayName(profile, rosterIndex);
                cache.Names[rosterIndex] = cached;
            }

            return cached;
        }

        private static string BuildDisplayName(
            CafeLogSpeakerProfile profile,
            int rosterIndex)
        {
            // Roster entries without a special-thanks name still receive a unique,
            // stable name here.
            var specialThanks = CafeLogThanksNames.GetForRosterIndex(rosterIndex);
            if (specialThanks != null)
            {
                return specialThanks;
            }

            // Fallback names use the one-based roster position padded to two digits, so roster
            // index 6 gives the profile name followed by '_07'.
            return profile.Name + "_" + (rosterIndex + 1)
                .ToString("00", CultureInfo.InvariantCulture);
        }

        private static int PositiveModulo(int value, int modulus)
        {
            // The C# remainder keeps the sign of the dividend, so -3 % 64 is -3; adding the
            // modulus gives 61.
            var result = value % modulus;
            return result < 0 ? result + modulus : result;
        }
    }
}
