namespace InternetCafeIdle
{
    using Numbers;

    /// <summary>Published after the authoritative money value changes.</summary>
    public readonly struct MoneyChanged
    {
        /// <summary>Creates a money changed event.</summary>
        public MoneyChanged(BigDouble previousMoney, BigDouble currentMoney)
        {
            // The wallet also publishes this event on debug credit and minimum-balance top-ups,
            // which raise no earned event. Listeners that must see every balance move should
            // subscribe here.
            this.PreviousMoney = previousMoney;
            this.CurrentMoney = currentMoney;
        }
        /// <summary>Balance before the change.</summary>
        public BigDouble PreviousMoney { get; }
        /// <summary>Balance after the change.</summary>
        public BigDouble CurrentMoney { get; }
    }

    /// <summary>Published whenever money is earned and added to the authoritative balance.</summary>
    public readonly struct MoneyEarned
    {
        /// <summary>Creates a money earned event.</summary>
        public MoneyEarned(BigDouble previousMoney, BigDouble currentMoney, BigDouble amount, BigDouble totalEarned, string source)
        {
            this.PreviousMoney = previousMoney;
            this.CurrentMoney = currentMoney;
            // As published by the wallet, Amount equals CurrentMoney minus PreviousMoney, and
            // TotalEarned already includes this Amount.
            this.Amount = amount;
            this.TotalEarned = totalEarned;
            // A null source becomes empty so subscribers never have to null-check it.
            this.Source = source ?? string.Empty;
        }
        /// <summary>Balance before the earn.</summary>
        public BigDouble PreviousMoney { get; }
        /// <summary>Balance after the earn.</summary>
        public BigDouble CurrentMoney { get; }
        /// <summary>Amount earned.</summary>
        public BigDouble Amount { get; }
        /// <summary>Lifetime total earned after this event.</summary>
        public BigDouble TotalEarned { get; }
        /// <summary>Source key or string this money was earned from.</summary>
        public string Source { get; }
    }

    /// <summary>Published whenever money is spent and removed from the authoritative balance.</summary>
    public readonly struct MoneySpent
    {
        /// <summary>Creates a money spent event.</summary>
        public MoneySpent(BigDouble previousMoney, BigDouble currentMoney, BigDouble amount, BigDouble totalSpent, string reason)
        {
            this.PreviousMoney = previousMoney;
            this.CurrentMoney = currentMoney;
            // TotalSpent already includes this Amount, and PreviousMoney minus Amount equals
            // CurrentMoney.
            this.Amount = amount;
            this.TotalSpent = totalSpent;
            this.Reason = reason ?? string.Empty;
        }
        /// <summary>Balance before the spend.</summary>
        public BigDouble PreviousMoney { get; }
        /// <summary>Balance after the spend.</summary>
        public BigDouble CurrentMoney { get; }
        /// <summary>Amount spent.</summary>
        public BigDouble Amount { get; }
        /// <summary>Lifetime total spent after this event.</summary>
        public BigDouble TotalSpent { get; }
        /// <summary>Reason key or string the money was spent on.</summary>
        public string Reason { get; }
    }

    /// <summary>Published when a spend is attempted but the balance cannot cover it.</summary>
    public readonly struct NotEnoughMoney
    {
        /// <summary>Creates a not-enough-money event.</summary>
        public NotEnoughMoney(BigDouble currentMoney, BigDouble requiredMoney, string reason)
        {
            // RequiredMoney is the full price, not the shortfall: a balance of 400 against 1000
            // required means 600 short.
            this.CurrentMoney = currentMoney;
            this.RequiredMoney = requiredMoney;
            this.Reason = reason ?? string.Empty;
        }
        /// <summary>Balance at the time of the failed attempt.</summary>
        public BigDouble CurrentMoney { get; }
        /// <summary>Amount that was required.</summary>
        public BigDouble RequiredMoney { get; }
        /// <summary>Reason the spend was attempted.</summary>
        public string Reason { get; }
    }
}
