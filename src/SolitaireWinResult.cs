/*
 * An immutable record of a won deal as SolitaireService builds it: Reward is zero whenever
 * RewardGranted is false, alongside the move count and seconds at the win.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Result of one finished Solitaire deal.</summary>
    public readonly struct SolitaireWinResult
    {
        public SolitaireWinResult(BigDouble reward, bool rewardGranted, int moves, double elapsedSeconds)
        {
            Reward = reward;
            RewardGranted = rewardGranted;
            Moves = moves;
            ElapsedSeconds = elapsedSeconds;
        }

        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
        public int Moves { get; }
        public double ElapsedSeconds { get; }
    }
}
