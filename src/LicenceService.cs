/*
 * Tracks which licence editions the cafe owns, buys the next edition through the wallet, and turns
 * owned editions into per-PC customer income multipliers. A title's bonus starts from its
 * edition's balance value, gains research shares, is doubled when the title is the day's
 * bestseller, and is then weighted by how well a PC's quality meets the title's requirement.
 * Income queries read each active slot's customer income and rescale it by multiplier ratios, to
 * show what one title adds or what another edition would give. Collaborators arrive by setter
 * after construction, so each query tolerates a missing customer, research or clock service. PC,
 * ownership and research events are all republished as one LicencesChanged notice.
 */
using InternetCafeIdle.Numbers;
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class LicenceService
    {
        private readonly PcService pcs;
        private readonly WalletService wallet;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Maps a title key to the edition owned, 1 through 4; a key that is absent counts as
        /// edition 0. Ordinal comparison matches every other key comparison in this class.
        /// </summary>
        private readonly Dictionary<string, int> ownedEditions =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private CustomerService customers;
        private ResearchService research;
        private int lastGameQualityMargin;
        private float lastLanTablemateIncomeBonus;
        private float lastGameBonusShare;
        private float lastSoftwareBonusShare;
        private bool lastBestsellerUnlocked;
        private GameClockService clock;
        /// <summary>
        /// Save entries whose key is not in the catalog, kept exactly as loaded so CaptureState
        /// writes them back unchanged.
        /// </summary>
        private readonly List<LicenceOwnershipSaveData> unknownEntries =
            new List<LicenceOwnershipSaveData>();
        /// <summary>
        /// Bumped on every purchase and restore; GetBestsellerKey compares it with
        /// bestsellerVersion to notice new ownership on a day when no bestseller could be picked.
        /// </summary>
        private int ownedVersion;
        /// <summary>
        /// These start values make the first GetBestsellerKey call see a new day and pick fresh.
        /// </summary>
        private int bestsellerVersion = -1;
        private long bestsellerDay = long.MinValue;
        private string bestsellerKey;
        /// <summary>
        /// The key picked on an earlier bestseller day; it is skipped as a candidate so one title
        /// does not win twice running while another game is owned.
        /// </summary>
        private string previousBestsellerKey;
        /// <summary>
        /// Reused for every daily draw and cleared before each one.
        /// </summary>
        private readonly List<string> bestsellerCandidates = new List<string>();

        // World time: 09:00 through 08:59 forms one bestseller day.
        public const int BestsellerStartHour = 9;

        // Deliberately larger than ordinary licence/research percentages: one
        // daily title gives +100% income on a qualifying PC.
        public const float BestsellerBonusMultiplier = 2f;

        public IReadOnlyList<LicenceTitleDefinition> Catalog
        {
            get { return LicenceBalance.Titles; }
        }

        public LicenceService(
            PcService pcs, WalletService wallet, RuntimeEventDispatcher events)
        {
            this.pcs = pcs;
            this.wallet = wallet;
            this.events = events;

            // Each of these changes can move PC quality or slot income, so listeners are told
            // licence figures changed; the dispatcher is optional and every subscribe and publish
            // is skipped when it is null.
            events?.Subscribe<PcPurchased>(_ => PublishChanged());
            events?.Subscribe<PcRevenueChanged>(_ => PublishChanged());
            events?.Subscribe<PcQualityFloorApplied>(_ => PublishChanged());
            events?.Subscribe<CurrentNetworkChanged>(_ => PublishChanged());
            // Research changes go through RefreshResearchEffects, which publishes only when a
            // licence-related modifier actually moved.
            events?.Subscribe<ResearchEffectsChanged>(
                _ => RefreshResearchEffects());
        }

        public void SetCustomerService(CustomerService customerService)
        {
            customers = customerService;
        }

        public void SetGameClock(GameClockService gameClock)
        {
            clock = gameClock;
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
            // Called here so values cached before research was attached are compared, and a change
            // notice is sent if any differ.
            RefreshResearchEffects();
        }

        /// <summary>
        /// Quality points below a game's requirement within which a PC still gets half the bonus; 0
        /// until research supplies a modifier.
        /// </summary>
        public int GameQualityMargin
        {
            get
            {
                return research == null || research.Modifiers == null
                    ? 0 : research.Modifiers.LicenceGameQualityMargin;
            }
        }

        /// <summary>
        /// Linear ordinal search of the catalog; a null or unknown key returns false with a null
        /// title.
        /// </summary>
        public bool TryGetTitle(
            string key, out LicenceTitleDefinition title)
        {
            var titles = LicenceBalance.Titles;
            for (int i = 0; i < titles.Count; i++)
            {
                if (string.Equals(
                    titles[i].Key, key, StringComparison.Ordinal))
                {
                    title = titles[i];
                    return true;
                }
            }

            title = null;
            return false;
        }

        /// <summary>
        /// Counts only entries with a positive edition; purchases and Restore store only editions
        /// of 1 or more.
        /// </summary>
        public int OwnedLicenceCount
        {
            get
            {
                int count = 0;
                foreach (var item in ownedEditions)
                {
                    if (item.Value > 0) count++;
                }

                return count;
            }
        }

        public int GetOwnedEdition(string key)
        {
            return key == null || !ownedEditions.TryGetValue(
                key, out int edition) ? 0 : edition;
        }

        /// <summary>
        /// Editions run from 1 to 4, so at 4 nothing more can be bought.
        /// </summary>
        public bool IsMaxed(string key)
        {
            return GetOwnedEdition(key) >= 4;
        }

        /// <summary>
        /// Returns 0 to mean nothing can be bought, either because the key is not in the catalog or
        /// because edition 4 is owned; otherwise owned + 1, so owning edition 2 gives 3.
        /// </summary>
        public int GetNextEdition(string key)
        {
            return !TryGetTitle(key, out var title) || IsMaxed(key)
                ? 0 : GetOwnedEdition(key) + 1;
        }

        public BigDouble GetNextEditionPrice(string key)
        {
            return TryGetTitle(key, out var title)
                ? LicenceBalance.GetEditionPrice(title, GetNextEdition(key))
                : BigDouble.Zero;
        }

        /// <summary>
        /// False when there is no wallet, for unknown or maxed titles, and when the wallet cannot
        /// cover the next price.
        /// </summary>
        public bool CanAffordNextEdition(string key)
        {
            return GetNextEdition(key) > 0 && wallet != null
                && wallet.CanAfford(GetNextEditionPrice(key));
        }

        /// <summary>
        /// Money is spent first and the edition recorded only on success, so a failed spend leaves
        /// ownership unchanged and returns the wallet's own failure result.
        /// </summary>
        public RuntimeActionResult TryBuyNextEdition(string key)
        {
            int next = GetNextEdition(key);
            if (next <= 0 || wallet == null)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "Licence is maxed or unknown.");
            }

            var result = wallet.TrySpend(
                GetNextEditionPrice(key), "Licence " + key);
            if (result.Failed) return result;

            ownedEditions[key] = next;
            // Bumping the version lets a day with no bestseller pick one as soon as a game is
            // bought.
            ownedVersion++;
            // The specific purchase event goes out before the general change notice.
            events?.Publish(new LicencePurchased(key, next));
            PublishChanged();
            return RuntimeActionResult.Success();
        }

        public int GetRequiredQuality(string key)
        {
            return TryGetTitle(key, out var title) ? title.RequiredQuality : 0;
        }

        public string GetRequirementClassName(string key)
        {
            return PcQualityClassifier.GetClass(GetRequiredQuality(key));
        }

        public float GetEditionBonus(string key, int edition)
        {
            return TryGetTitle(key, out var title)
                ? GetTitleBonus(title, edition) : 0f;
        }

        /// <summary>
        /// Takes the balance table's bonus for this edition and returns 0 when that is not
        /// positive. Otherwise it adds the title's base bonus times the researched share for games
        /// or for software, then doubles the sum for today's bestseller. Example: table bonus 0.3,
        /// base 0.1 and share 0.5 give 0.35, or 0.7 as bestseller.
        /// </summary>
        public float GetTitleBonus(LicenceTitleDefinition title, int edition)
        {
            float bonus = LicenceBalance.GetEditionBonus(title, edition);
            if (bonus <= 0f) return 0f;
            var modifiers = research==null ? null : research.Modifiers;
            if(modifiers!=null){
                bonus+=title.BaseBonus*(title.IsGame
                    ?modifiers.LicenceGameBonusShare
                    :modifiers.LicenceSoftwareBonusShare);
            }
            return string.Equals(GetBestsellerKey(), title.Key,
                    StringComparison.Ordinal)
                ? bonus * BestsellerBonusMultiplier : bonus;
        }

        public bool IsBestseller(string key)
        {
            var best = GetBestsellerKey();
            return best != null
                && string.Equals(best, key, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks one owned game title per bestseller day once LicenceBestseller is researched and a
        /// clock is attached, and returns null otherwise. The pick is cached for the day and redone
        /// only when the day changes, when the cached title is no longer owned, or when no title
        /// was picked and ownership has changed since.
        /// </summary>
        public string GetBestsellerKey()
        {
            if (clock == null || research == null
                || !research.IsGameFeatureUnlocked("LicenceBestseller"))
            {
                return null;
            }

            long day = GetBestsellerDay(clock.CurrentTime);
            if (day == bestsellerDay)
            {
                // With no pick, a changed ownership version means a game may now be eligible; with
                // a pick, it stays only while it is still owned.
                bool still = bestsellerKey == null
                    ? bestsellerVersion == ownedVersion
                    : GetOwnedEdition(bestsellerKey) > 0;
                if (still) return bestsellerKey;
            }
            else
            {
                // Only a real pick becomes the previous one, so a day without a bestseller keeps
                // the earlier exclusion.
                if (bestsellerKey != null)
                {
                    previousBestsellerKey = bestsellerKey;
                }
                bestsellerDay = day;
            }

            bestsellerVersion = ownedVersion;
            bestsellerCandidates.Clear();
            foreach (var item in ownedEditions)
            {
                // Candidates are owned game titles other than the previous bestseller.
                if (item.Value <= 0 || string.Equals(item.Key,
                        previousBestsellerKey, StringComparison.Ordinal)) continue;
                LicenceTitleDefinition title;
                if (TryGetTitle(item.Key, out title) && title.IsGame)
                {
                    bestsellerCandidates.Add(item.Key);
                }
            }

            // If the previous bestseller is the only owned game, it may win again rather than
            // leaving the day empty.
            if (bestsellerCandidates.Count == 0
                && previousBestsellerKey != null
                && GetOwnedEdition(previousBestsellerKey) > 0)
            {
                bestsellerCandidates.Add(previousBestsellerKey);
            }

            // Sorting makes the draw independent of dictionary order. Example: with candidates A,
            // B and C on day 738001, 738001 % 3 = 1 picks B.
            bestsellerCandidates.Sort(StringComparer.Ordinal);
            bestsellerKey = bestsellerCandidates.Count == 0
                ? null
                : bestsellerCandidates[
                    (int)(Math.Abs(day) % bestsellerCandidates.Count)];
            return bestsellerKey;
        }

        /// <summary>
        /// Shifts the world time back BestsellerStartHour hours and counts whole days since
        /// DateTime's zero, so 08:59 still belongs to the previous day and 09:00 starts the next.
        /// Seconds are ignored.
        /// </summary>
        public static long GetBestsellerDay(RuntimeGameTime time)
        {
            var wallTime = new DateTime(
                time.Year, time.Month, time.Day, time.Hour, time.Minute, 0)
                .AddHours(-BestsellerStartHour);
            return wallTime.Ticks / TimeSpan.TicksPerDay;
        }

        public float GetCurrentBonus(string key)
        {
            return GetEditionBonus(key, GetOwnedEdition(key));
        }

        /// <summary>
        /// Normalises the PC's weighted score onto the same scale that RequiredQuality is compared
        /// against; a null PC has quality 0.
        /// </summary>
        public static int GetPcQuality(PcRuntime pc)
        {
            return pc == null
                ? 0 : PcQualityClassifier.NormalizeOverallQuality(pc.WeightedScore);
        }

        public static bool Supports(
            PcRuntime pc, LicenceTitleDefinition title)
        {
            return pc != null && title != null
                && GetPcQuality(pc) >= title.RequiredQuality;
        }

        /// <summary>
        /// Example with required 60 and margin 5: quality 60 gives 1, 55 gives 0.5 and 54 gives 0,
        /// while a software title at 55 gives 0.
        /// </summary>
        public float GetBonusShare(int quality, LicenceTitleDefinition title)
        {
            if (title == null) return 0f;
            if (quality >= title.RequiredQuality) return 1f;

            // Only a game title within the researched margin below the
            // requirement gives a half bonus.
            int margin = GameQualityMargin;
            return margin > 0 && title.IsGame
                && quality >= title.RequiredQuality - margin ? 0.5f : 0f;
        }

        private float GetBonusShare(
            PcRuntime pc, LicenceTitleDefinition title)
        {
            if (pc == null) return 0f;
            return GetBonusShare(GetPcQuality(pc), title);
        }

        public bool CanRun(
            PcRuntime pc, LicenceTitleDefinition title)
        {
            return GetBonusShare(pc, title) > 0f;
        }

        /// <summary>
        /// True when the PC gets a full or half share of any game title owned at edition 3 or
        /// higher.
        /// </summary>
        public bool RunsLanGame(PcRuntime pc)
        {
            if (pc == null || ownedEditions.Count == 0) return false;
            int quality = GetPcQuality(pc);
            var titles = LicenceBalance.Titles;
            for (int i = 0; i < titles.Count; i++)
            {
                var title = titles[i];
                if (!title.IsGame || GetOwnedEdition(title.Key) < 3) continue;
                if (GetBonusShare(quality, title) > 0f) return true;
            }

            return false;
        }

        /// <summary>
        /// Counts active, non-null slots, whatever each PC can run.
        /// </summary>
        public int TotalPcCount
        {
            get
            {
                int count = 0;
                var slots = pcs == null ? null : pcs.Slots;
                for (int i = 0; slots != null && i < slots.Count; i++)
                {
                    if (slots[i] != null && slots[i].IsActive) count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Counts active slots whose PC gets any share of the title's bonus, including the half
        /// share from the quality margin.
        /// </summary>
        public int GetSupportedPcCount(string key)
        {
            if (!TryGetTitle(key, out var title)) return 0;
            int count = 0;
            var slots = pcs == null ? null : pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] == null || !slots[i].IsActive) continue;
                if (CanRun(slots[i].Pc, title)) count++;
            }

            return count;
        }

        /// <summary>
        /// Returns the neutral 1 when nothing is owned, when there is no PC service or when the
        /// slot index is not found.
        /// </summary>
        public float GetCustomerIncomeMultiplier(int slotIndex)
        {
            if (ownedEditions.Count == 0 || pcs == null
                || !pcs.TryGetSlot(slotIndex, out var slot) || slot == null)
            {
                return 1f;
            }

            return GetMultiplierFor(slot.Pc, null);
        }

        public float GetCustomerIncomeMultiplier(PcRuntime pc)
        {
            return GetMultiplierFor(pc, null);
        }

        public BigDouble GetCafeCustomerIncomePerSecond()
        {
            return SumCafeIncome(null);
        }

        /// <summary>
        /// An unknown key falls back to the full income, so an unknown title's effect comes out as
        /// zero.
        /// </summary>
        public BigDouble GetCafeCustomerIncomePerSecondWithout(string key)
        {
            if (!TryGetTitle(key, out var title))
            {
                return GetCafeCustomerIncomePerSecond();
            }

            return SumCafeIncome(title);
        }

        /// <summary>
        /// Estimates cafe income if the title were held at the given edition. Each slot whose PC
        /// gets a share of the title has its income scaled by (multiplier without the title + new
        /// bonus × share) ÷ current multiplier; other slots keep their income. Example: current
        /// multiplier 1.5, 1.2 without the title and a new bonus of 0.6 at full share give 100 ×
        /// 1.8 / 1.5 = 120.
        /// </summary>
        public BigDouble GetCafeCustomerIncomePerSecondWithEdition(string key, int edition)
        {
            var total = BigDouble.Zero;
            var slots = pcs == null ? null : pcs.Slots;
            if (!TryGetTitle(key, out LicenceTitleDefinition title)
                || customers == null || slots == null)
            {
                return GetCafeCustomerIncomePerSecond();
            }
            float bonus = GetTitleBonus(title, edition);
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot == null || !slot.IsActive) continue;
                var income = customers.GetIncomePerSecond(slot.SlotIndex);
                float share = GetBonusShare(slot.Pc, title);
                if (share > 0f)
                {
                    income = BigDouble.Divide(
                    income * (double)(GetMultiplierFor(slot.Pc, title)
                        + bonus * share),
                    new BigDouble(GetMultiplierFor(slot.Pc, null)));
                }
                total += income;
            }

            return total;
        }

        /// <summary>
        /// Clamped at zero so a title never reports a negative contribution.
        /// </summary>
        public BigDouble GetIncomeEffectPerSecond(string key)
        {
            return BigDouble.Max(BigDouble.Zero,
                GetCafeCustomerIncomePerSecond()
                - GetCafeCustomerIncomePerSecondWithout(key));
        }

        /// <summary>
        /// Percentage the title adds over income without it, so 120 with it and 100 without gives
        /// 20. Returns 0 when income without it is zero or less, which avoids dividing by zero.
        /// </summary>
        public double GetIncomeEffectPercent(string key)
        {
            var without = GetCafeCustomerIncomePerSecondWithout(key);
            return without <= BigDouble.Zero ? 0d : BigDouble.Divide(
                GetCafeCustomerIncomePerSecond() - without, without)
                .ToDouble() * 100d;
        }

        /// <summary>
        /// Writes known titles in catalog order, then the unknown entries as loaded, so keys
        /// outside the catalog survive a save round trip.
        /// </summary>
        public LicencesSaveData CaptureState()
        {
            var data = new LicencesSaveData();
            var titles = LicenceBalance.Titles;
            for (int i = 0; i < titles.Count; i++)
            {
                int edition = GetOwnedEdition(titles[i].Key);
                if (edition > 0)
                {
                    data.owned.Add(new LicenceOwnershipSaveData
                    {
                        key = titles[i].Key, edition = edition,
                    });
                }
            }

            for (int i = 0; i < unknownEntries.Count; i++)
            {
                data.owned.Add(new LicenceOwnershipSaveData
                {
                    key = unknownEntries[i].key,
                    edition = unknownEntries[i].edition
                });
            }
            return data;
        }

        /// <summary>
        /// Replaces all ownership. Known keys are clamped to editions 0 to 4, and a repeated key
        /// keeps its highest edition; unknown keys go to unknownEntries with their edition
        /// untouched. Null data or a null list leaves nothing owned.
        /// </summary>
        public void Restore(LicencesSaveData data)
        {
            ownedEditions.Clear();
            unknownEntries.Clear();
            // Ownership changed, so a day without a bestseller re-evaluates on the next query.
            ownedVersion++;
            if (data?.owned != null)
            {
                for (int i = 0; i < data.owned.Count; i++)
                {
                    var entry = data.owned[i];
                    if (entry == null || string.IsNullOrEmpty(entry.key)) continue;
                    if (!TryGetTitle(entry.key, out var _))
                    {
                        unknownEntries.Add(new LicenceOwnershipSaveData
                        {
                            key = entry.key, edition = entry.edition
                        });
                        continue;
                    }

                    int edition = Math.Max(0, Math.Min(4, entry.edition));
                    if (edition > 0 && edition > GetOwnedEdition(entry.key))
                        ownedEditions[entry.key] = edition;
                }
            }

            PublishChanged();
        }

        public float GetMultiplierForQuality(int quality)
        {
            return GetMultiplierForQuality(quality, null);
        }

        /// <summary>
        /// Clears results, then fills it with each owned title whose share-weighted bonus at this
        /// quality is positive; a null list is ignored.
        /// </summary>
        public void GetActiveBonuses(
            int quality, List<LicenceBonusContribution> results)
        {
            if (results == null) return;
            results.Clear();
            var titles = LicenceBalance.Titles;
            for (int i = 0; i < titles.Count; i++)
            {
                var title = titles[i];
                int edition = GetOwnedEdition(title.Key);
                float share = GetBonusShare(quality, title);
                float bonus = GetTitleBonus(title, edition) * share;
                if (edition > 0 && bonus > 0f)
                    results.Add(new LicenceBonusContribution(title, edition, bonus));
            }
        }

        private float GetMultiplierFor(
            PcRuntime pc, LicenceTitleDefinition excluded)
        {
            return pc == null ? 1f : GetMultiplierForQuality(
                GetPcQuality(pc), excluded);
        }

        /// <summary>
        /// Returns 1 plus each title's current-edition bonus weighted by its share at this quality,
        /// leaving out the excluded title, which is matched by reference. Example: bonuses of 0.4
        /// at full share and 0.2 at half share give 1 + 0.4 + 0.1 = 1.5.
        /// </summary>
        private float GetMultiplierForQuality(
            int quality, LicenceTitleDefinition excluded)
        {
            float total = 0f;
            var titles = LicenceBalance.Titles;
            for (int i = 0; i < titles.Count; i++)
            {
                LicenceTitleDefinition title = titles[i];
                float share = ReferenceEquals(title, excluded)
                    ? 0f : GetBonusShare(quality, title);
                if (share <= 0f) continue;
                total += GetTitleBonus(title, GetOwnedEdition(
                    title.Key)) * share;
            }

            return 1f + total;
        }

        /// <summary>
        /// Sums income over active slots. With a title excluded, each slot whose PC gets a share of
        /// that owned title has its income scaled by the multiplier without the title over the full
        /// multiplier, as in 100 × 1.2 / 1.5 = 80. Returns zero when customers or PCs are missing.
        /// </summary>
        private BigDouble SumCafeIncome(LicenceTitleDefinition excluded)
        {
            var total = BigDouble.Zero;
            var slots = pcs == null ? null : pcs.Slots;
            if (customers == null || slots == null) return total;
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot == null || !slot.IsActive) continue;
                BigDouble income = customers.GetIncomePerSecond(slot.SlotIndex);
                if (excluded != null
                    && GetBonusShare(slot.Pc, excluded) > 0f
                    && GetOwnedEdition(excluded.Key) > 0)
                {
                    income = BigDouble.Divide(
                        income * (double)GetMultiplierFor(slot.Pc, excluded),
                        new BigDouble(GetMultiplierFor(slot.Pc, null)));
                }
                total += income;
            }

            return total;
        }

        /// <summary>
        /// Compares the licence-related research values with the last seen ones and publishes only
        /// when one differs. The cached values start at zero and false, so research that leaves all
        /// of them at that state sends no notice.
        /// </summary>
        private void RefreshResearchEffects()
        {
            int margin = GameQualityMargin;
            float lan = research == null || research.Modifiers == null
                ? 0f:research.Modifiers.LicenceLanTablemateIncomeBonus;
            float game = research==null||research.Modifiers==null ? 0f : research.Modifiers.LicenceGameBonusShare;
            float software = research==null||research.Modifiers==null ? 0f : research.Modifiers.LicenceSoftwareBonusShare;
            bool bestseller = research != null && research.IsGameFeatureUnlocked(
                "LicenceBestseller");
            if (margin == lastGameQualityMargin
                && lan == lastLanTablemateIncomeBonus
                && game == lastGameBonusShare
                && software == lastSoftwareBonusShare
                && bestseller == lastBestsellerUnlocked) return;
            lastGameQualityMargin = margin;
            lastLanTablemateIncomeBonus = lan;
            lastGameBonusShare = game;
            lastSoftwareBonusShare = software;
            lastBestsellerUnlocked = bestseller;
            PublishChanged();
        }

        private void PublishChanged()
        {
            events?.Publish(default(LicencesChanged));
        }
    }

    /// <summary>
    /// One entry of GetActiveBonuses: the title, its owned edition, and its bonus already weighted
    /// by the PC's share.
    /// </summary>
    public readonly struct LicenceBonusContribution
    {
        public LicenceTitleDefinition Title { get; }
        public int Edition { get; }
        public float Bonus { get; }

        public LicenceBonusContribution(
            LicenceTitleDefinition title, int edition, float bonus)
        {
            Title = title;
            Edition = edition;
            Bonus = bonus;
        }
    }
}
