/*
 * Tracks one postcard per flagship market in FranchiseWorldState. Mail marks a postcard mailed and
 * unread. CheckRead decides, without changing anything, whether it can be read, and TryRead
 * repeats that check before setting the read flag and adding a trial CD. BuildLogNote formats a
 * log entry keyed by the market's flagship name.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public readonly struct FranchiseWorldAwayCompleted
    {
        public FranchiseWorldAwayResult Result { get; }
        public FranchiseWorldAwayCompleted(FranchiseWorldAwayResult result)
        {
            Result = result;
        }
    }

    public static class FranchiseWorldPostcards
    {
        public const int PostcardTrialCds = 1;
        public const string LogKey = "franchiseworld.postcard.log";

        /// <summary>
        /// Returns false for a null state, an out-of-range index, a market without a flagship, or a
        /// postcard already mailed, so mailing twice never resets a read flag.
        /// </summary>
        public static bool Mail(FranchiseWorldState state, int market)
        {
            if (state == null || market < 0 || market >= state.PostcardMailed.Length)
            {
                return false;
            }
            if (!FranchiseWorldCatalog.Markets[market].HasFlagship || state.PostcardMailed[market])
            {
                return false;
            }
            state.PostcardMailed[market] = true;
            state.PostcardRead[market] = false;
            return true;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first that fails names the result: no postcard,
        /// then already read, then trial CDs locked, then stock full. A null sim counts as no
        /// postcard.
        /// </summary>
        public static FranchiseWorldPostcardResult CheckRead(FranchiseWorldSim sim, int market)
        {
            FranchiseWorldState state = sim == null ? null : sim.State;
            if (state == null || market < 0 || market >= state.PostcardMailed.Length || !state.PostcardMailed[market])
            {
                return FranchiseWorldPostcardResult.NoPostcard;
            }
            if (state.PostcardRead[market])
            {
                return FranchiseWorldPostcardResult.AlreadyRead;
            }
            if (!sim.TrialCdsOn)
            {
                return FranchiseWorldPostcardResult.TrialCdsLocked;
            }
            if (state.TrialCds >= sim.TrialCdMax)
            {
                return FranchiseWorldPostcardResult.StockFull;
            }
            return FranchiseWorldPostcardResult.Read;
        }

        /// <summary>
        /// Reads one market's mailed postcard: a trial CD, capped at the stock. A postcard that
        /// cannot be read yet stays mailed-and-unread.
        /// </summary>
        public static FranchiseWorldPostcardResult TryRead(FranchiseWorldSim sim, int market)
        {
            FranchiseWorldPostcardResult result = CheckRead(sim, market);
            if (result != FranchiseWorldPostcardResult.Read)
            {
                return result;
            }
            FranchiseWorldState state = sim.State;
            state.PostcardRead[market] = true;
            // Math.Min keeps the stock at TrialCdMax even though CheckRead already saw room; for
            // example, 2 of 3 becomes 3.
            state.TrialCds = Math.Min(sim.TrialCdMax, state.TrialCds + 1);
            return result;
        }

        /// <summary>
        /// Indexes the market catalog directly, so market must be a valid catalog index.
        /// </summary>
        public static string BuildLogNote(int market)
        {
            return ResearchReceiptPayload.BuildNote(
                LogKey,
                ResearchReceiptPayload.Key(FranchiseWorldCatalog.Markets[market].FlagshipNameKey));
        }
    }
}
