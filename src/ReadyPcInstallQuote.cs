/*
 * Immutable outcome of pricing a whole ready-built PC offer into a slot, made only through
 * Success, Failure and Blocked. Besides the offer price it records the value of the parts already
 * at the target, the final cost, and current and preview revenue calculations. Success always
 * marks the target valid, and Failure always marks it invalid, zeroing every amount except the
 * offer's own price. Blocked lets the caller say whether the target was valid, and no non-success
 * path keeps the None reason.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPcInstallQuote
    {
        public bool CanInstall { get; }
        public ReadyPcInstallFailureReason FailureReason { get; }
        public string Message { get; }
        public int SlotIndex { get; }
        /// <summary>
        /// False on every Failure quote and on Blocked quotes built with false.
        /// </summary>
        public bool HasValidTarget { get; }
        public PcComponentInstallTargetState TargetState { get; }
        public ReadyPcOffer Offer { get; }
        public bool TargetHasAnyParts { get; }
        /// <summary>
        /// Any existing part at the target makes this a replacement; there is no separate
        /// old-component field.
        /// </summary>
        public bool IsReplacement => TargetHasAnyParts;
        public BigDouble OldTargetValue { get; }
        public BigDouble OfferPrice { get; }
        public BigDouble FinalCost { get; }
        public PcRevenueCalculation CurrentRevenueCalculation { get; }
        public PcRevenueCalculation PreviewRevenueCalculation { get; }

        private ReadyPcInstallQuote(
            bool canInstall,
            ReadyPcInstallFailureReason failureReason,
            string message,
            int slotIndex,
            bool hasValidTarget,
            PcComponentInstallTargetState targetState,
            ReadyPcOffer offer,
            bool targetHasAnyParts,
            BigDouble oldTargetValue,
            BigDouble offerPrice,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            CanInstall = canInstall;
            FailureReason = failureReason;
            // A null message becomes an empty string.
            Message = message ?? string.Empty;
            SlotIndex = slotIndex;
            HasValidTarget = hasValidTarget;
            TargetState = targetState;
            Offer = offer;
            TargetHasAnyParts = targetHasAnyParts;
            OldTargetValue = oldTargetValue;
            OfferPrice = offerPrice;
            FinalCost = finalCost;
            CurrentRevenueCalculation = currentRevenueCalculation;
            PreviewRevenueCalculation = previewRevenueCalculation;
        }

        public static ReadyPcInstallQuote Success(
            int slotIndex,
            PcComponentInstallTargetState targetState,
            ReadyPcOffer offer,
            bool targetHasAnyParts,
            BigDouble oldTargetValue,
            BigDouble offerPrice,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            // HasValidTarget is fixed to true and the reason to None.
            return new ReadyPcInstallQuote(
                true,
                ReadyPcInstallFailureReason.None,
                string.Empty,
                slotIndex,
                true,
                targetState,
                offer,
                targetHasAnyParts,
                oldTargetValue,
                offerPrice,
                finalCost,
                currentRevenueCalculation,
                previewRevenueCalculation);
        }

        public static ReadyPcInstallQuote Failure(int slotIndex, ReadyPcInstallFailureReason failureReason, string message, ReadyPcOffer offer = null)
        {
            // None is turned into Unknown, so a failure always names a reason.
            if (failureReason == ReadyPcInstallFailureReason.None)
                failureReason = ReadyPcInstallFailureReason.Unknown;

            // The offer price is kept when an offer is given, while the old target value and final
            // cost are zero. The target state is Unknown and both revenue calculations are built
            // from false and zeros.
            return new ReadyPcInstallQuote(
                false,
                failureReason,
                message,
                slotIndex,
                false,
                PcComponentInstallTargetState.Unknown,
                offer,
                false,
                BigDouble.Zero,
                offer != null ? offer.Price : BigDouble.Zero,
                BigDouble.Zero,
                new PcRevenueCalculation(false, 0d, BigDouble.Zero),
                new PcRevenueCalculation(false, 0d, BigDouble.Zero));
        }

        /// <summary>
        /// Keeps the full pricing and revenue data with CanInstall false; unlike Failure, the
        /// caller passes in whether the target is valid.
        /// </summary>
        public static ReadyPcInstallQuote Blocked(
            int slotIndex,
            ReadyPcInstallFailureReason failureReason,
            string message,
            bool hasValidTarget,
            PcComponentInstallTargetState targetState,
            ReadyPcOffer offer,
            bool targetHasAnyParts,
            BigDouble oldTargetValue,
            BigDouble offerPrice,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation)
        {
            // Same None-to-Unknown rule as Failure.
            if (failureReason == ReadyPcInstallFailureReason.None)
                failureReason = ReadyPcInstallFailureReason.Unknown;

            return new ReadyPcInstallQuote(
                false,
                failureReason,
                message,
                slotIndex,
                hasValidTarget,
                targetState,
                offer,
                targetHasAnyParts,
                oldTargetValue,
                offerPrice,
                finalCost,
                currentRevenueCalculation,
                previewRevenueCalculation);
        }
    }
}
