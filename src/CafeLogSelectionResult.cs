/*
 * Holds the outcome of one selection run: the winning candidate if any, its score, a reason
 * string, and the per-candidate evaluations and rejections gathered along the way. Both lists are
 * copied into private arrays at construction, so later changes to the caller's lists do not show
 * through the read-only views.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class CafeLogSelectionResult
    {
        private readonly CafeLogCandidateEvaluation[] evaluations;
        private readonly CafeLogSelectionRejection[] rejections;

        public bool HasSelection { get; }
        public CafeLogSelectionCandidate SelectedCandidate { get; }
        public CafeLogMessageDefinition SelectedDefinition => SelectedCandidate == null ? null : SelectedCandidate.Definition;
        public float SelectedScore { get; }
        public string Reason { get; }
        public IReadOnlyList<CafeLogCandidateEvaluation> Evaluations => evaluations;
        public IReadOnlyList<CafeLogSelectionRejection> Rejections => rejections;

        public CafeLogSelectionResult(
            CafeLogSelectionCandidate selectedCandidate,
            float selectedScore,
            string reason,
            IReadOnlyList<CafeLogCandidateEvaluation> evaluations,
            IReadOnlyList<CafeLogSelectionRejection> rejections)
        {
            SelectedCandidate = selectedCandidate;
            // HasSelection follows solely from a non-null candidate and not from the score, so a
            // winner scoring 0 still counts as selected.
            HasSelection = selectedCandidate != null;
            SelectedScore = selectedScore;
            // A null reason becomes empty, so readers need no null check.
            Reason = reason ?? string.Empty;
            this.evaluations = Copy(evaluations);
            this.rejections = Copy(rejections);
        }

        private static CafeLogCandidateEvaluation[] Copy(IReadOnlyList<CafeLogCandidateEvaluation> values)
        {
            // Null or empty input maps to the shared empty array, so the exposed lists are never
            // null.
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogCandidateEvaluation>();
            }

            var copy = new CafeLogCandidateEvaluation[values.Count];
            for (var index = 0; index < values.Count; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }

        private static CafeLogSelectionRejection[] Copy(IReadOnlyList<CafeLogSelectionRejection> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogSelectionRejection>();
            }

            var copy = new CafeLogSelectionRejection[values.Count];
            for (var index = 0; index < values.Count; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }
    }
}
