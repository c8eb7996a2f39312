/*
 * Builds the read-only model that previews buying a ready-made PC offer and installing it at a
 * chosen desk. Build returns an empty model when no offer is picked and the offer-only NoTarget
 * model when no desk is picked. Otherwise it starts from NoTarget's figures for the offer and
 * overwrites them with the desk's current PC, an install quote from the game context and income
 * figures from PCStoreImpactAnalyzer. The quote decides price, final cost, whether the purchase is
 * allowed and which blocked message shows. The model class holds these values, with most display
 * text defaulting to a dash, and its static helpers format quality and score.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Build produces the full desk comparison; the public CreatePartSnapshots overload lists offer
    /// parts without comparing them to anything installed.
    /// </summary>
    public static class ReadyPCInstallPreviewBuilder
    {
        // Build-only module: do not add Unity GameObject/UI references.
        public static ReadyPCInstallPreviewModel Build(
            InternetCafeGameContext context,
            ReadyPcOffer offer,
            int? targetSlotIndex)
        {
            // Order matters: an unselected offer gives a blank model, a selected offer without a
            // desk gives the offer-only model, and only both together reach the desk lookup.
            if (offer == null)
            {
                return ReadyPCInstallPreviewModel.NoSelection();
            }

            if (targetSlotIndex == null)
            {
                return ReadyPCInstallPreviewModel.NoTarget(offer, context);
            }

            // Starting from NoTarget fills every new-PC field from the offer, including
            // NewOverallQuality, NewOverallQualityText, NewClassText and OutputOverallQualityText,
            // which the rest of Build does not overwrite; NoTarget also leaves CanBuyAndInstall
            // false.
            ReadyPCInstallPreviewModel preview = ReadyPCInstallPreviewModel.NoTarget(offer, context);
            preview.HasTarget = true;
            preview.TargetSlotIndex = targetSlotIndex.Value;
            // Set from the requested index first so the desk name shows even when the slot lookup
            // below fails.
            preview.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(targetSlotIndex.Value);

            PcSlotRuntime slot;
            // If the context, its PC collection or the slot is missing, the model keeps HasTarget
            // true and the offer-only figures, but carries a blocked message and stays
            // unpurchasable.
            if (context == null ||
                context.Pcs == null ||
                !context.Pcs.TryGetSlot(targetSlotIndex.Value, out slot) ||
                slot == null)
            {
                preview.BlockedReasonText = Loc.Get("pcstore.message.target_preview_unavailable");
                return preview;
            }

            // Replaced with the slot's own index once the slot is found.
            preview.TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slot.SlotIndex);
            PcRuntime currentPc = slot.Pc;
            IReadOnlyList<PcComponentDefinition> oldComponents = currentPc != null
                ? currentPc.Components
                : null;
            // An empty desk and a desk whose component list holds only nulls both count as having
            // no parts.
            bool targetHasAnyParts = HasAnyParts(oldComponents);
            preview.TargetHasPc = currentPc != null;
            preview.TargetIsComplete = currentPc != null && currentPc.IsComplete;
            preview.TargetHasAnyParts = targetHasAnyParts;

            // The quote drives everything below; when it is null, the revenue calculations, price
            // and final cost are taken directly from the installed PC and the offer.
            ReadyPcInstallQuote quote = context.GetReadyPcOfferInstallQuote(
                targetSlotIndex.Value,
                offer);

            // Without a quote the current calculation is rebuilt from the installed PC, or is
            // incomplete with zero score and zero revenue when the desk is empty.
            PcRevenueCalculation oldRevenueCalc = quote != null
                ? quote.CurrentRevenueCalculation
                : new PcRevenueCalculation(
                    currentPc != null && currentPc.IsComplete,
                    currentPc != null ? currentPc.WeightedScore : 0,
                    currentPc != null ? currentPc.PcMinuteRevenue : BigDouble.Zero);
            // Without a quote the new side is treated as incomplete with zero score and revenue,
            // so the new score and income show their zero forms.
            PcRevenueCalculation newRevenueCalc = quote != null
                ? quote.PreviewRevenueCalculation
                : new PcRevenueCalculation(false, 0, BigDouble.Zero);

            // Part comparison receives an empty list when the desk has no PC.
            IReadOnlyList<PcComponentDefinition> oldComponentsList = oldComponents ?? new List<PcComponentDefinition>();
            // Snapshots compare the offer's parts with the installed ones and use the new
            // calculation's output income; no per-part income deltas are passed.
            preview.SetNewIncludedParts(
                CreatePartSnapshots(
                    offer.Components,
                    oldComponentsList,
                    null,
                    PCStoreImpactAnalyzer.GetPcOutputIncome(context, newRevenueCalc),
                    context != null ? context.BalanceConfig : null));

            // Quality is derived from the current calculation's weighted score; with no PC the
            // quality and score texts show a dash while the normalized value is still computed.
            int oldOverall = PcQualityClassifier.NormalizeOverallQuality(oldRevenueCalc.WeightedScore);
            preview.OldOverallQuality = PcOverallVisualLevelClassifier.NormalizeProgress(oldOverall);
            preview.OldOverallQualityText = currentPc != null
                ? ReadyPCInstallPreviewModel.FormatQuality(oldOverall)
                : "-";
            preview.OldPcScoreText = currentPc != null
                ? ReadyPCInstallPreviewModel.FormatScore(oldRevenueCalc.WeightedScore)
                : "-";

            // Only a complete installed PC earns old income: new manual income 25 against an
            // incomplete old PC gives a delta of 25, while against a complete one earning 10 it
            // gives 15.
            bool hasOldPc = currentPc != null && currentPc.IsComplete;
            BigDouble oldRevenue = hasOldPc
                ? PCStoreImpactAnalyzer.GetManualIncome(context, oldRevenueCalc)
                : BigDouble.Zero;
            BigDouble newRevenue = PCStoreImpactAnalyzer.GetManualIncome(context, newRevenueCalc);
            BigDouble revenueDelta = newRevenue - oldRevenue;
            // The old boosted output starts from a zero base when the PC is not complete, matching
            // the manual income rule above; both breakdowns are kept on the model.
            PcIncomeBoostBreakdown oldBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                slot.SlotIndex,
                oldRevenueCalc,
                hasOldPc
                    ? PCStoreImpactAnalyzer.GetPcOutputIncome(context, oldRevenueCalc)
                    : BigDouble.Zero);
            PcIncomeBoostBreakdown newBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                slot.SlotIndex,
                newRevenueCalc,
                PCStoreImpactAnalyzer.GetPcOutputIncome(context, newRevenueCalc));
            BigDouble oldOutput = oldBoosts.BoostedIncome;
            BigDouble newOutput = newBoosts.BoostedIncome;
            preview.OldIncomeBoosts = oldBoosts;
            preview.NewIncomeBoosts = newBoosts;
            // Positive when the offer out-earns the installed PC after boosts, negative when it
            // would lower output.
            BigDouble outputDelta = newOutput - oldOutput;

            preview.OldRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(oldRevenue);
            preview.OldClassText = currentPc != null
                ? PcQualityClassifier.GetClass(oldOverall)
                : "-";
            preview.NewPcScoreText = ReadyPCInstallPreviewModel.FormatScore(newRevenueCalc.WeightedScore);
            preview.NewRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(newRevenue);
            preview.OldRevenue = oldRevenue;
            preview.NewRevenue = newRevenue;
            preview.RevenueDelta = revenueDelta;
            preview.OldOutputIncome = oldOutput;
            preview.NewOutputIncome = newOutput;
            preview.OutputIncomeDelta = outputDelta;
            preview.OldOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(oldOutput);
            preview.NewOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutput);
            preview.OutputIncomeDeltaText = PCStoreImpactAnalyzer.FormatPcOutputDelta(outputDelta);
            // Replaces NoTarget's unboosted output text with the new boosted output.
            preview.OutputRevenueText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutput);
            preview.RevenueDeltaText = PCStoreImpactAnalyzer.FormatManualDelta(revenueDelta);
            preview.ManualImpactText = PCStoreImpactAnalyzer.FormatManualImpact(revenueDelta);

            // The quote's prices win when present; without one both price and final cost are the
            // offer's list price.
            BigDouble price = quote != null ? quote.OfferPrice : offer.Price;
            BigDouble finalCost = quote != null ? quote.FinalCost : offer.Price;
            preview.Price = price;
            preview.FinalCost = finalCost;
            preview.PriceText = BigDoubleFormatter.FormatMoneyCost(price);
            preview.FinalCostText = BigDoubleFormatter.FormatMoneyCost(finalCost);
            // Purchase requires a quote that allows installing; the unaffordable flag is raised
            // only for the insufficient-funds reason, so other blocks do not mark the cost as
            // unaffordable.
            preview.CanBuyAndInstall = quote != null && quote.CanInstall;
            preview.IsFinalCostUnaffordable = quote != null
                && quote.FailureReason == ReadyPcInstallFailureReason.InsufficientFunds;
            // A blocked message is attached whenever purchase is not allowed and cleared
            // otherwise.
            preview.BlockedReasonText = preview.CanBuyAndInstall ? null : GetQuoteBlockedText(quote);

            return preview;
        }

        /// <summary>
        /// Lists an offer's parts on their own, with no installed parts, income deltas or income
        /// values to compare against.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> CreatePartSnapshots(
            IReadOnlyList<PcComponentDefinition> components)
        {
            return PCStorePartSnapshotFactory.Create(components, null, null);
        }

        /// <summary>
        /// Adds old parts and the output income to the snapshots and labels contributions as money
        /// per second under the localized income heading; the same component list is also passed in
        /// the factory's later component argument.
        /// </summary>
        private static IReadOnlyList<SelectedPcPartSnapshot> CreatePartSnapshots(
            IReadOnlyList<PcComponentDefinition> components,
            IReadOnlyList<PcComponentDefinition> oldComponents,
            IReadOnlyDictionary<PcComponentType, PCStorePartIncomeDelta> incomeDeltas,
            BigDouble outputRevenue,
            BalanceConfig balanceConfig)
        {
            return PCStorePartSnapshotFactory.Create(
                components,
                oldComponents,
                incomeDeltas,
                outputRevenue,
                balanceConfig,
                components,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.income"));
        }

        /// <summary>
        /// True at the first non-null entry, as in a list of a null and one part; false for a null
        /// list, an empty list or one holding only nulls.
        /// </summary>
        private static bool HasAnyParts(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a quote's failure reason to display text; a null quote gets a generic unavailable
        /// message.
        /// </summary>
        private static string GetQuoteBlockedText(ReadyPcInstallQuote quote)
        {
            if (quote == null)
            {
                return Loc.Get("pcstore.message.ready_pc_install_preview_unavailable");
            }

            // Funds, network, slot and offer reasons use fixed localized text; the research-lock,
            // already-installed, not-an-upgrade and unlisted reasons prefer the quote's own
            // message when it is not blank.
            switch (quote.FailureReason)
            {
                case ReadyPcInstallFailureReason.InsufficientFunds:
                    return Loc.Get("pcstore.message.not_enough_money");
                case ReadyPcInstallFailureReason.SlotLockedByNetworkCapacity:
                    return Loc.Get("pcstore.message.target_slot_locked_network_capacity");
                case ReadyPcInstallFailureReason.InvalidSlot:
                    return Loc.Get("pcstore.message.target_slot_invalid");
                case ReadyPcInstallFailureReason.MissingOffer:
                    return Loc.Get("pcstore.message.select_ready_pc");
                // Both offer-shape failures share one message.
                case ReadyPcInstallFailureReason.IncompleteOffer:
                case ReadyPcInstallFailureReason.InvalidOfferComponents:
                    return Loc.Get("pcstore.message.ready_pc_offer_incomplete");
                case ReadyPcInstallFailureReason.ComponentLockedByResearch:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.ready_pc_research_locked_parts");
                case ReadyPcInstallFailureReason.IdenticalPcAlreadyInstalled:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.ready_pc_already_installed");
                case ReadyPcInstallFailureReason.ReadyPcNotAnUpgrade:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.ready_pc_not_upgrade");
                default:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.install_unavailable");
            }
        }
    }

    /// <summary>
    /// Display model whose text fields default to a dash, apart from an empty manual impact text,
    /// with TargetSlotIndex at -1, so a freshly created model already reads as no selection.
    /// </summary>
    public sealed class ReadyPCInstallPreviewModel
    {
        public ReadyPcOffer SelectedOffer { get; set; }
        public bool HasSelectedOffer => SelectedOffer != null;

        public int TargetSlotIndex { get; set; } = -1;
        public bool HasTarget { get; set; }
        public string TargetDisplayName { get; set; } = "-";
        public UnityEngine.Sprite TargetIcon { get; set; }
        public bool TargetHasPc { get; set; }
        public bool TargetHasAnyParts { get; set; }
        public bool TargetIsComplete { get; set; }

        /// <summary>
        /// The model owns this list; callers see it read-only and change its contents only through
        /// SetNewIncludedParts.
        /// </summary>
        private readonly List<SelectedPcPartSnapshot> newIncludedParts = new List<SelectedPcPartSnapshot>();
        public IReadOnlyList<SelectedPcPartSnapshot> NewIncludedParts => newIncludedParts;

        public float OldOverallQuality { get; set; }
        public float NewOverallQuality { get; set; }

        public string OldOverallQualityText { get; set; } = "-";
        public string NewOverallQualityText { get; set; } = "-";
        public string OldPcScoreText { get; set; } = "-";
        public string NewPcScoreText { get; set; } = "-";
        public string OldRevenueText { get; set; } = "-";
        public string NewRevenueText { get; set; } = "-";
        public string RevenueDeltaText { get; set; } = "-";
        public string ManualImpactText { get; set; } = string.Empty;
        public string OldClassText { get; set; } = "-";
        public string NewClassText { get; set; } = "-";
        public string OutputOverallQualityText { get; set; } = "-";
        public string OldOutputIncomeText { get; set; } = "-";
        public string NewOutputIncomeText { get; set; } = "-";
        public string OutputIncomeDeltaText { get; set; } = "-";
        public string OutputRevenueText { get; set; } = "-";
        public PcIncomeBoostBreakdown OldIncomeBoosts { get; set; }
        public PcIncomeBoostBreakdown NewIncomeBoosts { get; set; }
        public BigDouble OldRevenue { get; set; }
        public BigDouble NewRevenue { get; set; }
        public BigDouble RevenueDelta { get; set; }
        public BigDouble OldOutputIncome { get; set; }
        public BigDouble NewOutputIncome { get; set; }
        public BigDouble OutputIncomeDelta { get; set; }

        public BigDouble Price { get; set; }
        public BigDouble FinalCost { get; set; }
        public string PriceText { get; set; } = "-";
        public string FinalCostText { get; set; } = "-";

        public bool CanBuyAndInstall { get; set; }
        public bool CanSwitchTarget { get; set; } = true;
        public bool IsFinalCostUnaffordable { get; set; }
        /// <summary>
        /// Null when purchase is allowed; Build fills it whenever the purchase is blocked.
        /// </summary>
        public string BlockedReasonText { get; set; }

        public void SetNewIncludedParts(IReadOnlyList<SelectedPcPartSnapshot> parts)
        {
            SetParts(newIncludedParts, parts);
        }

        public static ReadyPCInstallPreviewModel NoSelection()
        {
            return new ReadyPCInstallPreviewModel();
        }

        public static ReadyPCInstallPreviewModel NoTarget(ReadyPcOffer offer)
        {
            return NoTarget(offer, null);
        }

        /// <summary>
        /// Builds the offer-only preview: the old side is zero, so every delta equals the new
        /// value, and income goes through the analyzer with a context that may be null. The offer
        /// counts as complete only when its per-minute revenue is positive, so an offer earning
        /// zero is previewed as incomplete.
        /// </summary>
        public static ReadyPCInstallPreviewModel NoTarget(
            ReadyPcOffer offer,
            InternetCafeGameContext context)
        {
            PcRevenueCalculation previewCalc = new PcRevenueCalculation(
                offer != null && offer.PcMinuteRevenue > BigDouble.Zero,
                offer != null ? offer.OverallQuality : 0,
                offer != null ? offer.PcMinuteRevenue : BigDouble.Zero);
            BigDouble manualIncome = PCStoreImpactAnalyzer.GetManualIncome(context, previewCalc);
            BigDouble outputIncome = PCStoreImpactAnalyzer.GetPcOutputIncome(context, previewCalc);
            var model = new ReadyPCInstallPreviewModel
            {
                SelectedOffer = offer,
                HasTarget = false,
                TargetHasAnyParts = false
            };
            model.NewOverallQuality = PcOverallVisualLevelClassifier.NormalizeProgress(offer != null ? offer.OverallQuality : 0);
            model.NewOverallQualityText = FormatQuality(offer != null ? offer.OverallQuality : 0);
            model.NewPcScoreText = "-";
            model.OldRevenue = BigDouble.Zero;
            model.NewRevenue = manualIncome;
            model.RevenueDelta = manualIncome;
            model.OldOutputIncome = BigDouble.Zero;
            model.NewOutputIncome = outputIncome;
            model.OutputIncomeDelta = outputIncome;
            model.OldRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(BigDouble.Zero);
            model.NewRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(manualIncome);
            model.RevenueDeltaText = PCStoreImpactAnalyzer.FormatManualDelta(manualIncome);
            model.ManualImpactText = PCStoreImpactAnalyzer.FormatManualImpact(manualIncome);
            model.NewClassText = offer != null ? offer.PcClass : "-";
            model.OutputOverallQualityText = FormatOutputQuality(offer);
            model.OldOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(BigDouble.Zero);
            model.NewOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(outputIncome);
            model.OutputIncomeDeltaText = PCStoreImpactAnalyzer.FormatPcOutputDelta(outputIncome);
            model.OutputRevenueText = PCStoreImpactAnalyzer.FormatPcOutputIncome(outputIncome);
            model.Price = offer != null ? offer.Price : BigDouble.Zero;
            model.FinalCost = offer != null ? offer.Price : BigDouble.Zero;
            model.PriceText = BigDoubleFormatter.FormatMoneyCost(offer != null ? offer.Price : BigDouble.Zero);
            model.FinalCostText = BigDoubleFormatter.FormatMoneyCost(offer != null ? offer.Price : BigDouble.Zero);
            // With no target there is no purchase, whatever the funds.
            model.CanBuyAndInstall = false;
            model.SetNewIncludedParts(PCStorePartSnapshotFactory.Create(
                offer != null ? offer.Components : null,
                outputIncome,
                context != null ? context.BalanceConfig : null,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.income")));
            return model;
        }

        /// <summary>
        /// Maps a quality on a 0 to 100 scale to a fraction: 75 gives 0.75, 150 gives 1.5 since
        /// only the lower end is clamped, -20 gives 0, and NaN or infinity give 0.
        /// </summary>
        public static float NormalizeQuality(double quality)
        {
            if (double.IsNaN(quality) || double.IsInfinity(quality))
            {
                return 0f;
            }

            return UnityEngine.Mathf.Max(0f, (float)(quality / 100.0));
        }

        /// <summary>
        /// Non-finite values show a dash; others use the 0.## pattern, which keeps at most two
        /// decimals and drops trailing zeros.
        /// </summary>
        public static string FormatQuality(double quality)
        {
            if (double.IsNaN(quality) || double.IsInfinity(quality))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(quality, "0.##");
        }

        public static string FormatScore(double score)
        {
            if (double.IsNaN(score) || double.IsInfinity(score))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(score, "0.##");
        }

        /// <summary>
        /// Fills the localized class-and-quality template with the offer's class and its quality
        /// formatted as an integer.
        /// </summary>
        public static string FormatOutputQuality(ReadyPcOffer offer)
        {
            if (offer == null)
            {
                return "-";
            }

            return Loc.Format(
                "pcstore.preview.class_quality",
                offer.PcClass,
                RegionalFormat.FormatInteger(offer.OverallQuality, true));
        }

        /// <summary>
        /// Replaces the target's contents with the given entries; a null source leaves the list
        /// empty, and later changes to the caller's list do not reach the model.
        /// </summary>
        private static void SetParts(List<SelectedPcPartSnapshot> target, IReadOnlyList<SelectedPcPartSnapshot> parts)
        {
            target.Clear();
            if (parts == null)
            {
                return;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                target.Add(parts[i]);
            }
        }
    }
}
