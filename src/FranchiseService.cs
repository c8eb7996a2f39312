/*
 * Runs the franchise feature. The player buys branches in cities defined by FranchiseBalance, and
 * each owned branch at its level adds a share of customer income. Customer income events fill a
 * sixty-slot rolling window, which feeds the per-second estimates. Multiplied by TotalShare, the
 * same events accrue PendingPayout, which Tick pays into the wallet once per elapsed interval.
 * Unlock checks go through the research service, which is attached after construction; until then
 * every unlock query is false. CaptureState and Restore round-trip branches, including entries for
 * cities the balance does not define.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class FranchiseService
    {
        public const string TaskbarPanelId = "Franchise";
        public const string EarnSource = "Franchise royalties";

        public const string ReportsIncomeSourceKey = "franchise";
        public const string ReportsKeyId = "Franchise";

        /// <summary>
        /// Number of one-second income buckets, and also the fixed divisor in
        /// GetCustomerIncomePerSecond, so the average always spans sixty seconds.
        /// </summary>
        public const int RollingWindowSeconds = 60;
        public const float PayoutIntervalSeconds = 1f;

        private readonly WalletService wallet;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Not readonly because it is attached later through SetResearchService; while it is null,
        /// the panel, region and city unlock checks all return false.
        /// </summary>
        private ResearchService research;
        private readonly Dictionary<string, Branch> branches = new Dictionary<string, Branch>(StringComparer.Ordinal);
        /// <summary>
        /// Save entries whose city key is not in FranchiseBalance. They are ignored by pricing and
        /// shares, but CaptureState writes them back unchanged.
        /// </summary>
        private readonly List<FranchiseBranchSaveData> unknownBranches = new List<FranchiseBranchSaveData>();

        /// <summary>
        /// Ring buffer of customer income per second. currentBucket is the slot for the current
        /// second, and bucketSeconds holds the part of that second already elapsed.
        /// </summary>
        private readonly BigDouble[] customerIncomeBuckets = new BigDouble[RollingWindowSeconds];
        private int currentBucket;
        private float bucketSeconds;
        /// <summary>
        /// Kept apart from bucketSeconds because the payout clock drops excess time while the
        /// bucket clock carries it over.
        /// </summary>
        private float payoutSeconds;

        public IReadOnlyList<FranchiseCityDefinition> Cities => FranchiseBalance.Cities;
        public IReadOnlyList<FranchiseRegionDefinition> Regions => FranchiseBalance.Regions;
        public int BranchCount => branches.Count;

        public BigDouble TotalRevenue { get; private set; } = BigDouble.Zero;
        public BigDouble TotalShare { get; private set; } = BigDouble.Zero;
        /// <summary>
        /// Royalties accrued from customer income since the last payout; PayPending moves them into
        /// the wallet.
        /// </summary>
        public BigDouble PendingPayout { get; private set; } = BigDouble.Zero;

        public FranchiseService(WalletService wallet, RuntimeEventDispatcher events)
        {
            this.wallet = wallet;
            this.events = events;
            ClearRollingWindow();
            events?.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned);
            // Research changes can unlock the panel or regions, so listeners are told to refresh
            // even though no franchise state changed.
            events?.Subscribe<ResearchEffectsChanged>(_ => PublishChanged());
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public bool IsPanelUnlocked =>
            research?.Modifiers != null && research.Modifiers.IsTaskbarPanelUnlocked(TaskbarPanelId);

        public bool IsRegionUnlocked(string regionKey) =>
            research?.Modifiers != null && research.Modifiers.IsFranchiseRegionUnlocked(regionKey);

        /// <summary>
        /// A city counts as unlocked only when FranchiseBalance knows it and its region is
        /// unlocked.
        /// </summary>
        public bool IsCityUnlocked(string cityKey)
        {
            return FranchiseBalance.TryGetCity(cityKey, out FranchiseCityDefinition city) &&
                   IsRegionUnlocked(city.RegionKey);
        }

        public int UnlockedRegionCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < FranchiseBalance.Regions.Count; i++)
                {
                    if (IsRegionUnlocked(FranchiseBalance.Regions[i].Key)) count++;
                }

                return count;
            }
        }

        public bool IsBranchOpen(string cityKey)
        {
            return cityKey != null && branches.ContainsKey(cityKey);
        }

        public int GetLevel(string cityKey)
        {
            return cityKey != null && branches.TryGetValue(cityKey, out Branch branch) ? branch.Level : 0;
        }

        public int GetOpenIndex(string cityKey)
        {
            return cityKey != null && branches.TryGetValue(cityKey, out Branch branch) ? branch.OpenIndex : -1;
        }

        public bool IsMaxed(string cityKey)
        {
            // Level five is the cap; Restore clamps saved levels to the same range.
            return GetLevel(cityKey) >= 5;
        }

        public int TotalLevels
        {
            get
            {
                int total = 0;
                foreach (KeyValuePair<string, Branch> pair in branches) total += pair.Value.Level;
                return total;
            }
        }

        /// <summary>
        /// The cost depends on how many branches already exist and on the city's region, so it
        /// changes as branches open; unknown keys cost zero.
        /// </summary>
        public BigDouble GetNextOpenCost(string cityKey)
        {
            return FranchiseBalance.TryGetCity(cityKey, out FranchiseCityDefinition city)
                ? FranchiseBalance.GetOpenCost(BranchCount, city.RegionKey)
                : BigDouble.Zero;
        }

        /// <summary>
        /// Finds the cheapest unopened city, preferring cities in unlocked regions. Every unopened
        /// city updates the fallback minimum, but only cities in unlocked regions update the
        /// preferred one. Example: if unopened locked-region cities cost 50 and unlocked ones cost
        /// 80, the result is 80. When every city is open, zero is returned.
        /// </summary>
        public BigDouble GetNextOpenCost()
        {
            BigDouble stake = BigDouble.Zero, latent = BigDouble.Zero;
            bool staked = false, hasLatent = false;
            for (int i = 0; i < FranchiseBalance.Cities.Count; i++)
            {
                FranchiseCityDefinition city = FranchiseBalance.Cities[i];
                if (IsBranchOpen(city.Key)) continue;
                BigDouble cost = FranchiseBalance.GetOpenCost(BranchCount, city.RegionKey);
                if (!hasLatent || cost < latent)
                {
                    latent = cost;
                    hasLatent = true;
                }

                if (!IsRegionUnlocked(city.RegionKey)) continue;
                if (!staked || cost < stake)
                {
                    stake = cost;
                    staked = true;
                }
            }

            return staked ? stake : latent;
        }

        /// <summary>
        /// Returns the level a purchase would reach. It returns 0 when the city is unknown, is at
        /// level 5, or is not open and its region is locked. The region lock is only checked at
        /// level 0, so an open branch can always level up.
        /// </summary>
        public int GetNextLevel(string cityKey)
        {
            if (!FranchiseBalance.TryGetCity(cityKey, out _)) return 0;
            if (IsMaxed(cityKey)) return 0;
            int have = GetLevel(cityKey);
            if (have <= 0 && !IsCityUnlocked(cityKey)) return 0;
            return have + 1;
        }

        public BigDouble GetNextLevelPrice(string cityKey)
        {
            int level = GetNextLevel(cityKey);
            if (level <= 0) return BigDouble.Zero;
            // The result is not checked because GetNextLevel already returned 0 for unknown keys.
            FranchiseBalance.TryGetCity(cityKey, out FranchiseCityDefinition city);
            // Opening is priced with BranchCount, which is the OpenIndex the new branch will
            // receive. Upgrades use the branch's stored OpenIndex, so they are priced by when that
            // branch opened, not by how many branches exist now.
            return FranchiseBalance.GetLevelPrice(
                level == 1 ? BranchCount : GetOpenIndex(cityKey), level, city.RegionKey);
        }

        public bool CanAffordNextLevel(string cityKey)
        {
            return GetNextLevel(cityKey) > 0 && wallet != null && wallet.CanAfford(GetNextLevelPrice(cityKey));
        }

        public RuntimeActionResult TryBuyNextLevel(string cityKey)
        {
            int level = GetNextLevel(cityKey);
            if (level <= 0 || wallet == null)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction, "Franchise branch is maxed, locked or unknown.");
            }

            // Money is spent before any state changes, so a failed TrySpend leaves the branches
            // untouched and its failure is returned as is.
            RuntimeActionResult spent = wallet.TrySpend(GetNextLevelPrice(cityKey), "Franchise " + cityKey);
            if (spent.Failed) return spent;

            if (level == 1)
            {
                // OpenIndex is read before the insert, so the first branch gets 0, the second 1,
                // and so on.
                var branch = new Branch { Key = cityKey, Level = 1, OpenIndex = BranchCount };
                branches[cityKey] = branch;
                // TotalShare is recomputed before publishing so handlers see the new share.
                RecomputeTotalShare();
                events?.Publish(new FranchiseBranchOpened(branch.Key, branch.OpenIndex));
            }
            else
            {
                branches[cityKey].Level = level;
                RecomputeTotalShare();
                events?.Publish(new FranchiseBranchUpgraded(cityKey, level));
            }

            PublishChanged();
            return RuntimeActionResult.Success();
        }

        /// <summary>Ennyit hoz épp ez a város — a szomszédokéval együtt a <see cref="TotalShare"/>.</summary>
        public BigDouble GetBranchShare(string cityKey)
        {
            return FranchiseBalance.TryGetCity(cityKey, out FranchiseCityDefinition city)
                ? FranchiseBalance.GetBranchShare(city, GetLevel(cityKey))
                : BigDouble.Zero;
        }

        public BigDouble GetIncomePerSecond()
        {
            // Example: a share of 0.05 and 200 per second of customer income give 10 per second.
            return TotalShare * GetCustomerIncomePerSecond();
        }

        public BigDouble GetBranchIncomePerSecond(string cityKey)
        {
            return GetBranchShare(cityKey) * GetCustomerIncomePerSecond();
        }

        public BigDouble GetBranchIncomePerSecondWithLevel(string cityKey, int level)
        {
            return FranchiseBalance.TryGetCity(cityKey, out FranchiseCityDefinition city)
                ? FranchiseBalance.GetBranchShare(city, level) * GetCustomerIncomePerSecond()
                : BigDouble.Zero;
        }

        /// <summary>
        /// Sums all sixty buckets and always divides by sixty, so after a reset the figure starts
        /// low and rises as the window fills. Example: 1200 earned in the first ten seconds after a
        /// reset reads 20 per second, not 120.
        /// </summary>
        public BigDouble GetCustomerIncomePerSecond()
        {
            BigDouble total = BigDouble.Zero;
            for (int i = 0; i < customerIncomeBuckets.Length; i++) total += customerIncomeBuckets[i];
            return BigDouble.Divide(total, new BigDouble(RollingWindowSeconds));
        }

        /// <summary>
        /// Picks the city with the highest strictly positive share at its current level. Ties keep
        /// the earlier city in FranchiseBalance order, and the result is null when no share is
        /// above zero.
        /// </summary>
        public FranchiseCityDefinition GetBestBranch()
        {
            FranchiseCityDefinition best = null;
            BigDouble bestShare = BigDouble.Zero;
            IReadOnlyList<FranchiseCityDefinition> cities = FranchiseBalance.Cities;
            for (int i = 0; i < cities.Count; i++)
            {
                BigDouble share = GetBranchShare(cities[i].Key);
                if (share <= bestShare) continue;
                best = cities[i];
                bestShare = share;
            }

            return best;
        }

        public void Tick(float deltaTime)
        {
            // Zero, negative, NaN and infinite steps are ignored so neither clock is corrupted.
            if (deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return;
            }

            payoutSeconds += deltaTime;
            if (payoutSeconds >= PayoutIntervalSeconds)
            {
                // At most one payout happens per tick. Leftover time under one interval carries
                // over, but a total of two or more intervals collapses to zero. Example: 1.3
                // leaves 0.3, while 2.5 leaves 0.
                payoutSeconds = payoutSeconds >= PayoutIntervalSeconds * 2f
                    ? 0f
                    : payoutSeconds - PayoutIntervalSeconds;
                PayPending();
            }

            bucketSeconds += deltaTime;
            // The body returns on its first pass, so this acts as a single check. When one step
            // pushes the partial second to sixty or more, every bucket is stale, so the whole
            // window is cleared instead of rotated.
            while (bucketSeconds >= RollingWindowSeconds)
            {
                ClearRollingWindow();
                return;
            }

            // Each whole second advances the ring and zeroes the new slot, which drops the income
            // from sixty seconds earlier. Example: a step of 2.5 from 0 moves currentBucket
            // forward two slots and leaves 0.5.
            while (bucketSeconds >= 1f)
            {
                bucketSeconds -= 1f;
                currentBucket = (currentBucket + 1) % RollingWindowSeconds;
                customerIncomeBuckets[currentBucket] = BigDouble.Zero;
            }
        }

        /// <summary>
        /// Known branches are gathered in FranchiseBalance order and then sorted by openIndex, so
        /// the save lists them in opening order.
        /// </summary>
        public FranchiseSaveData CaptureState()
        {
            var data = new FranchiseSaveData { totalRevenue = BigDoubleSaveData.FromBigDouble(TotalRevenue) };
            IReadOnlyList<FranchiseCityDefinition> cities = FranchiseBalance.Cities;
            for (int i = 0; i < cities.Count; i++)
            {
                if (!branches.TryGetValue(cities[i].Key, out Branch branch))
                {
                    continue;
                }

                data.branches.Add(new FranchiseBranchSaveData { cityKey = branch.Key, level = branch.Level, openIndex = branch.OpenIndex });
            }

            data.branches.Sort((a, b) => a.openIndex.CompareTo(b.openIndex));
            // Unknown-city entries are appended as copies after the known branches.
            for (int i = 0; i < unknownBranches.Count; i++)
            {
                FranchiseBranchSaveData branch = unknownBranches[i];
                data.branches.Add(new FranchiseBranchSaveData
                    { cityKey = branch.cityKey, level = branch.level, openIndex = branch.openIndex });
            }

            return data;
        }

        /// <summary>
        /// Resets every runtime value before loading. The rolling window and pending payout are not
        /// part of the save, so income history starts empty after a load.
        /// </summary>
        public void Restore(FranchiseSaveData data)
        {
            branches.Clear();
            unknownBranches.Clear();
            ClearRollingWindow();
            PendingPayout = BigDouble.Zero;
            payoutSeconds = 0f;

            BigDouble revenue = data?.totalRevenue?.ToBigDouble() ?? BigDouble.Zero;
            // A missing or non-positive revenue becomes zero.
            TotalRevenue = revenue > BigDouble.Zero ? revenue : BigDouble.Zero;

            var valid = new List<Branch>();
            for (int i = 0; data?.branches != null && i < data.branches.Count; i++)
            {
                FranchiseBranchSaveData saved = data.branches[i];
                // Null entries and empty keys are dropped entirely, unlike unknown keys, which are
                // preserved.
                if (saved == null || string.IsNullOrEmpty(saved.cityKey))
                {
                    continue;
                }

                if (!FranchiseBalance.TryGetCity(saved.cityKey, out _))
                {
                    unknownBranches.Add(new FranchiseBranchSaveData { cityKey = saved.cityKey, level = saved.level, openIndex = saved.openIndex });
                    continue;
                }

                // When a key appears twice, the first entry wins.
                if (branches.ContainsKey(saved.cityKey))
                {
                    continue;
                }

                // Levels are clamped to 1–5: a saved 0 or negative becomes 1, and anything above 5
                // becomes 5.
                var branch = new Branch
                {
                    Key = saved.cityKey,
                    Level = Math.Max(1, Math.Min(5, saved.level)),
                    OpenIndex = saved.openIndex
                };
                branches[saved.cityKey] = branch;
                valid.Add(branch);
            }

            // Saved indices are kept only if they are exactly 0 to n−1 with no repeats, where n is
            // the number of valid branches. Example: two branches saved as 0 and 2 fail, because 2
            // is not below 2.
            var used = new HashSet<int>();
            bool coherent = true;
            for (int i = 0; i < valid.Count; i++)
            {
                int at = valid[i].OpenIndex;
                if (at < 0 || at >= valid.Count || !used.Add(at))
                {
                    coherent = false;
                    break;
                }
            }

            if (!coherent)
            {
                // On any mismatch, every index is reassigned in save order, which after
                // CaptureState is opening order.
                for (int i = 0; i < valid.Count; i++) valid[i].OpenIndex = i;
            }

            RecomputeTotalShare();
            PublishChanged();
        }

        /// <summary>
        /// Writes five report values. The best branch name is localized, or the localized "none"
        /// text is used when no branch has a positive share.
        /// </summary>
        public void WriteReportsValues(ReportsKeyWriter values)
        {
            FranchiseCityDefinition best = GetBestBranch();

            values.Count("branches_open", BranchCount);
            values.Count("regions_unlocked", UnlockedRegionCount);
            values.Money("lifetime_revenue", TotalRevenue);
            values.MoneyPerSecond("revenue_per_second", GetIncomePerSecond());
            values.Text("best_branch", best != null ? Loc.Get(best.NameKey) : Loc.Get("reports.data.none"));
        }

        private void OnCustomerIncomeEarned(CustomerIncomeEarned earned)
        {
            // Non-positive amounts are ignored, so they never reduce the window or the pending
            // payout.
            if (earned.Amount <= BigDouble.Zero)
            {
                return;
            }

            // Income is recorded even with no branches, so the per-second estimate is already
            // filled when the first branch opens.
            customerIncomeBuckets[currentBucket] += earned.Amount;

            if (TotalShare > BigDouble.Zero)
            {
                // Example: a customer payment of 100 with a TotalShare of 0.05 adds 5 to
                // PendingPayout.
                PendingPayout += earned.Amount * TotalShare;
            }
        }

        private void PayPending()
        {
            BigDouble amount = PendingPayout;
            if (amount <= BigDouble.Zero || wallet == null)
            {
                return;
            }

            // Pending is cleared before calling Earn, so anything that accrues while Earn runs
            // goes into a fresh total for the next interval.
            PendingPayout = BigDouble.Zero;
            try
            {
                bool success = true;
                try
                {
                    success = !wallet.Earn(amount, EarnSource).Failed;
                }
                finally
                {
                    if (success)
                    {
                        TotalRevenue += amount;
                    }
                }

                if (!success)
                {
                    return;
                }

                // Published only when the wallet did not report failure, and it carries the
                // updated lifetime revenue.
                events?.Publish(new FranchiseIncomeEarned(amount, TotalRevenue));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failing payout does not interrupt Tick.
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Sums the share of every open branch whose city is still defined. It runs after each
        /// purchase and after Restore, so TotalShare always reflects the current levels.
        /// </summary>
        private void RecomputeTotalShare()
        {
            BigDouble total = BigDouble.Zero;
            foreach (KeyValuePair<string, Branch> pair in branches)
            {
                if (FranchiseBalance.TryGetCity(pair.Key, out FranchiseCityDefinition city))
                {
                    total += FranchiseBalance.GetBranchShare(city, pair.Value.Level);
                }
            }

            TotalShare = total;
        }

        /// <summary>
        /// Zeroes all buckets and restarts at slot 0 with no partial second. It is called on
        /// construction, on restore, and when one tick spans the whole window.
        /// </summary>
        private void ClearRollingWindow()
        {
            for (int i = 0; i < RollingWindowSeconds; i++)
            {
                customerIncomeBuckets[i] = BigDouble.Zero;
            }

            currentBucket = 0;
            bucketSeconds = 0f;
        }

        private void PublishChanged()
        {
            events?.Publish(new FranchiseChanged());
        }

        /// <summary>
        /// Mutable per-city record; OpenIndex is the opening order used for upgrade prices and save
        /// ordering.
        /// </summary>
        private sealed class Branch
        {
            public string Key;
            public int Level;
            public int OpenIndex;
        }
    }
}
