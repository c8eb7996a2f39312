/*
 * Carries, as an immutable value, everything a message selection pass knows about one trigger:
 * channel, observability, phase, evidence, claims, lore, activity, knowledge, component details,
 * speaker, thread, customer and seed. The constructor normalises numeric inputs into fixed ranges
 * and null speaker ids to empty, so consumers can rely on those ranges. ForCustomer fills in the
 * customer-channel defaults and derives the speaker from a profile chosen by customer id and cafe
 * seed.
 */
using System;

namespace InternetCafeIdle
{
    public readonly struct CafeLogSelectionContext
    {
        public CafeLogEventType Trigger { get; }
        public CafeLogChannel Channel { get; }
        public CafeLogObservability Observability { get; }
        public CustomerCommentPhase Phase { get; }
        public CafeLogEvidence Evidence { get; }
        public CafeLogClaim Claims { get; }
        public CafeLogLoreFact LoreFacts { get; }
        public CafeLogActivity Activity { get; }
        public CafeLogKnowledgeLevel Knowledge { get; }
        public PcComponentType ComponentType { get; }
        public bool HasComponent { get; }
        public float ComponentQuality { get; }
        public float Salience { get; }
        public float Severity { get; }
        public double RuntimeSeconds { get; }
        public string SpeakerId { get; }
        public CafeLogSpeakerProfile SpeakerProfile { get; }
        public long ThreadId { get; }
        public bool ReplyTargetExists { get; }
        public int CustomerId { get; }
        public int CafeSeed { get; }
        public int SelectionOrdinal { get; }

        /// <summary>
        /// Optional parameters default to no component, salience 0.5, zero severity, no thread and
        /// customer id -1.
        /// </summary>
        public CafeLogSelectionContext(
            CafeLogEventType trigger,
            CafeLogChannel channel,
            CafeLogObservability observability,
            CustomerCommentPhase phase,
            CafeLogEvidence evidence,
            CafeLogClaim claims,
            CafeLogLoreFact loreFacts,
            CafeLogActivity activity,
            CafeLogKnowledgeLevel knowledge,
            PcComponentType componentType = PcComponentType.Processor,
            bool hasComponent = false,
            float componentQuality = 0f,
            float salience = 0.5f,
            float severity = 0f,
            double runtimeSeconds = 0d,
            string speakerId = null,
            CafeLogSpeakerProfile speakerProfile = null,
            long threadId = 0L,
            bool replyTargetExists = false,
            int customerId = -1,
            int cafeSeed = 0,
            int selectionOrdinal = 0)
        {
            Trigger = trigger;
            Channel = channel;
            Observability = observability;
            Phase = phase;
            Evidence = evidence;
            Claims = claims;
            LoreFacts = loreFacts;
            Activity = activity;
            Knowledge = knowledge;
            ComponentType = componentType;
            HasComponent = hasComponent;
            // Component quality is limited to 0–100; for example, 130 becomes 100 and -5 becomes
            // 0.
            ComponentQuality = componentQuality < 0f ? 0f : (componentQuality > 100f ? 100f : componentQuality);
            Salience = Clamp01(salience);
            Severity = Clamp01(severity);
            // Negative runtimes become zero, and a negative selection ordinal below becomes zero
            // the same way.
            RuntimeSeconds = Math.Max(0.0, runtimeSeconds);
            SpeakerId = speakerId ?? string.Empty;
            SpeakerProfile = speakerProfile;
            ThreadId = threadId;
            ReplyTargetExists = replyTargetExists;
            CustomerId = customerId;
            CafeSeed = cafeSeed;
            SelectionOrdinal = Math.Max(0, selectionOrdinal);
        }

        /// <summary>
        /// Produces a customer-channel, customer-perceived context with no claims, no lore facts,
        /// no component, no thread, no reply target and ordinal 0. The speaker id is the StableId
        /// of the profile that CafeLogSpeakerProfiles.Select returns for the same customer id and
        /// seed.
        /// </summary>
        public static CafeLogSelectionContext ForCustomer(
            CafeLogEventType trigger,
            CustomerCommentPhase phase,
            CafeLogEvidence evidence,
            CafeLogActivity activity,
            CafeLogKnowledgeLevel knowledge,
            int customerId,
            int cafeSeed,
            double runtimeSeconds = 0d)
        {
            CafeLogSpeakerProfile profile = CafeLogSpeakerProfiles.Select(customerId, cafeSeed);
            return new CafeLogSelectionContext(
                trigger,
                CafeLogChannel.Customer,
                CafeLogObservability.CustomerPerceived,
                phase,
                evidence,
                CafeLogClaim.None,
                CafeLogLoreFact.None,
                activity,
                knowledge,
                PcComponentType.Processor,
                false,
                0f,
                0.5f,
                0f,
                runtimeSeconds,
                profile.StableId,
                profile,
                0L,
                false,
                customerId,
                cafeSeed,
                0);
        }

        /// <summary>
        /// Limits a value to 0–1, for example -0.2 becomes 0 and 1.5 becomes 1; NaN fails both
        /// comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
