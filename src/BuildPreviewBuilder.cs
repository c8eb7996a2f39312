/*
 * Assembles the PC store's build preview from a draft of chosen components and an optional target
 * desk slot. Build first fills a draft-only preview, with figures measured against the starter
 * parts. If the slot index resolves in the context's PC collection, it asks the context for a
 * build quote and overwrites quality, score, class, income, cost and purchase fields with
 * old-versus-new comparisons. When a quote exists, its quality, class, price, final cost and
 * failure reason take precedence. Without one, the builder falls back to its own revenue
 * calculator and price sum. BuildPreviewModel holds the results as settable properties plus three
 * lists that it owns and that are replaced only through its setters.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public static class BuildPreviewBuilder
    {
        /// <summary>
        /// Returns the model in one of three states. With no target index it returns early with a
        /// prompt. If the target does not resolve to a slot, it returns with HasTarget false and
        /// TargetSlotIndex -1. Otherwise it returns a full comparison. A null draft is treated as
        /// an empty selection, and a null context only reaches the untargeted or unresolved
        /// returns.
        /// </summary>
        public static BuildPreviewModel Build(
            InternetCafeGameContext context,
            BuildDraft draft,
            int? targetSlotIndex)
        {
            // Substituting an empty list for a null draft lets the revenue calculation, snapshot
            // and price sum below run on zero parts instead of receiving null.
            IReadOnlyList<PcComponentDefinition> selectedParts = draft != null
                ? draft.GetAllSelectedParts()
                : new List<PcComponentDefinition>();
            BuildPreviewModel model = CreateBaseModel(draft, selectedParts);

            // Values the draft on its own, against the starter-part baseline. When a target
            // resolves but no quote is made, this same calculation is reused as the new side of
            // the comparison.
            PcRevenueCalculation sharedPreviewCalculation = CalculatePreviewRevenue(context, selectedParts);
            int draftNewQualityScore = PcQualityClassifier.NormalizeOverallQuality(
                sharedPreviewCalculation.WeightedScore);
            BigDouble draftMoneyPerSecond = PCStoreImpactAnalyzer.GetManualIncome(
                context,
                sharedPreviewCalculation);
            // For an incomplete draft this is projected from the weighted score rather than read
            // from PcMinuteRevenue, so a partly chosen build still shows an estimated output.
            BigDouble draftOutputIncome = GetBuildOutputIncome(context, sharedPreviewCalculation);
            // This first snapshot list reports each part's contribution to the draft's own output
            // income. SetIncludedParts replaces it again once a target resolves.
            model.SetIncludedParts(PCStorePartSnapshotFactory.Create(
                selectedParts,
                draftOutputIncome,
                context != null ? context.BalanceConfig : null,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.income")));
            model.NewOverallQuality = PcOverallVisualLevelClassifier.NormalizeProgress(draftNewQualityScore);
            model.NewOverallQualityText = FormatQuality(draftNewQualityScore);
            model.NewPcScoreText = FormatScore(sharedPreviewCalculation.WeightedScore);
            model.NewClassText = PcQualityClassifier.GetClass(draftNewQualityScore);
            model.NewRevenue = draftMoneyPerSecond;
            model.NewRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(
                draftMoneyPerSecond);
            // With no target yet, the old side is zero, so the delta equals the whole draft
            // output. For example, a draft output of 12 gives old 0, new 12 and delta 12.
            model.OldOutputIncome = BigDouble.Zero;
            model.NewOutputIncome = draftOutputIncome;
            model.OutputIncomeDelta = draftOutputIncome;
            model.OldOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(BigDouble.Zero);
            model.NewOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(draftOutputIncome);
            model.OutputIncomeDeltaText = PCStoreImpactAnalyzer.FormatPcOutputDelta(draftOutputIncome);
            model.OutputOverallQualityText = Loc.Format(
                "pcstore.preview.class_quality_bracketed",
                model.NewClassText,
                model.NewOverallQualityText);
            model.OutputRevenueText = PCStoreImpactAnalyzer.FormatPcOutputIncome(draftOutputIncome);
            // No quote exists at this point, so final cost is simply the summed price. A quote may
            // later set a different FinalCost.
            model.Price = CalculateSelectedPrice(context, selectedParts);
            model.FinalCost = model.Price;
            model.PriceText = BigDoubleFormatter.FormatMoneyCost(model.Price);
            model.FinalCostText = BigDoubleFormatter.FormatMoneyCost(model.FinalCost);
            // ShouldShowCost is left false on this path, so the cost only appears once a target
            // resolves.
            model.ShouldShowBuildOutput = model.HasAnySelectedPart;

            // The prompt follows the order the player must act in: choose parts first, then choose
            // a desk.
            if (!targetSlotIndex.HasValue)
            {
                model.BlockedReasonText = model.HasAnySelectedPart
                    ? Loc.Get("pcstore.message.select_target_pc")
                    : Loc.Get("pcstore.message.select_build_parts");
                return model;
            }

            model.HasTarget = true;
            model.TargetSlotIndex = targetSlotIndex.Value;
            // This name comes from the raw index. It is reformatted from the slot's own SlotIndex
            // after the lookup succeeds.
            model.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(targetSlotIndex.Value);

            // Any missing link (null context, no PC collection, unknown index or null slot) turns
            // the preview back into an untargeted one. The draft-only figures computed above are
            // kept.
            if (context == null
                || context.Pcs == null
                || !context.Pcs.TryGetSlot(targetSlotIndex.Value, out PcSlotRuntime targetSlot)
                || targetSlot == null)
            {
                model.HasTarget = false;
                model.TargetSlotIndex = -1;
                model.BlockedReasonText = Loc.Get("pcstore.message.target_preview_unavailable");
                return model;
            }

            model.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(targetSlot.SlotIndex);
            PcRuntime targetPc = targetSlot.Pc;
            // An empty desk gives null here, which HasAnyParts reports as having no parts and
            // which becomes an empty list below.
            IReadOnlyList<PcComponentDefinition> oldParts = targetPc != null
                ? targetPc.Components
                : null;
            model.TargetHasPc = targetPc != null;
            model.TargetIsComplete = targetPc != null && targetPc.IsComplete;
            model.TargetHasAnyParts = HasAnyParts(oldParts);

            // A quote is requested only when at least one part is selected. With none, every
            // comparison value comes from the local fallbacks and CanBuy ends up false.
            BuildPcQuote quote = model.HasAnySelectedPart
                ? context.GetBuildPcQuote(targetSlotIndex.Value, selectedParts)
                : null;
            // Rows are rebuilt with the quote so each required type can carry the skip reason the
            // quote reports for it.
            model.SetSelectedParts(CreatePartRows(draft, quote));

            // Without a quote, the old side is rebuilt from the installed PC's stored
            // completeness, weighted score and per-minute revenue. An empty desk becomes an
            // incomplete calculation with score 0 and zero revenue.
            PcRevenueCalculation oldCalculation = quote != null
                ? quote.CurrentRevenueCalculation
                : new PcRevenueCalculation(
                    targetPc != null && targetPc.IsComplete,
                    targetPc != null ? targetPc.WeightedScore : 0d,
                    targetPc != null ? targetPc.PcMinuteRevenue : BigDouble.Zero);
            PcRevenueCalculation newCalculation = quote != null
                ? quote.PreviewRevenueCalculation
                : sharedPreviewCalculation;
            // The replacement snapshot receives a null per-part income delta map. Its total is the
            // new calculation's unboosted output income, not the boosted figure computed further
            // down.
            IReadOnlyList<PcComponentDefinition> resultingParts = oldParts ?? new List<PcComponentDefinition>();
            model.SetIncludedParts(PCStorePartSnapshotFactory.Create(
                selectedParts,
                resultingParts,
                (IReadOnlyDictionary<PcComponentType, PCStorePartIncomeDelta>)null,
                PCStoreImpactAnalyzer.GetPcOutputIncome(context, newCalculation),
                context != null ? context.BalanceConfig : null,
                selectedParts,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.income")));

            // The quote's normalized quality scores are used as given; local normalization only
            // runs when there is no quote.
            int oldQualityScore = quote != null
                ? quote.OldOverallQuality
                : PcQualityClassifier.NormalizeOverallQuality(oldCalculation.WeightedScore);
            int newQualityScore = quote != null
                ? quote.NewOverallQuality
                : PcQualityClassifier.NormalizeOverallQuality(newCalculation.WeightedScore);
            model.OldOverallQuality = PcOverallVisualLevelClassifier.NormalizeProgress(oldQualityScore);
            model.NewOverallQuality = PcOverallVisualLevelClassifier.NormalizeProgress(newQualityScore);
            // A desk with no installed parts shows "-" for its old quality, score and class
            // instead of a misleading zero.
            model.OldOverallQualityText = model.TargetHasAnyParts
                ? FormatQuality(oldQualityScore)
                : "-";
            model.NewOverallQualityText = FormatQuality(newQualityScore);
            model.OldPcScoreText = model.TargetHasAnyParts
                ? FormatScore(oldCalculation.WeightedScore)
                : "-";
            model.NewPcScoreText = FormatScore(newCalculation.WeightedScore);

            // Old manual and customer income stay zero unless the installed PC is complete.
            // Building onto an empty or unfinished desk therefore shows the whole new income as
            // its gain. The new side is always computed.
            bool targetIsComplete = targetPc != null && targetPc.IsComplete;
            BigDouble oldManualIncome = targetIsComplete
                ? PCStoreImpactAnalyzer.GetManualIncome(context, oldCalculation)
                : BigDouble.Zero;
            BigDouble newManualIncome = PCStoreImpactAnalyzer.GetManualIncome(context, newCalculation);
            BigDouble oldCustomerIncome = targetIsComplete
                ? PCStoreImpactAnalyzer.GetCustomerIncome(
                    context,
                    targetSlot.SlotIndex,
                    oldCalculation)
                : BigDouble.Zero;
            BigDouble newCustomerIncome = PCStoreImpactAnalyzer.GetCustomerIncome(
                context,
                targetSlot.SlotIndex,
                newCalculation);
            // Both boosted figures start from GetBuildOutputIncome, so an incomplete side is
            // projected from its score before the slot's boosts apply. Unlike manual income, the
            // old output side is not zeroed when the installed PC is incomplete.
            PcIncomeBoostBreakdown oldIncomeBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                targetSlot.SlotIndex,
                oldCalculation,
                GetBuildOutputIncome(context, oldCalculation));
            PcIncomeBoostBreakdown newIncomeBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                targetSlot.SlotIndex,
                newCalculation,
                GetBuildOutputIncome(context, newCalculation));
            BigDouble oldOutputIncome = oldIncomeBoosts.BoostedIncome;
            BigDouble newOutputIncome = newIncomeBoosts.BoostedIncome;
            model.OldIncomeBoosts = oldIncomeBoosts;
            model.NewIncomeBoosts = newIncomeBoosts;

            // All three deltas are new minus old. For example, an old manual income of 5 and a new
            // one of 8 give 3, and a new one of 4 gives -1.
            BigDouble revenueDelta = newManualIncome - oldManualIncome;
            BigDouble customerDelta = newCustomerIncome - oldCustomerIncome;
            BigDouble outputIncomeDelta = newOutputIncome - oldOutputIncome;
            model.OldRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(oldManualIncome);
            model.NewRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(newManualIncome);
            // The nested conditional shows "-" when the desk has no parts; otherwise it uses the
            // quote's old class or, without a quote, the local classifier.
            model.OldClassText = model.TargetHasAnyParts
                ? quote != null ? quote.OldClass : PcQualityClassifier.GetClass(oldQualityScore)
                : "-";
            model.NewClassText = quote != null ? quote.NewClass : PcQualityClassifier.GetClass(newQualityScore);
            model.OldRevenue = oldManualIncome;
            model.NewRevenue = newManualIncome;
            model.RevenueDelta = revenueDelta;
            model.OldOutputIncome = oldOutputIncome;
            model.NewOutputIncome = newOutputIncome;
            model.OutputIncomeDelta = outputIncomeDelta;
            model.OldOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(oldOutputIncome);
            model.NewOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutputIncome);
            model.OutputIncomeDeltaText = PCStoreImpactAnalyzer.FormatPcOutputDelta(outputIncomeDelta);
            model.RevenueDeltaText = PCStoreImpactAnalyzer.FormatManualDelta(revenueDelta);
            model.ManualImpactText = PCStoreImpactAnalyzer.FormatManualImpact(revenueDelta);
            model.CustomerImpactText = PCStoreImpactAnalyzer.FormatCustomerImpact(customerDelta);
            model.OutputOverallQualityText = Loc.Format(
                "pcstore.preview.class_quality_bracketed",
                model.NewClassText,
                model.NewOverallQualityText);
            // The sign comes from the integer quality scores. Old 40 and new 55 gives 1, equal
            // scores give 0, and a drop gives -1.
            model.OutputClassDeltaSign = GetDoubleDeltaSign(newQualityScore - oldQualityScore);
            model.OutputRevenueText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutputIncome);
            model.OutputIncomeDeltaSign = GetBigDoubleDeltaSign(outputIncomeDelta);

            // Without a quote, price is recomputed from the selected parts and final cost equals
            // price, as on the untargeted path.
            BigDouble price = quote != null
                ? quote.Price
                : CalculateSelectedPrice(context, selectedParts);
            BigDouble finalCost = quote != null
                ? quote.FinalCost
                : price;
            model.Price = price;
            model.FinalCost = finalCost;
            model.PriceText = BigDoubleFormatter.FormatMoneyCost(model.Price);
            model.FinalCostText = BigDoubleFormatter.FormatMoneyCost(model.FinalCost);
            // Cost needs both a target and a selection. The replace preview additionally needs
            // parts already installed on the target.
            model.ShouldShowCost = model.HasTarget && model.HasAnySelectedPart;
            model.ShouldShowBuildOutput = model.HasAnySelectedPart;
            model.ShouldShowReplacePreview = model.HasTarget && model.TargetHasAnyParts && model.HasAnySelectedPart;
            // Buying needs a quote that reports CanInstall. Since no quote is made for an empty
            // selection, an empty draft can never be bought.
            model.CanBuy = quote != null && quote.CanInstall;
            // Only the InsufficientFunds reason flags the cost as unaffordable. A null quote or
            // any other failure leaves it false.
            model.IsFinalCostUnaffordable = quote != null
                && quote.FailureReason == BuildPcFailureReason.InsufficientFunds;
            // Blocked text is cleared only when buying is allowed, so every non-buyable state
            // carries a reason string.
            model.BlockedReasonText = model.CanBuy ? null : GetBlockedText(model, quote);
            model.SetImpactTags(PCStoreImpactAnalyzer.AnalyzeBuildQuote(
                quote,
                context != null ? context.Research : null,
                false));
            return model;
        }

        /// <summary>
        /// Seeds the defaults shared by every path. A null draft yields zero selected parts, the
        /// rule-defined required count and an incomplete build. HasAnySelectedPart is derived from
        /// SelectedCount, not from the parts list.
        /// </summary>
        private static BuildPreviewModel CreateBaseModel(
            BuildDraft draft,
            IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            BuildPreviewModel model = new BuildPreviewModel
            {
                SelectedCount = draft != null ? draft.SelectedCount : 0,
                RequiredCount = draft != null ? draft.RequiredCount : PcComponentRules.RequiredComponentCount,
                IsBuildComplete = draft != null && draft.IsComplete,
                Price = BigDouble.Zero,
                CanBuy = false
            };
            model.HasAnySelectedPart = model.SelectedCount > 0;
            model.FinalCost = BigDouble.Zero;
            model.PriceText = BigDoubleFormatter.FormatMoneyCost(BigDouble.Zero);
            model.FinalCostText = BigDoubleFormatter.FormatMoneyCost(BigDouble.Zero);
            // Rows are built without a quote here, so no part is marked as skipped until Build
            // replaces them.
            model.SetSelectedParts(CreatePartRows(draft, null));
            return model;
        }

        /// <summary>
        /// Emits one row per required component type in GetRequiredTypes order, including types the
        /// draft has not filled. Those rows show "-" for name and quality and a normalized quality
        /// of 0.
        /// </summary>
        private static IReadOnlyList<BuildPartPreviewModel> CreatePartRows(BuildDraft draft, BuildPcQuote quote)
        {
            List<BuildPartPreviewModel> rows = new List<BuildPartPreviewModel>();
            IReadOnlyList<PcComponentType> componentTypes = BuildDraft.GetRequiredTypes();
            for (int index = 0; index < componentTypes.Count; index++)
            {
                PcComponentType componentType = componentTypes[index];
                PcComponentDefinition component = draft != null ? draft.GetPart(componentType) : null;
                PcComponentInstallFailureReason skipReason = GetSkipReason(quote, componentType);
                rows.Add(new BuildPartPreviewModel
                {
                    ComponentType = componentType,
                    CategoryText = GetPartDisplayName(componentType),
                    ComponentNameText = component != null ? component.DisplayName : "-",
                    Quality01 = NormalizeQuality(component != null ? component.QualityScore : 0d),
                    QualityText = component != null
                        ? FormatQuality(component.QualityScore)
                        : "-",
                    TraitText = ComponentTraitUiFormatter.FormatComponent(component),
                    WasSkipped = skipReason != PcComponentInstallFailureReason.None,
                    SkipReason = skipReason
                });
            }

            return rows;
        }

        /// <summary>
        /// Scans linearly and returns the failure reason of the first skipped entry whose component
        /// has the given type. Entries with null components are ignored, and None means no skip was
        /// reported.
        /// </summary>
        private static PcComponentInstallFailureReason GetSkipReason(BuildPcQuote quote, PcComponentType componentType)
        {
            if (quote == null || quote.SkippedParts == null)
            {
                return PcComponentInstallFailureReason.None;
            }

            for (int index = 0; index < quote.SkippedParts.Count; index++)
            {
                BuildPartSkip skip = quote.SkippedParts[index];
                if (skip != null
                    && skip.Component != null
                    && skip.Component.ComponentType == componentType)
                {
                    return skip.FailureReason;
                }
            }

            return PcComponentInstallFailureReason.None;
        }

        /// <summary>
        /// A list holding only null entries counts as having no parts, the same as a null list.
        /// </summary>
        private static bool HasAnyParts(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
            {
                return false;
            }

            for (int index = 0; index < components.Count; index++)
            {
                if (components[index] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums the non-null parts. With a context it uses the context's purchase price for each
        /// component; without one it uses the component's BasePrice. A null or empty list costs
        /// zero.
        /// </summary>
        private static BigDouble CalculateSelectedPrice(
            InternetCafeGameContext context,
            IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            BigDouble price = BigDouble.Zero;
            if (selectedParts == null)
            {
                return price;
            }

            for (int index = 0; index < selectedParts.Count; index++)
            {
                PcComponentDefinition component = selectedParts[index];
                if (component != null)
                {
                    price += context != null
                        ? context.GetComponentPurchasePrice(component)
                        : component.BasePrice;
                }
            }

            return price;
        }

        /// <summary>
        /// The baseline starter parts come from the configured starter build when one exists,
        /// otherwise from the runtime defaults. Without a BalanceConfig, starter revenue falls back
        /// to 1 and the gain multiplier to a fixed constant.
        /// </summary>
        private static PcRevenueCalculation CalculatePreviewRevenue(
            InternetCafeGameContext context,
            IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            IReadOnlyList<PcComponentDefinition> baseStarterParts = context != null
                && context.Pcs != null
                && context.Pcs.HasStarterPcBuildConfigured
                    ? context.Pcs.GetStarterPcComponents()
                    : RuntimeDefaultPcData.CreateStarterComponents();
            BigDouble starterRevenue = context != null && context.BalanceConfig != null
                ? context.BalanceConfig.StarterRevenue
                : new BigDouble(1d);
            float pcRevenueGainMultiplier = context != null && context.BalanceConfig != null
                ? context.BalanceConfig.PcRevenueGainMultiplier
                : 1.125f;
            // A new calculator is built for each call, so no state carries over between previews.
            return new PcRevenueCalculator(
                baseStarterParts,
                context != null ? context.BalanceConfig : null).Calculate(
                    selectedParts,
                    starterRevenue,
                    pcRevenueGainMultiplier);
        }

        /// <summary>
        /// A complete calculation uses its stored PcMinuteRevenue. An incomplete one is projected
        /// from its weighted score. Either value is then converted to output income by the
        /// analyzer.
        /// </summary>
        private static BigDouble GetBuildOutputIncome(
            InternetCafeGameContext context,
            PcRevenueCalculation calculation)
        {
            BigDouble pcRevenue = calculation.IsComplete
                ? calculation.PcMinuteRevenue
                : CalculateProjectedPcMinuteRevenue(context, calculation.WeightedScore);
            return PCStoreImpactAnalyzer.GetPcOutputIncomeForPcRevenue(context, pcRevenue);
        }

        /// <summary>
        /// Uses the same baseline, starter revenue and multiplier fallbacks as
        /// CalculatePreviewRevenue. Changing one without the other would make projected and
        /// calculated figures disagree.
        /// </summary>
        private static BigDouble CalculateProjectedPcMinuteRevenue(
            InternetCafeGameContext context,
            double weightedScore)
        {
            // A score that is zero, negative, NaN or infinite projects zero revenue without
            // building a calculator.
            if (weightedScore <= 0d
                || double.IsNaN(weightedScore)
                || double.IsInfinity(weightedScore))
            {
                return BigDouble.Zero;
            }

            IReadOnlyList<PcComponentDefinition> baseStarterParts = context != null
                && context.Pcs != null
                && context.Pcs.HasStarterPcBuildConfigured
                    ? context.Pcs.GetStarterPcComponents()
                    : RuntimeDefaultPcData.CreateStarterComponents();
            BigDouble starterRevenue = context != null && context.BalanceConfig != null
                ? context.BalanceConfig.StarterRevenue
                : new BigDouble(1d);
            float pcRevenueGainMultiplier = context != null && context.BalanceConfig != null
                ? context.BalanceConfig.PcRevenueGainMultiplier
                : 1.125f;
            return new PcRevenueCalculator(
                baseStarterParts,
                context != null ? context.BalanceConfig : null).CalculateProjectedRevenue(
                    weightedScore,
                    starterRevenue,
                    pcRevenueGainMultiplier);
        }

        /// <summary>
        /// Maps quality to a 0-based fraction by dividing by 100. For example, 75 gives 0.75 and
        /// -10 is clamped to 0. There is no upper cap, so 120 gives 1.2, and non-finite input gives
        /// 0.
        /// </summary>
        private static float NormalizeQuality(double quality)
        {
            if (double.IsNaN(quality) || double.IsInfinity(quality))
            {
                return 0f;
            }

            return Mathf.Max(0f, (float)(quality / 100d));
        }

        /// <summary>
        /// Non-finite values show "-". Finite values keep at most two decimals with trailing zeros
        /// dropped, so 72.50 shows as "72.5" and 72 as "72", through the regional number formatter.
        /// </summary>
        private static string FormatQuality(double quality)
        {
            if (double.IsNaN(quality) || double.IsInfinity(quality))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(quality, "0.##", null);
        }

        /// <summary>
        /// Uses the same non-finite guard and two-decimal pattern as FormatQuality, applied to raw
        /// weighted scores.
        /// </summary>
        private static string FormatScore(double score)
        {
            if (double.IsNaN(score) || double.IsInfinity(score))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(score, "0.##", null);
        }

        /// <summary>
        /// Returns 1, -1 or 0. A NaN delta fails both comparisons and therefore yields 0.
        /// </summary>
        private static int GetDoubleDeltaSign(double delta)
        {
            if (delta > 0d)
            {
                return 1;
            }

            if (delta < 0d)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Same three-way sign as GetDoubleDeltaSign, using BigDouble comparisons against zero.
        /// </summary>
        private static int GetBigDoubleDeltaSign(BigDouble delta)
        {
            if (delta > BigDouble.Zero)
            {
                return 1;
            }

            if (delta < BigDouble.Zero)
            {
                return -1;
            }

            return 0;
        }

        private static float GetBuildRevenueMultiplier(InternetCafeGameContext context)
        {
            float multiplier = context != null
                && context.Research != null
                && context.Research.Modifiers != null
                    ? context.Research.Modifiers.BuildQualityMultiplier
                    : 1f;

            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f)
            {
                return 0f;
            }

            return Mathf.Abs(multiplier - 1f) <= 0.0001f
                ? 1f
                : multiplier;
        }

        private static PcRevenueCalculation ApplyBuildRevenueMultiplier(
            PcRevenueCalculation calculation,
            float multiplier)
        {
            if (!calculation.IsComplete || Mathf.Abs(multiplier - 1f) <= 0.0001f)
            {
                return calculation;
            }

            if (multiplier <= 0f)
            {
                return new PcRevenueCalculation(true, 0d, BigDouble.Zero);
            }

            double weightedScore = calculation.WeightedScore * multiplier;
            if (weightedScore < 0d
                || double.IsNaN(weightedScore)
                || double.IsInfinity(weightedScore))
            {
                weightedScore = 0d;
            }

            BigDouble pcMinuteRevenue = calculation.PcMinuteRevenue > BigDouble.Zero
                ? calculation.PcMinuteRevenue * (double)multiplier
                : BigDouble.Zero;
            return new PcRevenueCalculation(
                true,
                weightedScore,
                BigDouble.Max(BigDouble.Zero, pcMinuteRevenue));
        }

        /// <summary>
        /// Five component types map to explicit store labels. Any other type falls back to the
        /// shared category display name.
        /// </summary>
        private static string GetPartDisplayName(PcComponentType componentType)
        {
            switch (componentType)
            {
                case PcComponentType.SystemBoard:
                    return Loc.Get("pcstore.part.board");
                case PcComponentType.DiskDrive:
                    return Loc.Get("pcstore.part.disk_drive");
                case PcComponentType.DisplayAdapter:
                    return Loc.Get("pcstore.part.display");
                case PcComponentType.AudioDevice:
                    return Loc.Get("pcstore.part.audio");
                case PcComponentType.ComputerCase:
                    return Loc.Get("pcstore.part.case");
                default:
                    return PcComponentCategoryGrouping.GetCategoryDisplayName(componentType);
            }
        }

        /// <summary>
        /// Checks run in the order the player must act in: parts first, then target, then the
        /// quote's own failure. A null model is treated as having no selected parts.
        /// </summary>
        private static string GetBlockedText(BuildPreviewModel model, BuildPcQuote quote)
        {
            if (model == null || !model.HasAnySelectedPart)
            {
                return Loc.Get("pcstore.message.select_build_parts");
            }

            if (!model.HasTarget)
            {
                return Loc.Get("pcstore.message.select_target_pc");
            }

            return GetQuoteBlockedText(quote);
        }

        /// <summary>
        /// A null quote gives a generic unavailable message. The three missing or incomplete part
        /// reasons share one prompt to finish the draft.
        /// </summary>
        private static string GetQuoteBlockedText(BuildPcQuote quote)
        {
            if (quote == null)
            {
                return Loc.Get("pcstore.message.build_install_preview_unavailable");
            }

            switch (quote.FailureReason)
            {
                case BuildPcFailureReason.InsufficientFunds:
                    return Loc.Get("pcstore.message.not_enough_money");
                case BuildPcFailureReason.SlotLockedByNetworkCapacity:
                    return Loc.Get("pcstore.message.target_slot_locked_network_capacity");
                case BuildPcFailureReason.InvalidSlot:
                    return Loc.Get("pcstore.message.target_slot_invalid");
                case BuildPcFailureReason.MissingParts:
                case BuildPcFailureReason.IncompleteParts:
                case BuildPcFailureReason.MissingRequiredPart:
                    return Loc.Get("pcstore.message.complete_build_draft");
                case BuildPcFailureReason.DuplicatePartCategory:
                    return Loc.Get("pcstore.message.build_duplicate_categories");
                case BuildPcFailureReason.InvalidPartCategory:
                    return Loc.Get("pcstore.message.build_invalid_category");
                // For this reason and the next two, as well as unknown reasons, a non-blank quote
                // message is preferred over the stock text. The other listed reasons always use
                // their fixed key.
                case BuildPcFailureReason.ComponentLockedByResearch:
                    return string.IsNullOrWhiteSpace(quote.Message)
                        ? Loc.Get("pcstore.message.build_research_locked_parts")
                        : quote.Message;
                case BuildPcFailureReason.IdenticalPcAlreadyInstalled:
                    return string.IsNullOrWhiteSpace(quote.Message)
                        ? Loc.Get("pcstore.message.build_matches_target")
                        : quote.Message;
                case BuildPcFailureReason.BuildNotAnUpgrade:
                    return string.IsNullOrWhiteSpace(quote.Message)
                        ? Loc.Get("pcstore.message.build_not_upgrade")
                        : quote.Message;
                case BuildPcFailureReason.NoApplicableParts:
                    return Loc.Get("pcstore.message.build_no_applicable_parts");
                default:
                    return string.IsNullOrWhiteSpace(quote.Message)
                        ? Loc.Get("pcstore.message.build_install_unavailable")
                        : quote.Message;
            }
        }

    }

    /// <summary>
    /// A mutable container filled by BuildPreviewBuilder. Most display strings default to "-", so
    /// fields left unset on the early-return paths still render a placeholder.
    /// </summary>
    public sealed class BuildPreviewModel
    {
        /// <summary>
        /// These three lists are created once and exposed only as read-only views. Their Set
        /// methods clear them and copy entries in, so later changes to a caller's list do not reach
        /// the model.
        /// </summary>
        private readonly List<BuildPartPreviewModel> selectedParts = new List<BuildPartPreviewModel>();
        private readonly List<SelectedPcPartSnapshot> includedParts = new List<SelectedPcPartSnapshot>();
        private readonly List<PCStoreImpactTagModel> impactTags = new List<PCStoreImpactTagModel>();

        public int SelectedCount { get; set; }

        /// <summary>
        /// Defaults to the rule-defined count; CreateBaseModel overwrites it from the draft when
        /// one exists.
        /// </summary>
        public int RequiredCount { get; set; } = PcComponentRules.RequiredComponentCount;

        public bool HasAnySelectedPart { get; set; }

        public bool IsBuildComplete { get; set; }

        public IReadOnlyList<BuildPartPreviewModel> SelectedParts
        {
            get { return selectedParts; }
        }

        public IReadOnlyList<SelectedPcPartSnapshot> IncludedParts
        {
            get { return includedParts; }
        }

        public bool HasTarget { get; set; }

        /// <summary>
        /// -1 marks that no slot has been resolved, matching the value Build writes when the lookup
        /// fails.
        /// </summary>
        public int TargetSlotIndex { get; set; } = -1;

        public string TargetDisplayName { get; set; } = "-";

        public bool TargetHasPc { get; set; }

        public bool TargetHasAnyParts { get; set; }

        public bool TargetIsComplete { get; set; }

        public Sprite TargetIcon { get; set; }

        public string OldOverallQualityText { get; set; } = "-";

        public string NewOverallQualityText { get; set; } = "-";

        public float OldOverallQuality { get; set; }

        public float NewOverallQuality { get; set; }

        public string OldPcScoreText { get; set; } = "-";

        public string NewPcScoreText { get; set; } = "-";

        public string OldRevenueText { get; set; } = "-";

        public string NewRevenueText { get; set; } = "-";

        public string RevenueDeltaText { get; set; } = "-";

        /// <summary>
        /// The two impact texts default to empty rather than "-", unlike the other display strings.
        /// </summary>
        public string ManualImpactText { get; set; } = string.Empty;

        public string CustomerImpactText { get; set; } = string.Empty;

        public BigDouble OldRevenue { get; set; }

        public BigDouble NewRevenue { get; set; }

        public BigDouble RevenueDelta { get; set; }

        public BigDouble OldOutputIncome { get; set; }

        public BigDouble NewOutputIncome { get; set; }

        public BigDouble OutputIncomeDelta { get; set; }

        public PcIncomeBoostBreakdown OldIncomeBoosts { get; set; }

        public PcIncomeBoostBreakdown NewIncomeBoosts { get; set; }

        public string OldClassText { get; set; } = "-";

        public string NewClassText { get; set; } = "-";

        public string OutputOverallQualityText { get; set; } = "-";

        /// <summary>
        /// Holds -1, 0 or 1 for a lower, equal or higher quality score than the installed PC.
        /// </summary>
        public int OutputClassDeltaSign { get; set; }

        public string OldOutputIncomeText { get; set; } = "-";

        public string NewOutputIncomeText { get; set; } = "-";

        public string OutputIncomeDeltaText { get; set; } = "-";

        public string OutputRevenueText { get; set; } = "-";

        /// <summary>
        /// Holds -1, 0 or 1 from the sign of OutputIncomeDelta.
        /// </summary>
        public int OutputIncomeDeltaSign { get; set; }

        public BigDouble Price { get; set; }

        public string PriceText { get; set; } = "-";

        public BigDouble FinalCost { get; set; }

        public string FinalCostText { get; set; } = "-";

        public bool ShouldShowCost { get; set; }

        public bool ShouldShowBuildOutput { get; set; }

        public bool ShouldShowReplacePreview { get; set; }

        public bool CanBuy { get; set; }

        public bool IsFinalCostUnaffordable { get; set; }

        /// <summary>
        /// Null when CanBuy is true; otherwise Build fills it with the reason buying is
        /// unavailable.
        /// </summary>
        public string BlockedReasonText { get; set; }

        public IReadOnlyList<PCStoreImpactTagModel> ImpactTags
        {
            get { return impactTags; }
        }

        /// <summary>
        /// Clears first, so a null argument leaves the list empty. Null entries are copied as they
        /// are, unlike in SetImpactTags.
        /// </summary>
        public void SetSelectedParts(IReadOnlyList<BuildPartPreviewModel> parts)
        {
            selectedParts.Clear();
            if (parts == null)
            {
                return;
            }

            for (int index = 0; index < parts.Count; index++)
            {
                selectedParts.Add(parts[index]);
            }
        }

        /// <summary>
        /// Same replace-and-copy rule as SetSelectedParts: a null argument empties the list and
        /// entries are copied without filtering.
        /// </summary>
        public void SetIncludedParts(IReadOnlyList<SelectedPcPartSnapshot> parts)
        {
            includedParts.Clear();
            if (parts == null)
            {
                return;
            }

            for (int index = 0; index < parts.Count; index++)
            {
                includedParts.Add(parts[index]);
            }
        }

        /// <summary>
        /// Clears first and, unlike the other two setters, drops null tags so consumers never see a
        /// null entry.
        /// </summary>
        public void SetImpactTags(IReadOnlyList<PCStoreImpactTagModel> tags)
        {
            impactTags.Clear();
            if (tags == null)
            {
                return;
            }

            for (int index = 0; index < tags.Count; index++)
            {
                if (tags[index] != null)
                {
                    impactTags.Add(tags[index]);
                }
            }
        }

    }
}
