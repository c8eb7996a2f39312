/*
 * Turns cafe event records into chat-log conversation candidates and decides whether a customer, a
 * system channel or nobody speaks. TryPlanForEvent sends customer-type events to
 * CreateCustomerCandidate, but only when the session is seated and a roll passes. It sends other
 * events to CreateSystemCandidate, but only if CafeLogSystemMessagePolicy routes them to a
 * channel. TryPlanAmbient, TryPlanReply and TryPlanCustomerReaction are separate entry points for
 * idle chatter, follow-ups in an open thread, and reactions to network, PC and crowd events. Every
 * candidate id comes from the shared nextCandidateId counter, which a save can read through
 * NextCandidateId and restore later. All choices come from modulo rolls over event sequence and
 * customer id, so the same inputs always give the same plan.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class CafeLogConversationPlanner
    {
        /// <summary>
        /// Only TryPlanReply reads this, to look up the thread the session last posted in.
        /// </summary>
        private readonly CafeLogWorldMemory memory;
        /// <summary>
        /// Holds the id for the next candidate. NextId hands out its current value and keeps it
        /// positive.
        /// </summary>
        private long nextCandidateId = 1;

        /// <summary>
        /// Exposed so the counter can be saved and later passed back to RestoreNextCandidateId.
        /// </summary>
        public long NextCandidateId => nextCandidateId;

        public CafeLogConversationPlanner(CafeLogWorldMemory memory)
        {
            this.memory = memory ?? throw new ArgumentNullException(nameof(memory));
        }

        public void RestoreNextCandidateId(long restoredNextCandidateId)
        {
            // Zero or negative input resets the counter to 1, so a missing or bad saved value
            // still gives positive ids.
            nextCandidateId = restoredNextCandidateId > 0 ? restoredNextCandidateId : 1;
        }

        /// <summary>
        /// Returns false with a null candidate in each of these cases: a None event, a customer
        /// event without a session seated both now and at trigger time, a customer event whose roll
        /// fails, or any other event the system policy has no channel for.
        /// </summary>
        public bool TryPlanForEvent(
            CafeLogEventRecord record,
            CafeLogContextSnapshot context,
            bool hasSession,
            CafeLogActiveSessionSnapshot session,
            out CafeLogConversationCandidate candidate)
        {
            candidate = null;
            if (record.Type == CafeLogEventType.None)
            {
                return false;
            }

            // Ambient counts as a customer event here, so an Ambient record goes through the
            // seated check and the roll.
            if (IsCustomerEvent(record.Type))
            {
                // hasSession is tested first because the snapshot's fields have no meaning when no
                // session exists.
                if (!hasSession || !session.IsSeated || !session.WasSeatedAtTrigger)
                {
                    return false;
                }

                if (!ShouldCustomerPost(record, session))
                {
                    return false;
                }

                // Both flags are false, so the intent comes from the event type, or is Farewell
                // for a departure.
                candidate = CreateCustomerCandidate(record, context, session, false, false);
                return true;
            }

            // This is the same channel lookup that CreateSystemCandidate repeats when it picks the
            // channel.
            if (!ShouldPlanSystemEvent(record.Type))
            {
                return false;
            }

            candidate = CreateSystemCandidate(record, context);
            return true;
        }

        /// <summary>
        /// Builds a synthetic Ambient record and numbers it with the counter before NextId runs.
        /// The record's sequence therefore matches the candidate id. For example, with the counter
        /// at 42, both the record and the candidate get 42, and the counter moves to 43. If no
        /// seated session exists, the method returns false and uses up no id.
        /// </summary>
        public bool TryPlanAmbient(CafeLogAmbientRequest request, bool hasSession, CafeLogActiveSessionSnapshot session, out CafeLogConversationCandidate candidate)
        {
            candidate = null;
            // Without a session the record is marked CafeState and carries customer and slot -1.
            CafeLogEventRecord record = new CafeLogEventRecord(
                nextCandidateId,
                request.RuntimeSeconds,
                CafeLogEventType.Ambient,
                hasSession ? CafeLogObservability.SessionContext : CafeLogObservability.CafeState,
                hasSession ? session.CustomerId : -1,
                hasSession ? session.SlotIndex : -1,
                PcComponentType.Processor,
                0f,
                0f,
                0f,
                0f,
                "ambient");
            long sequence = record.Sequence;
            // Unlike the event path, there is no WasSeatedAtTrigger check and no roll, so any
            // seated session produces ambient chatter.
            if (hasSession && session.IsSeated)
            {
                // Adds SharedEvent to the session's evidence. The candidate appears 2 s after the
                // request and expires after 40 s. The values 18, 18 and 96 sit in the positions
                // where CreateCustomerCandidate passes baseDelay, maxLifetime and its 96/104
                // value.
                candidate = new CafeLogConversationCandidate(
                    NextId(),
                    sequence,
                    record,
                    CafeLogChannel.Customer,
                    CafeLogTopic.Activity,
                    CafeLogIntent.Observation,
                    EvidenceForEvent(CafeLogEventType.Ambient, session) | CafeLogEvidence.SharedEvent,
                    CafeLogClaim.None,
                    session.SpeakerId,
                    session.DisplayName,
                    session.ProfileId,
                    session.StableActivity,
                    session.Knowledge,
                    session.KnownLore,
                    CustomerCommentPhase.Active,
                    session.CustomerId,
                    session.SlotIndex,
                    session.PcQuality,
                    0,
                    0,
                    request.RuntimeSeconds + 2,
                    request.RuntimeSeconds + 40,
                    18,
                    18,
                    96,
                    true,
                    true,
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    "ambient:activity",
                    session);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Plans a follow-up post in the thread the session last wrote to. This needs a seated
        /// session that has posted, a positive thread id and message id, a thread that memory finds
        /// open with fewer than 3 messages, and a roll that passes about 1 time in 17.
        /// </summary>
        public bool TryPlanReply(
            CafeLogEventRecord record,
            CafeLogContextSnapshot context,
            CafeLogActiveSessionSnapshot session,
            out CafeLogConversationCandidate candidate)
        {
            candidate = null;
            // The checks short-circuit, so memory is queried only after the cheap session checks
            // pass. thread is only read once TryGetThread has returned true.
            if (!session.IsSeated ||
                !session.WasSeatedAtTrigger ||
                !session.HasPosted ||
                session.LastThreadId <= 0 ||
                session.LastMessageId <= 0 ||
                !memory.TryGetThread(session.LastThreadId, out CafeLogThreadMemorySnapshot thread) ||
                thread.IsClosed ||
                thread.MessageCount >= 3 ||
                !ShouldPlanReply(record, session))
            {
                return false;
            }

            // Links to the session's last thread and message. It appears 1.5 s after the event,
            // expires after 24 s, and sets the reply flag, the second-to-last boolean.
            candidate = new CafeLogConversationCandidate(
                NextId(),
                record.Sequence,
                record,
                CafeLogChannel.Customer,
                TopicForEvent(record.Type),
                CafeLogIntent.Reply,
                EvidenceForEvent(record.Type, session),
                CafeLogClaim.Reply,
                session.SpeakerId,
                session.DisplayName,
                session.ProfileId,
                session.StableActivity,
                session.Knowledge,
                session.KnownLore,
                CustomerCommentPhase.Active,
                session.CustomerId,
                session.SlotIndex,
                session.PcQuality,
                session.LastThreadId,
                session.LastMessageId,
                record.RuntimeSeconds + 1.5,
                record.RuntimeSeconds + 24,
                33,
                30,
                88,
                false,
                true,
                true,
                false,
                false,
                false,
                false,
                true,
                false,
                "reply:" + TopicForEvent(record.Type),
                session);
            return true;
        }

        /// <summary>
        /// Lets a seated customer react to network, storm, PC, crowd or session events. An event
        /// with a slot index of 0 or more must match the session's slot. A negative slot index lets
        /// any seated session react, subject to the same roll as other customer posts.
        /// </summary>
        public bool TryPlanCustomerReaction(
            CafeLogEventRecord record,
            CafeLogContextSnapshot context,
            CafeLogActiveSessionSnapshot session,
            out CafeLogConversationCandidate candidate)
        {
            candidate = null;
            if (!session.IsSeated ||
                !session.WasSeatedAtTrigger ||
                !IsCustomerReactionEvent(record.Type) ||
                (record.SlotIndex >= 0 && record.SlotIndex != session.SlotIndex) ||
                !ShouldCustomerPost(record, session))
            {
                return false;
            }

            // These four types mark the candidate as a recovery. The system path leaves out
            // PcPerformanceImproved.
            bool recovery = record.Type == CafeLogEventType.NetworkRecovered ||
                record.Type == CafeLogEventType.PacketStormRecovered ||
                record.Type == CafeLogEventType.SessionRecovered ||
                record.Type == CafeLogEventType.PcPerformanceImproved;
            candidate = CreateCustomerCandidate(record, context, session, recovery, false);
            return true;
        }

        /// <summary>
        /// Shared builder for customer posts. Departure and completion events become final Farewell
        /// posts with a SessionOutcome claim and the Departing phase. Everything else stays in the
        /// Active phase.
        /// </summary>
        private CafeLogConversationCandidate CreateCustomerCandidate(
            CafeLogEventRecord record,
            CafeLogContextSnapshot context,
            CafeLogActiveSessionSnapshot session,
            bool isRecovery,
            bool isReply)
        {
            bool isFinal = record.Type == CafeLogEventType.CustomerDeparting ||
                record.Type == CafeLogEventType.CustomerSessionCompleted;
            CafeLogTopic topic = TopicForEvent(record.Type);
            CafeLogIntent intent = IntentForEvent(record.Type, isFinal, isReply);
            CafeLogEvidence evidence = EvidenceForEvent(record.Type, session);
            CafeLogClaim claim = isFinal ? CafeLogClaim.SessionOutcome : CafeLogClaim.None;

            // Final posts get 72, tips 46 and other events 34. The lifetime is 72 for final posts
            // and 40 otherwise.
            int baseDelay = isFinal ? 72 : record.Type == CafeLogEventType.CustomerTipEarned ? 46 : 34;
            int maxLifetime = isFinal ? 72 : 40;
            // Non-final posts are staggered by 2 to 5 s. For example, sequence 10 and customer 3
            // give 13 % 4 = 1, so the delay is 3 s. Final posts show after 1 s.
            double delay = isFinal ? 1 : 2 + ((record.Sequence + session.CustomerId) % 4);
            double expires = record.RuntimeSeconds + (isFinal ? 20 : 28);
            // A non-reply post uses the record's sequence as its thread id and message id 0. A
            // reply reuses the session's last thread and message.
            return new CafeLogConversationCandidate(
                NextId(),
                record.Sequence,
                record,
                CafeLogChannel.Customer,
                topic,
                intent,
                evidence,
                claim,
                session.SpeakerId,
                session.DisplayName,
                session.ProfileId,
                session.StableActivity,
                session.Knowledge,
                session.KnownLore,
                isFinal ? CustomerCommentPhase.Departing : CustomerCommentPhase.Active,
                session.CustomerId,
                session.SlotIndex,
                session.PcQuality,
                isReply ? session.LastThreadId : record.Sequence,
                isReply ? session.LastMessageId : 0,
                record.RuntimeSeconds + delay,
                expires,
                baseDelay,
                maxLifetime,
                isFinal ? 104 : 96,
                false,
                true,
                true,
                isFinal,
                isRecovery,
                false,
                isFinal,
                isReply,
                false,
                "customer:" + record.Type + ":" + topic,
                session);
        }

        /// <summary>
        /// Builds a speakerless post for a system event. It uses empty speaker fields, System
        /// knowledge and a default session snapshot.
        /// </summary>
        private CafeLogConversationCandidate CreateSystemCandidate(CafeLogEventRecord record, CafeLogContextSnapshot context)
        {
            bool recovery = record.Type == CafeLogEventType.NetworkRecovered ||
                record.Type == CafeLogEventType.PacketStormRecovered ||
                record.Type == CafeLogEventType.SessionRecovered;
            bool milestone = record.Type == CafeLogEventType.ResearchCompleted ||
                record.Type == CafeLogEventType.PcCompleted ||
                record.Type == CafeLogEventType.HardwareUnlocked;
            bool critical = record.Type == CafeLogEventType.RuntimeWarning ||
                record.Type == CafeLogEventType.PacketStormStarted ||
                record.Type == CafeLogEventType.LagSurchargeStarted ||
                record.Type == CafeLogEventType.LicencePurchased ||
                record.Type == CafeLogEventType.ResearchCompleted;
            // The checks run in order critical, recovery, milestone. ResearchCompleted is both
            // critical and a milestone, so it gets priority 100 and still sets both milestone
            // flags.
            int priority = critical ? 100 : recovery ? 86 : milestone ? 80 : 50;
            // Falls back to the System channel when the policy has no route. Through
            // TryPlanForEvent the policy has always matched already.
            CafeLogChannel channel = CafeLogSystemMessagePolicy.TryGetChannel(record.Type, out CafeLogChannel routedChannel)
                ? routedChannel
                : CafeLogChannel.System;
            return new CafeLogConversationCandidate(
                NextId(),
                record.Sequence,
                record,
                channel,
                TopicForEvent(record.Type),
                IntentForEvent(record.Type, false, false),
                EvidenceForEvent(record.Type, default),
                CafeLogClaim.TechnicalDiagnosis,
                string.Empty,
                string.Empty,
                string.Empty,
                CafeLogActivity.None,
                CafeLogKnowledgeLevel.System,
                CafeLogLoreFact.None,
                CustomerCommentPhase.Any,
                record.CustomerId,
                record.SlotIndex,
                0,
                0,
                0,
                record.RuntimeSeconds + (critical ? 0 : 0.75),
                record.RuntimeSeconds + (critical || recovery ? 45 : 12),
                priority,
                milestone ? 84 : 60,
                critical ? 120 : 92,
                false,
                false,
                false,
                false,
                recovery,
                milestone,
                milestone,
                false,
                critical,
                "system:" + record.Type + ":" + record.SourceId,
                default);
        }

        /// <summary>
        /// Lets callers take an id from the same sequence, so it cannot collide with planned
        /// candidates.
        /// </summary>
        public long ReserveCandidateId()
        {
            return NextId();
        }

        /// <summary>
        /// Returns the current value, then advances. If the counter ends up zero or negative, for
        /// example after wrapping past long.MaxValue in an unchecked context, it restarts at 1.
        /// </summary>
        private long NextId()
        {
            long value = nextCandidateId++;
            if (nextCandidateId <= 0)
            {
                nextCandidateId = 1;
            }

            return value;
        }

        private static bool IsCustomerEvent(CafeLogEventType type)
        {
            return type == CafeLogEventType.CustomerSeated ||
                type == CafeLogEventType.CustomerDeparting ||
                type == CafeLogEventType.CustomerSessionCompleted ||
                type == CafeLogEventType.CustomerIncomeEarned ||
                type == CafeLogEventType.CustomerTipEarned ||
                type == CafeLogEventType.Ambient;
        }

        /// <summary>
        /// Event types that TryPlanCustomerReaction accepts. None of them is in IsCustomerEvent.
        /// </summary>
        private static bool IsCustomerReactionEvent(CafeLogEventType type)
        {
            return type == CafeLogEventType.NetworkDegraded ||
                type == CafeLogEventType.NetworkRecovered ||
                type == CafeLogEventType.PacketStormStarted ||
                type == CafeLogEventType.PacketStormPeak ||
                type == CafeLogEventType.PacketStormRecovered ||
                type == CafeLogEventType.PcComponentUpgraded ||
                type == CafeLogEventType.PcPerformanceImproved ||
                type == CafeLogEventType.OccupancyBecameBusy ||
                type == CafeLogEventType.OccupancyBecameQuiet ||
                type == CafeLogEventType.SessionRecovered ||
                type == CafeLogEventType.SessionDegraded;
        }

        private static bool ShouldPlanSystemEvent(CafeLogEventType type)
        {
            return CafeLogSystemMessagePolicy.TryGetChannel(type, out _);
        }

        /// <summary>
        /// Non-positive customer ids never post. The roll runs from 0 to 9, and the profile's
        /// frequency shifts the threshold by +2, 0, -2 or -4, with 0 when no profile is found.
        /// Departures use 7 + bias clamped to 1..9. Tips use 4 + bias clamped to 1..8. Income uses
        /// 2 + bias with only a floor of 1. Everything else uses 6 + bias clamped to 1..9.
        /// </summary>
        private static bool ShouldCustomerPost(CafeLogEventRecord record, CafeLogActiveSessionSnapshot session)
        {
            if (session.CustomerId <= 0)
            {
                return false;
            }

            // For example, sequence 5 and customer 2 give 155 + 34 = 189, which is a roll of 9.
            int roll = PositiveModulo(record.Sequence * 31 + session.CustomerId * 17L, 10);
            CafeLogSpeakerProfile profile = CafeLogSpeakerProfiles.GetById(session.ProfileId);
            int frequencyBias = profile == null ? 0 : profile.MessageFrequency switch
            {
                CafeLogMessageFrequency.Frequent => 2,
                CafeLogMessageFrequency.Regular => 0,
                CafeLogMessageFrequency.Occasional => -2,
                _ => -4
            };

            if (record.Type == CafeLogEventType.CustomerDeparting || record.Type == CafeLogEventType.CustomerSessionCompleted)
            {
                // A Frequent speaker gets threshold 9 and posts on rolls 0 to 8, which is 90
                // percent of cases.
                return roll < Math.Max(1, Math.Min(9, 7 + frequencyBias));
            }

            if (record.Type == CafeLogEventType.CustomerTipEarned)
            {
                return roll < Math.Max(1, Math.Min(8, 4 + frequencyBias));
            }

            if (record.Type == CafeLogEventType.CustomerIncomeEarned)
            {
                // Income has no upper clamp, but the bias tops out at +2, so the threshold is at
                // most 4. Every bias below 0 bottoms out at 1, a roll of 0 only.
                return roll < Math.Max(1, 2 + frequencyBias);
            }

            return roll < Math.Max(1, Math.Min(9, 6 + frequencyBias));
        }

        /// <summary>
        /// Passes about once in 17. For example, sequence 1 and customer 3 give 13 + 21 = 34, and
        /// 34 % 17 = 0, so a reply is planned.
        /// </summary>
        private static bool ShouldPlanReply(CafeLogEventRecord record, CafeLogActiveSessionSnapshot session)
        {
            return PositiveModulo(record.Sequence * 13 + session.CustomerId * 7L, 17) == 0;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negative products are shifted up into
        /// 0..modulus-1. For example, -3 % 10 is -3, which becomes 7.
        /// </summary>
        private static int PositiveModulo(long value, int modulus)
        {
            long mod = value % modulus;
            return (int)(mod < 0 ? mod + modulus : mod);
        }

        /// <summary>
        /// Any type not listed maps to General, for example Ambient, RuntimeWarning and the session
        /// degraded and recovered events.
        /// </summary>
        private static CafeLogTopic TopicForEvent(CafeLogEventType type)
        {
            switch (type)
            {
                case CafeLogEventType.CustomerIncomeEarned:
                case CafeLogEventType.PcPerformanceImproved:
                case CafeLogEventType.PcRevenueChanged:
                    return CafeLogTopic.Performance;
                case CafeLogEventType.NetworkDegraded:
                case CafeLogEventType.NetworkRecovered:
                case CafeLogEventType.NetworkChanged:
                    return CafeLogTopic.Network;
                case CafeLogEventType.PcPurchased:
                case CafeLogEventType.PcCompleted:
                case CafeLogEventType.PcComponentUpgraded:
                    return CafeLogTopic.Component;
                case CafeLogEventType.PacketStormStarted:
                case CafeLogEventType.PacketStormPeak:
                case CafeLogEventType.PacketStormRecovered:
                case CafeLogEventType.LagSurchargeStarted:
                    return CafeLogTopic.PacketStorm;
                case CafeLogEventType.AutosaveCompleted:
                case CafeLogEventType.LicencePurchased:
                    return CafeLogTopic.System;
                case CafeLogEventType.ResearchSignalFound:
                case CafeLogEventType.ResearchDiscovered:
                case CafeLogEventType.ResearchCompleted:
                case CafeLogEventType.ResearcherHired:
                case CafeLogEventType.HardwareUnlocked:
                    return CafeLogTopic.Research;
                case CafeLogEventType.CustomerSeated:
                case CafeLogEventType.CustomerDeparting:
                case CafeLogEventType.CustomerSessionCompleted:
                    return CafeLogTopic.Session;
                case CafeLogEventType.OccupancyBecameBusy:
                case CafeLogEventType.OccupancyBecameQuiet:
                    return CafeLogTopic.Crowd;
                default:
                    return CafeLogTopic.General;
            }
        }

        /// <summary>
        /// The flags take priority in this order: reply, then final, then event type. Unlisted
        /// types become Observation.
        /// </summary>
        private static CafeLogIntent IntentForEvent(CafeLogEventType type, bool isFinal, bool isReply)
        {
            if (isReply)
            {
                return CafeLogIntent.Reply;
            }

            if (isFinal)
            {
                return CafeLogIntent.Farewell;
            }

            switch (type)
            {
                case CafeLogEventType.AutosaveCompleted:
                case CafeLogEventType.LagSurchargeStarted:
                case CafeLogEventType.LicencePurchased:
                    return CafeLogIntent.Operations;
                case CafeLogEventType.CustomerTipEarned:
                case CafeLogEventType.NetworkRecovered:
                case CafeLogEventType.PacketStormRecovered:
                case CafeLogEventType.PcPerformanceImproved:
                    return CafeLogIntent.Praise;
                case CafeLogEventType.NetworkDegraded:
                case CafeLogEventType.PacketStormStarted:
                case CafeLogEventType.RuntimeWarning:
                    return CafeLogIntent.Complaint;
                case CafeLogEventType.PcCompleted:
                case CafeLogEventType.ResearchCompleted:
                    return CafeLogIntent.Milestone;
                default:
                    return CafeLogIntent.Observation;
            }
        }

        /// <summary>
        /// Starts from the session's flags, then ORs in flags for the event type.
        /// CreateSystemCandidate passes a default snapshot, so there only what a default snapshot
        /// carries is combined with the event flags.
        /// </summary>
        private static CafeLogEvidence EvidenceForEvent(CafeLogEventType type, CafeLogActiveSessionSnapshot session)
        {
            CafeLogEvidence evidence = session.IsSeated ? CafeLogEvidence.SeatedCustomer : CafeLogEvidence.None;
            evidence |= session.ExperienceEvidence;
            if (session.WasCompleted)
            {
                evidence |= CafeLogEvidence.CompletedObservation;
            }

            if (session.WasPartial)
            {
                evidence |= CafeLogEvidence.PartialObservation;
            }

            if (session.WasRecovered)
            {
                evidence |= CafeLogEvidence.SessionRecovered;
            }

            if (session.WasDegraded)
            {
                evidence |= CafeLogEvidence.SessionDegraded;
            }

            // Types not listed here add no event-specific evidence.
            switch (type)
            {
                case CafeLogEventType.NetworkDegraded:
                    evidence |= CafeLogEvidence.BadNetwork;
                    break;
                case CafeLogEventType.NetworkRecovered:
                    evidence |= CafeLogEvidence.GoodNetwork | CafeLogEvidence.NetworkRecovered;
                    break;
                case CafeLogEventType.PacketStormStarted:
                case CafeLogEventType.PacketStormPeak:
                case CafeLogEventType.LagSurchargeStarted:
                    evidence |= CafeLogEvidence.PacketStorm;
                    break;
                case CafeLogEventType.PacketStormRecovered:
                    evidence |= CafeLogEvidence.NetworkRecovered | CafeLogEvidence.PacketStorm | CafeLogEvidence.SessionRecovered;
                    break;
                case CafeLogEventType.PcPerformanceImproved:
                    evidence |= CafeLogEvidence.PcImproved;
                    break;
                case CafeLogEventType.PcComponentUpgraded:
                    evidence |= CafeLogEvidence.ComponentStrong | CafeLogEvidence.PcImproved;
                    break;
                case CafeLogEventType.OccupancyBecameBusy:
                    evidence |= CafeLogEvidence.BusyCafe;
                    break;
                case CafeLogEventType.OccupancyBecameQuiet:
                    evidence |= CafeLogEvidence.QuietCafe;
                    break;
            }

            return evidence;
        }
    }
}
