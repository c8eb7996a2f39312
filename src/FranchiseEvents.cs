namespace InternetCafeIdle
{
    using Numbers;

    /// <summary>Published after a city captures its first branch.</summary>
    public readonly struct FranchiseBranchOpened
    {
        /// <summary>Creates a branch-opened event.</summary>
        public FranchiseBranchOpened(string cityKey, int openIndex)
        {
            // Stored as given: unlike the money events, a null CityKey is not replaced. OpenIndex
            // uses the same zero-based count as GetOpenCost, so the first branch is 0.
            this.CityKey = cityKey;
            this.OpenIndex = openIndex;
        }
        /// <summary>City key that was opened.</summary>
        public string CityKey { get; }
        /// <summary>Zero-based order the city was opened in.</summary>
        public int OpenIndex { get; }
    }

    /// <summary>Published after a branch's level increases.</summary>
    public readonly struct FranchiseBranchUpgraded
    {
        /// <summary>Creates a branch-upgraded event.</summary>
        public FranchiseBranchUpgraded(string cityKey, int level)
        {
            // Level is the value after the increase, not the previous level.
            this.CityKey = cityKey;
            this.Level = level;
        }
        /// <summary>City key that was upgraded.</summary>
        public string CityKey { get; }
        /// <summary>New level.</summary>
        public int Level { get; }
    }

    /// <summary>Published flat franchise income credited to the authoritative wallet.</summary>
    public readonly struct FranchiseIncomeEarned
    {
        /// <summary>Creates a franchise-income-earned event.</summary>
        public FranchiseIncomeEarned(BigDouble amount, BigDouble totalRevenue)
        {
            // TotalRevenue already includes this Amount.
            this.Amount = amount;
            this.TotalRevenue = totalRevenue;
        }
        /// <summary>Amount credited.</summary>
        public BigDouble Amount { get; }
        /// <summary>Lifetime franchise revenue after this event.</summary>
        public BigDouble TotalRevenue { get; }
    }
}
