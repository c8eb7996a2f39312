/*
 * Builds per-desk snapshots for the PC store panel and works out which upgrades the player can
 * afford. PCStoreTargetSlotSnapshot takes a game context, either from InternetCafeGameRoot or
 * passed in. It walks visible slots from index 0 and turns each slot's PC into display text,
 * quality values and part snapshots. PCStoreUpgradeAvailabilityAnalyzer answers affordability per
 * slot, per component category, per component and per ready-PC offer. Its slot-wide pass keeps
 * static caches that every call shares, with no locking: runtime definitions by asset, the
 * unlocked-part list, a per-part affordability memo and per-slot summary objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InternetCafeIdle
{
    /// <summary>
    /// A display view of one desk slot. All setters are private, so instances come only from the
    /// factory methods here. An empty slot has HasPc false and is neither complete nor incomplete.
    /// </summary>
    public sealed class PCStoreTargetSlotSnapshot
    {
        /// <summary>
        /// Filled once by AddPartSnapshots after the object initializer has run, and exposed
        /// read-only through Parts.
        /// </summary>
        private readonly List<SelectedPcPartSnapshot> parts = new List<SelectedPcPartSnapshot>();

        public int SlotIndex { get; private set; }
        public bool HasPc { get; private set; }
        public bool IsEmpty => !HasPc;
        public bool IsComplete { get; private set; }
        /// <summary>
        /// True only when a PC is present but IsComplete is false, so empty slots never count as
        /// incomplete.
        /// </summary>
        public bool IsIncomplete => HasPc && !IsComplete;
        /// <summary>
        /// Every factory path sets this and CardDisplayName from the same desk label.
        /// </summary>
        public string TargetDisplayName { get; private set; }
        public string CardDisplayName { get; private set; }
        public string IncomeText { get; private set; }
        public string ClassText { get; private set; }
        public int OverallQuality { get; private set; }
        public PcComponentClass VisualClass { get; private set; }
        /// <summary>
        /// Normalized quality progress from the visual classifier; 0 for an empty slot.
        /// </summary>
        public float Quality01 { get; private set; }
        public string QualityText { get; private set; }
        public UnityEngine.Sprite Icon { get; private set; }
        public IReadOnlyList<SelectedPcPartSnapshot> Parts => parts;

        /// <summary>
        /// Returns an empty list, not null, when no game context is available.
        /// </summary>
        public static IReadOnlyList<PCStoreTargetSlotSnapshot> FromCurrentRuntime()
        {
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return new List<PCStoreTargetSlotSnapshot>();
            }

            return FromContext(context);
        }

        public static int GetAvailableTargetCountFromCurrentRuntime()
        {
            if (!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return 0;
            }

            return GetAvailableTargetCount(context);
        }

        /// <summary>
        /// Gives the number of slots offered as store targets, or 0 when the context, state or PC
        /// collection is missing. Without a network service, NetworkCapacity is clamped into the
        /// range 0 to the physical slot count: capacity 8 with 6 physical slots gives 6, and a
        /// negative capacity gives 0. With a network service present, its visible count is returned
        /// and the physical count is unused.
        /// </summary>
        public static int GetAvailableTargetCount(InternetCafeGameContext context)
        {
            if (context == null || context.State == null || context.Pcs == null)
            {
                return 0;
            }

            // Max keeps the clamp's upper bound from going negative, so Clamp always has a valid
            // range.
            int physicalSlotCount = UnityEngine.Mathf.Max(0, context.State.PhysicalPcSlotCount);
            if (context.Network == null)
            {
                return UnityEngine.Mathf.Clamp(context.State.NetworkCapacity, 0, physicalSlotCount);
            }

            return context.Network.GetVisiblePcSlotCount();
        }

        public static IReadOnlyList<PCStoreTargetSlotSnapshot> FromContext(InternetCafeGameContext context)
        {
            var snapshots = new List<PCStoreTargetSlotSnapshot>();
            int availableTargetCount = GetAvailableTargetCount(context);
            for (int slotIndex = 0; slotIndex < availableTargetCount; slotIndex++)
            {
                // The TryGetSlot result is ignored; a slot left null becomes an empty-desk entry
                // in FromSlot, so the list always has availableTargetCount entries.
                context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot);
                snapshots.Add(FromSlot(slotIndex, slot, context));
            }

            return snapshots;
        }

        /// <summary>
        /// Without a context, income is computed with a null context, and part snapshots get no
        /// balance config.
        /// </summary>
        public static PCStoreTargetSlotSnapshot FromSlot(int slotIndex, PcSlotRuntime slot)
        {
            return FromSlot(slotIndex, slot, null);
        }

        /// <summary>
        /// Unlike FromContext, this rejects missing slots and slots locked by capacity and returns
        /// false. An unlocked slot with no PC still gives an empty snapshot and true.
        /// </summary>
        public static bool TryFromContext(InternetCafeGameContext context, int slotIndex, out PCStoreTargetSlotSnapshot snapshot)
        {
            snapshot = null;
            if (context == null || context.Pcs == null || !context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null || slot.IsLockedByCapacity)
            {
                return false;
            }

            snapshot = FromSlot(slotIndex, slot, context);
            return true;
        }

        /// <summary>
        /// Quality is normalized from the PC's WeightedScore. Base income stays zero unless the PC
        /// is complete, and the shown income is that base boosted for this slot by
        /// PCStoreImpactAnalyzer. The part breakdown is split from the unboosted base income, not
        /// from the boosted figure.
        /// </summary>
        public static PCStoreTargetSlotSnapshot FromSlot(int slotIndex, PcSlotRuntime slot, InternetCafeGameContext context)
        {
            PcRuntime pc = slot?.Pc;
            if (pc == null)
            {
                return CreateEmpty(slotIndex);
            }

            int quality = PcQualityClassifier.NormalizeOverallQuality(pc.WeightedScore);
            Numbers.BigDouble basePcOutputIncome = GetPcOutputIncome(context, pc);
            Numbers.BigDouble pcOutputIncome = PCStoreImpactAnalyzer.GetBoostedOutputIncome(context, slotIndex, new PcRevenueCalculation(pc.IsComplete, pc.WeightedScore, pc.PcMinuteRevenue), basePcOutputIncome).BoostedIncome;

            PCStoreTargetSlotSnapshot snapshot = new PCStoreTargetSlotSnapshot
            {
                SlotIndex = slotIndex,
                HasPc = true,
                IsComplete = pc.IsComplete,
                TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex),
                CardDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex),
                IncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(pcOutputIncome),
                ClassText = pc.IsComplete ? PcQualityClassifier.GetClass(quality) : Loc.Get("pcstore.status.incomplete"),
                OverallQuality = quality,
                VisualClass = PcOverallVisualLevelClassifier.ResolveClass(quality, pc.Components),
                Quality01 = PcOverallVisualLevelClassifier.NormalizeProgress(quality),
                QualityText = HasAnyPart(pc.Components) ? RegionalFormat.FormatInteger(quality) : "--"
            };

            // Runs after the initializer because parts is a private readonly list that only exists
            // once the snapshot is constructed.
            AddPartSnapshots(snapshot.parts, pc.Components, basePcOutputIncome, pc.IsComplete, context);
            return snapshot;
        }

        /// <summary>
        /// HasPc and IsComplete stay false, VisualClass keeps its default value and Icon stays
        /// null.
        /// </summary>
        private static PCStoreTargetSlotSnapshot CreateEmpty(int slotIndex)
        {
            return new PCStoreTargetSlotSnapshot
            {
                SlotIndex = slotIndex,
                TargetDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex),
                CardDisplayName = PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex),
                IncomeText = PCStoreImpactAnalyzer.FormatPcOutputIncome(Numbers.BigDouble.Zero),
                ClassText = "--",
                OverallQuality = 0,
                Quality01 = 0f,
                QualityText = "--"
            };
        }

        /// <summary>
        /// Incomplete PCs earn zero here, which also makes AddPartSnapshots choose the plain part
        /// list for them.
        /// </summary>
        private static Numbers.BigDouble GetPcOutputIncome(InternetCafeGameContext context, PcRuntime pc)
        {
            if (pc == null || !pc.IsComplete)
            {
                return Numbers.BigDouble.Zero;
            }

            return PCStoreImpactAnalyzer.GetPcOutputIncome(context, new PcRevenueCalculation(true, pc.WeightedScore, pc.PcMinuteRevenue));
        }

        private static void AddPartSnapshots(List<SelectedPcPartSnapshot> target, IReadOnlyList<PcComponentDefinition> components, Numbers.BigDouble outputIncome, bool isComplete, InternetCafeGameContext context)
        {
            if (target == null || components == null)
            {
                return;
            }

            // The money-per-second contribution breakdown is only built for a complete PC with
            // positive income. Otherwise the parts are listed without contribution values.
            // BalanceConfig is null when no context was given.
            IReadOnlyList<SelectedPcPartSnapshot> parts = isComplete && outputIncome > Numbers.BigDouble.Zero
                ? PCStorePartSnapshotFactory.Create(components, outputIncome, context != null ? context.BalanceConfig : null, PCStorePartContributionUnit.MoneyPerSecond, Loc.Get("common.income"))
                : PCStorePartSnapshotFactory.Create(components);
            for (int i = 0; i < parts.Count; i++)
            {
                target.Add(parts[i]);
            }
        }

        /// <summary>
        /// True as soon as one non-null entry is found; a null list or an all-null list gives
        /// false.
        /// </summary>
        private static bool HasAnyPart(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class PCStoreTargetDisplayFormatter
    {
        public static string FormatDeskName(int slotIndex)
        {
            // Uses a one-based number with at least two digits: slot 0 gives "01", slot 11 gives
            // "12" and slot 99 gives "100". Invariant culture keeps the digits the same in every
            // locale.
            return Loc.Format("common.desk_label", (slotIndex + 1).ToString("00", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Records, as a 32-bit mask, which component types have at least one affordable upgrade. Each
    /// enum value maps to one bit.
    /// </summary>
    public sealed class PcAffordableUpgradeSummary
    {
        private readonly uint affordableComponentMask;

        /// <summary>
        /// Duplicate types OR into the same bit; a null sequence leaves the mask at zero.
        /// </summary>
        public PcAffordableUpgradeSummary(int slotIndex, IEnumerable<PcComponentType> affordableComponentTypes)
        {
            SlotIndex = slotIndex;
            uint mask = 0;
            if (affordableComponentTypes != null)
            {
                foreach (PcComponentType componentType in affordableComponentTypes)
                {
                    mask |= ToBit(componentType);
                }
            }

            affordableComponentMask = mask;
        }

        /// <summary>
        /// Lets the analyzer build a summary straight from a mask it has already computed.
        /// </summary>
        internal PcAffordableUpgradeSummary(int slotIndex, uint affordableComponentMask)
        {
            SlotIndex = slotIndex;
            this.affordableComponentMask = affordableComponentMask;
        }

        public int SlotIndex { get; }
        internal uint AffordableComponentMask => affordableComponentMask;
        public bool HasAnyAffordableUpgrade => affordableComponentMask != 0;

        public bool HasAffordableUpgrade(PcComponentType componentType)
        {
            return (affordableComponentMask & ToBit(componentType)) != 0;
        }

        internal static uint ToBit(PcComponentType componentType)
        {
            int index = (int)componentType;
            // Enum values outside 0 to 31 map to 0, so they can never be reported as affordable.
            // For example, value 3 gives bit 8.
            return index >= 0 && index < 32 ? 1u << index : 0u;
        }

        public static PcAffordableUpgradeSummary Empty(int slotIndex)
        {
            // The cast selects the enumerable constructor, and a null sequence gives an all-zero
            // mask.
            return new PcAffordableUpgradeSummary(slotIndex, (IEnumerable<PcComponentType>)null);
        }
    }

    public static class PCStoreUpgradeAvailabilityAnalyzer
    {
        /// <summary>
        /// Caches runtime definitions by asset. MatchesAsset rechecks each entry, so an asset whose
        /// values have changed is converted again.
        /// </summary>
        private static readonly Dictionary<PcComponentDefinitionAsset, PcComponentDefinition> RuntimeDefinitions = new Dictionary<PcComponentDefinitionAsset, PcComponentDefinition>();
        /// <summary>
        /// Filled at the start of each AnalyzeAffordableUpgrades call and cleared at its end; no
        /// other method reads it.
        /// </summary>
        private static readonly List<PcComponentDefinition> UnlockedParts = new List<PcComponentDefinition>(160);
        /// <summary>
        /// Indexed by position in UnlockedParts: 0 means not yet checked, 1 affordable, 2 not
        /// affordable.
        /// </summary>
        private static sbyte[] affordabilityMemo = new sbyte[160];
        /// <summary>
        /// Holds one summary per slot index, reused while that slot's mask stays the same.
        /// </summary>
        private static PcAffordableUpgradeSummary[] summaryCache = new PcAffordableUpgradeSummary[64];
        private const sbyte AffordabilityUnknown = 0;
        private const sbyte AffordabilityYes = 1;
        private const sbyte AffordabilityNo = 2;

        /// <summary>
        /// The steps must run in order: collect unlocked parts, size and clear the memo, analyze
        /// each slot, then clear the list. The memo is shared across slots within one call, so each
        /// part's price is checked at most once per call. A negative slotCount is treated as 0.
        /// </summary>
        public static IReadOnlyList<PcAffordableUpgradeSummary> AnalyzeAffordableUpgrades(InternetCafeGameContext context, PcComponentCatalog componentCatalog, int slotCount)
        {
            int safeSlotCount = slotCount < 0 ? 0 : slotCount;
            var summaries = new List<PcAffordableUpgradeSummary>(safeSlotCount);
            CollectUnlockedParts(context, componentCatalog);

            if (affordabilityMemo.Length < UnlockedParts.Count)
            {
                // Grows to twice the part count, so repeated growth is rare; 170 parts gives 340
                // entries.
                affordabilityMemo = new sbyte[UnlockedParts.Count * 2];
            }
            // Only the first Count entries are cleared, because only those are read during this
            // call.
            Array.Clear(affordabilityMemo, 0, UnlockedParts.Count);

            for (int slotIndex = 0; slotIndex < safeSlotCount; slotIndex++)
            {
                summaries.Add(AnalyzeAffordableUpgradesForSlot(context, slotIndex));
            }

            UnlockedParts.Clear();
            return summaries;
        }

        public static IReadOnlyDictionary<PcComponentType, bool> AnalyzeCategories(InternetCafeGameContext context, int targetSlotIndex, PcComponentCatalog componentCatalog, ResearchService research)
        {
            return AnalyzeCategories(context, targetSlotIndex, componentCatalog, research, false, null);
        }

        /// <summary>
        /// Also records the cheapest qualifying price per category in the tracker.
        /// </summary>
        public static IReadOnlyDictionary<PcComponentType, bool> AnalyzeCategories(InternetCafeGameContext context, int targetSlotIndex, PcComponentCatalog componentCatalog, ResearchService research, PriceAffordabilityTracker categoryPrices)
        {
            return AnalyzeCategories(context, targetSlotIndex, componentCatalog, research, false, categoryPrices);
        }

        /// <summary>
        /// Prices candidates with the build part cost instead of the component purchase price.
        /// </summary>
        public static IReadOnlyDictionary<PcComponentType, bool> AnalyzeBuildCategories(InternetCafeGameContext context, int targetSlotIndex, PcComponentCatalog componentCatalog, ResearchService research)
        {
            return AnalyzeCategories(context, targetSlotIndex, componentCatalog, research, true, null);
        }

        public static IReadOnlyDictionary<PcComponentType, bool> AnalyzeBuildCategories(InternetCafeGameContext context, int targetSlotIndex, PcComponentCatalog componentCatalog, ResearchService research, PriceAffordabilityTracker categoryPrices)
        {
            return AnalyzeCategories(context, targetSlotIndex, componentCatalog, research, true, categoryPrices);
        }

        /// <summary>
        /// For each required component type, finds the cheapest upgrade candidate for the slot and
        /// records its price in the tracker. The type is marked true only when the wallet can
        /// afford it. Types with no candidate, or with an unaffordable one, are left out rather
        /// than set to false. The tracker is cleared first and settled against current money at the
        /// end.
        /// </summary>
        private static IReadOnlyDictionary<PcComponentType, bool> AnalyzeCategories(InternetCafeGameContext context, int targetSlotIndex, PcComponentCatalog componentCatalog, ResearchService research, bool useBuildPartCost, PriceAffordabilityTracker categoryPrices)
        {
            var results = new Dictionary<PcComponentType, bool>();
            categoryPrices?.Clear();
            if (componentCatalog == null)
            {
                return results;
            }

            var componentTypes = PcComponentRules.RequiredComponentTypes;
            for (int typeIndex = 0; typeIndex < componentTypes.Count; typeIndex++)
            {
                PcComponentType componentType = componentTypes[typeIndex];
                IReadOnlyList<PcComponentDefinitionAsset> components = componentCatalog.GetByCategory(componentType);
                if (TryGetCheapestUpgradePrice(context, targetSlotIndex, components, research, useBuildPartCost, out Numbers.BigDouble cheapestPrice))
                {
                    categoryPrices?.Add((int)componentType, cheapestPrice);
                    // Wallet is non-null here, because a price is only found when context and
                    // wallet both exist.
                    if (context.Wallet.CanAfford(cheapestPrice))
                    {
                        results[componentType] = true;
                    }
                }
            }

            // Needed because the loop can finish with a null context when no candidate price was
            // found.
            if (context != null && context.Wallet != null)
            {
                categoryPrices?.Settle(context.Wallet.CurrentMoney);
            }

            return results;
        }

        public static IReadOnlyDictionary<PcComponentDefinitionAsset, bool> AnalyzeComponents(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<PcComponentDefinitionAsset> components, ResearchService research)
        {
            return AnalyzeComponents(context, targetSlotIndex, components, research, false);
        }

        public static IReadOnlyDictionary<PcComponentDefinitionAsset, bool> AnalyzeBuildComponents(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<PcComponentDefinitionAsset> components, ResearchService research)
        {
            return AnalyzeComponents(context, targetSlotIndex, components, research, true);
        }

        /// <summary>
        /// Components whose price cannot be computed are left out: those that are locked, not an
        /// upgrade, or aimed at an invalid slot. Every other component maps to whether the wallet
        /// can afford it. A repeated component overwrites its own entry.
        /// </summary>
        private static IReadOnlyDictionary<PcComponentDefinitionAsset, bool> AnalyzeComponents(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<PcComponentDefinitionAsset> components, ResearchService research, bool useBuildPartCost)
        {
            var results = new Dictionary<PcComponentDefinitionAsset, bool>();
            if (components == null)
            {
                return results;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinitionAsset component = components[i];
                if (!TryGetUpgradeCandidatePrice(context, targetSlotIndex, component, research, useBuildPartCost, out Numbers.BigDouble price))
                {
                    continue;
                }

                results[component] = context.Wallet.CanAfford(price);
            }

            return results;
        }

        /// <summary>
        /// Only offers that pass IsReadyPcUpgradeAvailable appear, each keyed by OfferId with true.
        /// </summary>
        public static IReadOnlyDictionary<string, bool> AnalyzeReadyPcs(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<ReadyPcOffer> offers)
        {
            var results = new Dictionary<string, bool>();
            if (offers == null)
            {
                return results;
            }

            for (int i = 0; i < offers.Count; i++)
            {
                ReadyPcOffer offer = offers[i];
                if (!IsReadyPcUpgradeAvailable(context, targetSlotIndex, offer))
                {
                    continue;
                }

                results[offer.OfferId] = true;
            }

            return results;
        }

        /// <summary>
        /// Missing, capacity-locked and empty slots get an all-zero summary. Otherwise each
        /// unlocked part is compared with the installed part of the same type, and a bit is set
        /// once any strict upgrade of that type is affordable.
        /// </summary>
        private static PcAffordableUpgradeSummary AnalyzeAffordableUpgradesForSlot(InternetCafeGameContext context, int slotIndex)
        {
            if (context == null ||
                context.Pcs == null ||
                !context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) ||
                slot == null ||
                slot.IsLockedByCapacity ||
                slot.Pc == null)
            {
                return GetSummary(slotIndex, 0);
            }

            uint affordableMask = 0;
            for (int partIndex = 0; partIndex < UnlockedParts.Count; partIndex++)
            {
                PcComponentDefinition candidate = UnlockedParts[partIndex];
                uint candidateBit = PcAffordableUpgradeSummary.ToBit(candidate.ComponentType);
                // Once a type already has an affordable upgrade, later parts of that type skip the
                // comparison and the price lookup.
                if ((affordableMask & candidateBit) != 0)
                {
                    continue;
                }

                PcComponentDefinition current = PCStoreProgressComparison.FindComponent(slot.Pc.Components, candidate.ComponentType);
                // A type with no installed part is not counted, since there is nothing to upgrade.
                if (current == null || !PCStoreProgressComparison.IsComponentUpgrade(current, candidate))
                {
                    continue;
                }

                if (IsAffordable(context, candidate, partIndex))
                {
                    affordableMask |= candidateBit;
                }
            }

            return GetSummary(slotIndex, affordableMask);
        }

        /// <summary>
        /// Negative indices are never cached. For other slots, an unchanged mask returns the same
        /// instance as the previous call. The cache grows to the larger of index + 1 and double its
        /// length, so index 70 with a length of 64 gives 128.
        /// </summary>
        private static PcAffordableUpgradeSummary GetSummary(int slotIndex, uint affordableMask)
        {
            if (slotIndex < 0)
            {
                return new PcAffordableUpgradeSummary(slotIndex, affordableMask);
            }

            if (slotIndex >= summaryCache.Length)
            {
                Array.Resize(ref summaryCache, Math.Max(slotIndex + 1, summaryCache.Length * 2));
            }

            PcAffordableUpgradeSummary summary = summaryCache[slotIndex];
            if (summary == null || summary.AffordableComponentMask != affordableMask)
            {
                summary = new PcAffordableUpgradeSummary(slotIndex, affordableMask);
                summaryCache[slotIndex] = summary;
            }

            return summary;
        }

        /// <summary>
        /// Uses the purchase price, not the build cost. Wallet is non-null here because
        /// CollectUnlockedParts leaves the list empty without one.
        /// </summary>
        private static bool IsAffordable(InternetCafeGameContext context, PcComponentDefinition candidate, int partIndex)
        {
            sbyte affordability = affordabilityMemo[partIndex];
            if (affordability == AffordabilityUnknown)
            {
                affordability = context.Wallet.CanAfford(context.GetComponentPurchasePrice(candidate)) ? AffordabilityYes : AffordabilityNo;
                affordabilityMemo[partIndex] = affordability;
            }

            return affordability == AffordabilityYes;
        }

        /// <summary>
        /// Keeps only non-null assets of a required component type. Research is checked only when a
        /// research service exists; without one, every such part is included.
        /// </summary>
        private static void CollectUnlockedParts(InternetCafeGameContext context, PcComponentCatalog componentCatalog)
        {
            UnlockedParts.Clear();
            if (context == null ||
                context.Wallet == null ||
                componentCatalog == null)
            {
                return;
            }

            IReadOnlyList<PcComponentDefinitionAsset> allComponents = componentCatalog.GetAll();
            if (allComponents == null)
            {
                return;
            }

            for (int i = 0; i < allComponents.Count; i++)
            {
                PcComponentDefinitionAsset asset = allComponents[i];
                if (asset == null || !PcComponentRules.IsRequiredComponentType(asset.ComponentType))
                {
                    continue;
                }

                PcComponentDefinition candidate = GetRuntimeDefinition(asset);
                if (context.Research != null && !context.Research.IsComponentUnlocked(candidate))
                {
                    continue;
                }

                UnlockedParts.Add(candidate);
            }
        }

        private static PcComponentDefinition GetRuntimeDefinition(PcComponentDefinitionAsset asset)
        {
            if (RuntimeDefinitions.TryGetValue(asset, out PcComponentDefinition existing) && MatchesAsset(existing, asset))
            {
                return existing;
            }

            PcComponentDefinition definition = asset.ToRuntimeDefinition();
            RuntimeDefinitions[asset] = definition;
            return definition;
        }

        /// <summary>
        /// Compares each field of the cached definition with the asset. Blank ids are read as
        /// "component_unknown" and negative quality as 0. Any difference makes GetRuntimeDefinition
        /// convert the asset again.
        /// </summary>
        private static bool MatchesAsset(PcComponentDefinition definition, PcComponentDefinitionAsset asset)
        {
            string id = asset.Id;
            return string.Equals(definition.Id, string.IsNullOrWhiteSpace(id) ? "component_unknown" : id, StringComparison.Ordinal) &&
                definition.ComponentType == asset.ComponentType &&
                definition.QualityScore == (asset.Quality < 0 ? 0 : asset.Quality) &&
                definition.BasePrice == asset.Price &&
                definition.Tier == asset.Tier &&
                string.Equals(definition.RequiredResearchId, asset.RequiredResearchId, StringComparison.Ordinal) &&
                definition.AlwaysUnlocked == asset.AlwaysUnlocked &&
                string.Equals(definition.StoreTag, asset.StoreTag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes the minimum over valid candidates. On a tie the first one found is kept, and false
        /// is returned when none qualify.
        /// </summary>
        private static bool TryGetCheapestUpgradePrice(InternetCafeGameContext context, int targetSlotIndex, IReadOnlyList<PcComponentDefinitionAsset> components, ResearchService research, bool useBuildPartCost, out Numbers.BigDouble cheapestPrice)
        {
            cheapestPrice = Numbers.BigDouble.Zero;
            bool hasCheapest = false;
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (!TryGetUpgradeCandidatePrice(context, targetSlotIndex, components[i], research, useBuildPartCost, out Numbers.BigDouble candidatePrice))
                {
                    continue;
                }

                if (!hasCheapest || candidatePrice < cheapestPrice)
                {
                    cheapestPrice = candidatePrice;
                    hasCheapest = true;
                }
            }

            return hasCheapest;
        }

        /// <summary>
        /// The slot must exist, be unlocked by capacity and hold a PC. The component must pass
        /// research and be a strict upgrade over the installed part of its type. Each call converts
        /// the asset anew instead of using the cached definition.
        /// </summary>
        private static bool TryGetUpgradeCandidatePrice(InternetCafeGameContext context, int targetSlotIndex, PcComponentDefinitionAsset component, ResearchService research, bool useBuildPartCost, out Numbers.BigDouble price)
        {
            price = Numbers.BigDouble.Zero;
            if (component == null ||
                targetSlotIndex < 0 ||
                context == null ||
                context.Pcs == null ||
                context.Wallet == null ||
                !context.Pcs.TryGetSlot(targetSlotIndex, out PcSlotRuntime slot) ||
                slot == null ||
                slot.IsLockedByCapacity ||
                slot.Pc == null)
            {
                return false;
            }

            if (research != null && !research.IsComponentUnlocked(component))
            {
                return false;
            }

            PcComponentDefinition candidate = component.ToRuntimeDefinition();
            PcComponentDefinition current = PCStoreProgressComparison.FindComponent(slot.Pc.Components, component.ComponentType);
            if (current == null || !PCStoreProgressComparison.IsComponentUpgrade(current, candidate))
            {
                return false;
            }

            price = useBuildPartCost ? context.GetBuildPartCost(candidate) : context.GetComponentPurchasePrice(candidate);
            return true;
        }

        /// <summary>
        /// Pinned starter offers and offers without an id are never available. The quote must
        /// target a complete PC, and both the current and preview revenue must be complete. The
        /// preview's per-minute revenue must be strictly higher, so equal revenue gives false, and
        /// the final cost must be affordable.
        /// </summary>
        private static bool IsReadyPcUpgradeAvailable(InternetCafeGameContext context, int targetSlotIndex, ReadyPcOffer offer)
        {
            if (context == null ||
                targetSlotIndex < 0 ||
                offer == null ||
                offer.IsPinnedStarter ||
                string.IsNullOrWhiteSpace(offer.OfferId))
            {
                return false;
            }

            ReadyPcInstallQuote quote = context.GetReadyPcOfferInstallQuote(targetSlotIndex, offer);
            return quote != null &&
                context.Wallet != null &&
                quote.HasValidTarget &&
                quote.TargetState == PcComponentInstallTargetState.Complete &&
                quote.CurrentRevenueCalculation.IsComplete &&
                quote.PreviewRevenueCalculation.IsComplete &&
                quote.PreviewRevenueCalculation.PcMinuteRevenue > quote.CurrentRevenueCalculation.PcMinuteRevenue &&
                context.Wallet.CanAfford(quote.FinalCost);
        }
    }
}
