/*
 * Chooses one cafe log message for a selection context. Each candidate first passes an ordered
 * series of hard gates in CheckHardEligibility: trigger, channel, observability, phase, evidence,
 * activity, lore, knowledge, component and claims, then memory cooldowns. Survivors are scored by
 * CalculateScore, which subtracts the memory's repetition penalty, and the highest base score
 * wins, with a small seeded jitter deciding only exact ties. The winner is then recorded in the
 * supplied memory, so each successful call changes what later calls return. The Select and
 * TrySelect overloads all funnel into SelectCandidates, while TrySelectDefinition repeats the same
 * logic without building result objects.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class CafeLogSelectionRules
    {
        /// <summary>
        /// Wraps each definition, including nulls, as a candidate and derives the tie-break seed
        /// from the context, whereas the candidate overload below defaults the seed to 0.
        /// </summary>
        public static CafeLogSelectionResult Select(
            IReadOnlyList<CafeLogMessageDefinition> definitions,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory = null)
        {
            var candidates = new List<CafeLogSelectionCandidate>();
            for (var index = 0; definitions != null && index < definitions.Count; index++)
            {
                candidates.Add(CafeLogSelectionCandidate.FromDefinition(definitions[index]));
            }

            return SelectCandidates(candidates, context, memory, BuildSeed(context));
        }

        public static CafeLogSelectionResult Select(
            IReadOnlyList<CafeLogSelectionCandidate> candidates,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory = null,
            int deterministicSeed = 0)
        {
            return SelectCandidates(candidates, context, memory, deterministicSeed);
        }

        /// <summary>
        /// Lightweight path that returns only the winning definition. No rejection list is passed,
        /// so each definition stops at its first failing gate, and null entries are skipped without
        /// a reason.
        /// </summary>
        public static bool TrySelectDefinition(
            IReadOnlyList<CafeLogMessageDefinition> definitions,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            out CafeLogMessageDefinition selected)
        {
            selected = null;
            var deterministicSeed = BuildSeed(context);
            var selectedFound = false;
            var bestScore = 0f;
            var bestJitteredScore = 0f;

            for (var index = 0; definitions != null && index < definitions.Count; index++)
            {
                var definition = definitions[index];
                if (definition == null)
                {
                    continue;
                }

                // The observability requirement is inferred from the definition here rather than
                // taken from a candidate wrapper.
                var candidate = CafeLogSelectionCandidate.InferObservability(definition);
                if (!CheckHardEligibility(definition, candidate, context, memory, null))
                {
                    continue;
                }

                var score = CalculateScore(definition, context, memory);
                // Jitter is keyed by list position, so reordering definitions can change which of
                // two equal scores wins.
                var jitter = CafeLogDeterministicRandom.Jitter01(deterministicSeed, index) * 0.004f;
                var jitteredScore = score + jitter;
                // The jittered score is consulted only when base scores are exactly equal; with
                // scores 3.0 and 3.001, the 3.001 wins whatever the jitter.
                if (!selectedFound || score > bestScore || (score == bestScore && jitteredScore > bestJitteredScore))
                {
                    selectedFound = true;
                    bestScore = score;
                    bestJitteredScore = jitteredScore;
                    selected = definition;
                }
            }

            if (!selectedFound)
            {
                return false;
            }

            // Only the final winner is remembered, after the loop, so penalties and cooldowns
            // within this call are computed from the history before it.
            if (memory != null)
            {
                memory.Remember(selected, context);
            }

            return true;
        }

        public static bool TrySelect(
            IReadOnlyList<CafeLogMessageDefinition> definitions,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            int deterministicSeed,
            out CafeLogMessageDefinition selected,
            out CafeLogSelectionResult result)
        {
            var candidates = new List<CafeLogSelectionCandidate>();
            for (var index = 0; definitions != null && index < definitions.Count; index++)
            {
                candidates.Add(CafeLogSelectionCandidate.FromDefinition(definitions[index]));
            }

            // Uses the caller's seed rather than BuildSeed, unlike the first Select overload.
            result = Select(candidates, context, memory, deterministicSeed);
            selected = result.SelectedDefinition;
            return result.HasSelection;
        }

        public static bool TrySelect(
            IReadOnlyList<CafeLogSelectionCandidate> candidates,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            int deterministicSeed,
            out CafeLogSelectionCandidate selected,
            out CafeLogSelectionResult result)
        {
            result = Select(candidates, context, memory, deterministicSeed);
            selected = result.SelectedCandidate;
            return result.HasSelection;
        }

        /// <summary>
        /// Scores one candidate without writing to memory. A fresh rejection list is used per call,
        /// so eligibility reflects only this candidate. An ineligible evaluation carries zero
        /// scores, and an empty Id when the candidate or its definition is null. The jitter is
        /// stored separately from the base score.
        /// </summary>
        public static CafeLogCandidateEvaluation Evaluate(
            CafeLogSelectionCandidate candidate,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory = null,
            int deterministicSeed = 0,
            int ordinal = 0)
        {
            var rejections = new List<CafeLogSelectionRejection>();
            if (!CheckHardEligibility(candidate, context, memory, rejections))
            {
                var id = candidate != null && candidate.Definition != null ? candidate.Definition.Id : string.Empty;
                return new CafeLogCandidateEvaluation(id, false, 0f, 0f, rejections);
            }

            var definition = candidate.Definition;
            var baseScore = CalculateScore(definition, context, memory);
            var jitter = CafeLogDeterministicRandom.Jitter01(deterministicSeed, ordinal) * 0.004f;
            return new CafeLogCandidateEvaluation(definition.Id, true, baseScore, jitter, rejections);
        }

        private static CafeLogSelectionResult SelectCandidates(
            IReadOnlyList<CafeLogSelectionCandidate> candidates,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            int deterministicSeed)
        {
            var evaluations = new List<CafeLogCandidateEvaluation>();
            var rejections = new List<CafeLogSelectionRejection>();
            CafeLogSelectionCandidate best = null;
            CafeLogCandidateEvaluation bestEvaluation = null;

            for (var index = 0; candidates != null && index < candidates.Count; index++)
            {
                // The loop index doubles as the jitter ordinal, keeping ties reproducible for the
                // same list order and seed.
                var evaluation = Evaluate(candidates[index], context, memory, deterministicSeed, index);
                evaluations.Add(evaluation);
                if (!evaluation.IsEligible)
                {
                    // Rejections from every ineligible candidate are flattened into one list for
                    // the result.
                    for (var rejectionIndex = 0; rejectionIndex < evaluation.RejectionReasons.Count; rejectionIndex++)
                    {
                        rejections.Add(evaluation.RejectionReasons[rejectionIndex]);
                    }

                    continue;
                }

                // Base score decides first, and the jittered score only on exact equality; if both
                // match, the earlier candidate keeps the win.
                if (bestEvaluation == null
                    || evaluation.BaseScore > bestEvaluation.BaseScore
                    || (evaluation.BaseScore == bestEvaluation.BaseScore && evaluation.JitteredScore > bestEvaluation.JitteredScore))
                {
                    bestEvaluation = evaluation;
                    best = candidates[index];
                }
            }

            if (best == null)
            {
                return new CafeLogSelectionResult(null, 0f, "no_hard_eligible_candidate", evaluations, rejections);
            }

            if (memory != null)
            {
                memory.Remember(best.Definition, context);
            }

            // SelectedScore reports the jittered score, not the base score.
            return new CafeLogSelectionResult(best, bestEvaluation.JitteredScore, "selected_highest_relevance", evaluations, rejections);
        }

        private static bool CheckHardEligibility(
            CafeLogSelectionCandidate candidate,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            List<CafeLogSelectionRejection> reasons)
        {
            if (candidate == null)
            {
                AddReason(reasons, string.Empty, CafeLogSelectionRejectionReason.NullCandidate, "candidate is null");
                return false;
            }

            return CheckHardEligibility(candidate.Definition, candidate.RequiredObservability, context, memory, reasons);
        }

        /// <summary>
        /// Reject returns true only when no list was given, and then the first failing gate returns
        /// false at once. When a list is passed, Reject records the reason and returns false, so
        /// the gate does not return and checking continues, collecting every failing reason. The
        /// final line turns any recorded reason into ineligibility.
        /// </summary>
        private static bool CheckHardEligibility(
            CafeLogMessageDefinition definition,
            CafeLogObservability requiredObservability,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory,
            List<CafeLogSelectionRejection> reasons)
        {
            // A null definition and a missing Id use AddReason and return at once, because every
            // later gate needs a definition and an Id.
            if (definition == null)
            {
                AddReason(reasons, string.Empty, CafeLogSelectionRejectionReason.NullCandidate, "definition is null");
                return false;
            }

            if (string.IsNullOrWhiteSpace(definition.Id))
            {
                AddReason(reasons, definition.Id, CafeLogSelectionRejectionReason.MissingId, "definition ID is empty");
                return false;
            }

            // Generic on either side acts as a wildcard; otherwise the two triggers must match.
            if (context.Trigger != CafeLogEventType.Generic
                && definition.Trigger != CafeLogEventType.Generic
                && definition.Trigger != context.Trigger
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.TriggerMismatch, "trigger is not observable now"))
            {
                return false;
            }

            if (definition.Channel != context.Channel
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ChannelMismatch, "channel is not available now"))
            {
                return false;
            }

            if (!IsObservabilityCompatible(requiredObservability, context.Observability)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ObservabilityMismatch, "observability does not support this message"))
            {
                return false;
            }

            // A None phase on either side always fails; otherwise at least one allowed phase bit
            // must overlap the context phase.
            if ((definition.AllowedPhases == CustomerCommentPhase.None
                || context.Phase == CustomerCommentPhase.None
                || (definition.AllowedPhases & context.Phase) == 0)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.PhaseMismatch, "phase is not allowed"))
            {
                return false;
            }

            // All required evidence bits must be present: required A|B against context A gives A,
            // which differs from A|B, so the definition is rejected.
            if ((context.Evidence & definition.RequiredEvidence) != definition.RequiredEvidence
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.RequiredEvidenceMissing, "required evidence is absent"))
            {
                return false;
            }

            // A single forbidden bit present is enough to reject.
            if ((context.Evidence & definition.ForbiddenEvidence) != 0
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ForbiddenEvidencePresent, "forbidden evidence is present"))
            {
                return false;
            }

            // None and Any both mean no activity restriction.
            if (definition.AllowedActivities != CafeLogActivity.None
                && definition.AllowedActivities != CafeLogActivity.Any
                && (definition.AllowedActivities & context.Activity) == 0
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ActivityMismatch, "activity is not allowed"))
            {
                return false;
            }

            if ((context.LoreFacts & definition.RequiredLore) != definition.RequiredLore
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.LoreMismatch, "lore evidence is absent"))
            {
                return false;
            }

            if (context.Knowledge < definition.MinimumKnowledge
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.KnowledgeTooLow, "speaker knowledge is too low"))
            {
                return false;
            }

            // The component is checked only for constrained definitions, which then need an
            // observed component of the same type.
            if (definition.HasComponentConstraint
                && (!context.HasComponent || context.ComponentType != definition.ComponentType)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ComponentMismatch, "component observation does not match"))
            {
                return false;
            }

            if (!ClaimsSupported(definition.Claims, context)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ClaimEvidenceMissing, "claim cannot be supported by this context"))
            {
                return false;
            }

            // Cooldown gates run only when memory is supplied, and the dynamic claim check uses
            // its default 28 second window.
            if (memory != null && memory.IsExactOnCooldown(definition, context.RuntimeSeconds)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.ExactCooldown, "exact message cooldown is active"))
            {
                return false;
            }

            if (memory != null
                && memory.IsDynamicClaimOnCooldown(definition, context.RuntimeSeconds)
                && Reject(reasons, definition.Id, CafeLogSelectionRejectionReason.DynamicClaimCooldown, "dynamic claim cooldown is active"))
            {
                return false;
            }

            return reasons == null || reasons.Count == 0;
        }

        /// <summary>
        /// Sums weighted relevance terms, subtracts the memory penalty and floors the total at 0. A
        /// negative or urgent tone multiplies severity by 2.5 instead of 0.8. In the final phase,
        /// farewell and callback intents get 1.5; in other phases, ambient intents and activity
        /// reactions get 1.1.
        /// </summary>
        private static float CalculateScore(CafeLogMessageDefinition definition, CafeLogSelectionContext context, CafeLogSelectionMemory memory)
        {
            var salience = context.Salience * 4f;
            var severity = context.Severity * (definition.Tone == CafeLogTone.Negative || definition.Tone == CafeLogTone.Urgent ? 2.5f : 0.8f);
            var phase = context.Phase == CustomerCommentPhase.Final
                ? (definition.Intent == CafeLogIntent.Farewell || definition.Intent == CafeLogIntent.Callback ? 1.5f : 0.55f)
                : (definition.Intent == CafeLogIntent.Ambient || definition.Intent == CafeLogIntent.ActivityReaction ? 1.1f : 0.65f);
            // Without a speaker profile a flat 0.45 is used; with one, an affinity of 0 to 1
            // scales to 0 to 1.5.
            var speaker = context.SpeakerProfile != null ? context.SpeakerProfile.GetActivityAffinity(context.Activity) * 1.5f : 0.45f;
            // Same test as the activity gate, so every definition that passed eligibility gets 1.2
            // here.
            var activity = definition.AllowedActivities == CafeLogActivity.Any
                || definition.AllowedActivities == CafeLogActivity.None
                || (definition.AllowedActivities & context.Activity) != 0
                    ? 1.2f
                    : 0f;
            var reply = definition.Intent == CafeLogIntent.Reply && context.ReplyTargetExists ? 1.5f : 0.1f;
            // Rarity contributes 0.16 per step of its numeric value.
            var observability = (int)definition.Rarity * 0.16f;
            // Weights below 1 count as 1: weight 0 adds 0.08, and weight 5 adds 0.4.
            var frequency = Math.Max(1, definition.SelectionWeight) * 0.08f;
            var penalty = memory != null ? memory.GetPenalty(definition, context) : 0f;

            return Math.Max(0f, salience + severity + phase + speaker + activity + reply + observability + frequency - penalty);
        }

        /// <summary>
        /// Every claimed bit must be available. The Reply claim is granted when a reply target
        /// exists, through either the flag or the evidence bit, even if the context's own claims
        /// omit it.
        /// </summary>
        private static bool ClaimsSupported(CafeLogClaim claims, CafeLogSelectionContext context)
        {
            if (claims == CafeLogClaim.None)
            {
                return true;
            }

            var available = context.Claims;
            if (context.ReplyTargetExists || (context.Evidence & CafeLogEvidence.ReplyTargetExists) != 0)
            {
                available |= CafeLogClaim.Reply;
            }

            return (available & claims) == claims;
        }

        private static bool IsObservabilityCompatible(CafeLogObservability required, CafeLogObservability actual)
        {
            // None on either side never matches.
            if (required == CafeLogObservability.None || actual == CafeLogObservability.None)
            {
                return false;
            }

            // A SystemOnly requirement is also met by the shared room view that the selection
            // engine gives every non-customer channel.
            if (required == actual || (required == CafeLogObservability.SystemOnly && actual == CafeLogObservability.SharedSpatial))
            {
                return true;
            }

            // A CustomerPerceived requirement is also met by a customer-visible metric or a shared
            // cafe event.
            return required == CafeLogObservability.CustomerPerceived
                && (actual == CafeLogObservability.CustomerVisibleMetric || actual == CafeLogObservability.SharedCafeEvent);
        }

        private static void AddReason(
            List<CafeLogSelectionRejection> reasons,
            string definitionId,
            CafeLogSelectionRejectionReason reason,
            string detail)
        {
            if (reasons != null)
            {
                reasons.Add(new CafeLogSelectionRejection(definitionId, reason, detail));
            }
        }

        /// <summary>
        /// Returns true, meaning stop now, only when there is no list; with a list it records the
        /// reason and returns false so checking goes on.
        /// </summary>
        private static bool Reject(
            List<CafeLogSelectionRejection> reasons,
            string definitionId,
            CafeLogSelectionRejectionReason reason,
            string detail)
        {
            if (reasons == null)
            {
                return true;
            }

            reasons.Add(new CafeLogSelectionRejection(definitionId, reason, detail));
            return false;
        }

        /// <summary>
        /// Mixes customer id, cafe seed and speaker hash, so the same context always yields the
        /// same tie-break jitter.
        /// </summary>
        private static int BuildSeed(CafeLogSelectionContext context)
        {
            return CafeLogDeterministicRandom.CombineSeed(context.CustomerId, context.CafeSeed)
                ^ CafeLogDeterministicRandom.StableHash(context.SpeakerId);
        }
    }
}
