namespace InternetCafeIdle
{
    using System;
    using System.Collections.Generic;
    using Numbers;

    /// <summary>
    /// Static, non-persisted sample catalog and formulas for franchise expansion. Owned by balance/design, never by
    /// presentation and never a save value.
    /// </summary>
    public static class FranchiseBalance
    {
        /// <summary>Sample region keys. <see cref="Regions"/> owns the catalog values and classifications.</summary>
        public const string RegionEurope = "Europe";
        /// <summary>Sample region key.</summary>
        public const string RegionAmericas = "Americas";
        /// <summary>Sample region key.</summary>
        public const string RegionAsia = "Asia";
        /// <summary>Sample region key.</summary>
        public const string RegionRestOfWorld = "RestOfWorld";

        /// <summary>Maximum level per branch.</summary>
        public const int MaxLevel = 5;

        /// <summary>Multiplicative growth applied per consecutive open (1.2^index).</summary>
        public const double OpenCostGrowth = 1.2;

        /// <summary>Displayed Megabyte cost of opening the first branch, before region or open-index scaling.</summary>
        public static readonly BigDouble OpenCostBase = new BigDouble(50000000d);

        /// <summary>Open-cost multipliers for upgrade levels 2-5; level 1 costs the open cost itself.</summary>
        public static readonly double[] UpgradeCostFactors = { 1d, 1.5d, 2d, 2.5d };

        /// <summary>Authored region catalog: one entry per expansion region, each carrying its open-cost factor and localization key.</summary>
        public static readonly IReadOnlyList<FranchiseRegionDefinition> Regions = new[]
        {
            new FranchiseRegionDefinition(RegionEurope, 1d),
            new FranchiseRegionDefinition(RegionAmericas, 12d),
            new FranchiseRegionDefinition(RegionAsia, 18d),
            new FranchiseRegionDefinition(RegionRestOfWorld, 20d)
        };

        /// <summary>Authored city catalog, ordered so the map shows regions as clustered groups
        /// (12 cities across 4 regions).</summary>
        public static readonly IReadOnlyList<FranchiseCityDefinition> Cities = new[]
        {
            new FranchiseCityDefinition("London", RegionEurope, 51d, 0d, 0.06d),
            new FranchiseCityDefinition("Berlin", RegionEurope, 52d, 13d, 0.06d),
            new FranchiseCityDefinition("Istanbul", RegionEurope, 41d, 29d, 0.06d),
            new FranchiseCityDefinition("NewYork", RegionAmericas, 41d, -74d, 0.08d),
            new FranchiseCityDefinition("Toronto", RegionAmericas, 44d, -79d, 0.08d),
            new FranchiseCityDefinition("SaoPaulo", RegionAmericas, -23d, -46d, 0.08d),
            new FranchiseCityDefinition("Tokyo", RegionAsia, 36d, 140d, 0.1d),
            new FranchiseCityDefinition("Seoul", RegionAsia, 38d, 127d, 0.1d),
            new FranchiseCityDefinition("Singapore", RegionAsia, 1d, 104d, 0.1d),
            new FranchiseCityDefinition("Sydney", RegionRestOfWorld, -34d, 151d, 0.12d),
            new FranchiseCityDefinition("CapeTown", RegionRestOfWorld, -34d, 18d, 0.12d),
            new FranchiseCityDefinition("Mumbai", RegionRestOfWorld, 19d, 73d, 0.12d)
        };

        /// <summary>Total number of catalog cities, used as the maximum branch limit. Not a save concept.</summary>
        public static int MaxBranches { get { return Cities.Count; } }

        /// <summary>Attempts to find a city by key. Returns false for null or unknown keys.</summary>
        public static bool TryGetCity(string key, out FranchiseCityDefinition city)
        {
            // The null check sits in the loop condition, so a null key returns false without
            // comparing. The match is ordinal and case-sensitive ("london" is not found), and the
            // first entry with a matching key wins.
            for (int i = 0; key != null && i < Cities.Count; i++)
            {
                if (string.Equals(Cities[i].Key, key, StringComparison.Ordinal))
                {
                    city = Cities[i];
                    return true;
                }
            }

            city = null;
            return false;
        }

        /// <summary>Attempts to find a region by key. Returns false for null or unknown keys. Not a save concept - region is derived from branches.</summary>
        public static bool TryGetRegion(string key, out FranchiseRegionDefinition region)
        {
            // Same rules as TryGetCity: a null key is never matched, and "europe" does not match
            // "Europe".
            for (int i = 0; key != null && i < Regions.Count; i++)
            {
                if (string.Equals(Regions[i].Key, key, StringComparison.Ordinal))
                {
                    region = Regions[i];
                    return true;
                }
            }

            region = null;
            return false;
        }

        /// <summary>True when <paramref name="key"/> resolves to an authored region.</summary>
        public static bool IsKnownRegion(string key)
        {
            FranchiseRegionDefinition ignored;
            return TryGetRegion(key, out ignored);
        }

        /// <summary>
        /// Effective multiplier for <paramref name="level"/>, clamped to <see cref="MaxLevel"/> and zero for levels at or below zero.
        /// Single source of truth for quarter share calculation and UI display so the two can never disagree.
        /// </summary>
        public static BigDouble GetLevelMultiplier(int level)
        {
            // Level 7 gives 5 and level -1 gives 0.
            return new BigDouble(GetLevelFactor(level));
        }

        /// <summary>Level clamped to 0-<see cref="MaxLevel"/> (level 1 applies the city's <see cref="FranchiseCityDefinition.BaseShare"/> alone).</summary>
        public static int GetLevelFactor(int level)
        {
            // The factor is the level itself, so share grows linearly: level 3 gives three times
            // BaseShare.
            return level <= 0 ? 0 : Math.Min(MaxLevel, level);
        }

        /// <summary>Additive market-share grant a <paramref name="city"/> contributes at <paramref name="level"/>.</summary>
        public static BigDouble GetBranchShare(FranchiseCityDefinition city, int level)
        {
            // Tokyo (0.1) at level 3 contributes 0.3. A null city or level 0 contributes zero.
            return city == null ? BigDouble.Zero : new BigDouble(city.BaseShare) * GetLevelMultiplier(level);
        }

        /// <summary>
        /// Displayed Megabyte cost of opening the city at zero-based <paramref name="openIndex"/> in
        /// <paramref name="regionKey"/>. Unknown regions use a factor of 1.
        /// </summary>
        public static BigDouble GetOpenCost(int openIndex, string regionKey)
        {
            double regionFactor;
            FranchiseRegionDefinition region;
            // A null or unknown region uses factor 1, the same as Europe.
            regionFactor = TryGetRegion(regionKey, out region) ? region.OpenCostFactor : 1d;
            // A negative index counts as 0. Example: openIndex 2 in Asia costs 50,000,000 × 1.2²
            // (1.44) × 18 = 1,296,000,000.
            return OpenCostBase * BigDouble.Pow(new BigDouble(OpenCostGrowth), Math.Max(0, openIndex)) * regionFactor;
        }

        /// <summary>Displayed Megabyte cost of the next upgrade level for the branch at <paramref name="openIndex"/>.</summary>
        public static BigDouble GetLevelPrice(int openIndex, int level, string regionKey)
        {
            // Levels at or below zero, or above MaxLevel, cost zero.
            if (level <= 0 || level > MaxLevel)
            {
                return BigDouble.Zero;
            }

            BigDouble open = GetOpenCost(openIndex, regionKey);
            // Levels 2-5 map to factor indexes 0-3, so UpgradeCostFactors needs MaxLevel - 1
            // entries. A first Europe branch costs 50M for level 1, 50M for level 2, 75M for level
            // 3 and 125M for level 5.
            return level == 1 ? open : open * UpgradeCostFactors[level - 2];
        }
    }
}
