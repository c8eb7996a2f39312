using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// The money the franchise world simulation spends and earns: the live wallet while playing,
    /// a purse of its own for away time.
    /// </summary>
    public interface IFranchiseWorldWallet
    {
        BigDouble Balance { get; }

        bool CanAfford(BigDouble amount);

        bool TrySpend(BigDouble amount, string reason);

        void Earn(BigDouble amount);
    }
}
