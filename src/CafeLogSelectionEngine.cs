/*
 * Chooses a message definition and a localized variant for one conversation candidate and wraps
 * the result in a message descriptor. TrySelect first loads recently used customer definition ids
 * and line keys from world memory. It then derives evidence and supportable claims from the
 * candidate and the cafe context, and hands a selection context and a freshness-filtered
 * definition list to CafeLogSelectionRules. Finally it picks a variant deterministically from a
 * seed built from the cafe name, definition id and candidate id, preferring unused lines in the
 * speaker's voice.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class CafeLogSelectionEngine : ICafeLogDirectorSelectionEngine
    {
        /// <summary>
        /// Number of recent customer-channel messages scanned for repeats on each call.
        /// </summary>
        private const int RepeatWindowMessages = 64;

        private readonly int cafeSeed;
        private int selectionOrdinal;
        private readonly CafeLogSelectionMemory selectionMemory = new CafeLogSelectionMemory();
        private readonly HashSet<string> recentCustomerDefinitionIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> recentCustomerLineKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list that GetFreshDefinitions returns. Its contents are replaced on the next
        /// call, so its result must be used before the engine selects again.
        /// </summary>
        private readonly List<CafeLogMessageDefinition> freshDefinitions = new List<CafeLogMessageDefinition>();

        public CafeLogSelectionEngine(string cafeName)
        {
            // A null cafe name hashes as the empty string. The resulting seed feeds every
            // selection context and every variant seed.
            cafeSeed = CafeLogDeterministicRandom.StableHash(cafeName ?? string.Empty);
        }

        public bool TrySelect(CafeLogDirectorSelectionRequest request, out CafeLogMessageDescriptor descriptor)
        {
            descriptor = null;
            CafeLogConversationCandidate candidate = request.Candidate;
            // A missing candidate or definition list ends selection without a descriptor. A
            // missing Memory only leaves the recent-line sets empty.
            if (candidate == null || request.Definitions == null || request.Definitions.All == null)
            {
                return false;
            }

            // These sets are instance fields reused across calls, so they are cleared before this
            // call's lines are collected.
            recentCustomerDefinitionIds.Clear();
            recentCustomerLineKeys.Clear();
            request.Memory?.CollectRecentLines(
                CafeLogChannel.Customer,
                RepeatWindowMessages,
                recentCustomerDefinitionIds,
                recentCustomerLineKeys);

            CafeLogSpeakerProfile profile = CafeLogSpeakerProfiles.GetById(candidate.ProfileId);
            CafeLogEvidence evidence = BuildEvidence(candidate, request.Context, request.Memory);
            // Return-visit evidence is dropped for unknown or non-callback profiles before claims
            // are built, which also keeps ReturnVisit out of the claims.
            if (profile == null || !profile.CallbackEligible)
            {
                evidence &= ~CafeLogEvidence.SpeakerVisitedBefore;
            }

            CafeLogClaim supportedClaims = BuildSupportedClaims(candidate, evidence);
            CafeLogChannel channel = candidate.Channel;
            if (!TrySelectDefinition(request, profile, evidence, supportedClaims, channel, out CafeLogMessageDefinition definition))
            {
                return false;
            }

            // SelectVariant indexes the variant list directly, so an empty or missing list has to
            // stop here.
            if (definition.Variants == null || definition.Variants.Count == 0)
            {
                return false;
            }

            // The XOR of the three values makes the choice reproducible: the same cafe, definition
            // and candidate id always give the same variant.
            int variantSeed = cafeSeed
                ^ CafeLogDeterministicRandom.StableHash(definition.Id)
                ^ (int)candidate.CandidateId;
            CafeLogLocalizedVariant variant = SelectVariant(
                definition,
                CafeLogSpeakerProfiles.GetVoiceId(profile),
                variantSeed);

            CafeLogArgumentValue[] arguments = BuildArguments(candidate.TriggerEvent);
            // The descriptor takes its channel from the chosen definition, not from the candidate,
            // and its time from the trigger event.
            descriptor = new CafeLogMessageDescriptor(
                candidate.CandidateId,
                definition.Id,
                variant.VariantId,
                candidate.SpeakerId,
                candidate.SpeakerName,
                candidate.ProfileId,
                definition.Channel,
                candidate.SlotIndex,
                candidate.PcQuality,
                candidate.TriggerEvent.RuntimeSeconds,
                candidate.ThreadId,
                candidate.ReplyTargetMessageId,
                candidate.Priority,
                arguments,
                false);
            // Incremented only on success; the ordinal goes into the next selection context.
            selectionOrdinal++;
            return true;
        }

        private static CafeLogArgumentValue[] BuildArguments(CafeLogEventRecord trigger)
        {
            // Licence purchases and completed research pass the event's SourceId as one text
            // argument of the matching kind; all other event types get no arguments.
            switch (trigger.Type)
            {
                case CafeLogEventType.LicencePurchased:
                    return new[] { CafeLogArgumentValue.Text(CafeLogArgumentKind.LicenceTitle, trigger.SourceId) };
                case CafeLogEventType.ResearchCompleted:
                    return new[] { CafeLogArgumentValue.Text(CafeLogArgumentKind.TextLabel, trigger.SourceId) };
                default:
                    return Array.Empty<CafeLogArgumentValue>();
            }
        }

        private bool TrySelectDefinition(
            CafeLogDirectorSelectionRequest request,
            CafeLogSpeakerProfile profile,
            CafeLogEvidence evidence,
            CafeLogClaim supportedClaims,
            CafeLogChannel channel,
            out CafeLogMessageDefinition definition)
        {
            CafeLogConversationCandidate candidate = request.Candidate;
            // Only customer lines inherit the event's observability. Other channels are treated as
            // shared spatial, and their knowledge level is set to Informed below.
            CafeLogObservability observability = channel == CafeLogChannel.Customer
                ? candidate.TriggerEvent.Observability
                : CafeLogObservability.SharedSpatial;
            // A phase of Any is narrowed to Active, so the rules always receive a concrete phase.
            CustomerCommentPhase phase = candidate.Phase == CustomerCommentPhase.Any
                ? CustomerCommentPhase.Active
                : candidate.Phase;
            // An upgrade event supplies its own component type; any other event uses the session's
            // dominant component.
            bool hasDominantComponent = candidate.TriggerEvent.Type == CafeLogEventType.PcComponentUpgraded
                || candidate.Session.HasDominantComponent;
            PcComponentType dominantType = candidate.TriggerEvent.Type == CafeLogEventType.PcComponentUpgraded
                ? candidate.TriggerEvent.ComponentType
                : candidate.Session.DominantComponentType;
            // Relevance is scaled to a weight capped at 1, so 40 becomes 0.4 and 150 becomes 1.
            // The time used is the later of the request time and the trigger time, and the cafe's
            // lore is merged with the candidate's.
            var context = new CafeLogSelectionContext(
                candidate.TriggerEvent.Type,
                channel,
                observability,
                phase,
                evidence,
                supportedClaims,
                request.Context.LoreFacts | candidate.KnownLore,
                candidate.StableActivity,
                channel == CafeLogChannel.Customer ? candidate.Knowledge : CafeLogKnowledgeLevel.Informed,
                dominantType,
                hasDominantComponent,
                candidate.TriggerEvent.AfterValue,
                Math.Min(1f, candidate.Relevance / 100f),
                candidate.TriggerEvent.Severity,
                Math.Max(request.RuntimeSeconds, candidate.TriggerEvent.RuntimeSeconds),
                candidate.SpeakerId,
                profile,
                candidate.ThreadId,
                candidate.ReplyTargetMessageId > 0,
                candidate.TargetCustomerId,
                cafeSeed,
                selectionOrdinal);

            return CafeLogSelectionRules.TrySelectDefinition(
                GetFreshDefinitions(request.Definitions.All),
                context,
                selectionMemory,
                out definition);
        }

        private static CafeLogEvidence BuildEvidence(
            CafeLogConversationCandidate candidate,
            CafeLogContextSnapshot context,
            CafeLogWorldMemory memory)
        {
            CafeLogEvidence evidence = candidate.Evidence;
            if (candidate.Channel != CafeLogChannel.Customer)
            {
                evidence |= CafeLogEvidence.SharedEvent;
            }

            // Counts only for a final candidate whose session completed and was not partial;
            // BuildSupportedClaims needs this flag before it allows the Conclusion claim.
            if (candidate.IsFinal
                && candidate.Session.WasCompleted
                && !candidate.Session.WasPartial)
            {
                evidence |= CafeLogEvidence.CompletedObservation;
            }

            if (candidate.IsReply && candidate.ReplyTargetMessageId > 0)
            {
                evidence |= CafeLogEvidence.ReplyTargetExists;
            }

            if (candidate.SpeakerId.Length > 0
                && memory != null
                && memory.TryGetSpeaker(candidate.SpeakerId, out CafeLogSpeakerMemorySnapshot speaker)
                && speaker.VisitCount > 1)
            {
                evidence |= CafeLogEvidence.SpeakerVisitedBefore;
            }

            if (context.PacketStormActive)
            {
                evidence |= CafeLogEvidence.PacketStorm;
            }

            // Bad network applies when quality is 59 or lower or ping is 151 or more. Good network
            // needs quality of at least 70 and ping of at most 90. A mixed reading such as quality
            // 65 with ping 100 sets neither flag.
            if (context.LineQuality <= 59 || context.PingMs >= 151)
            {
                evidence |= CafeLogEvidence.BadNetwork;
            }
            else if (context.LineQuality >= 70 && context.PingMs <= 90)
            {
                evidence |= CafeLogEvidence.GoodNetwork;
            }

            // Occupancy of 0.7 or more counts as busy and 0.3 or less as quiet; values between set
            // neither flag.
            if (context.OccupancyRatio >= 0.7f)
            {
                evidence |= CafeLogEvidence.BusyCafe;
            }
            else if (context.OccupancyRatio <= 0.3f)
            {
                evidence |= CafeLogEvidence.QuietCafe;
            }

            if (candidate.TriggerEvent.Observability == CafeLogObservability.CustomerVisibleMetric
                || candidate.Channel != CafeLogChannel.Customer)
            {
                evidence |= CafeLogEvidence.VisibleExactMetric;
            }

            if (candidate.TriggerEvent.Type == CafeLogEventType.CustomerTipEarned)
            {
                evidence |= CafeLogEvidence.TipKnownToSpeaker;
            }

            return evidence;
        }

        private static CafeLogClaim BuildSupportedClaims(
            CafeLogConversationCandidate candidate,
            CafeLogEvidence evidence)
        {
            CafeLogClaim claims = candidate.Claims;
            if (candidate.Channel != CafeLogChannel.Customer)
            {
                claims |= CafeLogClaim.ExactMetric
                    | CafeLogClaim.TechnicalDiagnosis
                    | CafeLogClaim.SharedSpatialState;
            }

            // Even a candidate that carries Conclusion loses it without a completed observation.
            if ((evidence & CafeLogEvidence.CompletedObservation) == 0)
            {
                claims &= ~CafeLogClaim.Conclusion;
            }

            if ((evidence & CafeLogEvidence.SpeakerVisitedBefore) != 0)
            {
                claims |= CafeLogClaim.ReturnVisit;
            }

            if ((evidence & CafeLogEvidence.ReplyTargetExists) != 0)
            {
                claims |= CafeLogClaim.Reply;
            }

            return claims;
        }

        private IReadOnlyList<CafeLogMessageDefinition> GetFreshDefinitions(
            IReadOnlyList<CafeLogMessageDefinition> definitions)
        {
            // When nothing is recent, the input list is returned unchanged and no copy is made.
            if (recentCustomerDefinitionIds.Count == 0)
            {
                return definitions;
            }

            freshDefinitions.Clear();
            for (int i = 0; i < definitions.Count; i++)
            {
                CafeLogMessageDefinition definition = definitions[i];
                if (definition == null)
                {
                    continue;
                }

                // Non-customer definitions are always kept; customer definitions stay only while
                // at least one of their lines is still fresh.
                if (definition.Channel != CafeLogChannel.Customer || HasFreshVariant(definition))
                {
                    freshDefinitions.Add(definition);
                }
            }

            return freshDefinitions;
        }

        private bool HasFreshVariant(CafeLogMessageDefinition definition)
        {
            // A definition that was not used recently is fresh as a whole. Otherwise each
            // variant's line key is checked, and a definition with no variants counts as stale.
            if (!recentCustomerDefinitionIds.Contains(definition.Id))
            {
                return true;
            }

            for (int i = 0; definition.Variants != null && i < definition.Variants.Count; i++)
            {
                if (IsFreshVariant(definition, definition.Variants[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsFreshVariant(CafeLogMessageDefinition definition, CafeLogLocalizedVariant variant)
        {
            // Customer variants are stale when the line key formed from the definition id and
            // variant id is among the recent lines.
            return definition.Channel != CafeLogChannel.Customer
                || !recentCustomerLineKeys.Contains(CafeLogWorldMemory.GetLineKey(
                    definition.Id,
                    variant.VariantId));
        }

        private CafeLogLocalizedVariant SelectVariant(
            CafeLogMessageDefinition definition,
            string voiceId,
            int variantSeed)
        {
            // Fallback order: fresh lines in the speaker's voice, then any fresh line, then voice
            // lines even if repeated, then any variant chosen by seed. The last step relies on the
            // non-empty check in TrySelect.
            IReadOnlyList<CafeLogLocalizedVariant> variants = definition.Variants;
            return PickVariant(definition, voiceId, true, variantSeed)
                ?? PickVariant(definition, null, true, variantSeed)
                ?? PickVariant(definition, voiceId, false, variantSeed)
                ?? variants[PositiveModulo(variantSeed, variants.Count)];
        }

        private CafeLogLocalizedVariant PickVariant(
            CafeLogMessageDefinition definition,
            string voiceId,
            bool freshOnly,
            int variantSeed)
        {
            // Works in two passes without allocating: the first counts matches, the second returns
            // the match at index seed modulo count. With 5 variants of which 3 match and a seed of
            // 7, the target is 1, so the second match is returned.
            IReadOnlyList<CafeLogLocalizedVariant> variants = definition.Variants;
            int count = 0;
            for (int i = 0; i < variants.Count; i++)
            {
                if (IsVariantMatch(definition, variants[i], voiceId, freshOnly))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                return null;
            }

            int target = PositiveModulo(variantSeed, count);
            for (int i = 0; i < variants.Count; i++)
            {
                if (IsVariantMatch(definition, variants[i], voiceId, freshOnly))
                {
                    if (target-- == 0)
                    {
                        return variants[i];
                    }
                }
            }

            return null;
        }

        private bool IsVariantMatch(
            CafeLogMessageDefinition definition,
            CafeLogLocalizedVariant variant,
            string voiceId,
            bool freshOnly)
        {
            // A null or empty voice id accepts every variant, which is how SelectVariant's second
            // attempt ignores voice.
            return (string.IsNullOrEmpty(voiceId) || IsVoiceVariant(variant, voiceId))
                && (!freshOnly || IsFreshVariant(definition, variant));
        }

        private static bool IsVoiceVariant(CafeLogLocalizedVariant variant, string voiceId)
        {
            string variantId = variant.VariantId;
            // Matches when the variant id equals the voice id or continues it after a dot, so
            // voice a matches a and a.2 but not ab.
            return variantId.Length >= voiceId.Length
                && string.CompareOrdinal(variantId, 0, voiceId, 0, voiceId.Length) == 0
                && (variantId.Length == voiceId.Length || variantId[voiceId.Length] == '.');
        }

        private static int PositiveModulo(int value, int modulus)
        {
            // The C# remainder keeps the dividend's sign, so -7 % 3 is -1, which is corrected here
            // to 2. The modulus must be positive.
            int remainder = value % modulus;
            return remainder < 0 ? remainder + modulus : remainder;
        }
    }
}
