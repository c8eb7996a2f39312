/*
 * Builds immutable snapshots of a PC build attempt and its outcome, plus readonly value structs
 * that carry slot, id, name and amount details. BuildPcQuote is created through one of three
 * factories. Success is for an installable build. Blocked is for a fully priced preview that still
 * cannot be installed. Failure is for an attempt stopped before any target or pricing exists.
 * BuildPcResult wraps a quote together with the PC after the attempt and takes its slot index and
 * replacement flag from that quote. Every string and list member set by these constructors turns
 * null into an empty value, so readers need no null checks on them.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Immutable; the constructor is private, so Success, Failure and Blocked are the only ways to
    /// get an instance. Each of them fills RequiredPartCount from
    /// PcComponentRules.RequiredComponentCount, which is 10 for the required-type list shown.
    /// </summary>
    public sealed class BuildPcQuote
    {
        public bool CanInstall { get; }
        /// <summary>
        /// IsValid is an alias of CanInstall, not a separate check, so a Blocked quote with a valid
        /// target and correct prices still reports false.
        /// </summary>
        public bool IsValid => CanInstall;
        public BuildPcFailureReason FailureReason { get; }
        public string Message { get; }
        public int TargetSlotIndex { get; }
        /// <summary>
        /// HasValidTarget is true on Success, false on Failure, and whatever the caller passes on
        /// Blocked, so it can be true while CanInstall is false.
        /// </summary>
        public bool HasValidTarget { get; }
        public PcComponentInstallTargetState TargetState { get; }
        public IReadOnlyList<PcComponentDefinition> SelectedParts { get; }
        public IReadOnlyList<PcComponentInstallQuote> ApplicablePartQuotes { get; }
        public IReadOnlyList<BuildPartSkip> SkippedParts { get; }
        public bool IsFullBuild { get; }
        public bool TargetHasAnyParts { get; }
        /// <summary>
        /// SelectedPartCount equals SelectedParts.Count for Success and Blocked. Failure takes it
        /// as a separate argument, so there it may differ from the list length, for example 3 with
        /// no list at all.
        /// </summary>
        public int SelectedPartCount { get; }
        public int RequiredPartCount { get; }
        /// <summary>
        /// All three amounts are BigDouble.Zero on Failure; on Success and Blocked they are stored
        /// exactly as given, with no arithmetic between them here.
        /// </summary>
        public BigDouble OldTargetValue { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }
        /// <summary>
        /// CanAfford is forced to true on Success and false on Failure; only Blocked lets the
        /// caller report it either way.
        /// </summary>
        public bool CanAfford { get; }
        /// <summary>
        /// These are the state before the build and the preview after it; the quality and class
        /// members below are derived from their WeightedScore values in the constructor.
        /// </summary>
        public PcRevenueCalculation CurrentRevenueCalculation { get; }
        public PcRevenueCalculation PreviewRevenueCalculation { get; }
        public int OldOverallQuality { get; }
        public int NewOverallQuality { get; }
        public string OldClass { get; }
        public string NewClass { get; }
        /// <summary>
        /// Same flag as TargetHasAnyParts, which is always false on Failure.
        /// </summary>
        public bool IsReplacement => TargetHasAnyParts;

        /// <summary>
        /// Takes every field explicitly; the factories decide fixed values such as canInstall,
        /// hasValidTarget and the part count.
        /// </summary>
        private BuildPcQuote(
            bool canInstall,
            BuildPcFailureReason failureReason,
            string message,
            int targetSlotIndex,
            bool hasValidTarget,
            PcComponentInstallTargetState targetState,
            IReadOnlyList<PcComponentDefinition> selectedParts,
            IReadOnlyList<PcComponentInstallQuote> applicablePartQuotes,
            IReadOnlyList<BuildPartSkip> skippedParts,
            bool isFullBuild,
            bool targetHasAnyParts,
            int selectedPartCount,
            int requiredPartCount,
            BigDouble oldTargetValue,
            BigDouble price,
            BigDouble finalCost,
            bool canAfford,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            CanInstall = canInstall;
            FailureReason = failureReason;
            // Null message and list arguments become empty values, so Message, SelectedParts,
            // ApplicablePartQuotes and SkippedParts never return null.
            Message = message ?? string.Empty;
            TargetSlotIndex = targetSlotIndex;
            HasValidTarget = hasValidTarget;
            TargetState = targetState;
            SelectedParts = selectedParts ?? new List<PcComponentDefinition>();
            ApplicablePartQuotes = applicablePartQuotes ?? new List<PcComponentInstallQuote>();
            SkippedParts = skippedParts ?? new List<BuildPartSkip>();
            IsFullBuild = isFullBuild;
            TargetHasAnyParts = targetHasAnyParts;
            SelectedPartCount = selectedPartCount;
            RequiredPartCount = requiredPartCount;
            OldTargetValue = oldTargetValue;
            Price = price;
            FinalCost = finalCost;
            CanAfford = canAfford;
            CurrentRevenueCalculation = currentRevenueCalculation;
            PreviewRevenueCalculation = previewRevenueCalculation;
            // Quality is rounded from the weighted score, then mapped to a class string. For
            // example, a preview score of 69.5 rounds away from zero to 70, and GetClass returns
            // the text for key pcstore.quality.pro. A score of 0 gives quality 0 and the common.na
            // text.
            OldOverallQuality = PcQualityClassifier.NormalizeOverallQuality(currentRevenueCalculation.WeightedScore);
            NewOverallQuality = PcQualityClassifier.NormalizeOverallQuality(previewRevenueCalculation.WeightedScore);
            OldClass = PcQualityClassifier.GetClass(OldOverallQuality);
            NewClass = PcQualityClassifier.GetClass(NewOverallQuality);
        }

        /// <summary>
        /// Builds an installable quote with CanInstall, HasValidTarget and CanAfford all true and
        /// FailureReason None. Nothing is checked here, so the caller must already have confirmed
        /// the target and the funds.
        /// </summary>
        public static BuildPcQuote Success(
            int targetSlotIndex,
            PcComponentInstallTargetState targetState,
            IReadOnlyList<PcComponentDefinition> selectedParts,
            IReadOnlyList<PcComponentInstallQuote> applicablePartQuotes,
            IReadOnlyList<BuildPartSkip> skippedParts,
            bool isFullBuild,
            bool targetHasAnyParts,
            BigDouble oldTargetValue,
            BigDouble price,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            return new BuildPcQuote(
                true,
                BuildPcFailureReason.None,
                string.Empty,
                targetSlotIndex,
                true,
                targetState,
                selectedParts,
                applicablePartQuotes,
                skippedParts,
                isFullBuild,
                targetHasAnyParts,
                selectedParts != null ? selectedParts.Count : 0,
                PcComponentRules.RequiredComponentCount,
                oldTargetValue,
                price,
                finalCost,
                true,
                currentRevenueCalculation,
                previewRevenueCalculation);
        }

        /// <summary>
        /// Builds a quote for an attempt stopped before a target is resolved: target state Unknown,
        /// no part quotes or skips, and zero amounts. Its empty revenue calculations give quality 0
        /// and the common.na class for both old and new.
        /// </summary>
        public static BuildPcQuote Failure(
            int targetSlotIndex,
            BuildPcFailureReason failureReason,
            string message,
            int selectedPartCount = 0,
            IReadOnlyList<PcComponentDefinition> selectedParts = null)
        {
            // A failed quote must never carry None, because None is what Success reports, so None
            // is swapped for Unknown.
            if (failureReason == BuildPcFailureReason.None)
                failureReason = BuildPcFailureReason.Unknown;

            return new BuildPcQuote(
                false,
                failureReason,
                message,
                targetSlotIndex,
                false,
                PcComponentInstallTargetState.Unknown,
                selectedParts,
                null,
                null,
                false,
                false,
                selectedPartCount,
                PcComponentRules.RequiredComponentCount,
                BigDouble.Zero,
                BigDouble.Zero,
                BigDouble.Zero,
                false,
                new PcRevenueCalculation(false, 0d, BigDouble.Zero),
                new PcRevenueCalculation(false, 0d, BigDouble.Zero));
        }

        /// <summary>
        /// Builds a quote that keeps the full preview (target, parts, prices, and revenue before
        /// and after) even though CanInstall is false.
        /// </summary>
        public static BuildPcQuote Blocked(
            int targetSlotIndex,
            BuildPcFailureReason failureReason,
            string message,
            bool hasValidTarget,
            PcComponentInstallTargetState targetState,
            IReadOnlyList<PcComponentDefinition> selectedParts,
            IReadOnlyList<PcComponentInstallQuote> applicablePartQuotes,
            IReadOnlyList<BuildPartSkip> skippedParts,
            bool isFullBuild,
            bool targetHasAnyParts,
            BigDouble oldTargetValue,
            BigDouble price,
            BigDouble finalCost,
            bool canAfford,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            // Same None-to-Unknown swap as Failure, so a blocked quote always reports a real
            // reason.
            if (failureReason == BuildPcFailureReason.None)
                failureReason = BuildPcFailureReason.Unknown;

            return new BuildPcQuote(
                false,
                failureReason,
                message,
                targetSlotIndex,
                hasValidTarget,
                targetState,
                selectedParts,
                applicablePartQuotes,
                skippedParts,
                isFullBuild,
                targetHasAnyParts,
                selectedParts != null ? selectedParts.Count : 0,
                PcComponentRules.RequiredComponentCount,
                oldTargetValue,
                price,
                finalCost,
                canAfford,
                currentRevenueCalculation,
                previewRevenueCalculation);
        }
    }

    /// <summary>
    /// Outcome of carrying out a quote. SlotIndex, WasReplacement and, on failure, the reason all
    /// come from the quote. With a null quote they fall back to -1, false and Unknown.
    /// </summary>
    public sealed class BuildPcResult
    {
        public bool Succeeded { get; }
        public bool Failed => !Succeeded;
        public BuildPcFailureReason FailureReason { get; }
        public string Message { get; }
        public BuildPcQuote Quote { get; }
        public int SlotIndex { get; }
        public PcRuntime Pc { get; }
        public bool WasReplacement { get; }
        /// <summary>
        /// Scores and revenues are zero on failure. On success the previous values come from the
        /// caller and the new ones are read from the PC object.
        /// </summary>
        public double PreviousWeightedScore { get; }
        public double NewWeightedScore { get; }
        public BigDouble PreviousRevenue { get; }
        public BigDouble NewRevenue { get; }

        private BuildPcResult(
            bool succeeded,
            BuildPcFailureReason failureReason,
            string message,
            BuildPcQuote quote,
            int slotIndex,
            PcRuntime pc,
            bool wasReplacement,
            double previousWeightedScore,
            double newWeightedScore,
            BigDouble previousRevenue,
            BigDouble newRevenue)
        {
            Succeeded = succeeded;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
            Quote = quote;
            SlotIndex = slotIndex;
            Pc = pc;
            WasReplacement = wasReplacement;
            PreviousWeightedScore = previousWeightedScore;
            NewWeightedScore = newWeightedScore;
            PreviousRevenue = previousRevenue;
            NewRevenue = newRevenue;
        }

        /// <summary>
        /// Reads the PC's current WeightedScore and PcMinuteRevenue as the new values, so the
        /// caller has to capture the previous score and revenue before the build changes the PC. A
        /// null pc gives 0 and zero for the new values.
        /// </summary>
        public static BuildPcResult Success(
            BuildPcQuote quote,
            PcRuntime pc,
            double previousWeightedScore,
            BigDouble previousRevenue)
        {
            return new BuildPcResult(
                true,
                BuildPcFailureReason.None,
                string.Empty,
                quote,
                quote != null ? quote.TargetSlotIndex : -1,
                pc,
                quote != null && quote.IsReplacement,
                previousWeightedScore,
                pc != null ? pc.WeightedScore : 0d,
                previousRevenue,
                pc != null ? pc.PcMinuteRevenue : BigDouble.Zero);
        }

        /// <summary>
        /// Copies the quote's reason, and uses the quote's message when the message argument is
        /// null or empty. Pc is always null here. With a null quote the reason is Unknown, the slot
        /// is -1 and the message is whatever was passed, or empty if null.
        /// </summary>
        public static BuildPcResult Failure(BuildPcQuote quote, string message = null)
        {
            BuildPcFailureReason reason = quote != null
                ? quote.FailureReason
                : BuildPcFailureReason.Unknown;
            return new BuildPcResult(
                false,
                reason,
                string.IsNullOrEmpty(message) && quote != null ? quote.Message : message,
                quote,
                quote != null ? quote.TargetSlotIndex : -1,
                null,
                quote != null && quote.IsReplacement,
                0,
                0,
                BigDouble.Zero,
                BigDouble.Zero);
        }
    }

    /// <summary>
    /// Readonly value struct holding slot index, PC id and name, and price. Null strings are stored
    /// as empty strings, which holds for the string members of every struct below.
    /// </summary>
    public readonly struct PcPurchased
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public BigDouble Price { get; }

        public PcPurchased(int slotIndex, string pcId, string pcName, BigDouble price)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            Price = price;
        }
    }

    public readonly struct PcManualClicked
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }

        public PcManualClicked(int slotIndex, string pcId, string pcName)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
        }
    }

    /// <summary>
    /// Amount and BaseAmount are stored separately, so they differ only when the full constructor
    /// is given different values.
    /// </summary>
    public readonly struct PcManualIncomeEarned
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public BigDouble Amount { get; }
        public BigDouble PcTotalManualRevenue { get; }
        public BigDouble BaseAmount { get; }
        public ManualClickSource Source { get; }
        public bool WasCritical { get; }

        /// <summary>
        /// Shorthand for a plain direct click: baseAmount is set to amount, source to
        /// ManualClickSource.Direct and wasCritical to false.
        /// </summary>
        public PcManualIncomeEarned(int slotIndex, string pcId, BigDouble amount, BigDouble pcTotalManualRevenue)
            : this(slotIndex, pcId, amount, pcTotalManualRevenue, amount, ManualClickSource.Direct, false)
        {
        }

        public PcManualIncomeEarned(
            int slotIndex,
            string pcId,
            BigDouble amount,
            BigDouble pcTotalManualRevenue,
            BigDouble baseAmount,
            ManualClickSource source,
            bool wasCritical)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            Amount = amount;
            PcTotalManualRevenue = pcTotalManualRevenue;
            BaseAmount = baseAmount;
            Source = source;
            WasCritical = wasCritical;
        }
    }

    public readonly struct ManualClickCountChanged
    {
        public int TotalSuccessfulManualClicks { get; }

        public ManualClickCountChanged(int totalSuccessfulManualClicks)
        {
            // Negative counts are clamped, so the stored total is never below zero; for example -3
            // is stored as 0.
            TotalSuccessfulManualClicks = totalSuccessfulManualClicks < 0 ? 0 : totalSuccessfulManualClicks;
        }
    }

    public readonly struct PcClickFailed
    {
        public int SlotIndex { get; }
        public RuntimeFailureReason FailureReason { get; }
        public string Message { get; }

        public PcClickFailed(int slotIndex, RuntimeFailureReason failureReason, string message)
        {
            SlotIndex = slotIndex;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Carries a component id and type with its FinalCost for one slot and PC id.
    /// </summary>
    public readonly struct PcComponentInstalled
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string ComponentId { get; }
        public PcComponentType ComponentType { get; }
        public BigDouble FinalCost { get; }

        public PcComponentInstalled(
            int slotIndex,
            string pcId,
            string componentId,
            PcComponentType componentType,
            BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            ComponentId = componentId ?? string.Empty;
            ComponentType = componentType;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Keeps both the old and new component ids for the same component type, each empty when null,
    /// so the swapped pair stays visible.
    /// </summary>
    public readonly struct PcComponentReplaced
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string OldComponentId { get; }
        public string NewComponentId { get; }
        public PcComponentType ComponentType { get; }
        public BigDouble FinalCost { get; }

        public PcComponentReplaced(
            int slotIndex,
            string pcId,
            string oldComponentId,
            string newComponentId,
            PcComponentType componentType,
            BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            OldComponentId = oldComponentId ?? string.Empty;
            NewComponentId = newComponentId ?? string.Empty;
            ComponentType = componentType;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Stores weightedScore and pcMinuteRevenue as given, with no rounding or quality mapping.
    /// </summary>
    public readonly struct PcBecameComplete
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public double WeightedScore { get; }
        public BigDouble PcMinuteRevenue { get; }

        public PcBecameComplete(
            int slotIndex,
            string pcId,
            string pcName,
            double weightedScore,
            BigDouble pcMinuteRevenue)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            WeightedScore = weightedScore;
            PcMinuteRevenue = pcMinuteRevenue;
        }
    }

    /// <summary>
    /// Holds before and after values of revenue and weighted score for one slot, matching the pairs
    /// BuildPcResult carries.
    /// </summary>
    public readonly struct PcRevenueChanged
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public BigDouble PreviousRevenue { get; }
        public BigDouble NewRevenue { get; }
        public double PreviousWeightedScore { get; }
        public double NewWeightedScore { get; }

        public PcRevenueChanged(
            int slotIndex,
            string pcId,
            BigDouble previousRevenue,
            BigDouble newRevenue,
            double previousWeightedScore,
            double newWeightedScore)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PreviousRevenue = previousRevenue;
            NewRevenue = newRevenue;
            PreviousWeightedScore = previousWeightedScore;
            NewWeightedScore = newWeightedScore;
        }
    }

    /// <summary>
    /// Carries only a count, with no slot or id, and stores it as given without the clamp used in
    /// ManualClickCountChanged.
    /// </summary>
    public readonly struct PcQualityFloorApplied
    {
        public int LiftedPcCount { get; }

        public PcQualityFloorApplied(int liftedPcCount)
        {
            LiftedPcCount = liftedPcCount;
        }
    }

    /// <summary>
    /// Uses PcComponentInstallFailureReason and a component id rather than a PC id.
    /// </summary>
    public readonly struct PcComponentInstallFailed
    {
        public int SlotIndex { get; }
        public string ComponentId { get; }
        public PcComponentInstallFailureReason FailureReason { get; }
        public string Message { get; }

        public PcComponentInstallFailed(
            int slotIndex,
            string componentId,
            PcComponentInstallFailureReason failureReason,
            string message)
        {
            SlotIndex = slotIndex;
            ComponentId = componentId ?? string.Empty;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Adds offer id and name to the slot and PC fields; Price and FinalCost are kept as separate
    /// values, stored as given.
    /// </summary>
    public readonly struct ReadyPcInstalled
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public string OfferId { get; }
        public string OfferName { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }

        public ReadyPcInstalled(
            int slotIndex,
            string pcId,
            string pcName,
            string offerId,
            string offerName,
            BigDouble price,
            BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            OfferId = offerId ?? string.Empty;
            OfferName = offerName ?? string.Empty;
            Price = price;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Carries both the new and the old PC id and name, plus the offer and OldTargetValue,
    /// alongside Price and FinalCost.
    /// </summary>
    public readonly struct ReadyPcReplaced
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public string OldPcId { get; }
        public string OldPcName { get; }
        public string OfferId { get; }
        public string OfferName { get; }
        public BigDouble OldTargetValue { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }

        public ReadyPcReplaced(
            int slotIndex,
            string pcId,
            string pcName,
            string oldPcId,
            string oldPcName,
            string offerId,
            string offerName,
            BigDouble oldTargetValue,
            BigDouble price,
            BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            OldPcId = oldPcId ?? string.Empty;
            OldPcName = oldPcName ?? string.Empty;
            OfferId = offerId ?? string.Empty;
            OfferName = offerName ?? string.Empty;
            OldTargetValue = oldTargetValue;
            Price = price;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Identified only by slot and offer id; there is no PC id.
    /// </summary>
    public readonly struct ReadyPcInstallFailed
    {
        public int SlotIndex { get; }
        public string OfferId { get; }
        public ReadyPcInstallFailureReason FailureReason { get; }
        public string Message { get; }

        public ReadyPcInstallFailed(
            int slotIndex,
            string offerId,
            ReadyPcInstallFailureReason failureReason,
            string message)
        {
            SlotIndex = slotIndex;
            OfferId = offerId ?? string.Empty;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Same fields as ReadyPcInstalled without the offer id and name.
    /// </summary>
    public readonly struct BuildPcInstalled
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }

        public BuildPcInstalled(int slotIndex, string pcId, string pcName, BigDouble price, BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            Price = price;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Same shape as ReadyPcReplaced without the offer fields; OldTargetValue, Price and FinalCost
    /// are stored as given.
    /// </summary>
    public readonly struct BuildPcReplaced
    {
        public int SlotIndex { get; }
        public string PcId { get; }
        public string PcName { get; }
        public string OldPcId { get; }
        public string OldPcName { get; }
        public BigDouble OldTargetValue { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }

        public BuildPcReplaced(
            int slotIndex,
            string pcId,
            string pcName,
            string oldPcId,
            string oldPcName,
            BigDouble oldTargetValue,
            BigDouble price,
            BigDouble finalCost)
        {
            SlotIndex = slotIndex;
            PcId = pcId ?? string.Empty;
            PcName = pcName ?? string.Empty;
            OldPcId = oldPcId ?? string.Empty;
            OldPcName = oldPcName ?? string.Empty;
            OldTargetValue = oldTargetValue;
            Price = price;
            FinalCost = finalCost;
        }
    }

    /// <summary>
    /// Uses BuildPcFailureReason, the same enum BuildPcQuote and BuildPcResult report, whereas the
    /// other failure structs use their own reason types.
    /// </summary>
    public readonly struct BuildPcInstallFailed
    {
        public int SlotIndex { get; }
        public BuildPcFailureReason FailureReason { get; }
        public string Message { get; }

        public BuildPcInstallFailed(int slotIndex, BuildPcFailureReason failureReason, string message)
        {
            SlotIndex = slotIndex;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
        }
    }
}
