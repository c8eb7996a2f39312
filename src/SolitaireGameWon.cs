using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>A Solitaire deal was won; carries the same values as its SolitaireWinResult.</summary>
    public readonly struct SolitaireGameWon
    {
        public SolitaireGameWon(BigDouble reward, bool rewardGranted, int moves, double elapsedSeconds)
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
