/*
 * Defines small immutable records used when picking a message definition: a candidate pairing a
 * definition with the observability it requires and an optional speaker id, a rejection record
 * with reason and detail, and an evaluation holding a base score, a jitter term and the rejection
 * list. Null strings are stored as empty so readers need no null checks.
 */
using System;

namespace InternetCafeIdle
{
    public sealed class CafeLogSelectionCandidate
    {
        public CafeLogMessageDefinition Definition { get; }
        public CafeLogObservability RequiredObservability { get; }
        public string SpeakerId { get; }

        public CafeLogSelectionCandidate(CafeLogMessageDefinition definition, CafeLogObservability requiredObservability, string speakerId = null)
        {
            Definition = definition;
            RequiredObservability = requiredObservability;
            SpeakerId = speakerId ?? string.Empty;
        }

        /// <summary>
        /// Builds a candidate with no speaker and the observability that InferObservability derives
        /// from the definition's channel.
        /// </summary>
        public static CafeLogSelectionCandidate FromDefinition(CafeLogMessageDefinition definition)
        {
            return new CafeLogSelectionCandidate(definition, InferObservability(definition));
        }

        /// <summary>
        /// A null definition maps to Hidden, the System, Admin and Debug channels map to
        /// SystemOnly, and every other channel, including Customer, maps to CustomerPerceived.
        /// </summary>
        internal static CafeLogObservability InferObservability(CafeLogMessageDefinition definition)
        {
            if (definition == null)
            {
                return CafeLogObservability.Hidden;
            }

            switch (definition.Channel)
            {
                case CafeLogChannel.System:
                case CafeLogChannel.Admin:
                case CafeLogChannel.Debug:
                    return CafeLogObservability.SystemOnly;
                default:
                    return CafeLogObservability.CustomerPerceived;
            }
        }
    }

    public sealed class CafeLogSelectionRejection
    {
        public string DefinitionId { get; }
        public CafeLogSelectionRejectionReason Reason { get; }
        public string Detail { get; }

        public CafeLogSelectionRejection(string definitionId, CafeLogSelectionRejectionReason reason, string detail)
        {
            DefinitionId = definitionId ?? string.Empty;
            Reason = reason;
            Detail = detail ?? string.Empty;
        }
    }

    public sealed class CafeLogCandidateEvaluation
    {
        private readonly CafeLogSelectionRejection[] rejectionReasons;

        public string DefinitionId { get; }
        public bool IsEligible { get; }
        public float BaseScore { get; }
        public float Jitter { get; }
        /// <summary>
        /// Computed on each read from the two stored floats; for example, a base score of 2.5 and a
        /// jitter of -0.25 give 2.25.
        /// </summary>
        public float JitteredScore { get { return BaseScore + Jitter; } }
        public System.Collections.Generic.IReadOnlyList<CafeLogSelectionRejection> RejectionReasons { get { return rejectionReasons; } }

        public CafeLogCandidateEvaluation(string definitionId, bool isEligible, float baseScore, float jitter, System.Collections.Generic.IReadOnlyList<CafeLogSelectionRejection> rejectionReasons)
        {
            DefinitionId = definitionId ?? string.Empty;
            IsEligible = isEligible;
            BaseScore = baseScore;
            Jitter = jitter;
            // The rejection list is copied into a private array, so later changes to the caller's
            // list do not show through RejectionReasons.
            this.rejectionReasons = Copy(rejectionReasons);
        }

        /// <summary>
        /// Null or empty input returns the shared empty array instead of allocating; otherwise the
        /// elements are copied by reference in order.
        /// </summary>
        private static CafeLogSelectionRejection[] Copy(System.Collections.Generic.IReadOnlyList<CafeLogSelectionRejection> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogSelectionRejection>();
            }

            CafeLogSelectionRejection[] copy = new CafeLogSelectionRejection[values.Count];
            for (int index = 0; index < values.Count; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }
    }
}
