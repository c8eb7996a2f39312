/*
 * Immutable outcome of pricing a single part install into a slot, built only through its three
 * factory methods. Success marks the install as allowed and carries prices plus current and
 * preview revenue calculations. Blocked carries the same data, but with CanInstall false and a
 * reason. Failure keeps only the slot, reason, message and optional new part, with zero prices and
 * placeholder revenue calculations. Neither non-success path ever reports the None reason.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// The constructor is private, so every instance comes from Success, Failure or Blocked.
    /// </summary>
    public sealed class PcComponentInstallQuote
    {
        public bool CanInstall { get; }
        public PcComponentInstallFailureReason FailureReason { get; }
        public string Message { get; }
        public int SlotIndex { get; }
        public PcComponentInstallTargetState TargetState { get; }
        public PcComponentDefinition OldComponent { get; }
        public PcComponentDefinition NewComponent { get; }
        public BigDouble Price { get; }
        public BigDouble FinalCost { get; }
        public PcRevenueCalculation CurrentRevenueCalculation { get; }
        public PcRevenueCalculation PreviewRevenueCalculation { get; }
        public bool HasMarketDiscount { get; }
        /// <summary>
        /// The constructor clamps this to zero or above; nothing caps it from above.
        /// </summary>
        public float MarketDiscountPercent { get; }
        /// <summary>
        /// A quote counts as a replacement only when it names an old component; a Failure quote
        /// always leaves OldComponent null.
        /// </summary>
        public bool IsReplacement => OldComponent != null;

        private PcComponentInstallQuote(
            bool canInstall,
            PcComponentInstallFailureReason failureReason,
            string message,
            int slotIndex,
            PcComponentInstallTargetState targetState,
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            BigDouble price,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation,
            bool hasMarketDiscount = false,
            float marketDiscountPercent = 0f)
        {
            CanInstall = canInstall;
            FailureReason = failureReason;
            // A null message becomes an empty string, so Message is never null.
            Message = message ?? string.Empty;
            SlotIndex = slotIndex;
            TargetState = targetState;
            OldComponent = oldComponent;
            NewComponent = newComponent;
            Price = price;
            FinalCost = finalCost;
            CurrentRevenueCalculation = currentRevenueCalculation;
            PreviewRevenueCalculation = previewRevenueCalculation;
            HasMarketDiscount = hasMarketDiscount;
            // A negative discount such as -5 is stored as 0; positive values pass through
            // unchanged.
            MarketDiscountPercent = marketDiscountPercent < 0f ? 0f : marketDiscountPercent;
        }

        /// <summary>
        /// Message is empty and the reason is None; the discount arguments default to no discount.
        /// </summary>
        public static PcComponentInstallQuote Success(
            int slotIndex,
            PcComponentInstallTargetState targetState,
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            BigDouble price,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation,
            bool hasMarketDiscount = false,
            float marketDiscountPercent = 0f)
        {
            return new PcComponentInstallQuote(
                true,
                PcComponentInstallFailureReason.None,
                string.Empty,
                slotIndex,
                targetState,
                oldComponent,
                newComponent,
                price,
                finalCost,
                currentRevenueCalculation,
                previewRevenueCalculation,
                hasMarketDiscount,
                marketDiscountPercent);
        }

        public static PcComponentInstallQuote Failure(int slotIndex, PcComponentInstallFailureReason failureReason, string message, PcComponentDefinition newComponent = null)
        {
            // A failure must carry a real reason, so None is turned into Unknown, keeping
            // CanInstall false paired with a non-None FailureReason.
            if (failureReason == PcComponentInstallFailureReason.None)
                failureReason = PcComponentInstallFailureReason.Unknown;

            // Target state is Unknown and there is no old component. Both prices are zero, and
            // both revenue calculations are built from false and zeros.
            return new PcComponentInstallQuote(
                false,
                failureReason,
                message,
                slotIndex,
                PcComponentInstallTargetState.Unknown,
                null,
                newComponent,
                BigDouble.Zero,
                BigDouble.Zero,
                new PcRevenueCalculation(false, 0d, BigDouble.Zero),
                new PcRevenueCalculation(false, 0d, BigDouble.Zero));
        }

        /// <summary>
        /// Takes the same data as Success plus a reason and message, so a refused install still
        /// reports its prices, target state, components and revenue preview.
        /// </summary>
        public static PcComponentInstallQuote Blocked(
            int slotIndex,
            PcComponentInstallFailureReason failureReason,
            string message,
            PcComponentInstallTargetState targetState,
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            BigDouble price,
            BigDouble finalCost,
            PcRevenueCalculation currentRevenueCalculation,
            PcRevenueCalculation previewRevenueCalculation,
            bool hasMarketDiscount = false,
            float marketDiscountPercent = 0f)
        {
            // Same None-to-Unknown rule as Failure.
            if (failureReason == PcComponentInstallFailureReason.None)
                failureReason = PcComponentInstallFailureReason.Unknown;

            return new PcComponentInstallQuote(
                false,
                failureReason,
                message,
                slotIndex,
                targetState,
                oldComponent,
                newComponent,
                price,
                finalCost,
                currentRevenueCalculation,
                previewRevenueCalculation,
                hasMarketDiscount,
                marketDiscountPercent);
        }
    }
}
