/*
 * Serializable balance row that pairs a manual upgrade id with a display name and a cost. Its
 * getters fix up the stored values each time they are read, and the serialized data itself is
 * never changed.
 */
using System;
using UnityEngine;
using Numbers = InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class ManualUpgradeCostBalance
    {
        [SerializeField]
        [Tooltip("Stable manual upgrade id.")]
        private string upgradeId;

        [SerializeField]
        [Tooltip("Designer-facing upgrade name.")]
        private string displayName;

        [SerializeField]
        [Tooltip("Upgrade cost.")]
        private Numbers.BigDoubleSerialized cost = new Numbers.BigDoubleSerialized(Numbers.BigDouble.Zero);

        public ManualUpgradeCostBalance()
        {
        }

        /// <summary>
        /// The int cost is widened to double before it is wrapped, so rows built in code always
        /// hold whole-number costs.
        /// </summary>
        public ManualUpgradeCostBalance(string upgradeId, string displayName, int cost)
        {
            this.upgradeId = upgradeId;
            this.displayName = displayName;
            this.cost = new Numbers.BigDoubleSerialized((double)cost);
        }

        public string UpgradeId
        {
            get { return upgradeId ?? string.Empty; }
        }

        public string DisplayName
        {
            // A blank or whitespace name falls back to the id, which reads as empty when unset.
            get { return string.IsNullOrWhiteSpace(displayName) ? UpgradeId : displayName; }
        }

        public Numbers.BigDouble Cost
        {
            // A null field or a negative stored cost reads as zero.
            get { return cost == null ? Numbers.BigDouble.Zero : Numbers.BigDouble.Max(Numbers.BigDouble.Zero, cost.ToBigDouble()); }
        }
    }
}
