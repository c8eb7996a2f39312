/*
 * Holds the records a world memory keeps about cafe log messages, speakers, PCs and threads, in
 * two forms. The first form is immutable entries and snapshots that normalize their inputs when
 * constructed. The second is plain serializable capture classes with public fields, used for
 * saving. CafeLogMessageMemoryEntry is built either directly or from a descriptor plus an optional
 * definition, and Clone rebuilds it through the same constructor, so the same normalization runs
 * again. Speaker snapshots answer count queries by scanning their claim lists for a key, and
 * CafeLogWorldMemoryCapture bundles the saved arrays under a version number.
 */
using System;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class CafeLogMessageMemoryEntry
    {
        /// <summary>
        /// Exposed only as a read-only list. The constructor fills it with its own copy, so later
        /// changes to the caller's array do not reach the entry.
        /// </summary>
        private readonly CafeLogArgumentValue[] arguments;
        /// <summary>
        /// Cache for LineKey. It is marked NonSerialized, so it is not saved and is rebuilt on the
        /// first read after the entry is loaded.
        /// </summary>
        [NonSerialized] private string lineKey;

        public long MessageId { get; }
        public string DefinitionId { get; }
        public string VariantId { get; }
        public string SpeakerId { get; }
        public string SpeakerName { get; }
        public string ProfileId { get; }
        public CafeLogChannel Channel { get; }
        public int SlotIndex { get; }
        public int PcQuality { get; }
        public double RuntimeSeconds { get; }
        public long ThreadId { get; }
        public long ReplyTargetMessageId { get; }
        public int Priority { get; }
        public string FamilyId { get; }
        public string SituationId { get; }
        public string RhetoricalSkeleton { get; }
        public CafeLogTopic Topic { get; }
        public CafeLogIntent Intent { get; }
        public CafeLogClaim Claims { get; }
        public bool IsDynamicClaim { get; }

        public System.Collections.Generic.IReadOnlyList<CafeLogArgumentValue> Arguments
        {
            get { return arguments; }
        }

        internal string LineKey
        {
            // Computed from DefinitionId and VariantId on first access and then cached. Both are
            // set only in the constructor, so the cached value stays valid for the entry's
            // lifetime.
            get { return lineKey ?? (lineKey = CafeLogWorldMemory.GetLineKey(DefinitionId, VariantId)); }
        }

        /// <summary>
        /// Normalizes its inputs: null strings become empty, and a negative PcQuality or
        /// RuntimeSeconds becomes 0 (for example -3 gives 0, while 42 stays 42). A null arguments
        /// array becomes an empty one. Enum values, ids, slot and priority are stored unchanged.
        /// </summary>
        public CafeLogMessageMemoryEntry(
            long messageId,
            string definitionId,
            string variantId,
            string speakerId,
            string speakerName,
            string profileId,
            CafeLogChannel channel,
            int slotIndex,
            int pcQuality,
            double runtimeSeconds,
            long threadId,
            long replyTargetMessageId,
            int priority,
            string familyId,
            string situationId,
            string rhetoricalSkeleton,
            CafeLogTopic topic,
            CafeLogIntent intent,
            CafeLogClaim claims,
            bool isDynamicClaim,
            CafeLogArgumentValue[] arguments = null)
        {
            MessageId = messageId;
            DefinitionId = definitionId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            SpeakerId = speakerId ?? string.Empty;
            SpeakerName = speakerName ?? string.Empty;
            ProfileId = profileId ?? string.Empty;
            Channel = channel;
            SlotIndex = slotIndex;
            PcQuality = pcQuality < 0 ? 0 : pcQuality;
            RuntimeSeconds = runtimeSeconds < 0d ? 0d : runtimeSeconds;
            ThreadId = threadId;
            ReplyTargetMessageId = replyTargetMessageId;
            Priority = priority;
            FamilyId = familyId ?? string.Empty;
            SituationId = situationId ?? string.Empty;
            RhetoricalSkeleton = rhetoricalSkeleton ?? string.Empty;
            Topic = topic;
            Intent = intent;
            Claims = claims;
            IsDynamicClaim = isDynamicClaim;
            // Array Clone makes a shallow copy, so the entry owns its own array even when the
            // caller keeps using theirs. Clone() relies on this to give the copy a separate array.
            this.arguments = arguments != null
                ? (CafeLogArgumentValue[])arguments.Clone()
                : Array.Empty<CafeLogArgumentValue>();
        }

        /// <summary>
        /// Returns null for a null descriptor. Identity, speaker, channel, timing and thread fields
        /// come from the descriptor. Family, situation, skeleton, topic, intent and claims come
        /// from the definition. Without a definition the strings become empty, topic and intent
        /// take their default values, and the claims argument is used instead; with a definition
        /// the claims argument is ignored.
        /// </summary>
        public static CafeLogMessageMemoryEntry FromDescriptor(
            CafeLogMessageDescriptor descriptor,
            CafeLogMessageDefinition definition,
            CafeLogClaim claims,
            bool isDynamicClaim)
        {
            if (descriptor == null)
            {
                return null;
            }

            return new CafeLogMessageMemoryEntry(
                descriptor.MessageId,
                descriptor.DefinitionId,
                descriptor.VariantId,
                descriptor.SpeakerId,
                descriptor.SpeakerName,
                descriptor.ProfileId,
                descriptor.Channel,
                descriptor.SlotIndex,
                descriptor.PcQuality,
                descriptor.RuntimeSeconds,
                descriptor.ThreadId,
                descriptor.ReplyTargetMessageId,
                descriptor.Priority,
                definition != null ? definition.FamilyId : string.Empty,
                definition != null ? definition.SituationId : string.Empty,
                definition != null ? definition.RhetoricalSkeleton : string.Empty,
                definition != null ? definition.Topic : default(CafeLogTopic),
                definition != null ? definition.Intent : default(CafeLogIntent),
                definition != null ? definition.Claims : claims,
                isDynamicClaim,
                descriptor.Arguments != null
                    ? CopyArguments(descriptor.Arguments)
                    : null);
        }

        /// <summary>
        /// Passes the private array back through the constructor, which clones it, so the copy
        /// never shares an array with this entry. The cached line key is not carried over and is
        /// recomputed on demand.
        /// </summary>
        public CafeLogMessageMemoryEntry Clone()
        {
            return new CafeLogMessageMemoryEntry(
                MessageId,
                DefinitionId,
                VariantId,
                SpeakerId,
                SpeakerName,
                ProfileId,
                Channel,
                SlotIndex,
                PcQuality,
                RuntimeSeconds,
                ThreadId,
                ReplyTargetMessageId,
                Priority,
                FamilyId,
                SituationId,
                RhetoricalSkeleton,
                Topic,
                Intent,
                Claims,
                IsDynamicClaim,
                arguments);
        }

        /// <summary>
        /// Copies the list element by element into a new array. A null or empty source gives the
        /// shared empty array.
        /// </summary>
        private static CafeLogArgumentValue[] CopyArguments(
            System.Collections.Generic.IReadOnlyList<CafeLogArgumentValue> source)
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<CafeLogArgumentValue>();
            }

            CafeLogArgumentValue[] copy = new CafeLogArgumentValue[source.Count];
            for (int i = 0; i < source.Count; i++)
            {
                copy[i] = source[i];
            }

            return copy;
        }
    }

    /// <summary>
    /// Read-only view of one speaker's memory. Counts and runtime are clamped to be non-negative,
    /// and any null claim array becomes empty. The arrays passed in are stored as given, not
    /// copied, so later changes to them show through the snapshot.
    /// </summary>
    public sealed class CafeLogSpeakerMemorySnapshot
    {
        public string SpeakerId { get; }
        public int VisitCount { get; }
        public int MessageCount { get; }
        public CafeLogClaim AggregateClaims { get; }
        public long LastMessageId { get; }
        public long LastThreadId { get; }
        public double LastRuntimeSeconds { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogSemanticCountCapture> ExactClaims { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogSemanticCountCapture> FamilyClaims { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogSemanticTopicCountCapture> TopicClaims { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogSemanticCountCapture> SkeletonClaims { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogSemanticCountCapture> DynamicClaims { get; }

        internal CafeLogSpeakerMemorySnapshot(
            string speakerId,
            int visitCount,
            int messageCount,
            CafeLogClaim aggregateClaims,
            long lastMessageId,
            long lastThreadId,
            double lastRuntimeSeconds,
            CafeLogSemanticCountCapture[] exactClaims,
            CafeLogSemanticCountCapture[] familyClaims,
            CafeLogSemanticTopicCountCapture[] topicClaims,
            CafeLogSemanticCountCapture[] skeletonClaims,
            CafeLogSemanticCountCapture[] dynamicClaims)
        {
            SpeakerId = speakerId ?? string.Empty;
            VisitCount = visitCount < 0 ? 0 : visitCount;
            MessageCount = messageCount < 0 ? 0 : messageCount;
            AggregateClaims = aggregateClaims;
            LastMessageId = lastMessageId;
            LastThreadId = lastThreadId;
            LastRuntimeSeconds = lastRuntimeSeconds < 0d ? 0d : lastRuntimeSeconds;
            ExactClaims = exactClaims ?? Array.Empty<CafeLogSemanticCountCapture>();
            FamilyClaims = familyClaims ?? Array.Empty<CafeLogSemanticCountCapture>();
            TopicClaims = topicClaims ?? Array.Empty<CafeLogSemanticTopicCountCapture>();
            SkeletonClaims = skeletonClaims ?? Array.Empty<CafeLogSemanticCountCapture>();
            DynamicClaims = dynamicClaims ?? Array.Empty<CafeLogSemanticCountCapture>();
        }

        public int GetExactCount(string definitionId)
        {
            return GetCount(ExactClaims, definitionId);
        }

        public int GetFamilyCount(string familyId)
        {
            return GetCount(FamilyClaims, familyId);
        }

        public int GetSkeletonCount(string skeletonId)
        {
            return GetCount(SkeletonClaims, skeletonId);
        }

        public int GetDynamicClaimCount(string claimId)
        {
            return GetCount(DynamicClaims, claimId);
        }

        /// <summary>
        /// Returns the count of the first entry for the topic, skipping null entries. Returns 0 if
        /// the topic is absent.
        /// </summary>
        public int GetTopicCount(CafeLogTopic topic)
        {
            if (TopicClaims == null)
            {
                return 0;
            }

            for (int i = 0; i < TopicClaims.Count; i++)
            {
                if (TopicClaims[i] != null && TopicClaims[i].Topic == topic)
                {
                    return TopicClaims[i].Count;
                }
            }

            return 0;
        }

        /// <summary>
        /// Linear scan with an ordinal, case-sensitive comparison. A null or empty key returns 0
        /// without scanning, and null entries are skipped. If a key appears twice, only the first
        /// entry's Count is returned.
        /// </summary>
        private static int GetCount(
            System.Collections.Generic.IReadOnlyList<CafeLogSemanticCountCapture> values,
            string key)
        {
            if (values == null || string.IsNullOrEmpty(key))
            {
                return 0;
            }

            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] != null &&
                    string.Equals(values[i].Key, key, StringComparison.Ordinal))
                {
                    return values[i].Count;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// Read-only reputation view for one PC. Negative counts and runtime become 0, and Reputation01
    /// is clamped into the range 0 to 1.
    /// </summary>
    public sealed class CafeLogPcReputationSnapshot
    {
        public string PcId { get; }
        public int SlotIndex { get; }
        public int ObservationCount { get; }
        public int PositiveSignals { get; }
        public int NegativeSignals { get; }
        public float Reputation01 { get; }
        public double LastRuntimeSeconds { get; }

        internal CafeLogPcReputationSnapshot(
            string pcId,
            int slotIndex,
            int observationCount,
            int positiveSignals,
            int negativeSignals,
            float reputation01,
            double lastRuntimeSeconds)
        {
            PcId = pcId ?? string.Empty;
            SlotIndex = slotIndex;
            ObservationCount = observationCount < 0 ? 0 : observationCount;
            PositiveSignals = positiveSignals < 0 ? 0 : positiveSignals;
            NegativeSignals = negativeSignals < 0 ? 0 : negativeSignals;
            Reputation01 = Clamp01(reputation01);
            LastRuntimeSeconds = lastRuntimeSeconds < 0d ? 0d : lastRuntimeSeconds;
        }

        /// <summary>
        /// For example, 1.4 gives 1, -0.2 gives 0, and 0.65 is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    /// <summary>
    /// Read-only view of one conversation thread. Only MessageCount and LastRuntimeSeconds are
    /// adjusted, each to 0 when negative; flags and ids are stored as passed.
    /// </summary>
    public sealed class CafeLogThreadMemorySnapshot
    {
        public long ThreadId { get; }
        public string SpeakerId { get; }
        public CafeLogChannel Channel { get; }
        public CafeLogTopic Topic { get; }
        public int MessageCount { get; }
        public bool IsUrgent { get; }
        public bool IsRare { get; }
        public bool IsConclusion { get; }
        public bool IsClosed { get; }
        public long LastMessageId { get; }
        public double LastRuntimeSeconds { get; }

        internal CafeLogThreadMemorySnapshot(
            long threadId,
            string speakerId,
            CafeLogChannel channel,
            CafeLogTopic topic,
            int messageCount,
            bool isUrgent,
            bool isRare,
            bool isConclusion,
            bool isClosed,
            long lastMessageId,
            double lastRuntimeSeconds)
        {
            ThreadId = threadId;
            SpeakerId = speakerId ?? string.Empty;
            Channel = channel;
            Topic = topic;
            MessageCount = messageCount < 0 ? 0 : messageCount;
            IsUrgent = isUrgent;
            IsRare = isRare;
            IsConclusion = isConclusion;
            IsClosed = isClosed;
            LastMessageId = lastMessageId;
            LastRuntimeSeconds = lastRuntimeSeconds < 0d ? 0d : lastRuntimeSeconds;
        }
    }

    /// <summary>
    /// Mutable key and count pair stored in saved speaker memory. Snapshot lookups match entries by
    /// Key.
    /// </summary>
    [Serializable]
    public sealed class CafeLogSemanticCountCapture
    {
        public string Key;
        public int Count;
    }

    [Serializable]
    public sealed class CafeLogSemanticTopicCountCapture
    {
        public CafeLogTopic Topic;
        public int Count;
    }

    /// <summary>
    /// Plain saved form of a speaker snapshot with the same fields. Unlike the snapshot, it applies
    /// no clamping, and its arrays are null until set.
    /// </summary>
    [Serializable]
    public sealed class CafeLogSpeakerMemoryCapture
    {
        public string SpeakerId;
        public int VisitCount;
        public int MessageCount;
        public CafeLogClaim AggregateClaims;
        public long LastMessageId;
        public long LastThreadId;
        public double LastRuntimeSeconds;
        public CafeLogSemanticCountCapture[] ExactClaims;
        public CafeLogSemanticCountCapture[] FamilyClaims;
        public CafeLogSemanticTopicCountCapture[] TopicClaims;
        public CafeLogSemanticCountCapture[] SkeletonClaims;
        public CafeLogSemanticCountCapture[] DynamicClaims;
    }

    /// <summary>
    /// Saved form of a PC reputation snapshot. Values here are stored raw; only the snapshot
    /// constructor clamps them.
    /// </summary>
    [Serializable]
    public sealed class CafeLogPcReputationCapture
    {
        public string PcId;
        public int SlotIndex;
        public int ObservationCount;
        public int PositiveSignals;
        public int NegativeSignals;
        public float Reputation01;
        public double LastRuntimeSeconds;
    }

    /// <summary>
    /// Saved form of a thread snapshot, holding the same fields without any normalization.
    /// </summary>
    [Serializable]
    public sealed class CafeLogThreadMemoryCapture
    {
        public long ThreadId;
        public string SpeakerId;
        public CafeLogChannel Channel;
        public CafeLogTopic Topic;
        public int MessageCount;
        public bool IsUrgent;
        public bool IsRare;
        public bool IsConclusion;
        public bool IsClosed;
        public long LastMessageId;
        public double LastRuntimeSeconds;
    }

    [Serializable]
    public sealed class CafeLogWorldMemoryCapture
    {
        /// <summary>
        /// Version written into newly created captures. A loaded capture keeps the Version it was
        /// saved with, which can then be compared with this constant.
        /// </summary>
        public const int CurrentVersion = 2;

        public int Version = CurrentVersion;
        /// <summary>
        /// Each array starts empty rather than null, so a freshly created capture can be iterated
        /// without null checks.
        /// </summary>
        public CafeLogEventRecordSaveData[] RecentEvents =
            Array.Empty<CafeLogEventRecordSaveData>();
        public CafeLogMessageMemorySaveData[] RecentMessages =
            Array.Empty<CafeLogMessageMemorySaveData>();
        public CafeLogSpeakerMemoryCapture[] Speakers =
            Array.Empty<CafeLogSpeakerMemoryCapture>();
        public CafeLogPcReputationCapture[] PcReputations =
            Array.Empty<CafeLogPcReputationCapture>();
        public CafeLogThreadMemoryCapture[] ActiveThreads =
            Array.Empty<CafeLogThreadMemoryCapture>();
    }
}
