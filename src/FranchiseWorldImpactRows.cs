namespace InternetCafeIdle
{
    /// <summary>
    /// The rows of an impact table, formatted: a label, the value now and the value after, per
    /// row. The price row holds the price now and the cash after. Filled by
    /// FranchiseWorldExplain, shown by FranchiseWorldImpactView and the project tiles.
    /// </summary>
    public sealed class FranchiseWorldImpactRows
    {
        /// <summary>Rows a table holds; further rows are dropped.</summary>
        public const int Capacity = 4;

        public readonly string[] Labels = new string[Capacity];
        public readonly string[] Now = new string[Capacity];
        public readonly string[] After = new string[Capacity];
        public readonly bool[] IsPrice = new bool[Capacity];

        public int Count { get; private set; }

        /// <summary>True when the price row's price is more than the cash.</summary>
        public bool PriceShort { get; set; }

        public void Clear()
        {
            for (int k = 0; k < Capacity; k++)
            {
                Labels[k] = null;
                Now[k] = null;
                After[k] = null;
                IsPrice[k] = false;
            }

            Count = 0;
            PriceShort = false;
        }

        /// <summary>Adds a row; false when the table is full.</summary>
        public bool Add(string label, string now, string after, bool isPrice = false)
        {
            if (Count >= Capacity)
            {
                return false;
            }

            Labels[Count] = label;
            Now[Count] = now;
            After[Count] = after;
            IsPrice[Count] = isPrice;
            Count++;
            return true;
        }

        public void CopyFrom(FranchiseWorldImpactRows other)
        {
            Clear();
            if (other == null)
            {
                return;
            }

            for (int k = 0; k < other.Count; k++)
            {
                Add(other.Labels[k], other.Now[k], other.After[k], other.IsPrice[k]);
            }

            PriceShort = other.PriceShort;
        }
    }
}
