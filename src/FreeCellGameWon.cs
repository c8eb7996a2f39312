using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>A FreeCell deal was won; carries the same values as its FreeCellWinResult.</summary>
    public readonly struct FreeCellGameWon
    {
        public FreeCellGameWon(int dealNumber, BigDouble reward, bool rewardGranted)
        {
            DealNumber = dealNumber;
            Reward = reward;
            RewardGranted = rewardGranted;
        }

        public int DealNumber { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
    }
}
