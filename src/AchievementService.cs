/*
 * Tracks which achievements the player has earned and the progress counters behind them, driven
 * entirely by game events subscribed in the constructor. Each handler either unlocks an
 * achievement outright, bumps or sets bits in a counter, or asks the catalog to re-check the
 * definitions filed under one trigger bucket. Unlocks with announce set publish an
 * AchievementUnlocked event, and once all but one catalog entry is unlocked the last one,
 * internet_cafe_98, follows. CaptureState and Restore round-trip the state, keeping ids and
 * counter keys the catalog does not know so they survive a save. Restore does a silent full pass
 * and arms a second one for the next game-time tick.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Event payload published when an achievement unlocks with announce set; a null id is stored
    /// as an empty string.
    /// </summary>
    public readonly struct AchievementUnlocked
    {
        public string AchievementId { get; }

        public AchievementUnlocked(string achievementId)
        {
            AchievementId = achievementId ?? string.Empty;
        }
    }

    public sealed class AchievementService
    {
        private readonly InternetCafeGameContext context;
        /// <summary>
        /// Holds only ids that exist in the catalog, because both Unlock and Restore check
        /// AchievementCatalog.TryGet before adding.
        /// </summary>
        private readonly HashSet<string> unlocked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Saved ids the catalog does not recognise, kept only so CaptureState writes them back out
        /// unchanged.
        /// </summary>
        private readonly List<string> unknownIds = new List<string>();
        private readonly Dictionary<string, long> counters = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Saved counters whose key is not in AchievementCatalog.CounterKeys, passed through to the
        /// next save untouched.
        /// </summary>
        private readonly List<AchievementCounterSaveData> unknownCounters = new List<AchievementCounterSaveData>();
        /// <summary>
        /// Set at the end of Restore and consumed by the first GameTimeAdvanced, which then runs
        /// EvaluateAll once more.
        /// </summary>
        private bool catchUpPending;

        public AchievementService(InternetCafeGameContext context)
        {
            // Throws ArgumentNullException for a null context, before any event subscriptions are
            // made.
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            RuntimeEventDispatcher events = context.Events;
            events.Subscribe<PcComponentInstalled>(_ => OnPartInstalled());
            events.Subscribe<PcComponentReplaced>(_ => OnPartInstalled());
            events.Subscribe<PacketStormEnded>(_ => { Unlock("lag_survivor", true); AddToCounter("storms", 1); });
            events.Subscribe<BombdusterGameWon>(won => { Unlock("bomb_squad", true); if (won.Difficulty == BombdusterDifficulty.Hard) Unlock("bomb_disposal", true); });
            events.Subscribe<PcManualIncomeEarned>(income => { if (income.WasCritical) Unlock("critical_hit", true); });
            events.Subscribe<CustomerFriendGroupArrived>(_ => Unlock("plus_one", true));
            events.Subscribe<CustomerTipEarned>(_ => AddToCounter("tips", 1));
            events.Subscribe<ReadyPcInstalled>(_ => OnWholePcInstalled("plug_and_pray"));
            events.Subscribe<ReadyPcReplaced>(_ => OnWholePcInstalled("plug_and_pray"));
            events.Subscribe<BuildPcInstalled>(_ => OnWholePcInstalled("from_scratch"));
            events.Subscribe<BuildPcReplaced>(_ => OnWholePcInstalled("from_scratch"));
            // Each trait type owns one bit of the traits counter, for example a TraitType value of
            // 3 sets bit 8.
            events.Subscribe<ComponentTraitTriggered>(trait => SetCounterBits("traits", 1L << (int)trait.TraitType));
            events.Subscribe<DefragDriveCleaned>(_ => AddToCounter("drives", 1));
            events.Subscribe<AutoBuilderJobFinished>(job => { if (job.Installed) AddToCounter("builder_jobs", 1); });
            // SetCounterBits ignores keys missing from CounterKeys, so a win for a game without a
            // matching key is dropped.
            events.Subscribe<LicenceGameMatchFinished>(match => { if (match.Won && !string.IsNullOrEmpty(match.GameKey)) SetCounterBits("win." + match.GameKey, 1L); });
            events.Subscribe<SyveTraRewardPaid>(reward => { if (reward.TankFull) Unlock("pop_star", true); });
            events.Subscribe<SolitaireGameWon>(_ => Unlock("patience_rewarded", true));
            events.Subscribe<SolitaireVegasPaidOut>(paid => { if (paid.Score > 0) Unlock("beat_the_house", true); });
            events.Subscribe<FreeCellGameWon>(_ => Unlock("deal_me_in", true));
            events.Subscribe<WaterCoolerTripReturned>(_ => Unlock("water_cooler_talk", true));
            events.Subscribe<FranchiseWorldSeatsFlipped>(flipped => { if (flipped.RivalLeft) Unlock("hostile_takeover", true); });
            events.Subscribe<FranchiseWorldCallMissed>(_ => AddToCounter("calls_rung_out", 1));
            events.Subscribe<FranchiseWorldCallAnswered>(answered =>
            {
                // An auto-answered call counts toward calls_rung_out just like a missed one; only
                // a manual answer earns ring_ring.
                if (answered.AutoAnswered)
                {
                    AddToCounter("calls_rung_out", 1);
                }
                else
                {
                    Unlock("ring_ring", true);
                }
            });
            events.Subscribe<DemoCompletionMilestoneReached>(reached => { if (reached.Milestone == DemoCompletionMilestone.HundredPercent) Unlock("hundred_percent", true); });
            events.Subscribe<MoneyEarned>(_ => EvaluateBucket(AchievementTrigger.Money));
            events.Subscribe<CustomerSeated>(_ =>
            {
                if (context.State.CurrentTime.Hour == 3)
                {
                    Unlock("graveyard_shift", true);
                }

                EvaluateBucket(AchievementTrigger.Customers);
            });
            events.Subscribe<CustomerLeft>(_ => EvaluateBucket(AchievementTrigger.Customers));
            events.Subscribe<CustomerSessionRepeated>(_ => { Unlock("just_five_more_minutes", true); EvaluateBucket(AchievementTrigger.Customers); });
            // lan_party is only checked after the full_house check has passed, and the customers
            // bucket is evaluated either way.
            events.Subscribe<CustomerBlockedNoPc>(_ => { if (AchievementCatalog.IsEveryDeskBusy(context, 15)) { Unlock("full_house", true); if (AchievementCatalog.IsEveryDeskBusy(context, 42)) Unlock("lan_party", true); } EvaluateBucket(AchievementTrigger.Customers); });
            events.Subscribe<PcPurchased>(_ => EvaluateBucket(AchievementTrigger.Pcs));
            events.Subscribe<PcRevenueChanged>(_ => EvaluateBucket(AchievementTrigger.Pcs));
            events.Subscribe<CurrentNetworkChanged>(_ => EvaluateBucket(AchievementTrigger.Network));
            events.Subscribe<ResearchCompleted>(_ => EvaluateBucket(AchievementTrigger.Research));
            events.Subscribe<ResearcherHired>(_ => EvaluateBucket(AchievementTrigger.Research));
            events.Subscribe<LicencePurchased>(_ => EvaluateBucket(AchievementTrigger.Licences));
            events.Subscribe<DefragFileRecovered>(_ => EvaluateBucket(AchievementTrigger.Defrag));
            events.Subscribe<DefragUpgradePurchased>(_ => EvaluateBucket(AchievementTrigger.Defrag));
            events.Subscribe<CanteenMachinePurchased>(_ => EvaluateBucket(AchievementTrigger.Canteen));
            events.Subscribe<CanteenProductPurchased>(_ => EvaluateBucket(AchievementTrigger.Canteen));
            events.Subscribe<GameTimeAdvanced>(_ =>
            {
                // Cleared before EvaluateAll runs, so the catch-up pass happens exactly once per
                // Restore.
                if (catchUpPending)
                {
                    catchUpPending = false;
                    EvaluateAll();
                }

                EvaluateBucket(AchievementTrigger.Periodic);
            });
        }

        public IReadOnlyList<AchievementDefinition> Catalog => AchievementCatalog.All;
        /// <summary>
        /// Counts by walking the catalog, so the result never includes the preserved unknown ids.
        /// </summary>
        public int UnlockedCount
        {
            get
            {
                int result = 0;
                IReadOnlyList<AchievementDefinition> all = AchievementCatalog.All;
                for (int index = 0; index < all.Count; index++)
                {
                    if (unlocked.Contains(all[index].Id))
                    {
                        result++;
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Incremented once per IsMet call in both EvaluateBucket and EvaluateAll.
        /// </summary>
        public long EvaluatedConditionCount { get; private set; }
        /// <summary>
        /// Builds a new list on every read, ordered by catalog position rather than by when each id
        /// was unlocked.
        /// </summary>
        public IReadOnlyList<string> UnlockedIds
        {
            get
            {
                List<string> result = new List<string>();
                IReadOnlyList<AchievementDefinition> all = AchievementCatalog.All;
                for (int index = 0; index < all.Count; index++)
                {
                    if (unlocked.Contains(all[index].Id)) result.Add(all[index].Id);
                }

                return result;
            }
        }
        public bool IsUnlocked(string id) => id != null && unlocked.Contains(id);
        public long GetCounter(string key) => key != null && counters.TryGetValue(key, out long result) ? result : 0L;

        public AchievementsSaveData CaptureState()
        {
            AchievementsSaveData data = new AchievementsSaveData();
            IReadOnlyList<AchievementDefinition> all = AchievementCatalog.All;
            for (int index = 0; index < all.Count; index++)
            {
                if (unlocked.Contains(all[index].Id))
                {
                    data.unlockedIds.Add(all[index].Id);
                }
            }

            // Unknown ids go after the known ones, which are written in catalog order.
            data.unlockedIds.AddRange(unknownIds);
            IReadOnlyList<string> knownCounters = AchievementCatalog.CounterKeys;
            // Only keys in CounterKeys are saved from the live dictionary, and zero values are
            // left out.
            for (int index = 0; index < knownCounters.Count; index++)
            {
                long value = GetCounter(knownCounters[index]);
                if (value != 0L)
                {
                    data.counters.Add(new AchievementCounterSaveData { key = knownCounters[index], value = value });
                }
            }

            for (int index = 0; index < unknownCounters.Count; index++)
            {
                data.counters.Add(new AchievementCounterSaveData { key = unknownCounters[index].key, value = unknownCounters[index].value });
            }

            return data;
        }

        public void Restore(AchievementsSaveData data)
        {
            // Everything is cleared first, so a null data or null lists leave a fresh state with
            // no unlocks or counters.
            unlocked.Clear();
            unknownIds.Clear();
            counters.Clear();
            unknownCounters.Clear();
            if (data?.unlockedIds != null)
            {
                for (int index = 0; index < data.unlockedIds.Count; index++)
                {
                    string id = data.unlockedIds[index];
                    if (string.IsNullOrEmpty(id)) continue;
                    // Empty ids are skipped, and repeated unknown ids are kept only once.
                    if (AchievementCatalog.TryGet(id, out _)) unlocked.Add(id);
                    else if (!unknownIds.Contains(id)) unknownIds.Add(id);
                }
            }

            RestoreCounters(data?.counters);
            // This pass uses announce false, so restoring publishes no AchievementUnlocked events.
            EvaluateAll();
            catchUpPending = true;
        }

        private void RestoreCounters(List<AchievementCounterSaveData> saved)
        {
            for (int index = 0; saved != null && index < saved.Count; index++)
            {
                AchievementCounterSaveData counter = saved[index];
                if (counter == null || string.IsNullOrEmpty(counter.key)) continue;
                if (!IsKnownCounter(counter.key))
                {
                    unknownCounters.Add(new AchievementCounterSaveData { key = counter.key, value = counter.value });
                    continue;
                }

                // Negative saved values become 0, and with the dictionary just cleared a repeated
                // key keeps its largest value; 0 is never stored because 0 > 0 fails.
                long value = Math.Max(0L, counter.value);
                if (value > GetCounter(counter.key))
                {
                    counters[counter.key] = value;
                }
            }
        }

        private static bool IsKnownCounter(string key)
        {
            IReadOnlyList<string> known = AchievementCatalog.CounterKeys;
            for (int index = 0; index < known.Count; index++)
            {
                if (string.Equals(known[index], key, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        private void OnPartInstalled()
        {
            Unlock("some_assembly", true);
            AddToCounter("parts", 1);
            EvaluateBucket(AchievementTrigger.Pcs);
        }

        private void OnWholePcInstalled(string achievementId)
        {
            Unlock(achievementId, true);
            EvaluateBucket(AchievementTrigger.Pcs);
        }

        private void AddToCounter(string key, long amount)
        {
            long total = GetCounter(key);
            // Saturates at long.MaxValue instead of wrapping, for example a total of long.MaxValue
            // plus 1 stays long.MaxValue.
            counters[key] = total > long.MaxValue - amount ? long.MaxValue : total + amount;
            EvaluateBucket(AchievementTrigger.Counters);
        }

        private void SetCounterBits(string key, long bits)
        {
            long current = GetCounter(key);
            // Returns without re-evaluating when every requested bit is already set, for example
            // current 0b101 with bits 0b001.
            if ((current | bits) == current || !IsKnownCounter(key)) return;
            counters[key] = current | bits;
            EvaluateBucket(AchievementTrigger.Counters);
        }

        private void EvaluateBucket(AchievementTrigger trigger)
        {
            // Once every catalog entry is unlocked there is nothing left to check, so the bucket
            // is skipped.
            if (unlocked.Count >= AchievementCatalog.All.Count) return;
            IReadOnlyList<AchievementDefinition> definitions = AchievementCatalog.GetBucket(trigger);
            for (int index = 0; index < definitions.Count; index++)
            {
                AchievementDefinition definition = definitions[index];
                if (!unlocked.Contains(definition.Id))
                {
                    EvaluatedConditionCount += 1L;
                    if (definition.IsMet(context)) Unlock(definition.Id, true);
                }
            }
        }

        private void EvaluateAll()
        {
            IReadOnlyList<AchievementDefinition> all = AchievementCatalog.All;
            // The loop also stops early once everything is unlocked, and past_your_bedtime and
            // entries with a null IsMet are never checked here.
            for (int index = 0; index < all.Count && unlocked.Count < all.Count; index++)
            {
                AchievementDefinition definition = all[index];
                if (definition.IsMet != null && !unlocked.Contains(definition.Id) && !string.Equals(definition.Id, "past_your_bedtime", StringComparison.Ordinal))
                {
                    EvaluatedConditionCount += 1L;
                    if (definition.IsMet(context)) Unlock(definition.Id, false);
                }
            }

            // Runs even when no new unlock happened, so a restored save one short of complete
            // still gets internet_cafe_98.
            UnlockFinalIfComplete(false);
        }

        private void Unlock(string id, bool announce)
        {
            // Unknown, null or already-unlocked ids are ignored, which also stops the recursive
            // call from UnlockFinalIfComplete from repeating.
            if (id == null || unlocked.Contains(id) || !AchievementCatalog.TryGet(id, out _))
            {
                return;
            }

            unlocked.Add(id);
            if (announce) context.Events.Publish(new AchievementUnlocked(id));
            UnlockFinalIfComplete(announce);
        }

        private void UnlockFinalIfComplete(bool announce)
        {
            // Needs all catalog entries but one, for example with 40 entries any 39 unlocked; the
            // recursive Unlock passes the same announce flag along.
            if (!unlocked.Contains("internet_cafe_98") && unlocked.Count >= AchievementCatalog.All.Count - 1)
            {
                Unlock("internet_cafe_98", announce);
            }
        }
    }
}
