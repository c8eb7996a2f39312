using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    // WHAT: a trial CD dispatch: its kind, how many, and why it could not go.
    public readonly struct FranchiseWorldCdPlan
    {
        public FranchiseWorldCdKind Kind { get; }
        public int Count { get; }
        public FranchiseWorldBlockReason Reason { get; }

        public FranchiseWorldCdPlan(
            FranchiseWorldCdKind kind,
            int count,
            FranchiseWorldBlockReason reason)
        {
            Kind = kind;
            Count = count;
            Reason = reason;
        }
    }

    // WHAT: a director buy: the action, its market, and its price.
    public readonly struct FranchiseWorldDirectorOption
    {
        public FranchiseWorldActionKind Kind { get; }
        public int Market { get; }
        public BigDouble Price { get; }

        public FranchiseWorldDirectorOption(FranchiseWorldActionKind kind, int market, BigDouble price)
        {
            Kind = kind;
            Market = market;
            Price = price;
        }
    }

    // WHAT: a checked action said plainly: what it is, where, whether it can be done now, why not,
    // and its price.
    public readonly struct FranchiseWorldActionCheck
    {
        public FranchiseWorldActionKind Kind { get; }
        public int Target { get; }
        public bool CanDo { get; }
        public FranchiseWorldBlockReason Reason { get; }
        public BigDouble Price { get; }
        public bool HasPrice { get; }
        /// <summary>
        /// True only when money is the sole blocking reason.
        /// </summary>
        public bool OnlyMoneyMissing => Reason == FranchiseWorldBlockReason.NotEnoughMoney;

        public FranchiseWorldActionCheck(
            FranchiseWorldActionKind kind,
            int target,
            FranchiseWorldBlockReason reason,
            BigDouble price,
            bool hasPrice)
        {
            Kind = kind;
            Target = target;
            // CanDo comes only from the reason; any reason other than None blocks the action.
            CanDo = reason == FranchiseWorldBlockReason.None;
            Reason = reason;
            Price = price;
            HasPrice = hasPrice;
        }
    }

    // The multipliers that make up a market's speed; Total is their product.
    public readonly struct FranchiseWorldSpeedFactors
    {
        public double PhoneLines { get; }
        public double Focus { get; }
        public double Momentum { get; }
        public double ManagerDesk { get; }
        public double Cables { get; }
        public double Region { get; }
        /// <summary>
        /// One zero factor zeroes the speed; for example, 2 × 1.5 × 1 × 1 × 1 × 1 = 3.
        /// </summary>
        public double Total => PhoneLines * Focus * Momentum * ManagerDesk * Cables * Region;

        public FranchiseWorldSpeedFactors(
            double phoneLines,
            double focus,
            double momentum,
            double managerDesk,
            double cables,
            double region)
        {
            PhoneLines = phoneLines;
            Focus = focus;
            Momentum = momentum;
            ManagerDesk = managerDesk;
            Cables = cables;
            Region = region;
        }
    }

    // WHAT: the multipliers on a market's earnings; Total is their product.
    public readonly struct FranchiseWorldEarnFactors
    {
        public double ImportDuty { get; }
        public double PowerCuts { get; }
        public double Evening { get; }
        public double Night { get; }
        /// <summary>
        /// For example, 0.5 × 1 × 1.2 × 1 = 0.6.
        /// </summary>
        public double Total => ImportDuty * PowerCuts * Evening * Night;

        public FranchiseWorldEarnFactors(double importDuty, double powerCuts, double evening, double night)
        {
            ImportDuty = importDuty;
            PowerCuts = powerCuts;
            Evening = evening;
            Night = night;
        }
    }

    // WHAT: a standalone wallet that records what is earned and spent; used for away time.
    public sealed class FranchiseWorldPurse : IFranchiseWorldWallet
    {
        /// <summary>
        /// Balance equals start plus TotalEarned minus TotalSpent.
        /// </summary>
        public BigDouble Balance { get; private set; }
        public BigDouble TotalEarned { get; private set; } = BigDouble.Zero;
        public BigDouble TotalSpent { get; private set; } = BigDouble.Zero;

        public FranchiseWorldPurse(BigDouble start)
        {
            // A negative start is clamped to zero.
            Balance = start > BigDouble.Zero ? start : BigDouble.Zero;
        }

        public bool CanAfford(BigDouble amount)
        {
            // Negative amounts are refused; an amount equal to the balance is allowed.
            return amount >= BigDouble.Zero && Balance >= amount;
        }

        public bool TrySpend(BigDouble amount, string reason)
        {
            // A refused spend leaves the balance and both totals untouched; reason is not
            // recorded.
            if (!CanAfford(amount))
            {
                return false;
            }

            Balance -= amount;
            TotalSpent += amount;
            return true;
        }

        public void Earn(BigDouble amount)
        {
            // Zero and negative amounts are ignored, so TotalEarned only ever grows.
            if (amount > BigDouble.Zero)
            {
                Balance += amount;
                TotalEarned += amount;
            }
        }
    }
}
