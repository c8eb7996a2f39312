using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Result of one won FreeCell deal.</summary>
    public readonly struct FreeCellWinResult
    {
        /// <summary>
        /// Reward is zero whenever RewardGranted is false; AlreadyPaid tells a deal paid by an
        /// earlier win from a reward that could not be paid.
        /// </summary>
        public FreeCellWinResult(int dealNumber, BigDouble reward, bool rewardGranted, bool alreadyPaid)
        {
            DealNumber = dealNumber;
            Reward = reward;
            RewardGranted = rewardGranted;
            AlreadyPaid = alreadyPaid;
        }

        public int DealNumber { get; }
        public BigDouble Reward { get; }
        public bool RewardGranted { get; }
        public bool AlreadyPaid { get; }
    }
}
