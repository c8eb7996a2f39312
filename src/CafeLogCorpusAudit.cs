/*
 * Checks a list of message definitions for broken IDs, weights, evidence and claims, locale text,
 * placeholder tokens and era problems, and returns every problem found as a list of findings
 * inside a result object. Audit walks the corpus once. For each definition it records findings and
 * adds to running state: the IDs seen, which channels, phases, activities and lore facts appear,
 * how often each rhetorical skeleton is used, and a text-owner map that AuditVariants shares
 * across definitions. After the loop it flags overused skeletons and calls AuditCoverage with the
 * collected sets. Every helper appends to one findings list through Add, so findings come in
 * corpus order, then skeleton warnings, then coverage warnings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace InternetCafeIdle
{
    /// <summary>型付きコーパス監査。</summary>
    public static class CafeLogCorpusAudit
    {
        /// <summary>
        /// Channels that must each be used by at least one definition when RequireAllChannels is
        /// set; a missing one gives a CoverageGap warning.
        /// </summary>
        private static readonly CafeLogChannel[] ExpectedChannels =
        {
            CafeLogChannel.Customer,
            CafeLogChannel.System,
            CafeLogChannel.Warning,
            CafeLogChannel.Technical,
        };

        /// <summary>
        /// Activities checked for coverage, also read by PickActivity in list order, so when
        /// several flags are set the one listed first here is picked.
        /// </summary>
        private static readonly CafeLogActivity[] ExpectedActivities =
        {
            CafeLogActivity.LanShooter,
            CafeLogActivity.Strategy,
            CafeLogActivity.Racing,
            CafeLogActivity.ChatRoom,
            CafeLogActivity.Email,
            CafeLogActivity.WebBrowsing,
            CafeLogActivity.Download,
            CafeLogActivity.FloppyCopy,
            CafeLogActivity.Homework,
            CafeLogActivity.Document,
            CafeLogActivity.StaticWebPage,
        };

        /// <summary>
        /// A null corpus is not an error: the loop runs zero times and coverage still runs with
        /// empty sets, so each enabled coverage option reports its gaps. Null options fall back to
        /// a default options instance.
        /// </summary>
        public static CafeLogCorpusAuditResult Audit(
            IReadOnlyList<CafeLogMessageDefinition> corpus,
            CafeLogCorpusAuditOptions options = null)
        {
            var effectiveOptions = options ?? new CafeLogCorpusAuditOptions();
            var findings = new List<CafeLogCorpusAuditFinding>();
            // Holds the first definition seen for each ID, compared ordinally, so IDs that differ
            // only in case do not clash.
            var ids = new System.Collections.Generic.Dictionary<string, CafeLogMessageDefinition>(StringComparer.Ordinal);
            var skeletonCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // Maps locale plus normalized text to the ID of the first definition that used it; it
            // lives across the whole loop, so repeats are caught between definitions.
            var textOwners = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            var channels = new System.Collections.Generic.HashSet<CafeLogChannel>();
            // Unions of flags over all definitions, later tested bit by bit in AuditCoverage.
            var phases = CustomerCommentPhase.None;
            var activities = CafeLogActivity.None;
            var loreFacts = CafeLogLoreFact.None;

            // The null test is part of the loop condition, so a null corpus skips the loop without
            // throwing.
            for (var definitionIndex = 0; corpus != null && definitionIndex < corpus.Count; definitionIndex++)
            {
                var definition = corpus[definitionIndex];
                // A null entry gets one Unreachable error and is skipped entirely, so it adds
                // nothing to coverage or skeleton counts.
                if (definition == null)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.Unreachable,
                        CafeLogCorpusAuditSeverity.Error,
                        string.Empty,
                        string.Empty,
                        "null definition cannot be selected");
                    continue;
                }

                // An empty or whitespace ID is reported but the definition still goes through
                // every later check; its ID is never added to ids, so two empty IDs never also
                // give a DuplicateId finding.
                if (string.IsNullOrWhiteSpace(definition.Id))
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.Unreachable,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        string.Empty,
                        "definition ID is empty");
                }
                else if (ids.ContainsKey(definition.Id))
                {
                    // Only the second and later definitions with an ID are flagged; the first
                    // stays in ids.
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.DuplicateId,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        string.Empty,
                        "definition ID is duplicated");
                }
                else
                {
                    ids.Add(definition.Id, definition);
                }

                // Coverage is gathered even from definitions that have errors, so a broken
                // definition can still make a channel or activity count as covered.
                channels.Add(definition.Channel);
                phases |= definition.AllowedPhases;
                activities |= definition.AllowedActivities;
                loreFacts |= definition.RequiredLore;

                // Zero and negative weights are both errors.
                if (definition.SelectionWeight <= 0)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.InvalidWeight,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        string.Empty,
                        "selection weight must be positive");
                }

                if (definition.AllowedPhases == CustomerCommentPhase.None)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.Unreachable,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        string.Empty,
                        "no customer-comment phase is allowed");
                }

                // An empty activity set is only a warning, and only when the topic is Activity;
                // for other topics it is not reported here.
                if (definition.AllowedActivities == CafeLogActivity.None &&
                    definition.Topic == CafeLogTopic.Activity)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.Unreachable,
                        CafeLogCorpusAuditSeverity.Warning,
                        definition.Id,
                        string.Empty,
                        "activity topic has no activity eligibility");
                }

                // Skeletons are compared after normalizing, so "  Hi,  {0}" and "hi, {0}" count as
                // the same; null or blank skeletons are not counted.
                var skeleton = NormalizeText(definition.RhetoricalSkeleton);
                if (!string.IsNullOrEmpty(skeleton))
                {
                    skeletonCounts.TryGetValue(skeleton, out var count);
                    skeletonCounts[skeleton] = count + 1;
                }

                // Evidence checks come first, then variant checks, so a definition's evidence
                // findings are listed before its variant findings.
                AuditEvidence(definition, findings);
                AuditVariants(definition, effectiveOptions, findings, textOwners);
            }

            foreach (var pair in skeletonCounts)
            {
                // The threshold is clamped to at least 1. With threshold 3, a skeleton used 4
                // times is flagged and one used 3 times is not; with threshold 0 or 1, any
                // skeleton used twice is flagged.
                if (pair.Value > Math.Max(1, effectiveOptions.SkeletonSpamThreshold))
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.SkeletonSpam,
                        CafeLogCorpusAuditSeverity.Warning,
                        string.Empty,
                        string.Empty,
                        "rhetorical skeleton is used " + pair.Value + " times: " + pair.Key);
                }
            }

            // Coverage runs once, after every definition has added to the flag unions.
            AuditCoverage(corpus, effectiveOptions, channels, phases, activities, loreFacts, findings);
            return new CafeLogCorpusAuditResult(findings);
        }

        /// <summary>
        /// Uses default options and returns the negation of the result's Passed flag.
        /// </summary>
        public static bool HasErrors(IReadOnlyList<CafeLogMessageDefinition> corpus)
        {
            return !Audit(corpus).Passed;
        }

        /// <summary>
        /// Checks each variant's ID, locale text, tokens and era rules, and adds each locale text
        /// to the shared textOwners map.
        /// </summary>
        private static void AuditVariants(
            CafeLogMessageDefinition definition,
            CafeLogCorpusAuditOptions options,
            List<CafeLogCorpusAuditFinding> findings,
            System.Collections.Generic.Dictionary<string, string> textOwners)
        {
            // With no variants there is nothing else to check, so a single error is added and the
            // method returns.
            if (definition.Variants == null || definition.Variants.Count == 0)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.MissingVariant,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "definition has no typed variants");
                return;
            }

            // Variant IDs only have to be unique within one definition; the same variant ID in two
            // definitions is allowed.
            var variantIds = new HashSet<string>(StringComparer.Ordinal);
            for (var variantIndex = 0; variantIndex < definition.Variants.Count; variantIndex++)
            {
                var variant = definition.Variants[variantIndex];
                // A null variant is reported and skipped, and the remaining variants are still
                // checked.
                if (variant == null)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.MissingVariant,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        string.Empty,
                        "variant is null");
                    continue;
                }

                // The short-circuit means a blank ID is never put into the set; a repeated ID
                // fails the Add and is reported.
                if (string.IsNullOrWhiteSpace(variant.VariantId) || !variantIds.Add(variant.VariantId))
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.MissingVariant,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        variant.VariantId,
                        "variant ID is missing or duplicated");
                }

                // This coverage check is separate from the per-locale loop below, so one
                // incomplete variant can get this error plus one missing-text error for each
                // locale.
                if (!variant.HasCompleteCoverage)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.MissingLocale,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        variant.VariantId,
                        "variant does not provide all " + CafeLogLocales.Count + " locale entries");
                }

                // A keyed variant is only resolved for the first supported locale, index 0; a
                // non-keyed variant is checked for every locale index.
                var keyedLocaleCount = variant.IsKeyed ? 1 : CafeLogLocales.Count;
                for (var localeIndex = 0; localeIndex < keyedLocaleCount; localeIndex++)
                {
                    // Index i of TextByLocale is read as the text for SupportedCodes[i]; a list
                    // shorter than the locale count yields empty text for the missing indexes and
                    // so a missing-locale error for each.
                    var locale = CafeLogLocales.SupportedCodes[localeIndex];
                    var text = variant.IsKeyed
                        ? variant.Resolve(locale)
                        : localeIndex < variant.TextByLocale.Count
                            ? variant.TextByLocale[localeIndex]
                            : string.Empty;

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        Add(
                            findings,
                            CafeLogCorpusAuditCategory.MissingLocale,
                            CafeLogCorpusAuditSeverity.Error,
                            definition.Id,
                            variant.VariantId,
                            "missing locale text: " + locale);
                        // Blank text skips the duplicate, token and era checks for this locale
                        // only.
                        continue;
                    }

                    // The locale is joined to the text with the unit-separator char, so identical
                    // text in two locales never clashes. Normalizing means "Hi  There" and "hi
                    // there" count as duplicates.
                    var textKey = locale + "\u001f" + NormalizeText(text);
                    // The first definition to use a text keeps it; later definitions get a warning
                    // and do not take it over. The same definition reusing its own text across
                    // variants is not flagged.
                    if (textOwners.TryGetValue(textKey, out var ownerId) &&
                        !string.Equals(ownerId, definition.Id, StringComparison.Ordinal))
                    {
                        Add(
                            findings,
                            CafeLogCorpusAuditCategory.DuplicateText,
                            CafeLogCorpusAuditSeverity.Warning,
                            definition.Id,
                            variant.VariantId,
                            "text duplicates " + ownerId + " for locale " + locale);
                    }
                    else
                    {
                        // For the owning definition this writes the same ID again.
                        textOwners[textKey] = definition.Id;
                    }

                    AuditTokens(definition, variant, text, findings);
                    // Era rules get one activity chosen by PickActivity, not the whole allowed
                    // set, so only that activity's context is reviewed.
                    var eraContext = CafeLogEraContext.FromDefinition(
                        definition,
                        PickActivity(definition.AllowedActivities, definition.Topic),
                        definition.Id);
                    var eraReview = CafeLogEraRules.Review(text, eraContext);
                    for (var findingIndex = 0; findingIndex < eraReview.Findings.Count; findingIndex++)
                    {
                        var eraFinding = eraReview.Findings[findingIndex];
                        // Null findings and findings that are not violations are ignored.
                        if (eraFinding == null || !eraFinding.IsViolation)
                        {
                            continue;
                        }

                        // ProductionMeta violations get their own category; every other violation
                        // kind is filed as EraAnachronism. Both are errors.
                        Add(
                            findings,
                            eraFinding.Kind == CafeLogEraFindingKind.ProductionMeta
                                ? CafeLogCorpusAuditCategory.ProductionMeta
                                : CafeLogCorpusAuditCategory.EraAnachronism,
                            CafeLogCorpusAuditSeverity.Error,
                            definition.Id,
                            variant.VariantId,
                            eraFinding.Token + ": " + eraFinding.Reason);
                    }
                }
            }
        }

        /// <summary>
        /// Scans text for brace tokens and requires each to hold only ASCII digits after trimming.
        /// For "{0} and {name}", {0} passes and {name} gives a NamedToken error; "{ 1 }" passes;
        /// "{}" fails. A stray '}' without a '{' is not checked.
        /// </summary>
        private static void AuditTokens(
            CafeLogMessageDefinition definition,
            CafeLogLocalizedVariant variant,
            string text,
            List<CafeLogCorpusAuditFinding> findings)
        {
            for (var offset = 0; offset < text.Length; offset++)
            {
                if (text[offset] != '{')
                {
                    continue;
                }

                // The search starts after the opening brace, so for "{{0}}" the first token read
                // is "{0", which fails the digit check.
                var close = text.IndexOf('}', offset + 1);
                if (close < 0)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.UnresolvedToken,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        variant.VariantId,
                        "unclosed token");
                    // After an unclosed brace the rest of the text is not scanned, so at most one
                    // unclosed-token error is added per text.
                    return;
                }

                var token = text.Substring(offset + 1, close - offset - 1).Trim();
                if (!IsIndexToken(token))
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.NamedToken,
                        CafeLogCorpusAuditSeverity.Error,
                        definition.Id,
                        variant.VariantId,
                        "named or non-indexed token: " + token);
                }

                // The loop increment then moves past the closing brace, so scanning continues just
                // after it.
                offset = close;
            }
        }

        /// <summary>
        /// Checks one definition's required and forbidden evidence, its claims and its lore against
        /// each other, adding an error or warning for each broken rule.
        /// </summary>
        private static void AuditEvidence(
            CafeLogMessageDefinition definition,
            List<CafeLogCorpusAuditFinding> findings)
        {
            var required = definition.RequiredEvidence;
            var forbidden = definition.ForbiddenEvidence;
            // Bits set in both masks; the message prints the overlap through the enum's ToString.
            var overlap = required & forbidden;
            if (overlap != CafeLogEvidence.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ContradictoryEvidence,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "the same evidence is both required and forbidden: " + overlap);
            }

            // Each pair holds two states that cannot both be true; any pair being fully required
            // gives one shared error, not one per pair.
            if (HasBoth(required, CafeLogEvidence.SlowPc, CafeLogEvidence.FastPc) ||
                HasBoth(required, CafeLogEvidence.BadNetwork, CafeLogEvidence.GoodNetwork) ||
                HasBoth(required, CafeLogEvidence.BusyCafe, CafeLogEvidence.QuietCafe) ||
                HasBoth(required, CafeLogEvidence.ComponentWeak, CafeLogEvidence.ComponentStrong) ||
                HasBoth(required, CafeLogEvidence.SessionRecovered, CafeLogEvidence.SessionDegraded))
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ContradictoryEvidence,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "required evidence contains mutually exclusive states");
            }

            var claims = definition.Claims;
            // FullSession needs both SeatedAtPc and CompletedObservation; requiring just one of
            // them still fails.
            if ((claims & CafeLogClaim.FullSession) != CafeLogClaim.None &&
                (required & (CafeLogEvidence.SeatedAtPc | CafeLogEvidence.CompletedObservation)) !=
                (CafeLogEvidence.SeatedAtPc | CafeLogEvidence.CompletedObservation))
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "FullSession requires seated and completed observation evidence");
            }

            if ((claims & CafeLogClaim.ReturnVisit) != CafeLogClaim.None &&
                (required & CafeLogEvidence.SpeakerVisitedBefore) == CafeLogEvidence.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "ReturnVisit requires previous-visit evidence");
            }

            if ((claims & CafeLogClaim.PreviousPcUse) != CafeLogClaim.None &&
                (required & CafeLogEvidence.SpeakerUsedPcBefore) == CafeLogEvidence.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "PreviousPcUse requires previous-PC evidence");
            }

            if ((claims & CafeLogClaim.ExactMetric) != CafeLogClaim.None &&
                (required & CafeLogEvidence.VisibleExactMetric) == CafeLogEvidence.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "ExactMetric requires visible exact metric evidence");
            }

            if ((claims & CafeLogClaim.PhysicalLore) != CafeLogClaim.None &&
                definition.RequiredLore == CafeLogLoreFact.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "PhysicalLore requires a typed lore fact");
            }

            // Relies on the enum's numeric order, so any level at or above Technical passes.
            if ((claims & CafeLogClaim.TechnicalDiagnosis) != CafeLogClaim.None &&
                definition.MinimumKnowledge < CafeLogKnowledgeLevel.Technical)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "TechnicalDiagnosis requires technical knowledge");
            }

            // Unlike the other claim checks this is only a warning.
            if ((claims & CafeLogClaim.Reply) != CafeLogClaim.None &&
                definition.Intent != CafeLogIntent.Reply)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Warning,
                    definition.Id,
                    string.Empty,
                    "Reply claim is attached to a non-reply intent");
            }

            // Any required lore bit outside CafeLogLoreFacts.AllowedMask is an error.
            if ((definition.RequiredLore & ~CafeLogLoreFacts.AllowedMask) != CafeLogLoreFact.None)
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.ClaimEvidenceMismatch,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "required lore contains an unproven fact");
            }

            // Skipped when activities are Any or None; otherwise at least one required fact must
            // fit one of the allowed activities.
            if (definition.RequiredLore != CafeLogLoreFact.None &&
                definition.AllowedActivities != CafeLogActivity.Any &&
                definition.AllowedActivities != CafeLogActivity.None &&
                !HasAnyLoreActivity(definition.RequiredLore, definition.AllowedActivities))
            {
                Add(
                    findings,
                    CafeLogCorpusAuditCategory.Unreachable,
                    CafeLogCorpusAuditSeverity.Error,
                    definition.Id,
                    string.Empty,
                    "required lore and allowed activity have no overlap");
            }
        }

        /// <summary>
        /// Adds a CoverageGap warning for each expected channel, phase, activity or lore fact that
        /// no definition reaches; each group runs only when its option is set.
        /// </summary>
        private static void AuditCoverage(
            IReadOnlyList<CafeLogMessageDefinition> corpus,
            CafeLogCorpusAuditOptions options,
            HashSet<CafeLogChannel> channels,
            CustomerCommentPhase phases,
            CafeLogActivity activities,
            CafeLogLoreFact loreFacts,
            List<CafeLogCorpusAuditFinding> findings)
        {
            if (options.RequireAllChannels)
            {
                for (var index = 0; index < ExpectedChannels.Length; index++)
                {
                    if (!channels.Contains(ExpectedChannels[index]))
                    {
                        Add(
                            findings,
                            CafeLogCorpusAuditCategory.CoverageGap,
                            CafeLogCorpusAuditSeverity.Warning,
                            string.Empty,
                            string.Empty,
                            "no message covers channel " + ExpectedChannels[index]);
                    }
                }
            }

            if (options.RequireBothPhases)
            {
                // Phases are tested as flags, so one definition allowing both Active and Final
                // covers both.
                if ((phases & CustomerCommentPhase.Active) == CustomerCommentPhase.None)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.CoverageGap,
                        CafeLogCorpusAuditSeverity.Warning,
                        string.Empty,
                        string.Empty,
                        "no active-phase message is reachable");
                }

                if ((phases & CustomerCommentPhase.Final) == CustomerCommentPhase.None)
                {
                    Add(
                        findings,
                        CafeLogCorpusAuditCategory.CoverageGap,
                        CafeLogCorpusAuditSeverity.Warning,
                        string.Empty,
                        string.Empty,
                        "no final-phase message is reachable");
                }
            }

            if (options.RequireAllActivities)
            {
                for (var index = 0; index < ExpectedActivities.Length; index++)
                {
                    // An activity counts as covered if any definition's allowed set has its bit.
                    if ((activities & ExpectedActivities[index]) == CafeLogActivity.None)
                    {
                        Add(
                            findings,
                            CafeLogCorpusAuditCategory.CoverageGap,
                            CafeLogCorpusAuditSeverity.Warning,
                            string.Empty,
                            string.Empty,
                            "no message covers activity " + ExpectedActivities[index]);
                    }
                }
            }

            if (options.RequireAllLoreFacts)
            {
                // Lore coverage is tested against every entry of CafeLogLoreFacts.All, not against
                // ExpectedActivities or AllowedMask.
                for (var index = 0; index < CafeLogLoreFacts.All.Count; index++)
                {
                    var fact = CafeLogLoreFacts.All[index].Fact;
                    if ((loreFacts & fact) == CafeLogLoreFact.None)
                    {
                        Add(
                            findings,
                            CafeLogCorpusAuditCategory.CoverageGap,
                            CafeLogCorpusAuditSeverity.Warning,
                            string.Empty,
                            string.Empty,
                            "no message covers lore fact " + fact);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one fact in facts is unrestricted (Any or None) or shares an
        /// activity bit with activities. Facts that are not listed in CafeLogLoreFacts.All never
        /// make it true.
        /// </summary>
        private static bool HasAnyLoreActivity(CafeLogLoreFact facts, CafeLogActivity activities)
        {
            for (var index = 0; index < CafeLogLoreFacts.All.Count; index++)
            {
                var fact = CafeLogLoreFacts.All[index];
                if ((facts & fact.Fact) == CafeLogLoreFact.None)
                {
                    continue;
                }

                if (fact.AllowedActivities == CafeLogActivity.Any ||
                    fact.AllowedActivities == CafeLogActivity.None ||
                    (fact.AllowedActivities & activities) != CafeLogActivity.None)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks one activity to stand for a definition. None comes back as None; Any is mapped by
        /// topic, with unlisted topics getting WebBrowsing. Otherwise the first set flag in
        /// ExpectedActivities order wins, so Email|Racing gives Racing, and flags not in that list
        /// give None.
        /// </summary>
        private static CafeLogActivity PickActivity(
            CafeLogActivity activities,
            CafeLogTopic topic)
        {
            if (activities == CafeLogActivity.None)
            {
                return activities;
            }

            if (activities == CafeLogActivity.Any)
            {
                switch (topic)
                {
                    case CafeLogTopic.Social:
                        return CafeLogActivity.ChatRoom;
                    case CafeLogTopic.Network:
                        return CafeLogActivity.Download;
                    case CafeLogTopic.Component:
                        return CafeLogActivity.FloppyCopy;
                    case CafeLogTopic.Research:
                        return CafeLogActivity.Document;
                    default:
                        return CafeLogActivity.WebBrowsing;
                }
            }

            for (var index = 0; index < ExpectedActivities.Length; index++)
            {
                if ((activities & ExpectedActivities[index]) != CafeLogActivity.None)
                {
                    return ExpectedActivities[index];
                }
            }

            return CafeLogActivity.None;
        }

        private static bool HasBoth(
            CafeLogEvidence value,
            CafeLogEvidence first,
            CafeLogEvidence second)
        {
            // True only when both bits are set; value SlowPc alone, with first SlowPc and second
            // FastPc, gives false.
            return (value & (first | second)) == (first | second);
        }

        /// <summary>
        /// Accepts only non-empty runs of ASCII '0' to '9' with no sign or range limit, so "007"
        /// and "12" pass and "-1" or "1a" fail.
        /// </summary>
        private static bool IsIndexToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            for (var index = 0; index < token.Length; index++)
            {
                if (token[index] < '0' || token[index] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Makes text comparable: null becomes empty, ends are trimmed, letters are lowercased with
        /// the invariant culture, and each run of whitespace becomes one space. "  A\t\tB  "
        /// becomes "a b".
        /// </summary>
        private static string NormalizeText(string text)
        {
            var lower = (text ?? string.Empty).Trim().ToLowerInvariant();
            var builder = new StringBuilder(lower.Length);
            var previousWhitespace = false;
            for (var index = 0; index < lower.Length; index++)
            {
                var value = lower[index];
                if (char.IsWhiteSpace(value))
                {
                    if (!previousWhitespace)
                    {
                        builder.Append(' ');
                    }

                    previousWhitespace = true;
                }
                else
                {
                    builder.Append(value);
                    previousWhitespace = false;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The single place where findings are created, so every finding has category, severity,
        /// both IDs and a detail text.
        /// </summary>
        private static void Add(
            List<CafeLogCorpusAuditFinding> findings,
            CafeLogCorpusAuditCategory category,
            CafeLogCorpusAuditSeverity severity,
            string definitionId,
            string variantId,
            string detail)
        {
            findings.Add(new CafeLogCorpusAuditFinding(
                category,
                severity,
                definitionId,
                variantId,
                detail));
        }
    }
}
