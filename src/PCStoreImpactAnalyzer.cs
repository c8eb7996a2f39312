/*
 * Works out the labels and income figures that a PC store shows for component, ready-PC and build
 * options, and turns them into localized display text. Each option becomes a TagCandidate that
 * holds its lock, incompatibility and discount flags and, when an install quote exists, the
 * revenue before and after plus the final cost. ApplyRankedTags then compares all candidates in
 * one list to decide the best return, biggest boost and cheapest boost, and gives each candidate a
 * sorted tag list. The batch analyzers return those lists keyed by asset or offer id, and the
 * single-quote analyzers rank a one-item list. The remaining helpers derive income from a
 * PcRevenueCalculation and format amounts, deltas and percentages.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class PCStoreImpactAnalyzer
    {
        /// <summary>
        /// One shared read-only empty list is returned for null quotes and is the starting Tags
        /// value of every candidate, so no list is allocated in those cases.
        /// </summary>
        private static readonly IReadOnlyList<PCStoreImpactTagModel> EmptyTags = Array.Empty<PCStoreImpactTagModel>();

        /// <summary>
        /// Builds one candidate per non-null asset, ranks them all together, and maps each asset to
        /// its tags. If the same asset appears twice, the later entry's tags overwrite the earlier.
        /// A null context or a negative slot index means no quote is fetched, so no candidate has a
        /// preview and only the research lock can be tagged.
        /// </summary>
        public static IReadOnlyDictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>>
            AnalyzeComponentOptions(InternetCafeGameContext context, int targetSlotIndex,
                IReadOnlyList<PcComponentDefinitionAsset> components, ResearchService research)
        {
            var results = new Dictionary<PcComponentDefinitionAsset, IReadOnlyList<PCStoreImpactTagModel>>();
            if (components == null || components.Count == 0)
                return results;

            var labelsUnlocked = AreClarityTagsUnlocked(research);
            var candidates = new List<TagCandidate>();
            for (var i = 0; i < components.Count; i++)
            {
                var asset = components[i];
                if (asset == null)
                    continue;

                // The research service can mark an asset locked even when no quote is fetched; a
                // quote that fails for a research lock also sets the flag below.
                var lockedByResearch = research != null && !research.IsComponentUnlocked(asset);
                PcComponentInstallQuote quote = null;
                if (context != null && targetSlotIndex >= 0)
                {
                    quote = context.GetComponentInstallQuote(targetSlotIndex, asset.ToRuntimeDefinition());
                    lockedByResearch = lockedByResearch ||
                                       quote != null && quote.FailureReason == PcComponentInstallFailureReason.ComponentLockedByResearch;
                }

                // The discount flag needs a quote that reports a market discount. FromComponent
                // first takes the asset price as the cost, and the quote's final cost replaces it
                // when a quote exists.
                candidates.Add(TagCandidate.FromComponent(asset, lockedByResearch, quote, quote != null && quote.HasMarketDiscount, IsComponentIncompatible(quote)));
            }

            // Ranking must run only after every candidate has been added, because best return,
            // biggest boost and cheapest boost are relative to the whole list.
            ApplyRankedTags(candidates, labelsUnlocked);
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (candidate.ComponentAsset != null)
                    results[candidate.ComponentAsset] = candidate.Tags;
            }

            return results;
        }

        /// <summary>
        /// Same flow as the component version, keyed by offer id instead. Here the lock comes only
        /// from the quote's failure reason, and the discount comes from the offer itself, so it is
        /// tagged even when no quote is fetched. Offers with blank ids are left out of the result,
        /// and a repeated id keeps the last offer's tags.
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<PCStoreImpactTagModel>>
            AnalyzeReadyPcOptions(InternetCafeGameContext context, int targetSlotIndex,
                IReadOnlyList<ReadyPcOffer> offers, ResearchService research)
        {
            var results = new Dictionary<string, IReadOnlyList<PCStoreImpactTagModel>>();
            if (offers == null || offers.Count == 0)
                return results;

            var labelsUnlocked = AreClarityTagsUnlocked(research);
            var candidates = new List<TagCandidate>();
            for (var i = 0; i < offers.Count; i++)
            {
                var offer = offers[i];
                if (offer == null)
                    continue;

                ReadyPcInstallQuote quote = null;
                var lockedByResearch = false;
                if (context != null && targetSlotIndex >= 0)
                {
                    quote = context.GetReadyPcOfferInstallQuote(targetSlotIndex, offer);
                    lockedByResearch = quote != null && quote.FailureReason == ReadyPcInstallFailureReason.ComponentLockedByResearch;
                }

                candidates.Add(TagCandidate.FromReadyPc(offer, lockedByResearch, quote, offer.HasDiscount, IsReadyPcIncompatible(quote)));
            }

            ApplyRankedTags(candidates, labelsUnlocked);
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (!string.IsNullOrWhiteSpace(candidate.OfferId))
                    results[candidate.OfferId] = candidate.Tags;
            }

            return results;
        }

        /// <summary>
        /// Ranks a single candidate on its own. A lone candidate with a preview, a positive revenue
        /// gain and a positive cost wins best return, biggest boost and cheapest boost at once when
        /// the labels are unlocked. No asset is passed, so the cost comes only from the quote.
        /// </summary>
        public static IReadOnlyList<PCStoreImpactTagModel> AnalyzeComponentQuote(PcComponentInstallQuote quote,
            ResearchService research, bool hasDiscount = false)
        {
            if (quote == null)
                return EmptyTags;

            var candidate = TagCandidate.FromComponent(null,
                quote.FailureReason == PcComponentInstallFailureReason.ComponentLockedByResearch, quote, hasDiscount, IsComponentIncompatible(quote));
            var candidates = new List<TagCandidate> { candidate };
            ApplyRankedTags(candidates, AreClarityTagsUnlocked(research));
            return candidate.Tags;
        }

        public static IReadOnlyList<PCStoreImpactTagModel> AnalyzeReadyPcQuote(ReadyPcInstallQuote quote,
            ResearchService research, bool hasDiscount = false)
        {
            if (quote == null)
                return EmptyTags;

            // The quote's own offer supplies the offer id and the fallback price.
            var candidate = TagCandidate.FromReadyPc(quote.Offer,
                quote.FailureReason == ReadyPcInstallFailureReason.ComponentLockedByResearch, quote, hasDiscount, IsReadyPcIncompatible(quote));
            var candidates = new List<TagCandidate> { candidate };
            ApplyRankedTags(candidates, AreClarityTagsUnlocked(research));
            return candidate.Tags;
        }

        public static IReadOnlyList<PCStoreImpactTagModel> AnalyzeBuildQuote(BuildPcQuote quote,
            ResearchService research, bool hasDiscount = false)
        {
            if (quote == null)
                return EmptyTags;

            // Builds have no asset or offer, so the cost is taken from the quote. An empty parts
            // list counts as incompatible through IsBuildIncompatible.
            var candidate = TagCandidate.FromBuild(quote.FailureReason == BuildPcFailureReason.ComponentLockedByResearch,
                quote, hasDiscount, IsBuildIncompatible(quote));
            var candidates = new List<TagCandidate> { candidate };
            ApplyRankedTags(candidates, AreClarityTagsUnlocked(research));
            return candidate.Tags;
        }

        /// <summary>
        /// Takes at most the first maxTags entries. A null entry is skipped but still uses one of
        /// the slots, so [A, null, B] with maxTags 2 gives only "A". Text is joined with " | ".
        /// </summary>
        public static string FormatTags(IReadOnlyList<PCStoreImpactTagModel> tags, int maxTags)
        {
            if (tags == null || tags.Count == 0 || maxTags <= 0)
                return string.Empty;

            var count = Math.Min(tags.Count, maxTags);
            var result = string.Empty;
            for (var i = 0; i < count; i++)
            {
                if (tags[i] == null)
                    continue;
                if (result.Length > 0)
                    result += " | ";
                result += tags[i].DisplayText;
            }

            return result;
        }

        /// <summary>
        /// Returns zero when the calculation is incomplete or no manual-click service exists;
        /// otherwise the per-minute revenue is converted by that service.
        /// </summary>
        public static BigDouble GetManualIncome(InternetCafeGameContext context, PcRevenueCalculation calculation)
        {
            if (context == null || context.ManualClick == null || !calculation.IsComplete)
                return BigDouble.Zero;

            return context.ManualClick.GetIncomePerClickForPcRevenue(calculation.PcMinuteRevenue);
        }

        public static BigDouble GetPcOutputIncome(InternetCafeGameContext context, PcRevenueCalculation calculation)
        {
            if (!calculation.IsComplete)
                return BigDouble.Zero;

            return GetPcOutputIncomeForPcRevenue(context, calculation.PcMinuteRevenue);
        }

        /// <summary>
        /// The multiplier defaults to 1 when no research modifiers are present. A multiplier that
        /// is NaN, infinite or not positive gives zero income instead of passing a bad value on.
        /// Example: revenue 120 with multiplier 1.5 gives 180.
        /// </summary>
        public static BigDouble GetPcOutputIncomeForPcRevenue(InternetCafeGameContext context, BigDouble pcMinuteRevenue)
        {
            if (pcMinuteRevenue <= BigDouble.Zero)
                return BigDouble.Zero;

            var pcOutputMultiplier = context != null && context.Research != null && context.Research.Modifiers != null
                ? context.Research.Modifiers.PcOutputMultiplier
                : 1f;
            if (float.IsNaN(pcOutputMultiplier) || float.IsInfinity(pcOutputMultiplier) || pcOutputMultiplier <= 0f)
                return BigDouble.Zero;

            return pcMinuteRevenue * (double)pcOutputMultiplier;
        }

        /// <summary>
        /// The customer service receives the revenue, the slot, and the weighted score normalized
        /// to an overall quality.
        /// </summary>
        public static BigDouble GetCustomerIncome(InternetCafeGameContext context, int slotIndex, PcRevenueCalculation calculation)
        {
            if (context == null || context.Customers == null || !calculation.IsComplete)
                return BigDouble.Zero;

            return context.Customers.GetIncomePerSecondForPcRevenue(calculation.PcMinuteRevenue, slotIndex,
                PcQualityClassifier.NormalizeOverallQuality(calculation.WeightedScore));
        }

        /// <summary>
        /// Passes the normalized quality of the calculation and the base income to
        /// PcIncomeBoostBreakdown.Create, which produces the breakdown.
        /// </summary>
        public static PcIncomeBoostBreakdown GetBoostedOutputIncome(InternetCafeGameContext context, int slotIndex,
            PcRevenueCalculation calculation, BigDouble baseOutputIncome)
        {
            return PcIncomeBoostBreakdown.Create(context, slotIndex,
                PcQualityClassifier.NormalizeOverallQuality(calculation.WeightedScore), baseOutputIncome);
        }

        public static string FormatManualIncome(BigDouble value)
        {
            return BigDoubleFormatter.FormatMoney(value);
        }

        public static string FormatPcOutputIncome(BigDouble value)
        {
            return BigDoubleFormatter.FormatMoneyPerSecond(value);
        }

        public static string FormatPcOutputDelta(BigDouble value)
        {
            return BigDoubleFormatter.FormatSignedMoneyPerSecond(value);
        }

        /// <summary>
        /// The percentage is rounded to one decimal, with halves rounded away from zero, before it
        /// is tested. For example, 0.04 rounds to 0.0 and is hidden, while 0.05 rounds to 0.1 and
        /// is shown next to the money delta.
        /// </summary>
        public static string FormatPcInstallOutputDelta(BigDouble ownDelta, bool showOwnPercent, double ownPercent)
        {
            var text = FormatPcOutputDelta(ownDelta);
            var roundedOwnPercent = Math.Round(ownPercent, 1, MidpointRounding.AwayFromZero);
            if (showOwnPercent && roundedOwnPercent != 0d)
                text = Loc.Format("pcstore.preview.change_with_percent", text, FormatSignedPercent(roundedOwnPercent));
            return text;
        }

        /// <summary>
        /// Only positive values get an explicit "+"; for other values the sign is whatever the
        /// regional formatter produces.
        /// </summary>
        private static string FormatSignedPercent(double percent)
        {
            var text = RegionalFormat.FormatPercent(percent, 1, 1, null);
            return percent > 0d ? "+" + text : text;
        }

        /// <summary>
        /// The sign is added here and the absolute value is formatted, so -5 becomes "-" followed
        /// by the money text for 5. Zero has no sign.
        /// </summary>
        public static string FormatManualDelta(BigDouble value)
        {
            if (value > BigDouble.Zero)
                return "+" + FormatManualIncome(value);
            if (value < BigDouble.Zero)
                return "-" + FormatManualIncome(BigDouble.Abs(value));
            return FormatManualIncome(BigDouble.Zero);
        }

        /// <summary>
        /// An exact zero delta uses its own no-change text instead of a formatted zero amount.
        /// </summary>
        public static string FormatManualImpact(BigDouble manualDelta)
        {
            if (manualDelta == BigDouble.Zero)
                return Loc.Get("pcstore.impact.manual.no_change");

            return Loc.Format("pcstore.impact.manual.value", FormatManualDelta(manualDelta));
        }

        public static string FormatCustomerImpact(BigDouble customerDelta)
        {
            if (customerDelta == BigDouble.Zero)
                return Loc.Get("pcstore.impact.customer.no_change");

            return Loc.Format("pcstore.impact.customer.value", FormatSignedPerSecond(customerDelta));
        }

        private static bool AreClarityTagsUnlocked(ResearchService research)
        {
            return research != null && research.ArePcStoreClarityTagsUnlocked();
        }

        /// <summary>
        /// Works in two passes. The first pass picks the winners among candidates that have a
        /// preview, are not locked, are compatible and gain revenue. The second pass builds every
        /// candidate's tag list. Lock, incompatibility and discount tags are always added, and the
        /// ranking and impact tags only when research has unlocked the clarity labels.
        /// </summary>
        private static void ApplyRankedTags(List<TagCandidate> candidates, bool labelsUnlocked)
        {
            if (candidates == null || candidates.Count == 0)
                return;

            TagCandidate bestRoi = null;
            TagCandidate biggestBoost = null;
            TagCandidate cheapBoost = null;
            var bestRoiValue = BigDouble.Zero;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // Locked, incompatible and preview-less options, and options with no revenue gain,
                // never win a ranking even if their numbers look good.
                if (!candidate.HasPreview || candidate.LockedByResearch || candidate.Incompatible || candidate.RevenueDelta <= BigDouble.Zero)
                    continue;

                if (candidate.FinalCost > BigDouble.Zero)
                {
                    // Return is the revenue gain divided by the cost. Example: A gains 10 for 100
                    // (0.1), and B gains 30 for 600 (0.05). A gets best return and cheapest boost,
                    // and B gets biggest boost. Because the comparisons are strict, a tie keeps
                    // the earlier candidate.
                    var value = BigDouble.Divide(candidate.RevenueDelta, candidate.FinalCost);
                    if (bestRoi == null || value > bestRoiValue)
                    {
                        bestRoi = candidate;
                        bestRoiValue = value;
                    }

                    if (cheapBoost == null || candidate.FinalCost < cheapBoost.FinalCost)
                        cheapBoost = candidate;
                }

                // Zero-cost candidates can still win biggest boost, though they are kept out of
                // the return and cheapest-boost picks.
                if (biggestBoost == null || candidate.RevenueDelta > biggestBoost.RevenueDelta)
                    biggestBoost = candidate;
            }

            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var tags = new List<PCStoreImpactTagModel>();
                if (candidate.LockedByResearch)
                    tags.Add(CreateTag(PCStoreImpactTag.LockedByResearch));
                if (candidate.Incompatible)
                    tags.Add(CreateTag(PCStoreImpactTag.Incompatible));
                if (candidate.HasDiscount)
                    tags.Add(CreateTag(PCStoreImpactTag.Discount));

                // Options without a preview get no gain-related tags at all, so a missing quote
                // never shows as no gain.
                if (labelsUnlocked && candidate.HasPreview && !candidate.LockedByResearch && !candidate.Incompatible)
                {
                    if (candidate.RevenueDelta <= BigDouble.Zero)
                    {
                        tags.Add(CreateTag(PCStoreImpactTag.NoGain));
                    }
                    else
                    {
                        if (ReferenceEquals(candidate, bestRoi))
                            tags.Add(CreateTag(PCStoreImpactTag.BestROI));
                        // Besides the single largest gain, any candidate whose gain passes
                        // IsMeaningfulBoost also gets this tag, so several options can carry it.
                        if (ReferenceEquals(candidate, biggestBoost) || IsMeaningfulBoost(candidate))
                            tags.Add(CreateTag(PCStoreImpactTag.BiggestBoost));
                        if (ReferenceEquals(candidate, cheapBoost))
                            tags.Add(CreateTag(PCStoreImpactTag.CheapBoost));
                        // Every option with a positive gain also gets the manual and customer
                        // impact tags.
                        tags.Add(CreateTag(PCStoreImpactTag.ManualImpact));
                        tags.Add(CreateTag(PCStoreImpactTag.CustomerImpact));
                    }
                }

                // Sorting by descending priority puts the research lock (1000) first and customer
                // impact (490) last.
                tags.Sort(CompareTags);
                candidate.Tags = tags;
            }
        }

        /// <summary>
        /// A gain counts as meaningful when it is at least a quarter of the old revenue, or when
        /// the old revenue is zero or below. Example: old 100 with gain 25 gives 100 &gt;= 100,
        /// which is true, while gain 24 gives 96, which is false.
        /// </summary>
        private static bool IsMeaningfulBoost(TagCandidate candidate)
        {
            if (candidate == null || candidate.RevenueDelta <= BigDouble.Zero)
                return false;

            if (candidate.OldRevenue <= BigDouble.Zero)
                return true;

            return candidate.RevenueDelta * new BigDouble(4d) >= candidate.OldRevenue;
        }

        /// <summary>
        /// Higher priority sorts first, and null tags go to the end.
        /// </summary>
        private static int CompareTags(PCStoreImpactTagModel left, PCStoreImpactTagModel right)
        {
            if (left == null && right == null)
                return 0;
            if (left == null)
                return 1;
            if (right == null)
                return -1;

            return right.Priority.CompareTo(left.Priority);
        }

        /// <summary>
        /// Each tag gets a localized title, a tooltip and a fixed priority that decides its
        /// position after sorting. An unknown tag falls back to its enum name with priority 0, so
        /// it sorts after every known tag.
        /// </summary>
        private static PCStoreImpactTagModel CreateTag(PCStoreImpactTag tag)
        {
            switch (tag)
            {
                case PCStoreImpactTag.BestROI:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.best_roi.title"), 800,
                        Loc.Get("pcstore.impact_tag.best_roi.tooltip"));
                case PCStoreImpactTag.BiggestBoost:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.biggest_boost.title"), 700,
                        Loc.Get("pcstore.impact_tag.biggest_boost.tooltip"));
                case PCStoreImpactTag.CheapBoost:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.cheap_boost.title"), 650,
                        Loc.Get("pcstore.impact_tag.cheap_boost.tooltip"));
                case PCStoreImpactTag.Discount:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.discount.title"), 900,
                        Loc.Get("pcstore.impact_tag.discount.tooltip"));
                case PCStoreImpactTag.NoGain:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.no_gain.title"), 600,
                        Loc.Get("pcstore.impact_tag.no_gain.tooltip"));
                case PCStoreImpactTag.LockedByResearch:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.locked_by_research.title"), 1000,
                        Loc.Get("pcstore.impact_tag.locked_by_research.tooltip"));
                case PCStoreImpactTag.Incompatible:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.incompatible.title"), 950,
                        Loc.Get("pcstore.impact_tag.incompatible.tooltip"));
                case PCStoreImpactTag.ManualImpact:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.manual_impact.title"), 500,
                        Loc.Get("pcstore.impact_tag.manual_impact.tooltip"));
                case PCStoreImpactTag.CustomerImpact:
                    return new PCStoreImpactTagModel(tag,
                        Loc.Get("pcstore.impact_tag.customer_impact.title"), 490,
                        Loc.Get("pcstore.impact_tag.customer_impact.tooltip"));
                default:
                    return new PCStoreImpactTagModel(tag, tag.ToString(), 0, string.Empty);
            }
        }

        private static string FormatSignedPerSecond(BigDouble value)
        {
            return BigDoubleFormatter.FormatSignedMoneyPerSecond(value);
        }

        /// <summary>
        /// Only the already-installed and not-an-upgrade failures count as incompatible; a research
        /// lock is tagged separately and other failures set neither flag.
        /// </summary>
        private static bool IsComponentIncompatible(PcComponentInstallQuote quote)
        {
            return quote != null && (quote.FailureReason == PcComponentInstallFailureReason.ComponentAlreadyInstalled ||
                                     quote.FailureReason == PcComponentInstallFailureReason.ComponentNotAnUpgrade);
        }

        /// <summary>
        /// Ready-PC counterpart: an identical installed PC or a non-upgrade counts as incompatible.
        /// </summary>
        private static bool IsReadyPcIncompatible(ReadyPcInstallQuote quote)
        {
            return quote != null && (quote.FailureReason == ReadyPcInstallFailureReason.IdenticalPcAlreadyInstalled ||
                                     quote.FailureReason == ReadyPcInstallFailureReason.ReadyPcNotAnUpgrade);
        }

        /// <summary>
        /// For builds, having no applicable parts is treated as incompatible as well.
        /// </summary>
        private static bool IsBuildIncompatible(BuildPcQuote quote)
        {
            return quote != null && (quote.FailureReason == BuildPcFailureReason.IdenticalPcAlreadyInstalled ||
                                     quote.FailureReason == BuildPcFailureReason.BuildNotAnUpgrade ||
                                     quote.FailureReason == BuildPcFailureReason.NoApplicableParts);
        }

        /// <summary>
        /// Mutable working record for one option. It is filled by a factory method, read by
        /// ranking, and its Tags are assigned by ApplyRankedTags. Revenue fields stay at their
        /// defaults and HasPreview stays false unless a quote was applied.
        /// </summary>
        private sealed class TagCandidate
        {
            public PcComponentDefinitionAsset ComponentAsset { get; private set; }
            public string OfferId { get; private set; }
            public bool LockedByResearch { get; private set; }
            public bool Incompatible { get; private set; }
            public bool HasDiscount { get; private set; }
            public bool HasPreview { get; private set; }
            public BigDouble OldRevenue { get; private set; }
            public BigDouble NewRevenue { get; private set; }
            public BigDouble RevenueDelta { get; private set; }
            public BigDouble FinalCost { get; private set; }
            public IReadOnlyList<PCStoreImpactTagModel> Tags { get; set; } = EmptyTags;

            public static TagCandidate FromComponent(PcComponentDefinitionAsset asset, bool lockedByResearch,
                PcComponentInstallQuote quote, bool hasDiscount, bool incompatible = false)
            {
                var candidate = new TagCandidate
                {
                    ComponentAsset = asset,
                    LockedByResearch = lockedByResearch,
                    Incompatible = incompatible,
                    HasDiscount = hasDiscount,
                    FinalCost = asset != null ? asset.Price : BigDouble.Zero
                };
                if (quote != null)
                    candidate.ApplyPreview(quote.CurrentRevenueCalculation.PcMinuteRevenue,
                        quote.PreviewRevenueCalculation.PcMinuteRevenue, quote.FinalCost);
                return candidate;
            }

            public static TagCandidate FromReadyPc(ReadyPcOffer offer, bool lockedByResearch,
                ReadyPcInstallQuote quote, bool hasDiscount, bool incompatible = false)
            {
                var candidate = new TagCandidate
                {
                    OfferId = offer != null ? offer.OfferId : string.Empty,
                    LockedByResearch = lockedByResearch,
                    Incompatible = incompatible,
                    HasDiscount = hasDiscount,
                    FinalCost = offer != null ? offer.Price : BigDouble.Zero
                };
                if (quote != null)
                    candidate.ApplyPreview(quote.CurrentRevenueCalculation.PcMinuteRevenue,
                        quote.PreviewRevenueCalculation.PcMinuteRevenue, quote.FinalCost);
                return candidate;
            }

            /// <summary>
            /// Carries no asset or offer id, so a build candidate cannot be keyed into a batch
            /// result.
            /// </summary>
            public static TagCandidate FromBuild(bool lockedByResearch, BuildPcQuote quote, bool hasDiscount, bool incompatible = false)
            {
                var candidate = new TagCandidate
                {
                    LockedByResearch = lockedByResearch,
                    Incompatible = incompatible,
                    HasDiscount = hasDiscount,
                    FinalCost = quote != null ? quote.FinalCost : BigDouble.Zero
                };
                if (quote != null)
                    candidate.ApplyPreview(quote.CurrentRevenueCalculation.PcMinuteRevenue,
                        quote.PreviewRevenueCalculation.PcMinuteRevenue, quote.FinalCost);
                return candidate;
            }

            /// <summary>
            /// Marks the candidate as previewable and replaces any listed price with the quote's
            /// final cost. The gain is new minus old revenue; for example, 50 going to 80 gives 30,
            /// and a downgrade gives a negative value.
            /// </summary>
            private void ApplyPreview(BigDouble oldRevenue, BigDouble newRevenue, BigDouble finalCost)
            {
                HasPreview = true;
                OldRevenue = oldRevenue;
                NewRevenue = newRevenue;
                RevenueDelta = newRevenue - oldRevenue;
                FinalCost = finalCost;
            }
        }
    }
}
