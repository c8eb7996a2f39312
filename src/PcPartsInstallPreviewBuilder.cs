/*
 * Builds the data a PC store preview shows when the player picks a component for a desk slot. The
 * builder asks the game context for an install quote, which gives the current and preview revenue
 * calculations, the price and any failure reason. From these it works out manual, customer and
 * output income for the old and new states. PcIncomeBoostBreakdown records one state's base output
 * income with its defrag and licence multipliers, and two of them, before and after, are compared
 * to split the output change into the PC's own share and the licence share. Build fills a flat
 * PcPartsInstallPreviewModel of numbers, texts and delta signs, then copies in impact tags and
 * part snapshots through its setters; NoTarget is the reduced model used when no usable slot
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// One PC state's base output income with the defrag and licence multipliers applied to it; the
    /// setters are private, so values are set only by Create, and two instances, before and after,
    /// are compared by SplitDelta and FormatTooltip.
    /// </summary>
    public sealed class PcIncomeBoostBreakdown
    {
        /// <summary>
        /// Filled by the licence service in Create; stays empty when base income is not positive or
        /// the context has no licence service.
        /// </summary>
        private readonly List<LicenceBonusContribution> licences = new List<LicenceBonusContribution>();

        public BigDouble BaseIncome { get; private set; }

        public BigDouble BoostedIncome { get; private set; }

        /// <summary>
        /// Both multipliers start at 1, so a breakdown with no boosts leaves income unchanged.
        /// </summary>
        public float DefragBoost { get; private set; } = 1f;

        public float LicenceMultiplier { get; private set; } = 1f;

        public IReadOnlyList<LicenceBonusContribution> Licences
        {
            get { return licences; }
        }

        public float TotalMultiplier
        {
            // Product of both multipliers, e.g. defrag 1.2 and licence 1.5 give 1.8.
            get { return DefragBoost * LicenceMultiplier; }
        }

        /// <summary>
        /// Boosts are read only when base income is positive and a context exists; otherwise both
        /// multipliers stay 1 and BoostedIncome equals baseIncome, so zero or negative income is
        /// never scaled.
        /// </summary>
        public static PcIncomeBoostBreakdown Create(
            InternetCafeGameContext context,
            int slotIndex,
            int quality,
            BigDouble baseIncome)
        {
            PcIncomeBoostBreakdown breakdown = new PcIncomeBoostBreakdown
            {
                BaseIncome = baseIncome
            };

            if (baseIncome > BigDouble.Zero && context != null)
            {
                // A negative slot index or a missing defrag service means no desk boost.
                breakdown.DefragBoost = context.Defrag != null && slotIndex >= 0
                    ? context.Defrag.GetDeskBoost(slotIndex)
                    : 1f;
                if (context.Licences != null)
                {
                    breakdown.LicenceMultiplier = context.Licences.GetMultiplierForQuality(quality);
                    // Writes the bonuses active at this quality straight into the private list,
                    // which HasLicence and FormatTooltip read later.
                    context.Licences.GetActiveBonuses(quality, breakdown.licences);
                }
            }

            // E.g. base 100/s with defrag 1.2 and licence 1.5 gives 180/s.
            breakdown.BoostedIncome = baseIncome > BigDouble.Zero
                ? baseIncome * breakdown.TotalMultiplier
                : baseIncome;
            return breakdown;
        }

        /// <summary>
        /// Called on the before state with the after state; splits the change in boosted income
        /// into the part caused by the PC's own base change and the part caused by a changed
        /// licence multiplier.
        /// </summary>
        public void SplitDelta(
            PcIncomeBoostBreakdown after,
            out BigDouble ownDelta,
            out BigDouble licenceDelta)
        {
            BigDouble boostedDelta = after.BoostedIncome - BoostedIncome;
            ownDelta = boostedDelta;
            licenceDelta = BigDouble.Zero;
            // If either base is not positive, or the licence multiplier changed by less than
            // 0.000001, the whole boosted change counts as own and the licence share is zero.
            if (BaseIncome <= BigDouble.Zero ||
                after.BaseIncome <= BigDouble.Zero ||
                Math.Abs(after.LicenceMultiplier - LicenceMultiplier) < 0.000001f)
            {
                return;
            }

            // The own share scales the base change by the before state's total multiplier, and
            // whatever is left counts as licence share, including any change in defrag boost. E.g.
            // before base 100 at 1.2 gives 120, after base 150 at 1.8 gives 270: own = 50 × 1.2 =
            // 60, licence = 150 − 60 = 90.
            ownDelta = (after.BaseIncome - BaseIncome) * TotalMultiplier;
            licenceDelta = boostedDelta - ownDelta;
        }

        /// <summary>
        /// Percent change of base income, not boosted income; 0 when either base is not positive.
        /// E.g. 100 to 150 gives 50.
        /// </summary>
        public double GetBaseChangePercent(PcIncomeBoostBreakdown after)
        {
            if (BaseIncome <= BigDouble.Zero || after.BaseIncome <= BigDouble.Zero)
            {
                return 0d;
            }

            return BigDouble.Divide(after.BaseIncome - BaseIncome, BaseIncome).ToDouble() * 100d;
        }

        /// <summary>
        /// comparison is the before state; when it is null, no licence is marked new, no lost lines
        /// are written and no licence delta line is shown. Lines come in fixed order: base, defrag,
        /// current licences, lost licences, the none line, licence delta, total.
        /// </summary>
        public string FormatTooltip(PcIncomeBoostBreakdown comparison)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Loc.Format("pcstore.income_bonus.base",
                BigDoubleFormatter.FormatMoneyPerSecond(BaseIncome)));
            bool appliedAnyBonus = false;

            // Only a boost above 1 is listed; e.g. 1.25 is shown as a 25 percent bonus.
            if (DefragBoost > 1f)
            {
                appliedAnyBonus = true;
                builder.Append('\n').Append(Loc.Format(
                    "pcstore.income_bonus.defrag",
                    FormatBonusPercent(DefragBoost - 1f)));
            }

            for (int i = 0; i < licences.Count; i++)
            {
                appliedAnyBonus = true;
                LicenceBonusContribution contribution = licences[i];
                // A licence is new only when a comparison exists and its list holds no entry with
                // this same title object.
                bool isNew = comparison != null && !comparison.HasLicence(contribution.Title);
                string key = isNew
                    ? "pcstore.income_bonus.licence_new"
                    : "pcstore.income_bonus.licence";
                builder.Append('\n').Append(
                    Loc.Format(key,
                        Loc.Get(contribution.Title.NameKey),
                        Loc.Get(LicenceBalance.GetEditionNameKey(contribution.Edition)),
                        FormatBonusPercent(contribution.Bonus)));
            }

            if (comparison != null)
            {
                // Licences the before state had but this state lacks get a lost line showing the
                // quality the title requires; these lines don't set appliedAnyBonus.
                for (int i = 0; i < comparison.licences.Count; i++)
                {
                    LicenceBonusContribution oldContribution = comparison.licences[i];
                    if (HasLicence(oldContribution.Title))
                    {
                        continue;
                    }

                    builder.Append('\n').Append(
                        Loc.Format("pcstore.income_bonus.licence_lost",
                            Loc.Get(oldContribution.Title.NameKey),
                            Loc.Get(LicenceBalance.GetEditionNameKey(oldContribution.Edition)),
                            RegionalFormat.FormatInteger(oldContribution.Title.RequiredQuality)));
                }
            }

            // The none line appears when this state has neither a defrag boost nor any licence,
            // even if lost lines were written above.
            if (!appliedAnyBonus)
            {
                builder.Append('\n').Append(Loc.Get("pcstore.income_bonus.none"));
            }

            if (comparison != null)
            {
                // Since comparison is the before state, calling SplitDelta on it with this as
                // after gives the licence share of moving from comparison to this.
                comparison.SplitDelta(this, out _, out BigDouble licenceDelta);
                if (licenceDelta != BigDouble.Zero)
                {
                    builder.Append('\n').Append(Loc.Format(
                        "pcstore.preview.licence_games_change",
                        BigDoubleFormatter.FormatSignedMoneyPerSecond(licenceDelta)));
                }
            }

            builder.Append('\n').Append(Loc.Format("pcstore.income_bonus.total",
                BigDoubleFormatter.FormatMoneyPerSecond(BoostedIncome)));
            return builder.ToString();
        }

        /// <summary>
        /// Titles are matched by reference, so two separate title objects with equal content count
        /// as different licences.
        /// </summary>
        private bool HasLicence(LicenceTitleDefinition title)
        {
            for (int i = 0; i < licences.Count; i++)
            {
                if (ReferenceEquals(licences[i].Title, title))
                {
                    return true;
                }
            }

            return false;
        }

        private static string FormatBonusPercent(float fraction)
        {
            // Turns a fraction into a percent value before formatting, e.g. 0.25 becomes 25.
            return RegionalFormat.FormatPercent(fraction * 100d, 0, 1);
        }
    }

    /// <summary>
    /// Stateless; each Build call reads the context and returns a new model.
    /// </summary>
    public static class PcPartsInstallPreviewBuilder
    {
        /// <summary>
        /// Converts the asset to its runtime definition, builds from that, then keeps the asset on
        /// the result; a null asset gives a NoTarget model with no selected component.
        /// </summary>
        public static PcPartsInstallPreviewModel Build(
            InternetCafeGameContext context,
            int targetSlotIndex,
            PcComponentDefinitionAsset selectedComponentAsset)
        {
            PcComponentDefinition runtimeComponent = selectedComponentAsset != null
                ? selectedComponentAsset.ToRuntimeDefinition()
                : null;
            PcPartsInstallPreviewModel previewModel = Build(context, targetSlotIndex, runtimeComponent);
            previewModel.SelectedComponentAsset = selectedComponentAsset;
            return previewModel;
        }

        public static PcPartsInstallPreviewModel Build(
            InternetCafeGameContext context,
            int targetSlotIndex,
            PcComponentDefinition selectedComponent)
        {
            // Checked in this order so TryGetSlot runs only once a context exists and targetSlot
            // is read only after it has been set; a slot locked by capacity also gives a NoTarget
            // model.
            if (selectedComponent == null ||
                context == null ||
                !context.Pcs.TryGetSlot(targetSlotIndex, out PcSlotRuntime targetSlot) ||
                targetSlot == null ||
                targetSlot.IsLockedByCapacity)
            {
                return PcPartsInstallPreviewModel.NoTarget(selectedComponent);
            }

            // targetPc is null for an empty desk, and oldComponents is then null too.
            PcRuntime targetPc = targetSlot.Pc;
            IReadOnlyList<PcComponentDefinition> oldComponents = targetPc != null ? targetPc.Components : null;
            // The quote supplies both revenue calculations, the price, final cost and failure
            // reason; without one, both revenues fall back to an incomplete zero-score calculation
            // and the costs fall back to the component's base price.
            PcComponentInstallQuote quote = context.GetComponentInstallQuote(targetSlotIndex, selectedComponent);
            // The quote's replaced part wins; otherwise the first current part of the same type is
            // used.
            PcComponentDefinition oldComponent = quote != null && quote.OldComponent != null
                ? quote.OldComponent
                : FindComponent(oldComponents, selectedComponent.ComponentType);
            PcRevenueCalculation previewRevenue = quote != null
                ? quote.PreviewRevenueCalculation
                : new PcRevenueCalculation(false, 0d, BigDouble.Zero);
            PcRevenueCalculation oldRevenue = quote != null
                ? quote.CurrentRevenueCalculation
                : new PcRevenueCalculation(false, 0d, BigDouble.Zero);

            double oldPcScore = oldRevenue.WeightedScore;
            // Income counts only for complete states: an incomplete old PC or an incomplete
            // preview contributes zero manual, customer and output income.
            bool oldComplete = targetPc != null && targetPc.IsComplete;
            bool newComplete = previewRevenue.IsComplete;
            bool canInstall = quote != null && quote.CanInstall;
            bool finalCostUnaffordable = quote != null &&
                                         quote.FailureReason == PcComponentInstallFailureReason.InsufficientFunds;

            BigDouble oldRevenueValue = oldComplete && targetPc != null
                ? PCStoreImpactAnalyzer.GetManualIncome(context, oldRevenue)
                : BigDouble.Zero;
            BigDouble newRevenueValue = newComplete
                ? PCStoreImpactAnalyzer.GetManualIncome(context, previewRevenue)
                : BigDouble.Zero;
            BigDouble oldCustomerIncome = oldComplete && targetPc != null
                ? PCStoreImpactAnalyzer.GetCustomerIncome(context, targetSlotIndex, oldRevenue)
                : BigDouble.Zero;
            BigDouble newCustomerIncome = newComplete
                ? PCStoreImpactAnalyzer.GetCustomerIncome(context, targetSlotIndex, previewRevenue)
                : BigDouble.Zero;
            // Each breakdown is built from that state's raw output income, or from zero when the
            // state is incomplete.
            PcIncomeBoostBreakdown oldBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                targetSlotIndex,
                oldRevenue,
                oldComplete && targetPc != null
                    ? PCStoreImpactAnalyzer.GetPcOutputIncome(context, oldRevenue)
                    : BigDouble.Zero);
            PcIncomeBoostBreakdown newBoosts = PCStoreImpactAnalyzer.GetBoostedOutputIncome(
                context,
                targetSlotIndex,
                previewRevenue,
                newComplete
                    ? PCStoreImpactAnalyzer.GetPcOutputIncome(context, previewRevenue)
                    : BigDouble.Zero);
            BigDouble oldOutputIncome = oldBoosts.BoostedIncome;
            BigDouble newOutputIncome = newBoosts.BoostedIncome;
            BigDouble revenueDelta = newRevenueValue - oldRevenueValue;
            BigDouble customerDelta = newCustomerIncome - oldCustomerIncome;
            BigDouble outputDelta = newOutputIncome - oldOutputIncome;
            // Without a split, the whole output change counts as the PC's own change and the
            // licence share stays zero.
            BigDouble ownIncomeDelta = outputDelta;
            BigDouble licenceIncomeDelta = BigDouble.Zero;
            bool hasCleanBaseBonusDelta = false;
            double baseChangePercent = 0d;
            // The own/licence split and the base percent are used only when both states are
            // complete and the old base is positive; e.g. base 100 to 150 gives baseChangePercent
            // 50.
            if (oldComplete && newComplete && oldBoosts.BaseIncome > BigDouble.Zero)
            {
                oldBoosts.SplitDelta(newBoosts, out ownIncomeDelta, out licenceIncomeDelta);
                baseChangePercent = oldBoosts.GetBaseChangePercent(newBoosts);
                // Set only when the split left a non-zero own share; the output delta text
                // receives this flag together with the percent.
                hasCleanBaseBonusDelta = ownIncomeDelta != BigDouble.Zero;
            }
            // The arrow sign follows the total boosted change, while the delta text shows only the
            // own share.
            int outputDeltaSign = GetBigDoubleDeltaSign(outputDelta);
            string outputDeltaText = PCStoreImpactAnalyzer.FormatPcInstallOutputDelta(
                ownIncomeDelta,
                hasCleanBaseBonusDelta,
                baseChangePercent);
            // newClassIndex is computed from the current revenue score and feeds the old class
            // text and the class delta; previewClassIndex comes from the preview score.
            int newClassIndex = PcQualityClassifier.NormalizeOverallQuality(oldRevenue.WeightedScore);
            int previewClassIndex = PcQualityClassifier.NormalizeOverallQuality(previewRevenue.WeightedScore);
            string oldClassText = targetPc != null ? PcQualityClassifier.GetClass(newClassIndex) : "-";
            string previewClassText = PcQualityClassifier.GetClass(previewClassIndex);
            // With no PC on the desk, the class change is always shown as a rise (sign 1);
            // otherwise it takes the sign of the index difference.
            int classDeltaSign = targetPc != null
                ? GetDoubleDeltaSign(previewClassIndex - newClassIndex)
                : 1;

            // CanPreviewInstall is always true past the guard. Missing old parts show "--" for
            // name, quality and score. UpgradeClassText pairs the preview class with its class
            // index formatted as a number. BlockedReasonText holds a partial-PC warning when
            // installing is allowed and the quote's failure text when it is not.
            PcPartsInstallPreviewModel model = new PcPartsInstallPreviewModel
            {
                HasSelectedComponent = true,
                HasTarget = true,
                TargetSlotIndex = targetSlotIndex,
                TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(targetSlotIndex),
                TargetHasPc = targetPc != null,
                TargetIsComplete = targetPc != null && targetPc.IsComplete,
                SelectedComponent = selectedComponent,
                OldComponentName = oldComponent != null ? oldComponent.DisplayName : "--",
                NewComponentName = selectedComponent.DisplayName,
                OldQuality = PcPartsInstallPreviewModel.NormalizeQuality(oldComponent != null ? oldComponent.QualityScore : 0d),
                NewQuality = PcPartsInstallPreviewModel.NormalizeQuality(selectedComponent.QualityScore),
                OldQualityText = oldComponent != null ? PcPartsInstallPreviewModel.FormatQuality(oldComponent.QualityScore) : "--",
                NewQualityText = PcPartsInstallPreviewModel.FormatQuality(selectedComponent.QualityScore),
                OldPcScoreText = targetPc != null ? FormatScore(oldRevenue.WeightedScore) : "--",
                NewPcScoreText = FormatScore(previewRevenue.WeightedScore),
                OldRevenue = oldRevenueValue,
                NewRevenue = newRevenueValue,
                RevenueDelta = revenueDelta,
                OldOutputIncome = oldOutputIncome,
                NewOutputIncome = newOutputIncome,
                OutputIncomeDelta = outputDelta,
                OwnIncomeDelta = ownIncomeDelta,
                LicenceIncomeDelta = licenceIncomeDelta,
                OldIncomeBoosts = oldBoosts,
                NewIncomeBoosts = newBoosts,
                NewCustomerIncome = newCustomerIncome,
                OldRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(oldRevenueValue),
                NewRevenueText = PCStoreImpactAnalyzer.FormatManualIncome(newRevenueValue),
                RevenueDeltaText = PCStoreImpactAnalyzer.FormatManualDelta(revenueDelta),
                ManualImpactText = PCStoreImpactAnalyzer.FormatManualImpact(revenueDelta),
                CustomerImpactText = PCStoreImpactAnalyzer.FormatCustomerImpact(customerDelta),
                OldOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(oldOutputIncome),
                NewOutputIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutputIncome),
                OutputIncomeDeltaText = outputDeltaText,
                UpgradeClassText = FormatClassValue(
                    previewClassText,
                    PcPartsInstallPreviewModel.FormatQuality(previewClassIndex)),
                UpgradeClassDeltaSign = classDeltaSign,
                UpgradeIncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(newOutputIncome),
                UpgradeIncomeDeltaSign = outputDeltaSign,
                OldClassText = oldClassText,
                NewClassText = previewClassText,
                PerformanceDelta = GetPerformanceDelta(oldPcScore, previewRevenue.WeightedScore, newComplete),
                PriceText = BigDoubleFormatter.FormatMoneyCost(quote != null ? quote.Price : selectedComponent.BasePrice),
                FinalCostText = BigDoubleFormatter.FormatMoneyCost(quote != null ? quote.FinalCost : selectedComponent.BasePrice),
                FinalCost = quote != null ? quote.FinalCost : selectedComponent.BasePrice,
                CanPreviewInstall = true,
                CanBuyAndInstall = canInstall,
                IsFinalCostUnaffordable = finalCostUnaffordable,
                BlockedReasonText = canInstall
                    ? GetPreviewInformationText(targetPc, oldComplete, newComplete)
                    : GetQuoteBlockedText(quote)
            };
            // The current parts with the selected one swapped in by type, meaning the PC as it
            // would look after installing.
            IReadOnlyList<PcComponentDefinition> previewComponents = CreatePreviewComponents(
                oldComponents,
                selectedComponent);
            // Tags come from the quote, the research state and whether the quote carries a market
            // discount.
            model.SetImpactTags(PCStoreImpactAnalyzer.AnalyzeComponentQuote(
                quote,
                context != null ? context.Research : null,
                quote != null && quote.HasMarketDiscount));
            // Snapshots the single selected part against the current parts (null for an empty
            // desk, an empty list if the PC has no component list), with the output delta text
            // keyed by the part's type and the preview's base income.
            model.SetIncludedParts(PCStorePartSnapshotFactory.Create(
                CreateSingleComponentList(selectedComponent),
                targetPc != null
                    ? oldComponents ?? new List<PcComponentDefinition>()
                    : null,
                new Dictionary<PcComponentType, PCStorePartIncomeDelta>
                {
                    { selectedComponent.ComponentType, new PCStorePartIncomeDelta(outputDeltaText, outputDeltaSign) }
                },
                newBoosts.BaseIncome,
                context.BalanceConfig,
                previewComponents,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.income")));
            return model;
        }

        /// <summary>
        /// A one-element list, or an empty list when component is null.
        /// </summary>
        private static IReadOnlyList<PcComponentDefinition> CreateSingleComponentList(
            PcComponentDefinition component)
        {
            List<PcComponentDefinition> components = new List<PcComponentDefinition>();
            if (component != null)
            {
                components.Add(component);
            }

            return components;
        }

        /// <summary>
        /// Keeps the order of the current parts, drops null entries and replaces each part of the
        /// selected type with the selected one, appending it only when no part matched. E.g. [CPU
        /// A, GPU B] with GPU C gives [CPU A, GPU C]; with RAM D it gives [CPU A, GPU B, RAM D].
        /// </summary>
        private static IReadOnlyList<PcComponentDefinition> CreatePreviewComponents(
            IReadOnlyList<PcComponentDefinition> currentComponents,
            PcComponentDefinition selectedComponent)
        {
            List<PcComponentDefinition> result = new List<PcComponentDefinition>();
            bool replaced = false;
            if (currentComponents != null)
            {
                for (int i = 0; i < currentComponents.Count; i++)
                {
                    PcComponentDefinition current = currentComponents[i];
                    if (current == null)
                    {
                        continue;
                    }

                    if (selectedComponent != null &&
                        current.ComponentType == selectedComponent.ComponentType)
                    {
                        result.Add(selectedComponent);
                        replaced = true;
                    }
                    else
                    {
                        result.Add(current);
                    }
                }
            }

            if (!replaced && selectedComponent != null)
            {
                result.Add(selectedComponent);
            }

            return result;
        }

        /// <summary>
        /// Returns the first non-null part of the given type, or null when none exists or the list
        /// is null.
        /// </summary>
        private static PcComponentDefinition FindComponent(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentType componentType)
        {
            if (components == null)
            {
                return null;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Unknown when the preview PC is incomplete or either score is NaN or infinite; otherwise
        /// scores are compared with a 0.0001 tolerance, e.g. 10 to 10.00005 is Equal and 10 to
        /// 10.001 is Better.
        /// </summary>
        private static PcPartsPerformanceDelta GetPerformanceDelta(
            double oldScore,
            double newScore,
            bool newComplete)
        {
            if (!newComplete)
            {
                return PcPartsPerformanceDelta.Unknown;
            }

            if (double.IsNaN(oldScore) || double.IsInfinity(oldScore) ||
                double.IsNaN(newScore) || double.IsInfinity(newScore))
            {
                return PcPartsPerformanceDelta.Unknown;
            }

            double epsilon = 0.0001d;
            if (newScore > oldScore + epsilon)
            {
                return PcPartsPerformanceDelta.Better;
            }

            return newScore < oldScore - epsilon
                ? PcPartsPerformanceDelta.Worse
                : PcPartsPerformanceDelta.Equal;
        }

        /// <summary>
        /// Used only when installing is allowed. No warning when the preview completes the PC; for
        /// an empty desk, a warning about starting a partial PC; for a PC that is still incomplete,
        /// a warning about continuing it; null when the old PC was complete.
        /// </summary>
        private static string GetPreviewInformationText(
            PcRuntime pc,
            bool oldComplete,
            bool newComplete)
        {
            if (newComplete)
            {
                return null;
            }

            if (pc == null)
            {
                return Loc.Get("pcstore.message.partial_pc_start_warning");
            }

            return oldComplete
                ? null
                : Loc.Get("pcstore.message.partial_pc_continue_warning");
        }

        /// <summary>
        /// A null quote gets its own message. The research, already-installed and not-upgrade
        /// reasons, and any unlisted reason, prefer the quote's own message when it is not blank;
        /// every other reason always uses a fixed key.
        /// </summary>
        private static string GetQuoteBlockedText(PcComponentInstallQuote quote)
        {
            if (quote == null)
            {
                return Loc.Get("pcstore.message.install_preview_unavailable");
            }

            switch (quote.FailureReason)
            {
                case PcComponentInstallFailureReason.InsufficientFunds:
                    return Loc.Get("pcstore.message.not_enough_money");
                case PcComponentInstallFailureReason.SlotLockedByNetworkCapacity:
                    return Loc.Get("pcstore.message.target_slot_locked_network_capacity");
                case PcComponentInstallFailureReason.InvalidSlot:
                    return Loc.Get("pcstore.message.target_slot_invalid");
                case PcComponentInstallFailureReason.InvalidComponentCategory:
                    return Loc.Get("pcstore.message.component_category_not_installable");
                case PcComponentInstallFailureReason.ComponentLockedByResearch:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.component_locked_research");
                case PcComponentInstallFailureReason.ComponentAlreadyInstalled:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.component_already_installed");
                case PcComponentInstallFailureReason.ComponentNotAnUpgrade:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.component_not_upgrade");
                case PcComponentInstallFailureReason.MissingComponent:
                    return Loc.Get("pcstore.message.select_component");
                default:
                    return !string.IsNullOrWhiteSpace(quote.Message)
                        ? quote.Message
                        : Loc.Get("pcstore.message.install_unavailable");
            }
        }

        private static string FormatScore(double score)
        {
            // NaN or infinite scores show as a dash instead of being formatted.
            if (double.IsNaN(score) || double.IsInfinity(score))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(score, "0.##");
        }

        /// <summary>
        /// Returns 1, -1 or 0 for a positive, negative or zero delta; GetDoubleDeltaSign does the
        /// same for doubles.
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

        private static string SafeImpactValue(string value)
        {
            // A blank value becomes a dash.
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Shows the class alone when the quality text is blank or a dash; otherwise uses the
        /// bracketed class-and-quality format.
        /// </summary>
        private static string FormatClassValue(string classText, string qualityText)
        {
            string safeClassText = SafeImpactValue(classText);
            if (string.IsNullOrWhiteSpace(qualityText) || qualityText == "-")
            {
                return safeClassText;
            }

            return Loc.Format("pcstore.preview.class_quality_bracketed", safeClassText, qualityText);
        }
    }

    /// <summary>
    /// Mutable UI state for one install preview; the "-" defaults stay visible until Build or
    /// NoTarget sets values. The tag and part lists are private and change only through
    /// SetImpactTags and SetIncludedParts, so callers see read-only views.
    /// </summary>
    public sealed class PcPartsInstallPreviewModel
    {
        private readonly List<SelectedPcPartSnapshot> includedParts = new List<SelectedPcPartSnapshot>();
        private readonly List<PCStoreImpactTagModel> impactTags = new List<PCStoreImpactTagModel>();

        public bool HasSelectedComponent { get; set; }
        public bool HasTarget { get; set; }
        /// <summary>
        /// Stays -1 in a NoTarget model, which sets no slot.
        /// </summary>
        public int TargetSlotIndex { get; set; } = -1;
        public string TargetDisplayName { get; set; } = "-";
        public Sprite TargetIcon { get; set; }
        public bool TargetHasPc { get; set; }
        public bool TargetIsComplete { get; set; }
        public PcComponentDefinition SelectedComponent { get; set; }
        public PcComponentDefinitionAsset SelectedComponentAsset { get; set; }
        public string OldComponentName { get; set; } = "-";
        public string NewComponentName { get; set; } = "-";
        public float OldQuality { get; set; }
        public float NewQuality { get; set; }
        public string OldQualityText { get; set; } = "-";
        public string NewQualityText { get; set; } = "-";
        public string OldPcScoreText { get; set; } = "-";
        public string NewPcScoreText { get; set; } = "-";
        public BigDouble OldRevenue { get; set; }
        public BigDouble NewRevenue { get; set; }
        public BigDouble RevenueDelta { get; set; }
        public BigDouble OldOutputIncome { get; set; }
        public BigDouble NewOutputIncome { get; set; }
        public BigDouble OutputIncomeDelta { get; set; }
        public BigDouble OwnIncomeDelta { get; set; }
        public BigDouble LicenceIncomeDelta { get; set; }
        public PcIncomeBoostBreakdown OldIncomeBoosts { get; set; }
        public PcIncomeBoostBreakdown NewIncomeBoosts { get; set; }
        public BigDouble NewCustomerIncome { get; set; }
        public string OldRevenueText { get; set; } = "-";
        public string NewRevenueText { get; set; } = "-";
        public string RevenueDeltaText { get; set; } = "-";
        public string ManualImpactText { get; set; } = string.Empty;
        public string CustomerImpactText { get; set; } = string.Empty;
        public string OldOutputIncomeText { get; set; } = "-";
        public string NewOutputIncomeText { get; set; } = "-";
        public string OutputIncomeDeltaText { get; set; } = "-";
        public string UpgradeClassText { get; set; } = "-";
        public int UpgradeClassDeltaSign { get; set; }
        public string UpgradeIncomeText { get; set; } = "-";
        public int UpgradeIncomeDeltaSign { get; set; }
        public string OldClassText { get; set; } = "-";
        public string NewClassText { get; set; } = "-";
        public PcPartsPerformanceDelta PerformanceDelta { get; set; }
        public string PriceText { get; set; } = "-";
        public string FinalCostText { get; set; } = "-";
        public BigDouble FinalCost { get; set; }
        public bool CanPreviewInstall { get; set; }
        public bool CanBuyAndInstall { get; set; }
        public bool IsFinalCostUnaffordable { get; set; }
        /// <summary>
        /// Null when installing is allowed and no partial-PC warning applies.
        /// </summary>
        public string BlockedReasonText { get; set; }

        public IReadOnlyList<SelectedPcPartSnapshot> IncludedParts
        {
            get { return includedParts; }
        }

        public IReadOnlyList<PCStoreImpactTagModel> ImpactTags
        {
            get { return impactTags; }
        }

        /// <summary>
        /// Clears first, so each call replaces the earlier tags; a null list leaves the list empty
        /// and null entries are skipped.
        /// </summary>
        public void SetImpactTags(IReadOnlyList<PCStoreImpactTagModel> tags)
        {
            impactTags.Clear();
            if (tags == null)
            {
                return;
            }

            for (int i = 0; i < tags.Count; i++)
            {
                if (tags[i] != null)
                {
                    impactTags.Add(tags[i]);
                }
            }
        }

        /// <summary>
        /// Same replace behaviour as SetImpactTags, except that null entries are kept.
        /// </summary>
        public void SetIncludedParts(IReadOnlyList<SelectedPcPartSnapshot> parts)
        {
            includedParts.Clear();
            if (parts == null)
            {
                return;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                includedParts.Add(parts[i]);
            }
        }

        /// <summary>
        /// Fallback when no usable slot exists: only the selected part's name and quality are set,
        /// both install flags are false, and the included parts hold just the selected part with no
        /// current parts to compare against.
        /// </summary>
        public static PcPartsInstallPreviewModel NoTarget(PcComponentDefinition selectedComponent)
        {
            PcPartsInstallPreviewModel model = new PcPartsInstallPreviewModel
            {
                HasSelectedComponent = selectedComponent != null,
                HasTarget = false,
                SelectedComponent = selectedComponent,
                NewComponentName = selectedComponent != null ? selectedComponent.DisplayName : "-",
                NewQuality = NormalizeQuality(selectedComponent != null ? selectedComponent.QualityScore : 0d),
                NewQualityText = FormatQuality(selectedComponent != null ? selectedComponent.QualityScore : 0d),
                CanPreviewInstall = false,
                CanBuyAndInstall = false
            };
            model.SetIncludedParts(CreateIncludedParts(selectedComponent, null));
            return model;
        }

        public static float NormalizeQuality(double quality)
        {
            // Build and NoTarget pass 0 here for a missing part.
            return PcOverallVisualLevelClassifier.NormalizePartProgress(quality);
        }

        public static string FormatQuality(double quality)
        {
            // Same output as FormatScore: a dash for NaN or infinity, otherwise the 0.## pattern.
            if (double.IsNaN(quality) || double.IsInfinity(quality))
            {
                return "-";
            }

            return RegionalFormat.FormatNumber(quality, "0.##");
        }

        /// <summary>
        /// Unlike Build, passes no per-type income delta (null third argument); a null selected
        /// component gives an empty component list.
        /// </summary>
        internal static IReadOnlyList<SelectedPcPartSnapshot> CreateIncludedParts(
            PcComponentDefinition selectedComponent,
            IReadOnlyList<PcComponentDefinition> oldComponents)
        {
            List<PcComponentDefinition> components = new List<PcComponentDefinition>();
            if (selectedComponent != null)
            {
                components.Add(selectedComponent);
            }

            return PCStorePartSnapshotFactory.Create(
                components,
                oldComponents,
                null);
        }
    }
}
