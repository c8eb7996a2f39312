/*
 * Immutable record of an attempted ready-PC install, derived from its quote. Success takes the
 * slot, offer and replacement flag from the quote and reads the new weighted score and per-minute
 * revenue from the PC when called. It must therefore follow the install and take the previous
 * figures captured before it. Failure copies the reason, slot, offer and replacement flag from the
 * quote and keeps a null PC and zero figures.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReadyPcInstallResult
    {
        public bool Succeeded { get; }
        public bool Failed => !Succeeded;
        public ReadyPcInstallFailureReason FailureReason { get; }
        public string Message { get; }
        public ReadyPcInstallQuote Quote { get; }
        public int SlotIndex { get; }
        public PcRuntime Pc { get; }
        public ReadyPcOffer Offer { get; }
        public bool WasReplacement { get; }
        public double PreviousWeightedScore { get; }
        public double NewWeightedScore { get; }
        public BigDouble PreviousRevenue { get; }
        public BigDouble NewRevenue { get; }

        private ReadyPcInstallResult(
            bool succeeded,
            ReadyPcInstallFailureReason failureReason,
            string message,
            ReadyPcInstallQuote quote,
            int slotIndex,
            PcRuntime pc,
            ReadyPcOffer offer,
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
            Offer = offer;
            WasReplacement = wasReplacement;
            PreviousWeightedScore = previousWeightedScore;
            NewWeightedScore = newWeightedScore;
            PreviousRevenue = previousRevenue;
            NewRevenue = newRevenue;
        }

        /// <summary>
        /// A null quote gives slot -1, no offer and WasReplacement false. A null pc gives zero for
        /// the new score and revenue.
        /// </summary>
        public static ReadyPcInstallResult Success(ReadyPcInstallQuote quote, PcRuntime pc, double previousWeightedScore, BigDouble previousRevenue)
        {
            return new ReadyPcInstallResult(
                true,
                ReadyPcInstallFailureReason.None,
                string.Empty,
                quote,
                quote != null ? quote.SlotIndex : -1,
                pc,
                quote != null ? quote.Offer : null,
                quote != null && quote.IsReplacement,
                previousWeightedScore,
                pc != null ? pc.WeightedScore : 0d,
                previousRevenue,
                pc != null ? pc.PcMinuteRevenue : BigDouble.Zero);
        }

        public static ReadyPcInstallResult Failure(ReadyPcInstallQuote quote, string message = null)
        {
            // Unknown stands in when there is no quote.
            ReadyPcInstallFailureReason reason = quote != null ? quote.FailureReason : ReadyPcInstallFailureReason.Unknown;
            // A non-empty message argument overrides the quote's message. WasReplacement still
            // reflects the quote even though nothing was installed.
            return new ReadyPcInstallResult(
                false,
                reason,
                string.IsNullOrEmpty(message) && quote != null ? quote.Message : message,
                quote,
                quote != null ? quote.SlotIndex : -1,
                null,
                quote != null ? quote.Offer : null,
                quote != null && quote.IsReplacement,
                0d,
                0d,
                BigDouble.Zero,
                BigDouble.Zero);
        }
    }
}
