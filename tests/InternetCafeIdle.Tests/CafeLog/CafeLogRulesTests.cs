/*
 * Tests the cafe log's rules directly, without the scheduler. Every catalog variant is realized
 * and screened by the era rules. A selection context that differs in one field must produce
 * exactly one rejection reason. Lore facts are filtered by activity, knowledge and year. The token
 * parser is fed malformed templates. The constructor swaps the global key resolver for one that
 * reads en.json from the test output folder, and Dispose restores the saved one, so the class sits
 * in a collection that runs without parallelism.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The catalog data, the hard selection rules, the period (lore) filter and the realizer's
    /// token rules. Keyed text is read from the shipped English table.
    /// </summary>
    [Collection(nameof(CafeLogRulesTests))]
    public class CafeLogRulesTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds whatever resolver was
        /// active before the swap.
        /// </summary>
        private readonly Func<string, string, string> previousResolver = CafeLogTextSource.KeyResolver;

        public CafeLogRulesTests()
        {
            Dictionary<string, string> english = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", "en.json")));
            // The language argument is ignored, and a key missing from the table resolves to
            // itself.
            CafeLogTextSource.KeyResolver = (language, key) => english.TryGetValue(key, out string text) ? text : key;
        }

        public void Dispose()
        {
            CafeLogTextSource.KeyResolver = previousResolver;
        }

        [Fact]
        public void EveryCatalogLineRealizesAndKeepsTo1998()
        {
            // A single argument in slot 0 with the value 3. Templates using {0} realize, and a
            // template asking for {1} fails, as RealizerFillsOnlyIndexedArguments shows.
            var count = new[] { CafeLogArgumentValue.Integer(CafeLogArgumentKind.CustomerCount, 3) };
            foreach (CafeLogMessageDefinition definition in CafeLogMessageCatalog.All)
            {
                foreach (CafeLogLocalizedVariant variant in definition.Variants)
                {
                    CafeLogRealizationResult result = CafeLogRealizer.Realize(definition, variant.VariantId, "en", count);
                    Assert.True(result.Success, definition.Id + "/" + variant.VariantId);
                    // The era context is built from each definition, so every line is judged
                    // against its own lore. The text is the failure message.
                    Assert.False(CafeLogEraRules.Review(result.Text, CafeLogEraContext.FromDefinition(definition)).HasViolations, result.Text);
                }
            }
        }

        [Theory]
        [InlineData("trigger", CafeLogSelectionRejectionReason.TriggerMismatch)]
        [InlineData("channel", CafeLogSelectionRejectionReason.ChannelMismatch)]
        [InlineData("observability", CafeLogSelectionRejectionReason.ObservabilityMismatch)]
        [InlineData("phase", CafeLogSelectionRejectionReason.PhaseMismatch)]
        [InlineData("final", CafeLogSelectionRejectionReason.PhaseMismatch)]
        [InlineData("reply", CafeLogSelectionRejectionReason.ClaimEvidenceMissing)]
        public void HardRulesRejectWithTheirReason(string change, CafeLogSelectionRejectionReason reason)
        {
            // In the reply case the context is valid for the seated line, but the reply definition
            // is evaluated. Its missing claim evidence is then the only reason.
            string id = change == "reply" ? "clv2.conversation.reply" : "clv2.session.seated";
            Assert.True(CafeLogMessageCatalog.TryGetById(id, out CafeLogMessageDefinition definition));
            // Each case moves exactly one field off the seated line's accepted values. Final gives
            // PhaseMismatch just as None does.
            var context = new CafeLogSelectionContext(
                change == "trigger" ? CafeLogEventType.CustomerTipEarned : CafeLogEventType.CustomerSeated,
                change == "channel" ? CafeLogChannel.System : CafeLogChannel.Customer,
                change == "observability" ? CafeLogObservability.SystemOnly : CafeLogObservability.CustomerPerceived,
                change == "phase" ? CustomerCommentPhase.None : change == "final" ? CustomerCommentPhase.Final : CustomerCommentPhase.Active,
                CafeLogEvidence.SeatedCustomer, CafeLogClaim.None, CafeLogLoreFact.None,
                CafeLogActivity.Email, CafeLogKnowledgeLevel.Novice);

            CafeLogCandidateEvaluation evaluation = CafeLogSelectionRules.Evaluate(CafeLogSelectionCandidate.FromDefinition(definition), context);

            Assert.False(evaluation.IsEligible);
            // The whole reason list is compared, so an extra reason fails the test as surely as a
            // missing one.
            Assert.Equal(new[] { reason }, Array.ConvertAll(ToArray(evaluation.RejectionReasons), r => r.Reason));
        }

        /// <summary>
        /// LocalLanClient survives only with LanShooter and Familiar knowledge in 1998. Novice
        /// knowledge or Email removes it. CrtDisplays with Email and Novice in 1999 is removed.
        /// Floppy and CRT facts both survive for a Novice download in 1990.
        /// </summary>
        [Theory]
        [InlineData(CafeLogLoreFact.LocalLanClient, CafeLogActivity.LanShooter, CafeLogKnowledgeLevel.Familiar, 1998, CafeLogLoreFact.LocalLanClient)]
        [InlineData(CafeLogLoreFact.LocalLanClient, CafeLogActivity.LanShooter, CafeLogKnowledgeLevel.Novice, 1998, CafeLogLoreFact.None)]
        [InlineData(CafeLogLoreFact.LocalLanClient, CafeLogActivity.Email, CafeLogKnowledgeLevel.Expert, 1998, CafeLogLoreFact.None)]
        [InlineData(CafeLogLoreFact.CrtDisplays, CafeLogActivity.Email, CafeLogKnowledgeLevel.Novice, 1999, CafeLogLoreFact.None)]
        [InlineData(CafeLogLoreFact.FloppyMedia | CafeLogLoreFact.CrtDisplays, CafeLogActivity.Download, CafeLogKnowledgeLevel.Novice, 1990, CafeLogLoreFact.FloppyMedia | CafeLogLoreFact.CrtDisplays)]
        public void LoreIsKeptToItsEraActivityAndKnowledge(CafeLogLoreFact facts, CafeLogActivity activity, CafeLogKnowledgeLevel knowledge, int year, CafeLogLoreFact expected)
        {
            Assert.Equal(expected, CafeLogLoreFacts.FilterForContext(facts, activity, knowledge, year));
        }

        /// <summary>
        /// ok {0} gives ok 3. Each failure returns empty text and exactly one error of the listed
        /// kind, and a lone brace on either side counts as malformed.
        /// </summary>
        [Theory]
        [InlineData("ok {0}", true, "ok 3", null)]
        [InlineData("ok {1}", false, "", CafeLogRealizationErrorKind.MissingArgument)]
        [InlineData("ok {x}", false, "", CafeLogRealizationErrorKind.InvalidTokenSyntax)]
        [InlineData("ok {}", false, "", CafeLogRealizationErrorKind.EmptyToken)]
        [InlineData("ok {0", false, "", CafeLogRealizationErrorKind.MalformedToken)]
        [InlineData("ok }", false, "", CafeLogRealizationErrorKind.MalformedToken)]
        public void RealizerFillsOnlyIndexedArguments(string template, bool success, string text, CafeLogRealizationErrorKind? error)
        {
            // A one-variant definition built in place, so only the template changes from case to
            // case.
            var definition = new CafeLogMessageDefinition("test", "test", "test", "test", CafeLogChannel.System,
                CafeLogEventType.Generic, CafeLogIntent.Observation, CafeLogTopic.General, CustomerCommentPhase.Any,
                CafeLogEvidence.None, CafeLogEvidence.None, CafeLogClaim.None, CafeLogLoreFact.None, CafeLogActivity.Any,
                CafeLogKnowledgeLevel.Novice, CafeLogTone.Positive, CafeLogRarity.Uncommon, 1, 0f,
                new[] { new CafeLogLocalizedVariant("plain", template) });

            CafeLogRealizationResult result = CafeLogRealizer.Realize(definition, "plain", "en",
                new[] { CafeLogArgumentValue.Integer(CafeLogArgumentKind.CustomerCount, 3) });

            Assert.Equal(success, result.Success);
            Assert.Equal(text, result.Text);
            // Assert.Single also fails if there is more than one error.
            if (error.HasValue) Assert.Equal(error.Value, Assert.Single(result.Errors).Kind);
        }

        private static T[] ToArray<T>(IReadOnlyList<T> values)
        {
            // Copies the read-only list into an array so that Array.ConvertAll can map the
            // reasons.
            var copy = new T[values.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = values[i];
            return copy;
        }
    }

    /// <summary>The key resolver is global, so the tests that set it run one at a time.</summary>
    [CollectionDefinition(nameof(CafeLogRulesTests), DisableParallelization = true)]
    public class CafeLogTextCollection
    {
    }
}
