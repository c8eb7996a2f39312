/*
 * Holds the money balance with lifetime earned and spent totals. Spending and earning validate the
 * amount and update the balance and a total. They then publish a specific event followed by
 * MoneyChanged through the dispatcher, and publish nothing when it is null. Debug credits and
 * minimum-balance top-ups change only the balance. Restore sets all three values directly and
 * publishes nothing.
 */
namespace InternetCafeIdle
{
    using Numbers;
    using UnityEngine;

    /// <summary>Authoritative money balance.</summary>
    public sealed class WalletService
    {
        readonly RuntimeEventDispatcher events;

        /// <summary>Initializes the wallet with a starting balance of 1000.</summary>
        public WalletService(RuntimeEventDispatcher events)
        {
            this.events = events;
            this.CurrentMoney = new BigDouble(1000d);
            this.TotalEarned = BigDouble.Zero;
            this.TotalSpent = BigDouble.Zero;
        }

        /// <summary>Current authoritative balance.</summary>
        public BigDouble CurrentMoney { get; private set; }
        /// <summary>Lifetime total earned this save.</summary>
        public BigDouble TotalEarned { get; private set; }
        /// <summary>Lifetime total spent this save.</summary>
        public BigDouble TotalSpent { get; private set; }

        /// <summary>True when the balance can cover <paramref name="amount"/>.</summary>
        public bool CanAfford(BigDouble amount)
        {
            // Negative amounts are never affordable, whatever the balance.
            return IsPositiveOrZero(amount) && this.CurrentMoney >= amount;
        }

        /// <summary>Attempts to spend <paramref name="amount"/>, failing if the balance cannot cover it.</summary>
        public RuntimeActionResult TrySpend(BigDouble amount, string reason)
        {
            // A negative amount fails before any logging or event, with a different failure reason
            // from an unaffordable spend.
            if (!IsPositiveOrZero(amount))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidMoneyAmount, "Spend amount cannot be negative.");
            }

            if (!this.CanAfford(amount))
            {
                // An unaffordable spend leaves the balance and totals untouched; it only logs and
                // publishes NotEnoughMoney.
                Debug.LogWarning(
                    "Spend failed: currentMoney=" + BigDoubleFormatter.FormatExact(this.CurrentMoney) +
                    " required=" + BigDoubleFormatter.FormatExact(amount) +
                    " canAfford=" + this.CanAfford(amount) +
                    " reason=" + (reason ?? string.Empty));
                this.events?.Publish(new NotEnoughMoney(this.CurrentMoney, amount, reason));
                return RuntimeActionResult.Failure(RuntimeFailureReason.InsufficientFunds, "Not enough money.");
            }

            BigDouble previousMoney = this.CurrentMoney;
            this.CurrentMoney -= amount;
            this.TotalSpent += amount;
            // MoneySpent goes out before MoneyChanged, and both report the reduced balance:
            // spending 300 from 1000 reports 1000 before and 700 after.
            this.events?.Publish(new MoneySpent(previousMoney, this.CurrentMoney, amount, this.TotalSpent, reason));
            this.events?.Publish(new MoneyChanged(previousMoney, this.CurrentMoney));
            return RuntimeActionResult.Success();
        }

        /// <summary>Adds <paramref name="amount"/> to the balance from <paramref name="source"/>.</summary>
        public RuntimeActionResult Earn(BigDouble amount, string source)
        {
            if (!IsPositiveOrZero(amount))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidMoneyAmount, "Earn amount cannot be negative.");
            }

            BigDouble previousMoney = this.CurrentMoney;
            // A zero amount is accepted and still publishes both events with equal before and
            // after balances.
            this.CurrentMoney += amount;
            this.TotalEarned += amount;
            this.events?.Publish(new MoneyEarned(previousMoney, this.CurrentMoney, amount, this.TotalEarned, source));
            this.events?.Publish(new MoneyChanged(previousMoney, this.CurrentMoney));
            return RuntimeActionResult.Success();
        }

        internal RuntimeActionResult CreditForDebug(BigDouble amount)
        {
            if (!IsPositiveOrZero(amount))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidMoneyAmount, "Debug credit amount cannot be negative.");
            }

            BigDouble previousMoney = this.CurrentMoney;
            // Unlike Earn, this credit is not added to TotalEarned and publishes only
            // MoneyChanged.
            this.CurrentMoney += amount;
            this.events?.Publish(new MoneyChanged(previousMoney, this.CurrentMoney));
            return RuntimeActionResult.Success();
        }

        static bool IsPositiveOrZero(BigDouble amount) => amount >= BigDouble.Zero;

        internal bool EnsureMinimumBalance(BigDouble minimumMoney)
        {
            // Returns false with no change when the minimum is zero or less, or already met. A
            // balance of 200 with a minimum of 500 is raised to 500 and returns true, leaving
            // TotalEarned unchanged.
            if (minimumMoney <= BigDouble.Zero || this.CurrentMoney >= minimumMoney)
            {
                return false;
            }

            BigDouble previousMoney = this.CurrentMoney;
            this.CurrentMoney = minimumMoney;
            this.events?.Publish(new MoneyChanged(previousMoney, this.CurrentMoney));
            return true;
        }

        internal void Restore(BigDouble currentMoney, BigDouble totalEarned, BigDouble totalSpent)
        {
            // Values are assigned as given, with no negative check and no event published.
            this.CurrentMoney = currentMoney;
            this.TotalEarned = totalEarned;
            this.TotalSpent = totalSpent;
        }
    }
}
