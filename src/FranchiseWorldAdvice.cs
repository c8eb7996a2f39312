using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// The HUD's advice: the purchase that buys the most per unit of money right now, with what it
    /// gains. Found is false when nothing is worth advising.
    /// </summary>
    public readonly struct FranchiseWorldAdvice
    {
        public bool Found { get; }
        public FranchiseWorldActionKind Kind { get; }
        public int Target { get; }
        public BigDouble Price { get; }
        /// <summary>Cafes per minute gained, over every market.</summary>
        public double CafesGain { get; }
        /// <summary>Income per second gained, over every market.</summary>
        public BigDouble IncomeGain { get; }
        public bool Affordable { get; }

        public FranchiseWorldAdvice(
            FranchiseWorldActionKind kind,
            int target,
            BigDouble price,
            double cafesGain,
            BigDouble incomeGain,
            bool affordable)
        {
            Found = true;
            Kind = kind;
            Target = target;
            Price = price;
            CafesGain = cafesGain;
            IncomeGain = incomeGain;
            Affordable = affordable;
        }
    }
}
