/*
 * Converts the director's scheduler state into plain serializable classes and back, and supplies
 * the xor-shift generator whose state that capture stores. FromCandidate copies a live
 * conversation candidate field by field into CafeLogConversationCandidateCapture, with the trigger
 * event and session held in their own save forms, and ToCandidate rebuilds a candidate from those
 * fields. CafeLogSchedulerCapture groups scalar scheduler values, including the generator's State,
 * with arrays of captured backlog candidates and of speaker and topic cooldowns.
 */
using System;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class CafeLogConversationCandidateCapture
    {
        public long CandidateId;
        public long EventSequence;
        public CafeLogEventRecordSaveData TriggerEvent;
        public CafeLogChannel Channel;
        public CafeLogTopic Topic;
        public CafeLogIntent Intent;
        public CafeLogEvidence Evidence;
        public CafeLogClaim Claims;
        public string SpeakerId;
        public string SpeakerName;
        public string ProfileId;
        public CafeLogActivity StableActivity;
        public CafeLogKnowledgeLevel Knowledge;
        public CafeLogLoreFact KnownLore;
        public CustomerCommentPhase Phase;
        public int TargetCustomerId;
        public int SlotIndex;
        public int PcQuality;
        public long ThreadId;
        public long ReplyTargetMessageId;
        public double EarliestRuntimeSeconds;
        public double ExpiryRuntimeSeconds;
        public int Priority;
        public int Relevance;
        public int EstimatedCharacterCost;
        public bool IsAmbient;
        public bool RequiresSeatedSession;
        public bool WasSeatedAtTrigger;
        public bool IsFinal;
        public bool IsRecovery;
        public bool IsRare;
        public bool IsConclusion;
        public bool IsReply;
        public bool IsUrgentSystem;
        public string UniquenessKey;
        public int SelectionAttempts;
        public double LastSelectionAttemptRuntimeSeconds;
        public CafeLogActiveSessionCapture Session;

        /// <summary>
        /// Returns null for a null candidate. Otherwise it copies every field, converting the
        /// trigger event through CafeLogEventRecordSaveData.FromRecord and the session through its
        /// Capture method.
        /// </summary>
        internal static CafeLogConversationCandidateCapture FromCandidate(CafeLogConversationCandidate candidate)
        {
            if (candidate == null)
            {
                return null;
            }

            return new CafeLogConversationCandidateCapture
            {
                CandidateId = candidate.CandidateId,
                EventSequence = candidate.EventSequence,
                TriggerEvent = CafeLogEventRecordSaveData.FromRecord(candidate.TriggerEvent),
                Channel = candidate.Channel,
                Topic = candidate.Topic,
                Intent = candidate.Intent,
                Evidence = candidate.Evidence,
                Claims = candidate.Claims,
                SpeakerId = candidate.SpeakerId,
                SpeakerName = candidate.SpeakerName,
                ProfileId = candidate.ProfileId,
                StableActivity = candidate.StableActivity,
                Knowledge = candidate.Knowledge,
                KnownLore = candidate.KnownLore,
                Phase = candidate.Phase,
                TargetCustomerId = candidate.TargetCustomerId,
                SlotIndex = candidate.SlotIndex,
                PcQuality = candidate.PcQuality,
                ThreadId = candidate.ThreadId,
                ReplyTargetMessageId = candidate.ReplyTargetMessageId,
                EarliestRuntimeSeconds = candidate.EarliestRuntimeSeconds,
                ExpiryRuntimeSeconds = candidate.ExpiryRuntimeSeconds,
                Priority = candidate.Priority,
                Relevance = candidate.Relevance,
                EstimatedCharacterCost = candidate.EstimatedCharacterCost,
                IsAmbient = candidate.IsAmbient,
                RequiresSeatedSession = candidate.RequiresSeatedSession,
                WasSeatedAtTrigger = candidate.WasSeatedAtTrigger,
                IsFinal = candidate.IsFinal,
                IsRecovery = candidate.IsRecovery,
                IsRare = candidate.IsRare,
                IsConclusion = candidate.IsConclusion,
                IsReply = candidate.IsReply,
                IsUrgentSystem = candidate.IsUrgentSystem,
                UniquenessKey = candidate.UniquenessKey,
                SelectionAttempts = candidate.SelectionAttempts,
                LastSelectionAttemptRuntimeSeconds = candidate.LastSelectionAttemptRuntimeSeconds,
                Session = candidate.Session.Capture()
            };
        }

        /// <summary>
        /// Inverse of FromCandidate: it passes each captured field to the candidate constructor in
        /// that constructor's parameter order, so adding a field means changing both methods and
        /// this argument list. A missing trigger event or session becomes the default record or
        /// snapshot, with no error. SelectionAttempts and LastSelectionAttemptRuntimeSeconds are
        /// set in the initializer afterwards because the constructor has no parameters for them.
        /// </summary>
        internal CafeLogConversationCandidate ToCandidate()
        {
            return new CafeLogConversationCandidate(
                CandidateId,
                EventSequence,
                TriggerEvent?.ToRecord() ?? default(CafeLogEventRecord),
                Channel,
                Topic,
                Intent,
                Evidence,
                Claims,
                SpeakerId,
                SpeakerName,
                ProfileId,
                StableActivity,
                Knowledge,
                KnownLore,
                Phase,
                TargetCustomerId,
                SlotIndex,
                PcQuality,
                ThreadId,
                ReplyTargetMessageId,
                EarliestRuntimeSeconds,
                ExpiryRuntimeSeconds,
                Priority,
                Relevance,
                EstimatedCharacterCost,
                IsAmbient,
                RequiresSeatedSession,
                WasSeatedAtTrigger,
                IsFinal,
                IsRecovery,
                IsRare,
                IsConclusion,
                IsReply,
                IsUrgentSystem,
                UniquenessKey,
                Session?.ToSnapshot() ?? default(CafeLogActiveSessionSnapshot))
            {
                SelectionAttempts = SelectionAttempts,
                LastSelectionAttemptRuntimeSeconds = LastSelectionAttemptRuntimeSeconds
            };
        }
    }

    /// <summary>
    /// One speaker cooldown entry, pairing the speaker id with the runtime second at which the
    /// cooldown ends.
    /// </summary>
    [Serializable]
    public sealed class CafeLogSpeakerCooldownCapture
    {
        public string SpeakerId;
        public double CooldownUntilRuntimeSeconds;
    }

    [Serializable]
    public sealed class CafeLogTopicCooldownCapture
    {
        public CafeLogTopic Topic;
        public double CooldownUntilRuntimeSeconds;
    }

    /// <summary>
    /// RandomState is a uint like the generator's State, so a stored value can be passed straight
    /// to Restore.
    /// </summary>
    [Serializable]
    public sealed class CafeLogSchedulerCapture
    {
        public const int CurrentVersion = 3;

        /// <summary>
        /// A newly created capture is stamped with CurrentVersion, currently 3.
        /// </summary>
        public int Version = CurrentVersion;
        public double LastRuntimeSeconds;
        public double NextAmbientRuntimeSeconds;
        public int AmbientToken;
        public uint RandomState;
        public double BudgetWindowStartRuntimeSeconds;
        public int CharactersUsedInWindow;
        public string LastEmittedSpeakerId;
        public long LastEmittedThreadId;
        public double LastSystemMessageRuntimeSeconds;

        /// <summary>
        /// The arrays start empty rather than null, so a capture that is never filled still holds
        /// zero-length collections.
        /// </summary>
        public CafeLogConversationCandidateCapture[] Backlog = Array.Empty<CafeLogConversationCandidateCapture>();
        public CafeLogSpeakerCooldownCapture[] SpeakerCooldowns = Array.Empty<CafeLogSpeakerCooldownCapture>();
        public CafeLogTopicCooldownCapture[] TopicCooldowns = Array.Empty<CafeLogTopicCooldownCapture>();
    }

    // Director-owned deterministic ambient random sequence. It is intentionally separate from
    // authored variant random so selection choices cannot alter ambient timing.
    public sealed class CafeLogDirectorDeterministicRng
    {
        /// <summary>
        /// Never zero: the constructor, Restore and every step replace zero with a fixed nonzero
        /// constant, because an xor-shift step maps zero to zero and the sequence would stick
        /// there.
        /// </summary>
        private uint state;

        public uint State => state;

        public CafeLogDirectorDeterministicRng(int seed)
        {
            // Reinterprets the int's bits as uint, so a negative seed such as -1 becomes
            // 4294967295 and is not rejected.
            uint value = unchecked((uint)seed);
            state = value == 0u ? 0x6D2B79F5u : value;
        }

        /// <summary>
        /// A zero input gets the same substitution as a zero seed.
        /// </summary>
        public void Restore(uint restoredState)
        {
            state = restoredState == 0u ? 0x6D2B79F5u : restoredState;
        }

        /// <summary>
        /// One xor-shift step with shifts of 13, 17 and 5. The new state is also the returned
        /// value, so equal starting states always yield identical sequences.
        /// </summary>
        public uint NextUInt()
        {
            unchecked
            {
                uint x = state;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                state = x == 0u ? 0x6D2B79F5u : x;
                return state;
            }
        }

        public float NextUnit()
        {
            // Keeps the low 24 bits, which is at most 16777215, and divides by 16777216, giving a
            // value in [0, 1) that never reaches 1. For example, a masked value of 8388608 yields
            // 0.5.
            return (NextUInt() & 16777215u) / 16777216f;
        }
    }
}
