/*
 * Remembers when recently chosen cafe log messages were used. It stamps the current runtime into
 * separate ordinal-keyed maps for the exact message, its family, topic, rhetorical skeleton, the
 * speaker and each claim bit. Selection code asks two kinds of question of this history: hard
 * cooldowns that reject a message outright, and a soft penalty that fades linearly to zero over a
 * fixed window per category. Remember must be called after a pick before either takes effect.
 * CaptureState and RestoreState move the whole history out and in through copied dictionaries, and
 * Clear resets it.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plain snapshot of the memory maps. CaptureState fills every property with a fresh copy,
    /// while RestoreState tolerates any property being null and skips it.
    /// </summary>
    public sealed class CafeLogSelectionMemoryState
    {
        public Dictionary<string, double> LastExactById { get; set; }
        public Dictionary<string, double> LastFamilyById { get; set; }
        public Dictionary<string, double> LastTopicById { get; set; }
        public Dictionary<string, double> LastSkeletonById { get; set; }
        public Dictionary<string, double> LastSpeakerById { get; set; }
        public Dictionary<int, double> LastClaimByBit { get; set; }
    }

    public sealed class CafeLogSelectionMemory
    {
        /// <summary>
        /// Only these eight single-bit claim flags are tracked, so claim bits above 128 are neither
        /// remembered nor checked. Each set bit keeps its own timestamp, so a message with several
        /// claims refreshes every one of them.
        /// </summary>
        private static readonly int[] KnownClaimBits =
        {
            1, 2, 4, 8, 16, 32, 64, 128
        };

        private readonly Dictionary<string, double> lastExactById = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastFamilyById = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastTopicById = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastSkeletonById = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastSpeakerById = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<int, double> lastClaimByBit = new Dictionary<int, double>();

        /// <summary>
        /// Stamps with the context's own runtime; the three-argument overload lets callers record
        /// under a different time.
        /// </summary>
        public void Remember(CafeLogMessageDefinition definition, CafeLogSelectionContext context)
        {
            Remember(definition, context, context.RuntimeSeconds);
        }

        public void Remember(CafeLogMessageDefinition definition, CafeLogSelectionContext context, double runtimeSeconds)
        {
            if (definition == null)
            {
                return;
            }

            // A negative runtime is recorded as 0, so a later query at time t sees an age of
            // exactly t.
            var timestamp = Math.Max(0d, runtimeSeconds);
            // Set ignores null or empty keys, so a definition lacking a family or skeleton leaves
            // that category untracked; repeated picks overwrite the previous time.
            Set(lastExactById, definition.Id, timestamp);
            Set(lastFamilyById, definition.FamilyId, timestamp);
            Set(lastTopicById, TopicKey(definition.Topic), timestamp);
            Set(lastSkeletonById, definition.RhetoricalSkeleton, timestamp);
            if (!string.IsNullOrEmpty(context.SpeakerId))
            {
                Set(lastSpeakerById, context.SpeakerId, timestamp);
            }

            for (var index = 0; index < KnownClaimBits.Length; index++)
            {
                var bit = KnownClaimBits[index];
                if (((int)definition.Claims & bit) != 0)
                {
                    lastClaimByBit[bit] = timestamp;
                }
            }
        }

        /// <summary>
        /// Hard per-message cooldown, true while less than CooldownSeconds have passed since this
        /// exact Id was remembered. With cooldown 10 and last use at 100, the message is blocked at
        /// 109.9 and free at 110. A zero or negative cooldown, or an Id never seen, always passes.
        /// </summary>
        public bool IsExactOnCooldown(CafeLogMessageDefinition definition, double runtimeSeconds)
        {
            if (definition == null || definition.CooldownSeconds <= 0)
            {
                return false;
            }

            return TryGet(lastExactById, definition.Id, out var last) && runtimeSeconds - last < definition.CooldownSeconds;
        }

        /// <summary>
        /// True when any claim bit this definition carries was last used, by any message, within
        /// the window of 28 seconds by default; a negative window is treated as zero. A runtime
        /// earlier than the stored time gives a negative difference and counts as on cooldown.
        /// </summary>
        public bool IsDynamicClaimOnCooldown(
            CafeLogMessageDefinition definition,
            double runtimeSeconds,
            float cooldownSeconds = 28f)
        {
            if (definition == null || definition.Claims == CafeLogClaim.None)
            {
                return false;
            }

            for (var index = 0; index < KnownClaimBits.Length; index++)
            {
                var bit = KnownClaimBits[index];
                if (((int)definition.Claims & bit) != 0
                    && TryGet(lastClaimByBit, bit, out var last)
                    && runtimeSeconds - last < Math.Max(0f, cooldownSeconds))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Soft repetition penalty summed across categories, each fading from its maximum to zero
        /// over its own duration: family 0.35 over 45s, topic 0.18 over 30s, skeleton 0.25 over
        /// 40s, speaker 0.12 over 24s, and 0.15 over 35s per claim bit. The raw sum can reach 2.1,
        /// so the result is capped at 0.92. A null definition returns 1.
        /// </summary>
        public float GetPenalty(CafeLogMessageDefinition definition, CafeLogSelectionContext context)
        {
            if (definition == null)
            {
                return 1f;
            }

            var now = context.RuntimeSeconds;
            var penalty = 0f;
            penalty += AgePenalty(lastFamilyById, definition.FamilyId, now, 45, 0.35f);
            penalty += AgePenalty(lastTopicById, TopicKey(definition.Topic), now, 30, 0.18f);
            penalty += AgePenalty(lastSkeletonById, definition.RhetoricalSkeleton, now, 40, 0.25f);
            if (!string.IsNullOrEmpty(context.SpeakerId))
            {
                penalty += AgePenalty(lastSpeakerById, context.SpeakerId, now, 24, 0.12f);
            }

            for (var index = 0; index < KnownClaimBits.Length; index++)
            {
                var bit = KnownClaimBits[index];
                if (((int)definition.Claims & bit) != 0)
                {
                    penalty += AgePenalty(lastClaimByBit, bit, now, 35, 0.15f);
                }
            }

            return Math.Min(0.92f, penalty);
        }

        /// <summary>
        /// Returns independent copies, so later Remember calls do not alter a captured snapshot.
        /// </summary>
        public CafeLogSelectionMemoryState CaptureState()
        {
            return new CafeLogSelectionMemoryState
            {
                LastExactById = Copy(lastExactById),
                LastFamilyById = Copy(lastFamilyById),
                LastTopicById = Copy(lastTopicById),
                LastSkeletonById = Copy(lastSkeletonById),
                LastSpeakerById = Copy(lastSpeakerById),
                LastClaimByBit = Copy(lastClaimByBit)
            };
        }

        public void RestoreState(CafeLogSelectionMemoryState state)
        {
            // Clearing first means a restore replaces history rather than merging with it, and a
            // null state leaves the memory empty.
            Clear();
            if (state == null)
            {
                return;
            }

            CopyInto(state.LastExactById, lastExactById);
            CopyInto(state.LastFamilyById, lastFamilyById);
            CopyInto(state.LastTopicById, lastTopicById);
            CopyInto(state.LastSkeletonById, lastSkeletonById);
            CopyInto(state.LastSpeakerById, lastSpeakerById);
            CopyInto(state.LastClaimByBit, lastClaimByBit);
        }

        public void Clear()
        {
            lastExactById.Clear();
            lastFamilyById.Clear();
            lastTopicById.Clear();
            lastSkeletonById.Clear();
            lastSpeakerById.Clear();
            lastClaimByBit.Clear();
        }

        /// <summary>
        /// Keys never recorded, including empty ones, add nothing to the penalty.
        /// </summary>
        private static float AgePenalty(Dictionary<string, double> values, string key, double now, double duration, float maximumPenalty)
        {
            if (!TryGet(values, key, out var last))
            {
                return 0f;
            }

            return FadePenalty(now - last, duration, maximumPenalty);
        }

        private static float AgePenalty(Dictionary<int, double> values, int key, double now, double duration, float maximumPenalty)
        {
            if (!TryGet(values, key, out var last))
            {
                return 0f;
            }

            return FadePenalty(now - last, duration, maximumPenalty);
        }

        /// <summary>
        /// Linear fade: with duration 45 and maximum 0.35, an age of 15 gives 0.35 × (1 − 15/45) ≈
        /// 0.233, and an age of 45 or more gives 0. A negative age, from a runtime earlier than the
        /// stored time, gets the full maximum.
        /// </summary>
        private static float FadePenalty(double age, double duration, float maximumPenalty)
        {
            if (age < 0)
            {
                return maximumPenalty;
            }

            if (age >= duration)
            {
                return 0f;
            }

            return maximumPenalty * (float)(1.0 - age / duration);
        }

        private static bool TryGet(Dictionary<string, double> values, string key, out double value)
        {
            // Null or empty string keys are treated as never recorded, matching Set, which never
            // stores them.
            if (string.IsNullOrEmpty(key))
            {
                value = 0;
                return false;
            }

            return values.TryGetValue(key, out value);
        }

        private static bool TryGet(Dictionary<int, double> values, int key, out double value)
        {
            return values.TryGetValue(key, out value);
        }

        private static void Set(Dictionary<string, double> values, string key, double value)
        {
            if (!string.IsNullOrEmpty(key))
            {
                values[key] = value;
            }
        }

        private static Dictionary<string, double> Copy(Dictionary<string, double> source)
        {
            return new Dictionary<string, double>(source, StringComparer.Ordinal);
        }

        private static Dictionary<int, double> Copy(Dictionary<int, double> source)
        {
            return new Dictionary<int, double>(source);
        }

        /// <summary>
        /// Entries with empty keys are dropped, and values land in the target's ordinal map, so
        /// restored data follows the same key rules as Remember.
        /// </summary>
        private static void CopyInto(Dictionary<string, double> source, Dictionary<string, double> target)
        {
            if (source == null)
            {
                return;
            }

            foreach (var pair in source)
            {
                if (!string.IsNullOrEmpty(pair.Key))
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }

        private static void CopyInto(Dictionary<int, double> source, Dictionary<int, double> target)
        {
            if (source == null)
            {
                return;
            }

            foreach (var pair in source)
            {
                target[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Preformatted strings for topic values 0 through 63, reused on every lookup instead of
        /// formatting the number each time.
        /// </summary>
        private static readonly string[] TopicKeys = BuildTopicKeys();

        private static string[] BuildTopicKeys()
        {
            var values = new string[64];
            for (var value = 0; value < values.Length; value++)
            {
                values[value] = value.ToString();
            }

            return values;
        }

        /// <summary>
        /// Topics are keyed by their numeric value as text; values outside 0 to 63 fall back to
        /// ToString, which yields the same text the cache would.
        /// </summary>
        private static string TopicKey(CafeLogTopic topic)
        {
            var value = (int)topic;
            return value >= 0 && value < TopicKeys.Length ? TopicKeys[value] : value.ToString();
        }
    }
}
