/*
 * Immutable records for licence events and results. LicencePurchased names a bought title and
 * edition, and LicenceGamePrizeResult reports what AwardMatch paid and any cooldown.
 */
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace InternetCafeIdle
{
    public readonly struct LicencePurchased
    {
        public string TitleKey
        {
            get;
        }

        public int Edition
        {
            get;
        }

        public LicencePurchased(string titleKey, int edition)
        {
            TitleKey = titleKey;
            Edition = edition;
        }
    }

    public readonly struct LicenceGamePrizeResult
    {
        public BigDouble Amount
        {
            get;
        }

        public bool Paid
        {
            get;
        }

        public bool OnCooldown
        {
            get;
        }

        public double CooldownRemainingSeconds
        {
            get;
        }

        /// <summary>
        /// AwardMatch fills this in one of three ways: paid with the amount and 300 s; on cooldown
        /// with zero and the seconds left; or all zero and false when nothing was paid.
        /// </summary>
        public LicenceGamePrizeResult(BigDouble amount, bool paid, bool onCooldown, double cooldownRemainingSeconds)
        {
            Amount = amount;
            Paid = paid;
            OnCooldown = onCooldown;
            CooldownRemainingSeconds = cooldownRemainingSeconds;
        }
    }
}
