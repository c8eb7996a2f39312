/*
 * Immutable record of an attempted part install, built from the quote that preceded it. Success
 * copies the slot and components from the quote and reads the new weighted score and per-minute
 * revenue from the PC at call time. It therefore belongs after the install has changed the PC,
 * with the previous figures captured by the caller beforehand. Failure takes its reason and, by
 * default, its message from the quote and leaves all score and revenue figures at zero.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PcComponentInstallResult
    {
        public bool Succeeded { get; }
        public bool Failed => !Succeeded;
        public PcComponentInstallFailureReason FailureReason { get; }
        public string Message { get; }
        public PcComponentInstallQuote Quote { get; }
        public int SlotIndex { get; }
        public PcRuntime Pc { get; }
        public PcComponentDefinition OldComponent { get; }
        public PcComponentDefinition NewComponent { get; }
        public bool WasReplacement { get; }
        public bool BecameComplete { get; }
        public double PreviousWeightedScore { get; }
        public double NewWeightedScore { get; }
        public BigDouble PreviousRevenue { get; }
        public BigDouble NewRevenue { get; }

        private PcComponentInstallResult(
            bool succeeded,
            PcComponentInstallFailureReason failureReason,
            string message,
            PcComponentInstallQuote quote,
            int slotIndex,
            PcRuntime pc,
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            bool becameComplete,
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
            OldComponent = oldComponent;
            NewComponent = newComponent;
            // Derived from the old component rather than read from the quote, so a null quote
            // gives false.
            WasReplacement = oldComponent != null;
            BecameComplete = becameComplete;
            PreviousWeightedScore = previousWeightedScore;
            NewWeightedScore = newWeightedScore;
            PreviousRevenue = previousRevenue;
            NewRevenue = newRevenue;
        }

        /// <summary>
        /// A null quote still yields a success with slot -1 and no components. A null pc gives a
        /// new score and revenue of zero.
        /// </summary>
        public static PcComponentInstallResult Success(PcComponentInstallQuote quote, PcRuntime pc, bool becameComplete, double previousWeightedScore, BigDouble previousRevenue)
        {
            return new PcComponentInstallResult(
                true,
                PcComponentInstallFailureReason.None,
                string.Empty,
                quote,
                quote != null ? quote.SlotIndex : -1,
                pc,
                quote != null ? quote.OldComponent : null,
                quote != null ? quote.NewComponent : null,
                becameComplete,
                previousWeightedScore,
                pc != null ? pc.WeightedScore : 0d,
                previousRevenue,
                pc != null ? pc.PcMinuteRevenue : BigDouble.Zero);
        }

        public static PcComponentInstallResult Failure(PcComponentInstallQuote quote, string message = null)
        {
            // With no quote the reason falls back to Unknown.
            PcComponentInstallFailureReason reason = quote != null ? quote.FailureReason : PcComponentInstallFailureReason.Unknown;
            // A non-empty message argument wins over the quote's message; with neither, the
            // constructor turns null into an empty string. Pc is always null on failure.
            return new PcComponentInstallResult(
                false,
                reason,
                string.IsNullOrEmpty(message) && quote != null ? quote.Message : message,
                quote,
                quote != null ? quote.SlotIndex : -1,
                null,
                quote != null ? quote.OldComponent : null,
                quote != null ? quote.NewComponent : null,
                false,
                0d,
                0d,
                BigDouble.Zero,
                BigDouble.Zero);
        }
    }
}
