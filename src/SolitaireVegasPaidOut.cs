using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>A Vegas deal ended with a positive score and its payout reached the wallet.</summary>
    public readonly struct SolitaireVegasPaidOut
    {
        public SolitaireVegasPaidOut(BigDouble payout, int score)
        {
            Payout = payout;
            Score = score;
        }

        public BigDouble Payout { get; }
        public int Score { get; }
    }
}
