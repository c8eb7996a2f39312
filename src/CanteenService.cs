/*
 * Runs the canteen side of the cafe. The player buys machines and products from the wallet and
 * loads owned products into a machine's active slots. Each seated customer gets a record, driven
 * by TickSession from the customer service: it may make a buy decision, a cooler trip, a thirsty
 * round or a second visit, and the resulting trip walks out, buys, waits, pays and walks back.
 * Only one machine trip and one cooler trip may run at a time, tracked by spotCustomerId and
 * coolerCustomerId. Every payout goes through the wallet and is booked into lifetime totals,
 * one-second rolling windows that Tick advances, 5-second history samples and a ring of recent
 * decisions. CaptureState and Restore round-trip all of this, including entries this code does not
 * recognise; SetResearchService and SetCustomerService are needed before research modifiers,
 * unlocks, walk times, extra customers or restored customers take effect.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    // The Canteen: vending machines whose owned products are loaded into slots.
    // Seated customers decide once (and optionally a second time) whether to walk
    // to a machine, buy a loaded product and take its effect back to the table.
    public sealed class CanteenService
    {
        /// <summary>
        /// Passed to the research modifiers to ask whether the canteen panel is unlocked; while it
        /// is locked, IsMachineAvailable is false and no machine can be bought.
        /// </summary>
        public const string TaskbarPanelId = "Canteen";
        /// <summary>
        /// Label attached to every wallet earning this service makes: sales, tips, effect payouts
        /// and can-sack bonuses.
        /// </summary>
        public const string EarnSource = "Canteen sale";
        public const string ReportsIncomeSourceKey = "canteen";
        public const string ReportsKeyId = "Canteen";
        /// <summary>
        /// Number of one-second buckets in each rolling window, so summing a window gives a
        /// per-minute figure and dividing its revenue by 60 gives a per-second figure.
        /// </summary>
        public const int RollingWindowSeconds = 60;
        /// <summary>
        /// 48 samples of HistorySampleSeconds each give GetSalesHistory a reach of 48 × 5 = 240
        /// seconds per machine.
        /// </summary>
        public const int HistorySampleCount = 48;
        public const float HistorySampleSeconds = 5f;
        /// <summary>
        /// Size of the decisions ring that GetBuyRate averages over.
        /// </summary>
        public const int BuyRateWindowDecisions = 40;

        /// <summary>
        /// SlotCount is BaseSlots plus the research bonus, clamped to BaseSlots..MaxSlots; MaxSlots
        /// is also the length every slot list is padded to.
        /// </summary>
        private const int BaseSlots = 2;
        private const int MaxSlots = 4;

        /// <summary>
        /// Doubles as "not found" for GetLoadedSlotIndex and GetFreeSlotIndex and as the "bought
        /// nothing" entry in the decisions ring.
        /// </summary>
        private const int NoMachine = -1;
        /// <summary>
        /// Size of the per-machine arrays, which are indexed by CanteenBalance.GetMachineIndex;
        /// WindowAll puts the cafe-wide window right after the four per-machine windows, at index
        /// 4.
        /// </summary>
        private const int Total = 4;
        private const int WindowAll = 4;

        /// <summary>
        /// WaterCoolerKey stands in as the machine key for cooler trips in events and walk-time
        /// lookups; the drinks key limits thirsty rounds and can-sack counting; the coffee key
        /// triggers the research staff grant.
        /// </summary>
        private const string WaterCoolerKey = "WaterCooler";
        private const string DrinksMachineKey = "Drinks";
        private const string CoffeeMachineKey = "Coffee";

        /// <summary>
        /// Fractions of the session length. The first decision falls between 15% and 55%; a second
        /// visit falls between 55% and 85%. Example: a 600 s session with roll 0.5 decides at 600 ×
        /// 0.35 = 210 s.
        /// </summary>
        private const float DecisionFirstFraction = 0.15f;
        private const float DecisionLastFraction = 0.55f;
        private const float DecisionSecondFirstFraction = 0.55f;
        private const float DecisionSecondLastFraction = 0.85f;
        /// <summary>
        /// While the spot is busy, a wanting customer retries up to 3 times, 5 s apart, before
        /// giving up.
        /// </summary>
        private const int DecisionRetryCount = 3;
        private const float DecisionRetrySeconds = 5f;
        /// <summary>
        /// Fallback walk times, replaced by the customer service's measured walk when it can give
        /// one.
        /// </summary>
        private const float DecisionOutMinSeconds = 6f;
        private const float DecisionOutMaxSeconds = 9f;
        private const float DecisionBackMinSeconds = 6f;
        private const float DecisionBackMaxSeconds = 9f;
        private const float DecisionWaitSeconds = 2.5f;
        /// <summary>
        /// A trip only starts if the session has out + wait + back + 20 s left. Example: out 7.5 s
        /// and back 7.5 s at a machine need 7.5 + 2.5 + 7.5 + 20 = 37.5 s remaining.
        /// </summary>
        private const float TripBackMargin = 20f;
        /// <summary>
        /// Delay after the thirsty customer is expected back at the table before the follow-up
        /// round is tried.
        /// </summary>
        private const float ThirstyRoundGap = 5f;

        /// <summary>
        /// The cooler moment falls between 35% and 75% of the session; the 75% mark is also the
        /// give-up point while the cooler is busy. A successful visit adds 30 s to the session.
        /// </summary>
        private const float CoolerFirstFraction = 0.35f;
        private const float CoolerLastFraction = 0.75f;
        private const float RefreshCoolerChance = 0.35f;
        private const float RefreshCoolerWaitSeconds = 3f;
        private const float RefreshCoolerParchedSeconds = 30f;

        /// <summary>
        /// InstantCash pays this many seconds of the customer's income, scaled by effect value and
        /// strength.
        /// </summary>
        private const int SecondsPerMinute = 60;
        /// <summary>
        /// Drinks sales counted per can-sack bonus; canSackSales cycles 0..11.
        /// </summary>
        private const int SalesPerCanSack = 12;

        private readonly WalletService wallet;
        private readonly RuntimeEventDispatcher events;
        private readonly GameRuntimeState state;
        /// <summary>
        /// Assigned after construction through SetResearchService; every read null-checks it, and
        /// while it is null all multipliers fall back to 1 and the panel counts as locked.
        /// </summary>
        private ResearchService research;
        /// <summary>
        /// Assigned through SetCustomerService; while null, walk times use the rolled fallbacks,
        /// extra customers and session extensions are skipped, and stale-record pruning and
        /// customer restore do nothing.
        /// </summary>
        private CustomerService customers;
        private int canSackSales;
        /// <summary>
        /// Index of the one-second bucket that current bookings go to; bucketSeconds holds the
        /// fraction of a second not yet advanced.
        /// </summary>
        private int currentBucket;
        private float bucketSeconds;
        /// <summary>
        /// historyNext is the next column written in history, and historyCount is how many columns
        /// hold data, capped at HistorySampleCount.
        /// </summary>
        private int historyNext;
        private int historyCount;
        private float historySeconds;
        /// <summary>
        /// Same ring pattern for the decisions array: next write index and filled count.
        /// </summary>
        private int decisionNext;
        private int decisionCount;

        // While one customer is away at a machine, no other machine trip may start.
        private int spotCustomerId;

        // The water cooler has a single spot of its own.
        private int coolerCustomerId;

        /// <summary>
        /// Set from outside through SetCoolerStanding. While false, TickSession never tries a
        /// cooler trip, so cooler moments are neither rolled nor used up.
        /// </summary>
        private bool coolerStanding;

        // The ring buffers and parallel arrays are allocated once here and never
        // resized, so per-second updates produce no garbage.
        private readonly HashSet<string> ownedMachines = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> ownedProducts = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Machine key to slot contents, indexed by slot; null marks an empty slot. SetSlot pads a
        /// list to MaxSlots before writing, and restored lists are padded the same way.
        /// </summary>
        private readonly Dictionary<string, List<string>> slots = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> itemsSold = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Lifetime revenue per machine index, written to saves; unlike the windows, it is never
        /// cleared by Tick.
        /// </summary>
        private readonly BigDouble[] machineRevenue = new BigDouble[Total];
        /// <summary>
        /// One record per customer id seen by TickSession. It is removed at session end, by
        /// PruneStaleRecords, or when Restore rebuilds the map.
        /// </summary>
        private readonly Dictionary<int, CustomerRecord> records = new Dictionary<int, CustomerRecord>();
        /// <summary>
        /// Shared scratch list: CaptureState uses it to sort record ids and PruneStaleRecords to
        /// collect ids to drop; neither runs inside the other.
        /// </summary>
        private readonly List<int> recordIdScratch = new List<int>();
        /// <summary>
        /// Filled by CollectCandidates for Decide and TryThirstyTrip and read straight away; its
        /// contents are stale between calls.
        /// </summary>
        private readonly List<CanteenProductDefinition> candidateScratch = new List<CanteenProductDefinition>();
        /// <summary>
        /// Save entries whose keys CanteenBalance does not know are parked here by Restore and
        /// appended unchanged by CaptureState.
        /// </summary>
        private readonly List<string> unknownMachines = new List<string>();
        private readonly List<string> unknownProducts = new List<string>();
        private readonly List<CanteenMachineSlotsSaveData> unknownSlots = new List<CanteenMachineSlotsSaveData>();
        private readonly List<CanteenMachineRevenueSaveData> unknownRevenue = new List<CanteenMachineRevenueSaveData>();
        private readonly List<CanteenSoldSaveData> unknownSold = new List<CanteenSoldSaveData>();
        /// <summary>
        /// Item levels from the older save layout, kept on every restore and written back out by
        /// CaptureState regardless of the save version.
        /// </summary>
        private readonly List<CanteenItemSaveData> legacyItems = new List<CanteenItemSaveData>();
        /// <summary>
        /// Per-machine windows at indices 0..3, then the all-machines window at WindowAll.
        /// </summary>
        private readonly Window[] windows = { new Window(), new Window(), new Window(), new Window(), new Window() };
        /// <summary>
        /// Customer income per one-second bucket, advanced and cleared together with the windows.
        /// </summary>
        private readonly BigDouble[] customerIncomeBuckets = new BigDouble[RollingWindowSeconds];
        /// <summary>
        /// Revenue per machine per 5-second sample; historyAccumulator collects the current sample
        /// until PushHistorySample copies it in.
        /// </summary>
        private readonly BigDouble[,] history = new BigDouble[Total, HistorySampleCount];
        private readonly BigDouble[] historyAccumulator = new BigDouble[Total];
        /// <summary>
        /// Each entry is a machine index for a buy or NoMachine for a decision that bought nothing.
        /// </summary>
        private readonly int[] decisions = new int[BuyRateWindowDecisions];

        /// <summary>
        /// Seeded from the tick count XORed with a different constant for each source. Cooler rolls
        /// come from their own source, so they never consume values from the one used for buy
        /// decisions.
        /// </summary>
        private ICustomerRandomSource random = new SystemCustomerRandomSource(Environment.TickCount ^ 0x5A17C0DE);
        private ICustomerRandomSource coolerRandom = new SystemCustomerRandomSource(Environment.TickCount ^ 0x0C001E12);

        public IReadOnlyList<CanteenMachineDefinition> Machines => CanteenBalance.Machines;
        /// <summary>
        /// Grows with every booked payout: sales, tips, effect payouts and can-sack bonuses alike.
        /// </summary>
        public BigDouble TotalRevenue { get; private set; } = BigDouble.Zero;
        public long TotalItemsSold { get; private set; }

        /// <summary>
        /// The events dispatcher and state may be null; with a null state, happy hour never
        /// applies. Research changes republish CanteenChanged because multipliers, slot count and
        /// unlocks are all derived from the modifiers.
        /// </summary>
        public CanteenService(WalletService wallet, RuntimeEventDispatcher events, GameRuntimeState state = null)
        {
            this.wallet = wallet;
            this.events = events;
            this.state = state;
            ClearMachineRevenue();
            ClearRollingWindows();
            ClearHistory();
            events?.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned);
            events?.Subscribe<ResearchEffectsChanged>(_ => PublishChanged());
        }

        /// <summary>
        /// Not null-checked; passing null turns research-driven behaviour back off.
        /// </summary>
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetCustomerService(CustomerService customerService)
        {
            customers = customerService;
        }

        /// <summary>
        /// A null source is ignored and the current one is kept, so tests can inject a
        /// deterministic source without risk of clearing it.
        /// </summary>
        public void SetRandomSource(ICustomerRandomSource randomSource)
        {
            if (randomSource != null)
            {
                random = randomSource;
            }
        }

        public void SetCoolerRandomSource(ICustomerRandomSource randomSource)
        {
            if (randomSource != null)
            {
                coolerRandom = randomSource;
            }
        }

        // ---------------------------------------------------------------- research --

        public bool IsPanelUnlocked => research?.Modifiers != null
                                       && research.Modifiers.IsTaskbarPanelUnlocked(TaskbarPanelId);
        /// <summary>
        /// Floored at 1, so research can only raise buy chances, never lower them.
        /// </summary>
        public float BuyChanceMultiplier => research?.Modifiers == null ? 1f : Math.Max(1f, research.Modifiers.CanteenBuyChanceMultiplier);

        /// <summary>
        /// Example: a research multiplier of 1.5 during a happy hour worth 2 gives 3; outside happy
        /// hour it gives 1.5.
        /// </summary>
        public float EffectiveBuyChanceMultiplier => BuyChanceMultiplier * HappyHourMultiplier;

        /// <summary>
        /// Applies only when research, the game state and a happy-hour clock hour all line up;
        /// otherwise it is 1. The research value is floored at 1.
        /// </summary>
        public float HappyHourMultiplier
        {
            get
            {
                if (research?.Modifiers == null || state == null
                    || !CafeHourWindows.IsHappyHour(state.CurrentTime.Hour))
                {
                    return 1f;
                }
                return Math.Max(1f, research.Modifiers.HappyHourCanteenBuyChanceMultiplier);
            }
        }
        public int CanSackSales => canSackSales;
        /// <summary>
        /// Applied to every payout. Example: a sale multiplier of 1.2 and a raise value of 0.25
        /// give 1.2 × 1.25 = 1.5.
        /// </summary>
        public float MoneyMultiplier => SaleMultiplier * PriceRaiseMultiplier;
        public float SaleMultiplier => research?.Modifiers == null
            ? 1f
            : Math.Max(1f, research.Modifiers.CanteenSaleMultiplier);

        /// <summary>
        /// The research value is added to 1 as a fraction, so 0.25 means prices 25% higher;
        /// negative values are treated as 0.
        /// </summary>
        public float PriceRaiseMultiplier => research?.Modifiers == null
            ? 1f
            : 1f + Math.Max(0f, research.Modifiers.CanteenPriceRaisePercent);
        /// <summary>
        /// At least 1. It scales effect payouts and session extensions, shortens habit intervals,
        /// and any excess over 1 becomes the chance of an extra effect in RollExtraEffect.
        /// </summary>
        public float ProductEffectStrength => research?.Modifiers == null
            ? 1f
            : Math.Max(1f, research.Modifiers.CanteenProductEffectStrength);

        private bool HasSecondHelpings => research?.Modifiers != null && research.Modifiers.CanteenSecondVisit;
        /// <summary>
        /// Example: a bonus of 1 gives 3 slots, a bonus of 5 is capped at 4, and a bonus of -3
        /// gives max(2, -1) = 2.
        /// </summary>
        public int SlotCount => Math.Max(BaseSlots, Math.Min(MaxSlots, BaseSlots + (research?.Modifiers != null
                                       ? research.Modifiers.CanteenSlotBonus
                                       : 0)));

        /// <summary>
        /// Machines with no required research are available as soon as the panel unlocks; the
        /// others also need the research modifiers to report that machine key as unlocked.
        /// </summary>
        public bool IsMachineAvailable(string machineKey)
        {
            CanteenMachineDefinition machine;
            if (!IsPanelUnlocked || !CanteenBalance.TryGetMachine(machineKey, out machine))
            {
                return false;
            }

            return string.IsNullOrEmpty(machine.RequiredResearchId)
                ? true
                : research?.Modifiers != null && research.Modifiers.IsCanteenMachineUnlocked(machine.Key);
        }

        public bool IsMachineOwned(string machineKey) => machineKey != null && ownedMachines.Contains(machineKey);
        public bool IsAnyMachineOwned => ownedMachines.Count > 0;
        public int OwnedMachineCount => ownedMachines.Count;
        public bool IsProductOwned(string productKey) => productKey != null && ownedProducts.Contains(productKey);
        public int OwnedProductCount => ownedProducts.Count;

        /// <summary>
        /// Checks only price against the wallet; ownership and research locks are left to
        /// TryBuyMachine.
        /// </summary>
        public bool CanAffordMachine(string machineKey)
        {
            CanteenMachineDefinition machine;
            return CanteenBalance.TryGetMachine(machineKey, out machine) && wallet != null && wallet.CanAfford(machine.Price);
        }

        public bool CanAffordProduct(string productKey)
        {
            CanteenProductDefinition product;
            return CanteenBalance.TryGetProduct(productKey, out product) && wallet != null && wallet.CanAfford(product.Price);
        }

        /// <summary>
        /// Checks run from cheapest to costliest, and money is taken before ownership is recorded,
        /// so a failed spend returns the wallet's own failure and leaves ownership untouched.
        /// </summary>
        public RuntimeActionResult TryBuyMachine(string machineKey)
        {
            CanteenMachineDefinition machine;
            if (!CanteenBalance.TryGetMachine(machineKey, out machine) || wallet == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Unknown Canteen machine.");
            }

            if (IsMachineOwned(machine.Key))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Canteen machine is already owned.");
            }

            if (!IsMachineAvailable(machine.Key))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Canteen machine is locked by research.");
            }

            RuntimeActionResult debit = wallet.TrySpend(machine.Price, "Canteen " + machine.Key);
            if (debit.Failed)
            {
                return debit;
            }

            ownedMachines.Add(machine.Key);
            events?.Publish(new CanteenMachinePurchased(machine.Key));
            PublishChanged();
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// The product's machine must already be owned, but the machine's research lock is not
        /// checked again here. Buying does not load the product; that takes TryLoadProduct.
        /// </summary>
        public RuntimeActionResult TryBuyProduct(string productKey)
        {
            CanteenProductDefinition product;
            if (!CanteenBalance.TryGetProduct(productKey, out product) || wallet == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Unknown Canteen product.");
            }

            if (IsProductOwned(product.Key))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Canteen product is already owned.");
            }

            if (!IsMachineOwned(product.MachineKey))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Buy the product's vending machine first.");
            }

            RuntimeActionResult debit = wallet.TrySpend(product.Price, "Canteen " + product.Key);
            if (debit.Failed)
            {
                return debit;
            }

            ownedProducts.Add(product.Key);
            events?.Publish(new CanteenProductPurchased(product.Key, product.MachineKey));
            PublishChanged();
            return RuntimeActionResult.Success();
        }

        // ----------------------------------------------------------- storage --

        // The product in a machine's slot, or null when the slot is empty or
        // out of range.
        public string GetSlotProduct(string machineKey, int slotIndex)
        {
            // GetSlotProductDefinition also hides keys that are unknown, unowned or belong to
            // another machine, so such a slot reads as empty here.
            CanteenProductDefinition product = GetSlotProductDefinition(machineKey, slotIndex);
            return product == null ? null : product.Key;
        }

        /// <summary>
        /// Slots at or above SlotCount can still hold a product, for example after a migration
        /// filled all four; they are never offered to buyers.
        /// </summary>
        public bool IsSlotActive(int slotIndex) => slotIndex >= 0 && slotIndex < SlotCount;

        // The slot index the product is loaded into, or -1.
        public int GetLoadedSlotIndex(string productKey)
        {
            CanteenProductDefinition product;
            List<string> loaded;
            if (!CanteenBalance.TryGetProduct(productKey, out product)
                || !slots.TryGetValue(product.MachineKey, out loaded))
            {
                return NoMachine;
            }
            for (int index = 0; index < loaded.Count && index < MaxSlots; index++)
            {
                if (string.Equals(loaded[index], product.Key, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            return NoMachine;
        }

        public bool IsProductLoaded(string productKey) => GetLoadedSlotIndex(productKey) >= 0;

        // A product buyers will actually be offered: loaded in an active slot,
        // owned, and on an owned machine.
        public bool IsProductOnOffer(string productKey)
        {
            // Being loaded is not enough: the slot must also be below the current SlotCount.
            int slot = GetLoadedSlotIndex(productKey);
            CanteenProductDefinition product;
            return slot >= 0 && slot < SlotCount
                && IsProductOwned(productKey)
                && CanteenBalance.TryGetProduct(productKey, out product)
                && IsMachineOwned(product.MachineKey);
        }

        /// <summary>
        /// Only active slots are searched. A slot holding an unknown or unowned key counts as free,
        /// and a later load overwrites it.
        /// </summary>
        public int GetFreeSlotIndex(string machineKey)
        {
            for (int index = 0, count = SlotCount; index < count; index++)
            {
                if (GetSlotProductDefinition(machineKey, index) == null)
                {
                    return index;
                }
            }
            return NoMachine;
        }

        /// <summary>
        /// Mirrors the checks of TryLoadProduct, so the UI can grey out the action without
        /// attempting it.
        /// </summary>
        public bool CanLoadProduct(string productKey)
        {
            CanteenProductDefinition product;
            return CanteenBalance.TryGetProduct(productKey, out product)
                && IsMachineOwned(product.MachineKey)
                && IsProductOwned(product.Key)
                && !IsProductLoaded(product.Key)
                && GetFreeSlotIndex(product.MachineKey) >= 0;
        }

        // Loads into the first free slot of the product's own machine.
        public RuntimeActionResult TryLoadProduct(string productKey)
        {
            CanteenProductDefinition product;
            if (!CanteenBalance.TryGetProduct(productKey, out product))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Unknown Canteen product.");
            }

            // With no free slot the index is -1, and the overload below fails at IsSlotActive with
            // "No free active slot".
            return TryLoadProduct(product.MachineKey, GetFreeSlotIndex(product.MachineKey), productKey);
        }

        // Loads into the slot the player asked for.
        public RuntimeActionResult TryLoadProduct(string machineKey, int slotIndex, string productKey)
        {
            CanteenProductDefinition product;
            if (!CanteenBalance.TryGetProduct(productKey, out product)
                || !string.Equals(product.MachineKey, machineKey, StringComparison.Ordinal))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The product does not belong to this machine.");
            }

            if (!IsMachineOwned(machineKey) || !IsProductOwned(product.Key))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The machine and the product must be owned.");
            }

            if (!IsSlotActive(slotIndex))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "No free active slot.");
            }

            if (IsProductLoaded(product.Key))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The product is already loaded.");
            }

            if (GetSlotProductDefinition(machineKey, slotIndex) != null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The slot is not empty.");
            }

            SetSlot(machineKey, slotIndex, product.Key);
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Works from the raw stored key, so it also empties inactive slots and does not require
        /// the product to still be owned.
        /// </summary>
        public RuntimeActionResult TryUnloadProduct(string productKey)
        {
            int slot = GetLoadedSlotIndex(productKey);
            CanteenProductDefinition product;
            if (slot < 0 || !CanteenBalance.TryGetProduct(productKey, out product))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The product is not loaded.");
            }

            SetSlot(product.MachineKey, slot, null);
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// A slot holding an unowned or mismatched key reads as empty here and cannot be cleared
        /// through this call.
        /// </summary>
        public RuntimeActionResult TryClearSlot(string machineKey, int slotIndex)
        {
            string loaded = GetSlotProduct(machineKey, slotIndex);
            return loaded == null
                ? RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "The slot is empty.")
                : TryUnloadProduct(loaded);
        }

        // -------------------------------------------------- chances & spot --

        public float GetEffectiveChance(string productKey)
        {
            CanteenProductDefinition product;
            return CanteenBalance.TryGetProduct(productKey, out product)
                ? CanteenBalance.GetEffectiveChance(product, EffectiveBuyChanceMultiplier)
                : 0f;
        }

        public bool IsSpotBusy => spotCustomerId != 0;
        public int SpotCustomerId => spotCustomerId;

        public bool IsCoolerServing => coolerStanding;
        public void SetCoolerStanding(bool standing) { coolerStanding = standing; }
        public bool IsCoolerBusy => coolerCustomerId != 0;
        public int CoolerCustomerId => coolerCustomerId;

        /// <summary>
        /// Cooler trips report the cooler key and an empty product key, because TripProduct is null
        /// for them.
        /// </summary>
        public bool TryGetTrip(int customerId, out CanteenTripInfo trip)
        {
            CustomerRecord record;
            if (records.TryGetValue(customerId, out record) && record.HasTrip)
            {
                trip = new CanteenTripInfo(
                    record.CustomerId,
                    record.SlotIndex,
                    record.TripIsCooler ? WaterCoolerKey : record.TripProduct.MachineKey,
                    record.TripIsCooler ? string.Empty : record.TripProduct.Key,
                    record.TripOut,
                    record.TripWait,
                    record.TripBack,
                    record.TripElapsed);
                return true;
            }

            trip = default(CanteenTripInfo);
            return false;
        }

        /// <summary>
        /// The list is cleared first, so callers can reuse one buffer. Untimed effects, with
        /// Remaining -1, count as active for the whole session.
        /// </summary>
        public void GetActiveEffects(int customerId, List<string> productKeys)
        {
            if (productKeys != null)
            {
                productKeys.Clear();
            }

            CustomerRecord record;
            if (productKeys == null || !records.TryGetValue(customerId, out record))
            {
                return;
            }

            for (int index = 0; index < record.Purchases.Count; index++)
            {
                if (record.Purchases[index].IsActive)
                {
                    productKeys.Add(record.Purchases[index].Product.Key);
                }
            }
        }

        // Called by the customer service inside the session's own tick.
        public void TickSession(CustomerSessionRuntime session, float deltaTime)
        {
            // A zero, negative or non-finite step is ignored, so a paused or broken frame never
            // moves timers.
            if (session == null || deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return;
            }

            // A newly created record already carries the time played so far in Elapsed; adding
            // this tick's delta on top would count it twice.
            bool isNewRecord = !records.ContainsKey(session.CustomerId);
            CustomerRecord record = GetOrCreateRecord(session);
            record.SlotIndex = session.SlotIndex;
            if (!isNewRecord)
            {
                record.Elapsed += deltaTime;
            }

            // Effects keep ticking during trips. An active trip then blocks every other step for
            // this tick.
            TickPurchases(record, session, deltaTime);
            if (record.HasTrip)
            {
                AdvanceTrip(record, session, deltaTime);
                return;
            }

            // The cooler is considered before any canteen decision, on every tick until CoolerDone
            // is set.
            if (!record.CoolerDone && IsCoolerServing && TryCoolerTrip(record, session))
            {
                return;
            }

            // At most one of these three branches runs per tick. After the first decision and any
            // thirsty round settle, a second visit is scheduled once when research allows, which
            // reopens the decision branch.
            if (!record.DecisionDone)
            {
                if (record.Elapsed >= record.DecisionAt)
                {
                    Decide(record, session);
                }
            }
            else if (record.ThirstyPending && record.Elapsed >= record.ThirstyAt)
            {
                TryThirstyTrip(record, session);
            }
            else if (!record.ThirstyPending && !record.SecondVisitDone && HasSecondHelpings)
            {
                ScheduleSecondVisit(record, session);
            }
        }

        /// <summary>
        /// Settles everything still owed by a leaving customer, using the final bill. The finally
        /// block removes the record and frees both spots even if a step throws.
        /// </summary>
        public void ProcessSessionEnd(CustomerSessionRuntime session)
        {
            CustomerRecord record;
            if (session == null || !records.TryGetValue(session.CustomerId, out record))
            {
                return;
            }

            // Each step on its own: a paid sale must never be lost to a failing payment.
            try
            {
                // Only buy-decision trips are counted. Thirsty and cooler trips never record
                // decisions, so counting them here would skew the buy rate.
                if (record.HasTrip && !record.TripPurchased && !record.TripIsThirsty && !record.TripIsCooler)
                {
                    // A buy was about to happen, but the session ended first.
                    RecordDecision(NoMachine);
                }

                ReleaseSpot(record);
                record.HasTrip = false;

                BigDouble bill = session.QualifyingRecurringIncome;
                int extraCustomers = 0;
                for (int index = 0; index < record.Purchases.Count; index++)
                {
                    Purchase purchase = record.Purchases[index];
                    try
                    {
                        if (!purchase.SalePaid)
                        {
                            // The flag is set before paying, so a purchase whose payment throws is
                            // still marked paid.
                            purchase.SalePaid = true;
                            PaySale(record, purchase.Product, bill);
                        }
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }

                    try
                    {
                        // Example: a 1000 bill with effect value 0.1 and strength 1 tips 100,
                        // before MoneyMultiplier is applied in EarnEffect.
                        if (purchase.Product.EffectKind == CanteenEffectKind.LeaveTip && bill > BigDouble.Zero)
                        {
                            EarnEffect(purchase.Product, bill * new BigDouble(purchase.Product.EffectValue * ProductEffectStrength));
                        }
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }

                    // One extra customer per refill purchase, two when the extra-effect roll
                    // succeeds; the spawns wait until every effect has been ended.
                    if (purchase.Product.EffectKind == CanteenEffectKind.SeatRefill)
                    {
                        extraCustomers += RollExtraEffect() ? 2 : 1;
                    }
                }

                // Setting Remaining to 0 makes IsActive false, and each ended effect is announced
                // so listeners can clear per-seat displays.
                for (int index = 0; index < record.Purchases.Count; index++)
                {
                    if (record.Purchases[index].IsActive)
                    {
                        record.Purchases[index].Remaining = 0f;
                        try
                        {
                            events?.Publish(new CanteenEffectEnded(
                                record.CustomerId,
                                record.SlotIndex,
                                record.Purchases[index].Product.Key));
                        }
                        catch (Exception exception)
                        {
                            Debug.LogException(exception);
                        }
                    }
                }

                for (int index = 0; index < extraCustomers; index++)
                {
                    customers?.TrySpawnExtraCustomer();
                }
            }
            finally
            {
                records.Remove(session.CustomerId);
                if (spotCustomerId == session.CustomerId)
                {
                    spotCustomerId = 0;
                }

                if (coolerCustomerId == session.CustomerId)
                {
                    coolerCustomerId = 0;
                }
            }
        }

        // -------------------------------------------------------- statistics --

        public long GetItemsSold(string productKey)
        {
            // Null and never-sold keys both give 0.
            long count;
            return productKey != null && itemsSold.TryGetValue(productKey, out count) ? count : 0L;
        }

        /// <summary>
        /// Sums over the products the machine currently lists, so saved counts for keys outside
        /// those lists are not included.
        /// </summary>
        public long GetMachineItemsSold(string machineKey)
        {
            long total = 0L;
            CanteenMachineDefinition machine;
            if (CanteenBalance.TryGetMachine(machineKey, out machine))
            {
                for (int index = 0; index < machine.Products.Count; index++)
                {
                    total += GetItemsSold(machine.Products[index].Key);
                }
            }
            return total;
        }

        /// <summary>
        /// Example: 3 sales of the product out of 12 for its machine gives 0.25; a machine with no
        /// sales gives 0.
        /// </summary>
        public float GetProductSalesShare(string productKey)
        {
            CanteenProductDefinition product;
            if (!CanteenBalance.TryGetProduct(productKey, out product))
            {
                return 0f;
            }

            long machineTotal = GetMachineItemsSold(product.MachineKey);
            return machineTotal <= 0L ? 0f : (float)((double)GetItemsSold(product.Key) / machineTotal);
        }

        public BigDouble GetMachineLifetimeRevenue(string machineKey)
        {
            int index = CanteenBalance.GetMachineIndex(machineKey);
            return index < 0 ? BigDouble.Zero : machineRevenue[index];
        }

        // The product with the most sales in one machine, with its share of that
        // machine's sales. False when the machine has sold nothing yet.
        public bool TryGetBestSeller(string machineKey, out CanteenProductDefinition product, out float share)
        {
            product = null;
            share = 0f;

            CanteenMachineDefinition machine;
            if (!CanteenBalance.TryGetMachine(machineKey, out machine))
            {
                return false;
            }

            long best = 0L;
            for (int index = 0; index < machine.Products.Count; index++)
            {
                long sold = GetItemsSold(machine.Products[index].Key);
                if (sold > best)
                {
                    best = sold;
                    product = machine.Products[index];
                }
            }

            share = product == null ? 0f : GetProductSalesShare(product.Key);
            return product != null;
        }

        // The cafe-wide best seller by raw sales. Null when nothing has sold.
        public CanteenProductDefinition GetBestSeller()
        {
            CanteenProductDefinition best = null;
            long bestSold = 0L;
            IReadOnlyList<CanteenProductDefinition> products = CanteenBalance.Products;
            for (int index = 0; index < products.Count; index++)
            {
                long sold = GetItemsSold(products[index].Key);
                if (sold > bestSold)
                {
                    best = products[index];
                    bestSold = sold;
                }
            }
            return best;
        }

        // Average dollars per second over the window. A null machineKey tallies every machine.
        public BigDouble GetRevenuePerSecond(string machineKey = null)
        {
            Window window = GetWindow(machineKey);
            return window == null ? BigDouble.Zero : BigDouble.Divide(window.SumRevenue(), new BigDouble(RollingWindowSeconds));
        }

        /// <summary>
        /// Sums the 60 one-second buckets, which is the count for the last minute.
        /// </summary>
        public int GetSalesPerMinute(string machineKey = null)
        {
            Window window = GetWindow(machineKey);
            return window == null ? 0 : window.SumSales();
        }

        public int GetTripsPerMinute(string machineKey = null)
        {
            Window window = GetWindow(machineKey);
            return window == null ? 0 : window.SumTrips();
        }

        // Last 40 decisions; "nothing" counts the same as any other result.
        public float GetBuyRate(string machineKey = null)
        {
            if (decisionCount == 0)
            {
                return 0f;
            }

            int machine = machineKey == null ? NoMachine : CanteenBalance.GetMachineIndex(machineKey);
            if (machineKey != null && machine < 0)
            {
                return 0f;
            }

            int buys = 0;
            for (int index = 0; index < decisionCount; index++)
            {
                int value = decisions[index];
                if (value != NoMachine && (machine < 0 || value == machine))
                {
                    buys++;
                }
            }
            return (float)buys / decisionCount;
        }

        public int DecisionSampleCount => decisionCount;

        // Sessions currently modified by the product.
        public int GetActiveEffectCount(string productKey)
        {
            int count = 0;
            foreach (KeyValuePair<int, CustomerRecord> pair in records)
            {
                List<Purchase> purchases = pair.Value.Purchases;
                for (int index = 0; index < purchases.Count; index++)
                {
                    if (purchases[index].IsActive && string.Equals(purchases[index].Product.Key, productKey, StringComparison.Ordinal))
                    {
                        count++;
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// A null key counts customers with any active effect; otherwise only effects from that
        /// machine's products count.
        /// </summary>
        public int GetBoostedCustomerCount(string machineKey = null)
        {
            int count = 0;
            foreach (KeyValuePair<int, CustomerRecord> pair in records)
            {
                List<Purchase> purchases = pair.Value.Purchases;
                for (int index = 0; index < purchases.Count; index++)
                {
                    if (purchases[index].IsActive
                        && (machineKey == null || string.Equals(purchases[index].Product.MachineKey, machineKey, StringComparison.Ordinal)))
                    {
                        count++;
                        break;
                    }
                }
            }
            return count;
        }

        // Recent revenue samples, oldest -> newest, written into the caller's buffer.
        public int GetSalesHistory(string machineKey, BigDouble[] buffer)
        {
            int machine = CanteenBalance.GetMachineIndex(machineKey);
            if (machine < 0 || buffer == null)
            {
                return 0;
            }

            int count = Math.Min(historyCount, buffer.Length);
            int start = (historyNext - count + HistorySampleCount) % HistorySampleCount;
            for (int index = 0; index < count; index++)
            {
                buffer[index] = history[machine, (start + index) % HistorySampleCount];
            }
            return count;
        }

        // The customers' own income over the rolling window.
        public BigDouble GetCustomerIncomePerSecond()
        {
            BigDouble total = BigDouble.Zero;
            for (int index = 0; index < customerIncomeBuckets.Length; index++)
            {
                total += customerIncomeBuckets[index];
            }
            return BigDouble.Divide(total, new BigDouble(RollingWindowSeconds));
        }

        // ------------------------------------------------------ maintenance --

        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
            {
                return;
            }

            // A long step emits several samples: a 12 s step pushes two, the second of them zero,
            // and leaves 2 s carried over.
            historySeconds += deltaTime;
            while (historySeconds >= HistorySampleSeconds)
            {
                historySeconds -= HistorySampleSeconds;
                PushHistorySample();
            }

            bucketSeconds += deltaTime;
            // A step of 60 s or more would clear every bucket one by one anyway, so everything is
            // reset at once and bucketSeconds starts again from 0.
            if (bucketSeconds >= RollingWindowSeconds)
            {
                // One refresh long enough to wipe every bucket anyway.
                ClearRollingWindows();
                PruneStaleRecords();
                return;
            }

            bool advanced = false;
            while (bucketSeconds >= 1f)
            {
                bucketSeconds -= 1f;
                // The bucket being entered held data from 60 seconds ago, so it is cleared before
                // new bookings land in it.
                currentBucket = (currentBucket + 1) % RollingWindowSeconds;
                for (int index = 0; index < windows.Length; index++)
                {
                    windows[index].Clear(currentBucket);
                }
                customerIncomeBuckets[currentBucket] = BigDouble.Zero;
                advanced = true;
            }

            // Pruning runs only when at least one bucket advanced, which is roughly once per
            // second.
            if (advanced)
            {
                PruneStaleRecords();
            }
        }

        // ------------------------------------------------------ persistence --

        public CanteenSaveData CaptureState()
        {
            CanteenSaveData data = new CanteenSaveData
            {
                totalRevenue = BigDoubleSaveData.FromBigDouble(TotalRevenue),
                totalItemsSold = TotalItemsSold
            };

            // The pre-rework save's items go back out untouched.
            for (int index = 0; index < legacyItems.Count; index++)
            {
                data.items.Add(new CanteenItemSaveData
                {
                    key = legacyItems[index].key,
                    level = legacyItems[index].level
                });
            }

            IReadOnlyList<CanteenMachineDefinition> machines = CanteenBalance.Machines;
            for (int machineIndex = 0; machineIndex < machines.Count; machineIndex++)
            {
                CanteenMachineDefinition machine = machines[machineIndex];
                if (ownedMachines.Contains(machine.Key))
                {
                    data.ownedMachines.Add(machine.Key);
                }

                List<string> machineSlots;
                // Machines whose slots are all empty are left out, and null slots are written as
                // empty strings.
                if (slots.TryGetValue(machine.Key, out machineSlots) && HasAnyContent(machineSlots))
                {
                    CanteenMachineSlotsSaveData saved = new CanteenMachineSlotsSaveData { machineKey = machine.Key };
                    for (int index = 0; index < machineSlots.Count; index++)
                    {
                        saved.slots.Add(machineSlots[index] ?? string.Empty);
                    }
                    data.machineSlots.Add(saved);
                }

                // Zero revenue is not written; a restore then simply leaves that machine at zero.
                if (machineRevenue[machineIndex] > BigDouble.Zero)
                {
                    data.machineRevenue.Add(new CanteenMachineRevenueSaveData
                    {
                        machineKey = machine.Key,
                        revenue = BigDoubleSaveData.FromBigDouble(machineRevenue[machineIndex])
                    });
                }

                // Ownership and sales are written only for products a known machine lists; counts
                // for unknown keys come back through unknownSold.
                for (int product = 0; product < machine.Products.Count; product++)
                {
                    string key = machine.Products[product].Key;
                    if (ownedProducts.Contains(key))
                    {
                        data.ownedProducts.Add(key);
                    }

                    long sold = GetItemsSold(key);
                    if (sold > 0L)
                    {
                        data.itemsSold.Add(new CanteenSoldSaveData { key = key, count = sold });
                    }
                }
            }

            // Unknown entries from the loaded save are written back unchanged.
            data.ownedMachines.AddRange(unknownMachines);
            data.ownedProducts.AddRange(unknownProducts);
            for (int index = 0; index < unknownSlots.Count; index++)
            {
                data.machineSlots.Add(new CanteenMachineSlotsSaveData
                {
                    machineKey = unknownSlots[index].machineKey,
                    slots = new List<string>(unknownSlots[index].slots)
                });
            }
            for (int index = 0; index < unknownRevenue.Count; index++)
            {
                data.machineRevenue.Add(new CanteenMachineRevenueSaveData
                {
                    machineKey = unknownRevenue[index].machineKey,
                    revenue = unknownRevenue[index].revenue
                });
            }
            for (int index = 0; index < unknownSold.Count; index++)
            {
                data.itemsSold.Add(new CanteenSoldSaveData { key = unknownSold[index].key, count = unknownSold[index].count });
            }

            // Records are captured after every other section.
            recordIdScratch.Clear();
            recordIdScratch.AddRange(records.Keys);
            recordIdScratch.Sort();
            for (int index = 0; index < recordIdScratch.Count; index++)
            {
                data.customers.Add(CaptureRecord(records[recordIdScratch[index]]));
            }
            return data;
        }

        // Saves before version 24 only stored legacy item levels and are migrated.
        public void Restore(CanteenSaveData data, int saveVersion = 25)
        {
            ownedMachines.Clear();
            ownedProducts.Clear();
            slots.Clear();
            itemsSold.Clear();
            records.Clear();
            unknownMachines.Clear();
            unknownProducts.Clear();
            unknownSlots.Clear();
            unknownRevenue.Clear();
            unknownSold.Clear();
            legacyItems.Clear();
            ClearMachineRevenue();
            spotCustomerId = 0;
            coolerCustomerId = 0;
            decisionNext = 0;
            decisionCount = 0;
            ClearRollingWindows();
            ClearHistory();

            // A negative or missing saved total is restored as zero.
            BigDouble total = data?.totalRevenue != null ? data.totalRevenue.ToBigDouble() : BigDouble.Zero;
            TotalRevenue = total > BigDouble.Zero ? total : BigDouble.Zero;
            TotalItemsSold = Math.Max(0L, data != null ? data.totalItemsSold : 0L);

            // Null data leaves a fully empty canteen and still announces the change.
            if (data == null)
            {
                PublishChanged();
                return;
            }

            for (int index = 0; data.items != null && index < data.items.Count; index++)
            {
                if (data.items[index] != null)
                {
                    legacyItems.Add(new CanteenItemSaveData
                    {
                        key = data.items[index].key,
                        level = data.items[index].level
                    });
                }
            }

            // Sales counts are restored on both paths. Below version 24, ownership and slots are
            // rebuilt from item levels, and the saved ownership, slots, revenue and customers are
            // ignored.
            RestoreSold(data.itemsSold);
            if (saveVersion < 24)
            {
                MigrateLegacyItems();
            }
            else
            {
                RestoreOwnership(data);
                RestoreSlots(data.machineSlots);
                RestoreMachineRevenue(data.machineRevenue);
                RestoreCustomers(data.customers);
            }
            PublishChanged();
        }

        /// <summary>
        /// Key names are fixed for the reports writer; "total_levels" carries the owned machine
        /// count. The best seller falls back to the localized "none" text.
        /// </summary>
        public void WriteReportsValues(ReportsKeyWriter values)
        {
            CanteenProductDefinition best = GetBestSeller();

            values.Count("items_owned", OwnedProductCount);
            values.Count("total_levels", OwnedMachineCount);
            values.Count("items_sold", TotalItemsSold);
            values.Money("lifetime_revenue", TotalRevenue);
            values.MoneyPerSecond("revenue_per_second", GetRevenuePerSecond());
            values.Count("sales_per_minute", GetSalesPerMinute());
            values.Text("best_seller", best != null ? Loc.Get(best.NameKey) : Loc.Get("reports.data.none"));
        }

        // ------------------------------------------------------ internals --

        private CustomerRecord GetOrCreateRecord(CustomerSessionRuntime session)
        {
            // Reuses the existing record, so the decision time is rolled only once per customer.
            CustomerRecord record;
            if (records.TryGetValue(session.CustomerId, out record))
            {
                return record;
            }

            // A customer first seen mid-session starts at the time already played. The decision
            // time is rolled over the full duration, so it may already be due. Example: duration
            // 600 and remaining 400 give Elapsed 200; a roll of 0.1 gives DecisionAt 600 × 0.19 =
            // 114, so Decide runs on the next tick.
            float duration = Math.Max(0f, session.DurationSeconds);
            record = new CustomerRecord(session.CustomerId, session.SlotIndex)
            {
                Elapsed = Math.Max(0f, duration - session.RemainingSeconds),
                DecisionAt = duration * Lerp(DecisionFirstFraction, DecisionLastFraction, Roll())
            };
            records.Add(session.CustomerId, record);
            return record;
        }

        private void Decide(CustomerRecord record, CustomerSessionRuntime session)
        {
            CollectCandidates(null, candidateScratch);
            // With nothing on offer, the customer is marked done without recording a decision, so
            // an empty canteen does not drag the buy rate down.
            if (candidateScratch.Count == 0)
            {
                record.DecisionDone = true;
                return;
            }

            if (!record.WantsToBuy)
            {
                // One combined roll: the chance that at least one offered product is wanted.
                float multiplier = EffectiveBuyChanceMultiplier;
                // Example: two candidates with effective chances 0.2 and 0.5 leave nothing with
                // 0.8 × 0.5 = 0.4, so a roll below 0.6 means the customer wants something.
                double nothingChance = 1d;
                for (int index = 0; index < candidateScratch.Count; index++)
                {
                    nothingChance *= 1d - CanteenBalance.GetEffectiveChance(candidateScratch[index], multiplier);
                }

                if (Roll() >= 1d - nothingChance)
                {
                    record.DecisionDone = true;
                    RecordDecision(NoMachine);
                    return;
                }

                // Kept across retries, so waiting for the spot never rolls the buy chance again.
                record.WantsToBuy = true;
            }

            if (IsSpotBusy)
            {
                // Retry a few times while another customer is away at a machine.
                if (record.Retries < DecisionRetryCount)
                {
                    record.Retries++;
                    record.DecisionAt = record.Elapsed + DecisionRetrySeconds;
                    return;
                }

                record.DecisionDone = true;
                RecordDecision(NoMachine);
                return;
            }

            // The product is drawn by raw Chance weights, not by effective chances. DecisionDone
            // is set before the trip attempt, so a trip refused for lack of time ends the decision
            // as "nothing".
            CanteenProductDefinition product = PickWeighted(candidateScratch);
            record.DecisionDone = true;
            if (product == null || !TryStartTrip(record, session, product, false))
            {
                RecordDecision(NoMachine);
            }
        }

        // Thirsty's follow-up: one more round, picked only from the drinks machine.
        private void TryThirstyTrip(CustomerRecord record, CustomerSessionRuntime session)
        {
            // No buy-chance roll here: the earlier Thirsty purchase already committed the customer
            // to another round.
            CollectCandidates(DrinksMachineKey, candidateScratch);
            if (candidateScratch.Count == 0)
            {
                record.ThirstyPending = false;
                return;
            }

            if (IsSpotBusy)
            {
                if (record.Retries < DecisionRetryCount)
                {
                    record.Retries++;
                    record.ThirstyAt = record.Elapsed + DecisionRetrySeconds;
                    return;
                }

                record.ThirstyPending = false;
                return;
            }

            // The round is used up even when PickWeighted or TryStartTrip fails. Passing true
            // keeps the trip out of the decision stats and stops its product from scheduling
            // another thirsty round.
            record.ThirstyPending = false;
            CanteenProductDefinition product = PickWeighted(candidateScratch);
            if (product != null)
            {
                TryStartTrip(record, session, product, true);
            }
        }

        /// <summary>
        /// Reopens the decision flow for exactly one more round. Example: duration 600, elapsed 300
        /// and roll 0.5 give max(305, 600 × 0.7 = 420) = 420 s; if that point is already past, the
        /// decision waits at least 5 s.
        /// </summary>
        private void ScheduleSecondVisit(CustomerRecord record, CustomerSessionRuntime session)
        {
            float duration = Math.Max(0f, session.DurationSeconds);
            record.SecondVisitDone = true;
            record.DecisionDone = false;
            record.WantsToBuy = false;
            record.Retries = 0;
            record.DecisionAt = Math.Max(
                record.Elapsed + DecisionRetrySeconds,
                duration * Lerp(DecisionSecondFirstFraction, DecisionSecondLastFraction, Roll()));
        }

        private float GetHabitInterval(CanteenProductDefinition product)
        {
            // Example: an effect length of 30 s at strength 1.5 pays every 20 s; the interval
            // never drops below 1 s.
            return Math.Max(1f, product.EffectSeconds / ProductEffectStrength);
        }

        private bool RollExtraEffect()
        {
            // Strength 1.3 gives a 30% chance. At strength 1 no roll is drawn at all, because the
            // condition short-circuits.
            float chance = ProductEffectStrength - 1f;
            return chance > 0f && Roll() < chance;
        }

        private bool TryStartTrip(CustomerRecord record, CustomerSessionRuntime session, CanteenProductDefinition product, bool thirsty)
        {
            // Both walks are always rolled, even when measured walk times replace them, so the
            // main random sequence advances the same way either way.
            float customerOutSeconds = Lerp(DecisionOutMinSeconds, DecisionOutMaxSeconds, Roll());
            float customerBackSeconds = Lerp(DecisionBackMinSeconds, DecisionBackMaxSeconds, Roll());

            // The real floor walk, when the customer service can measure it.
            ApplyTripWalkSeconds(record, product.MachineKey, ref customerOutSeconds, ref customerBackSeconds);

            // A refused trip returns before any record field or spot changes, so the caller can
            // treat it as a plain "no".
            if (session.RemainingSeconds < customerOutSeconds + DecisionWaitSeconds + customerBackSeconds + TripBackMargin)
            {
                return false;
            }

            record.HasTrip = true;
            record.TripProduct = product;
            record.TripOut = customerOutSeconds;
            record.TripWait = DecisionWaitSeconds;
            record.TripBack = customerBackSeconds;
            record.TripElapsed = 0f;
            record.TripPurchased = false;
            record.TripPurchase = null;
            record.TripIsThirsty = thirsty;
            spotCustomerId = record.CustomerId;

            int machine = CanteenBalance.GetMachineIndex(product.MachineKey);
            // The trip counts in the window's trip figures at the moment it starts, whether or not
            // it ends in a sale.
            windows[WindowAll].Trips[currentBucket]++;
            if (machine >= 0)
            {
                windows[machine].Trips[currentBucket]++;
            }

            events?.Publish(new CanteenTripStarted(
                record.CustomerId,
                record.SlotIndex,
                product.MachineKey,
                product.Key,
                customerOutSeconds,
                DecisionWaitSeconds,
                customerBackSeconds));
            return true;
        }

        // ------------------------------------------------ water cooler --

        private bool TryCoolerTrip(CustomerRecord record, CustomerSessionRuntime session)
        {
            // CoolerAt is -1 until the first check and is then rolled once. Example: a 600 s
            // session gets a moment between 210 s and 450 s.
            float duration = Math.Max(0f, session.DurationSeconds);
            if (record.CoolerAt < 0f)
            {
                record.CoolerAt = duration * Lerp(CoolerFirstFraction, CoolerLastFraction, CoolerRoll());
            }

            if (record.Elapsed < record.CoolerAt)
            {
                return false;
            }

            // Someone who has bought something no longer wants a water.
            if (record.Purchases.Count > 0)
            {
                record.CoolerDone = true;
                return false;
            }

            if (IsCoolerBusy)
            {
                // The cooler is taken: look again later, or give up once it is too late.
                if (record.Elapsed + DecisionRetrySeconds > duration * CoolerLastFraction)
                {
                    record.CoolerDone = true;
                }
                else
                {
                    record.CoolerAt = record.Elapsed + DecisionRetrySeconds;
                }

                return false;
            }

            // The chance is rolled only once per session.
            record.CoolerDone = true;
            if (CoolerRoll() >= RefreshCoolerChance)
            {
                return false;
            }

            float customerOutSeconds = Lerp(DecisionOutMinSeconds, DecisionOutMaxSeconds, CoolerRoll());
            float customerBackSeconds = Lerp(DecisionBackMinSeconds, DecisionBackMaxSeconds, CoolerRoll());
            // The cooler key is passed as the destination so the customer service can measure that
            // walk.
            ApplyTripWalkSeconds(record, WaterCoolerKey, ref customerOutSeconds, ref customerBackSeconds);
            if (session.RemainingSeconds < customerOutSeconds + RefreshCoolerWaitSeconds + customerBackSeconds + TripBackMargin)
            {
                return false;
            }

            record.HasTrip = true;
            record.TripIsCooler = true;
            record.TripProduct = null;
            record.TripOut = customerOutSeconds;
            record.TripWait = RefreshCoolerWaitSeconds;
            record.TripBack = customerBackSeconds;
            record.TripElapsed = 0f;
            record.TripPurchased = false;
            record.TripIsThirsty = false;
            coolerCustomerId = record.CustomerId;

            events?.Publish(new CanteenTripStarted(
                record.CustomerId,
                record.SlotIndex,
                WaterCoolerKey,
                string.Empty,
                customerOutSeconds,
                RefreshCoolerWaitSeconds,
                customerBackSeconds));
            return true;
        }

        /// <summary>
        /// TripPurchased is reused as "arrived": the 30 s extension is granted once, on arrival.
        /// The spot frees after the wait, and the return event fires once the walk back ends.
        /// </summary>
        private void AdvanceCoolerTrip(CustomerRecord record, CustomerSessionRuntime session, float deltaTime)
        {
            record.TripElapsed += deltaTime;

            if (!record.TripPurchased && record.TripElapsed >= record.TripOut)
            {
                record.TripPurchased = true;
                customers?.ExtendSession(record.CustomerId, RefreshCoolerParchedSeconds);
            }

            if (record.TripElapsed >= record.TripOut + record.TripWait)
            {
                ReleaseSpot(record);
            }

            if (record.TripElapsed >= record.TripOut + record.TripWait + record.TripBack)
            {
                record.HasTrip = false;
                record.TripIsCooler = false;
                events?.Publish(new WaterCoolerTripReturned(record.CustomerId, record.SlotIndex));
            }
        }

        /// <summary>
        /// The rolled values are kept when no customer service is set or it cannot measure the
        /// walk.
        /// </summary>
        private void ApplyTripWalkSeconds(
            CustomerRecord record,
            string machineKey,
            ref float outSeconds,
            ref float backSeconds)
        {
            float out1;
            float home1;
            if (customers != null
                && customers.TryGetTripWalkSeconds(record.CustomerId, record.SlotIndex, machineKey, out out1, out home1))
            {
                outSeconds = out1;
                backSeconds = home1;
            }
        }

        /// <summary>
        /// Draws from the cooler's own source, keeping cooler behaviour out of the main buy
        /// sequence.
        /// </summary>
        private float CoolerRoll()
        {
            return coolerRandom.Range(0f, 1f);
        }

        /// <summary>
        /// The three phase checks all run in one call, so a large step can buy, pay and return
        /// together. Example: out 7 s, wait 2.5 s and back 8 s buy at 7, pay at 9.5 and return at
        /// 17.5 s.
        /// </summary>
        private void AdvanceTrip(CustomerRecord record, CustomerSessionRuntime session, float deltaTime)
        {
            if (record.TripIsCooler)
            {
                AdvanceCoolerTrip(record, session, deltaTime);
                return;
            }

            record.TripElapsed += deltaTime;

            if (!record.TripPurchased && record.TripElapsed >= record.TripOut)
            {
                record.TripPurchased = true;
                BuyAtMachine(record, session, record.TripProduct);
            }

            // This branch runs on every tick of the walk back. PayTripSale clears TripPurchase on
            // its first call and ReleaseSpot only clears a spot this customer holds, so the repeat
            // calls do nothing.
            if (record.TripElapsed >= record.TripOut + record.TripWait)
            {
                ReleaseSpot(record);
                PayTripSale(record, session);
            }

            if (record.TripElapsed >= record.TripOut + record.TripWait + record.TripBack)
            {
                record.HasTrip = false;
                customers?.OnCanteenTripReturned(session);
            }
        }

        /// <summary>
        /// Only a timed IncomeBoost gets a countdown; every other purchase keeps Remaining at -1
        /// and stays active for the rest of the session. The sale itself is paid later, by
        /// PayTripSale after the wait or at session end.
        /// </summary>
        private void BuyAtMachine(CustomerRecord record, CustomerSessionRuntime session, CanteenProductDefinition product)
        {
            bool timedEffect = product.EffectKind == CanteenEffectKind.IncomeBoost && product.EffectSeconds > 0f;
            Purchase purchase = new Purchase(product)
            {
                Remaining = timedEffect ? product.EffectSeconds : -1f,
                HabitTimer = product.EffectKind == CanteenEffectKind.Habit ? GetHabitInterval(product) : 0f
            };
            record.Purchases.Add(purchase);
            record.TripPurchase = purchase;
            if (!record.TripIsThirsty)
            {
                RecordDecision(CanteenBalance.GetMachineIndex(product.MachineKey));
            }

            // Coffee purchases hand research staff time to the research service when research
            // grants any.
            float grantSeconds = research?.Modifiers != null
                ? research.Modifiers.CanteenCoffeeStaffResearchSeconds
                : 0f;

            if (grantSeconds > 0f && string.Equals(product.MachineKey, CoffeeMachineKey, StringComparison.Ordinal))
            {
                research.GrantResearchStaffSeconds(grantSeconds);
            }

            float strength = ProductEffectStrength;
            events?.Publish(new CanteenEffectStarted(
                record.CustomerId,
                record.SlotIndex,
                product.Key,
                product.EffectKind,
                timedEffect ? product.EffectSeconds : 0f));

            switch (product.EffectKind)
            {
                case CanteenEffectKind.ExtendSession:
                    // Example: a 600 s session with effect value 0.1 at strength 1 gains 60 s.
                    customers?.ExtendSession(record.CustomerId, session.DurationSeconds * (float)product.EffectValue * strength);
                    break;

                case CanteenEffectKind.PlayAgain:
                    if (Roll() < product.EffectChance)
                    {
                        customers?.ExtendSession(record.CustomerId, session.DurationSeconds * (float)product.EffectValue * strength);
                    }
                    break;

                case CanteenEffectKind.Thirsty:
                    if (!record.TripIsThirsty)
                    {
                        record.ThirstyPending = true;
                        record.Retries = 0;
                        // TripElapsed equals TripOut at this point, so this lands 5 s after the
                        // customer is expected back. Example: Elapsed 200, wait 2.5 and back 8
                        // give 215.5 s.
                        record.ThirstyAt = record.Elapsed + record.TripWait + record.TripBack + ThirstyRoundGap;
                    }
                    break;

                case CanteenEffectKind.BringFriend:
                    // One friend is certain, and a second comes when the extra-effect roll
                    // succeeds.
                    customers?.TrySpawnExtraCustomer();
                    if (RollExtraEffect())
                    {
                        customers?.TrySpawnExtraCustomer();
                    }
                    break;

                case CanteenEffectKind.InstantCash:
                    if (customers != null)
                    {
                        // Example: 2 per second of income with effect value 0.5 at strength 1 pays
                        // 2 × 60 × 0.5 = 60 before MoneyMultiplier.
                        EarnEffect(product, customers.GetIncomePerSecond(record.SlotIndex) * new BigDouble(SecondsPerMinute * product.EffectValue * strength));
                    }
                    break;
            }
        }

        // Timed effects tick down; a habit keeps paying at the product's own interval.
        private void TickPurchases(CustomerRecord record, CustomerSessionRuntime session, float deltaTime)
        {
            for (int index = 0; index < record.Purchases.Count; index++)
            {
                Purchase purchase = record.Purchases[index];
                // Only timed effects count down, and each announces its end once, when it crosses
                // zero.
                if (purchase.Remaining > 0f)
                {
                    purchase.Remaining -= deltaTime;
                    if (purchase.Remaining <= 0f)
                    {
                        purchase.Remaining = 0f;
                        events?.Publish(new CanteenEffectEnded(record.CustomerId, record.SlotIndex, purchase.Product.Key));
                    }
                }

                if (purchase.Product.EffectKind == CanteenEffectKind.Habit && purchase.IsActive)
                {
                    float interval = GetHabitInterval(purchase.Product);
                    purchase.HabitTimer -= deltaTime;
                    // Catches up on missed intervals. Example: interval 20 s, timer 5 s and a 30 s
                    // step give timer −25, which pays twice and leaves 15 s. Each payout uses the
                    // customer's bill at that moment.
                    while (purchase.HabitTimer <= 0f)
                    {
                        purchase.HabitTimer += interval;
                        PaySale(record, purchase.Product, session.QualifyingRecurringIncome);
                    }
                }
            }
        }

        // Income-driven effects react to customer income only, never to this service's own earnings.
        private void OnCustomerIncomeEarned(CustomerIncomeEarned earned)
        {
            if (earned.Amount <= BigDouble.Zero)
            {
                return;
            }

            // Every positive customer earning feeds the income window, even when no canteen
            // records exist.
            customerIncomeBuckets[currentBucket] += earned.Amount;

            if (records.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<int, CustomerRecord> pair in records)
            {
                CustomerRecord record = pair.Value;
                bool self = record.CustomerId == earned.CustomerId;
                // A different customer in the same slot is neither self nor neighbour, so their
                // pay never triggers a neighbour boost.
                bool neighbour = !self && record.SlotIndex != earned.SlotIndex
                    && CustomerService.AreSlotsAtSameTable(record.SlotIndex, earned.SlotIndex);
                if (!self && !neighbour)
                {
                    continue;
                }

                for (int index = 0; index < record.Purchases.Count; index++)
                {
                    Purchase purchase = record.Purchases[index];
                    if (!purchase.IsActive)
                    {
                        continue;
                    }

                    // Self effects react to the customer's own pay; neighbour
                    // effects react to the rest of the table's.
                    CanteenEffectKind kind = purchase.Product.EffectKind;
                    if (!((self && kind == CanteenEffectKind.IncomeBoost)
                          || (neighbour && kind == CanteenEffectKind.NeighbourBoost)))
                    {
                        continue;
                    }

                    try
                    {
                        // Example: a neighbour earning 50 with effect value 0.2 at strength 1 pays
                        // 10 before MoneyMultiplier. A failure is logged, and the remaining
                        // purchases and records are still processed.
                        EarnEffect(purchase.Product, earned.Amount * new BigDouble(purchase.Product.EffectValue * ProductEffectStrength));
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Walks owned machines in CanteenBalance order and only their active slots; a null key
        /// means every owned machine.
        /// </summary>
        private void CollectCandidates(string onlyMachineKey, List<CanteenProductDefinition> results)
        {
            results.Clear();
            int slotCount = SlotCount;
            IReadOnlyList<CanteenMachineDefinition> machines = CanteenBalance.Machines;
            for (int machine = 0; machine < machines.Count; machine++)
            {
                if (!ownedMachines.Contains(machines[machine].Key))
                {
                    continue;
                }

                if (onlyMachineKey != null && !string.Equals(machines[machine].Key, onlyMachineKey, StringComparison.Ordinal))
                {
                    continue;
                }

                for (int slot = 0; slot < slotCount; slot++)
                {
                    CanteenProductDefinition product = GetSlotProductDefinition(machines[machine].Key, slot);
                    if (product != null)
                    {
                        results.Add(product);
                    }
                }
            }
        }

        private CanteenProductDefinition PickWeighted(List<CanteenProductDefinition> candidates)
        {
            double total = 0d;
            for (int index = 0; index < candidates.Count; index++)
            {
                total += Math.Max(0f, candidates[index].Chance);
            }

            if (candidates.Count == 0 || total <= 0d)
            {
                return null;
            }

            // Example: weights 0.2, 0.5 and 0.3 with roll 0.6 give point 0.6 − 0.2 = 0.4, then 0.4
            // − 0.5 = −0.1, so the second product is picked.
            double point = Roll() * total;
            for (int index = 0; index < candidates.Count; index++)
            {
                point -= Math.Max(0f, candidates[index].Chance);
                if (point < 0d)
                {
                    return candidates[index];
                }
            }

            // Reached when the roll lands at the very top of the range and rounding leaves the
            // point at zero.
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Any out-of-range index, missing list or short list reads as empty, and so does a key
        /// that is unknown, unowned or belongs to another machine.
        /// </summary>
        private CanteenProductDefinition GetSlotProductDefinition(string machineKey, int slotIndex)
        {
            List<string> loaded;
            if (machineKey == null || slotIndex < 0 || slotIndex >= MaxSlots
                || !slots.TryGetValue(machineKey, out loaded) || slotIndex >= loaded.Count)
            {
                return null;
            }

            CanteenProductDefinition product;
            return !CanteenBalance.TryGetProduct(loaded[slotIndex], out product)
                   || !string.Equals(product.MachineKey, machineKey, StringComparison.Ordinal)
                   || !ownedProducts.Contains(product.Key)
                ? null
                : product;
        }

        /// <summary>
        /// Callers check the index against the active slots first; padding to MaxSlots guarantees
        /// the write lands inside the list.
        /// </summary>
        private void SetSlot(string machineKey, int slotIndex, string productKey)
        {
            List<string> loaded;
            if (!slots.TryGetValue(machineKey, out loaded))
            {
                loaded = new List<string>();
                slots.Add(machineKey, loaded);
            }
            while (loaded.Count < MaxSlots)
            {
                loaded.Add(null);
            }
            loaded[slotIndex] = productKey;
            events?.Publish(new CanteenSlotChanged(machineKey, slotIndex, productKey));
            PublishChanged();
        }

        private void PayTripSale(CustomerRecord record, CustomerSessionRuntime session)
        {
            // TripPurchase is cleared before anything can fail, so a trip pays at most once
            // through this path.
            Purchase purchase = record.TripPurchase;
            record.TripPurchase = null;
            if (purchase == null || purchase.SalePaid)
            {
                return;
            }

            BigDouble bill;
            try
            {
                // If the projection throws, SalePaid stays false and ProcessSessionEnd pays the
                // sale later, with the final bill.
                bill = GetProjectedBill(session);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return;
            }

            purchase.SalePaid = true;
            try
            {
                PaySale(record, purchase.Product, bill);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        // The bill the customer is heading for: what he has paid so far plus
        // the steady income of his remaining time.
        private BigDouble GetProjectedBill(CustomerSessionRuntime session)
        {
            BigDouble bill = session.QualifyingRecurringIncome;
            float projectedTicks = Math.Max(0f, session.RemainingSeconds) + Math.Max(0f, session.IncomeTickAccumulatorSeconds);
            if (customers == null || projectedTicks <= 0f || float.IsNaN(projectedTicks) || float.IsInfinity(projectedTicks))
            {
                return bill;
            }

            BigDouble perSecond = customers.GetSteadyIncomePerSecond(session.SlotIndex);
            return perSecond > BigDouble.Zero ? bill + perSecond * (double)projectedTicks : bill;
        }

        private void PaySale(CustomerRecord record, CanteenProductDefinition product, BigDouble bill)
        {
            // The base amount is CanteenBalance.GetSaleAmount for this bill, then scaled by
            // MoneyMultiplier; a zero or negative result pays nothing.
            BigDouble amount = CanteenBalance.GetSaleAmount(product, bill) * (double)MoneyMultiplier;
            if (amount <= BigDouble.Zero || wallet == null)
            {
                return;
            }

            // earned starts true, so if Earn throws, the finally block still books the revenue
            // before the exception leaves; only a returned failure skips booking.
            bool earned = true;
            try
            {
                earned = !wallet.Earn(amount, EarnSource).Failed;
            }
            finally
            {
                if (earned)
                {
                    BookRevenue(product, amount, true);
                }
            }

            if (earned)
            {
                events?.Publish(new CanteenSale(
                    product.Key,
                    record.SlotIndex,
                    amount,
                    TotalRevenue,
                    record.CustomerId,
                    product.MachineKey));
                CountCanSackSale(product);
            }
        }

        // Every twelfth drinks sale pays out a share of the current customer income.
        private void CountCanSackSale(CanteenProductDefinition product)
        {
            // Nothing counts unless research grants can-sack seconds and the sale came from the
            // drinks machine.
            float canSackSeconds = research?.Modifiers != null
                ? research.Modifiers.CanteenCanSackIncomeSeconds
                : 0f;
            if (canSackSeconds <= 0f || !string.Equals(
                    product.MachineKey,
                    DrinksMachineKey,
                    StringComparison.Ordinal))
            {
                return;
            }

            canSackSales++;
            if (canSackSales < SalesPerCanSack)
            {
                return;
            }
            canSackSales = 0;

            // Example: an average customer income of 3 per second with 10 granted seconds pays 30.
            // It is booked as revenue on the drinks machine but not as an item sold.
            BigDouble amount = GetCustomerIncomePerSecond() * new BigDouble(canSackSeconds);
            if (amount <= BigDouble.Zero || wallet == null)
            {
                return;
            }

            bool earned = true;
            try
            {
                earned = !wallet.Earn(amount, EarnSource).Failed;
            }
            finally
            {
                if (earned)
                {
                    BookRevenue(product, amount, false);
                }
            }

            if (earned)
            {
                events?.Publish(new CanteenCanSackPaid(amount));
            }
        }

        /// <summary>
        /// MoneyMultiplier is applied here, so callers pass unscaled amounts. The payout counts as
        /// revenue only, not as an item sold.
        /// </summary>
        private void EarnEffect(CanteenProductDefinition product, BigDouble amount)
        {
            amount *= (double)MoneyMultiplier;
            if (amount <= BigDouble.Zero || wallet == null)
            {
                return;
            }

            bool earned = true;
            try
            {
                earned = !wallet.Earn(amount, EarnSource).Failed;
            }
            finally
            {
                if (earned)
                {
                    BookRevenue(product, amount, false);
                }
            }
        }

        private void BookRevenue(CanteenProductDefinition product, BigDouble amount, bool isSale)
        {
            // An index outside the known machines still counts in the total and the all-machines
            // window, but not in any per-machine figure.
            int machine = CanteenBalance.GetMachineIndex(product.MachineKey);
            TotalRevenue += amount;
            windows[WindowAll].Revenue[currentBucket] += amount;
            if (machine >= 0)
            {
                machineRevenue[machine] += amount;
                historyAccumulator[machine] += amount;
                windows[machine].Revenue[currentBucket] += amount;
            }

            if (!isSale)
            {
                return;
            }

            TotalItemsSold++;
            itemsSold[product.Key] = GetItemsSold(product.Key) + 1L;
            windows[WindowAll].Sales[currentBucket]++;
            if (machine >= 0)
            {
                windows[machine].Sales[currentBucket]++;
            }
        }

        /// <summary>
        /// Example: after 45 decisions the count stays at 40 and the next write goes to index 5,
        /// overwriting the oldest entry; GetBuyRate does not depend on order.
        /// </summary>
        private void RecordDecision(int machineIndex)
        {
            decisions[decisionNext] = machineIndex;
            decisionNext = (decisionNext + 1) % BuyRateWindowDecisions;
            decisionCount = Math.Min(BuyRateWindowDecisions, decisionCount + 1);
        }

        /// <summary>
        /// Frees only a spot this customer actually holds, so repeat calls are harmless.
        /// </summary>
        private void ReleaseSpot(CustomerRecord record)
        {
            if (spotCustomerId == record.CustomerId)
            {
                spotCustomerId = 0;
            }

            if (coolerCustomerId == record.CustomerId)
            {
                coolerCustomerId = 0;
            }
        }

        // A session that ended without this service hearing about it must
        // not keep a spot occupied or grow the per-customer map forever.
        private void PruneStaleRecords()
        {
            // Without a customer service there is no way to tell which sessions still exist, so
            // nothing is pruned.
            if (customers == null || records.Count == 0)
            {
                return;
            }

            recordIdScratch.Clear();
            foreach (KeyValuePair<int, CustomerRecord> pair in records)
            {
                CustomerSessionRuntime session;
                if (!customers.TryGetSessionByCustomerId(pair.Key, out session))
                {
                    recordIdScratch.Add(pair.Key);
                }
            }

            // Ids are collected first and removed afterwards, because removing inside the foreach
            // would invalidate the enumeration.
            for (int index = 0; index < recordIdScratch.Count; index++)
            {
                records.Remove(recordIdScratch[index]);
                if (spotCustomerId == recordIdScratch[index])
                {
                    spotCustomerId = 0;
                }

                if (coolerCustomerId == recordIdScratch[index])
                {
                    coolerCustomerId = 0;
                }
            }
        }

        private void PushHistorySample()
        {
            // Each machine's accumulator becomes one 5-second sample and starts again from zero.
            for (int machine = 0; machine < historyAccumulator.Length; machine++)
            {
                history[machine, historyNext] = historyAccumulator[machine];
                historyAccumulator[machine] = BigDouble.Zero;
            }

            historyNext = (historyNext + 1) % HistorySampleCount;
            historyCount = Math.Min(HistorySampleCount, historyCount + 1);
        }

        // Null (not an exception) for an unknown machine key.
        private Window GetWindow(string machineKey)
        {
            if (machineKey == null)
            {
                return windows[WindowAll];
            }

            int machine = CanteenBalance.GetMachineIndex(machineKey);
            return machine < 0 ? null : windows[machine];
        }

        private float Roll()
        {
            // NaN becomes 0 and anything outside 0..1 is clamped, so thresholds and weights always
            // see a value in range.
            float value = random.Range(0f, 1f);
            if (float.IsNaN(value))
            {
                return 0f;
            }

            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        private static float Lerp(float a, float b, float t)
        {
            // t = 0 gives a and t = 1 gives b.
            return a + (b - a) * t;
        }

        private static bool HasAnyContent(List<string> values)
        {
            for (int index = 0; index < values.Count; index++)
            {
                if (!string.IsNullOrEmpty(values[index]))
                {
                    return true;
                }
            }

            return false;
        }

        private void ClearRollingWindows()
        {
            for (int index = 0; index < windows.Length; index++)
            {
                windows[index].ClearAll();
            }
            for (int index = 0; index < RollingWindowSeconds; index++)
            {
                customerIncomeBuckets[index] = BigDouble.Zero;
            }
            // The bucket index restarts at 0, which is harmless because every bucket is now empty.
            currentBucket = 0;
            bucketSeconds = 0f;
        }

        private void ClearMachineRevenue()
        {
            for (int index = 0; index < machineRevenue.Length; index++)
            {
                machineRevenue[index] = BigDouble.Zero;
            }
        }

        private void ClearHistory()
        {
            for (int machine = 0; machine < historyAccumulator.Length; machine++)
            {
                historyAccumulator[machine] = BigDouble.Zero;
                for (int index = 0; index < HistorySampleCount; index++)
                {
                    history[machine, index] = BigDouble.Zero;
                }
            }
            historyNext = 0;
            historyCount = 0;
            historySeconds = 0f;
        }

        /// <summary>
        /// Duplicate entries for one product are summed; blank keys and non-positive counts are
        /// dropped.
        /// </summary>
        private void RestoreSold(List<CanteenSoldSaveData> sold)
        {
            // Counts for unknown products are kept aside for the next save.
            for (int index = 0; sold != null && index < sold.Count; index++)
            {
                CanteenSoldSaveData entry = sold[index];
                if (entry == null || string.IsNullOrEmpty(entry.key) || entry.count <= 0L)
                {
                    continue;
                }

                CanteenProductDefinition product;
                if (!CanteenBalance.TryGetProduct(entry.key, out product))
                {
                    unknownSold.Add(new CanteenSoldSaveData { key = entry.key, count = entry.count });
                    continue;
                }

                itemsSold[entry.key] = GetItemsSold(entry.key) + entry.count;
            }
        }

        // The pre-rework save stored only item levels: any product at level 1
        // or above becomes owned together with its machine, and is loaded in
        // the machine's product order.
        private void MigrateLegacyItems()
        {
            for (int index = 0; index < legacyItems.Count; index++)
            {
                CanteenItemSaveData entry = legacyItems[index];
                CanteenProductDefinition product;
                if (entry != null && entry.level >= 1 && CanteenBalance.TryGetProduct(entry.key, out product))
                {
                    ownedProducts.Add(product.Key);
                    ownedMachines.Add(product.MachineKey);
                }
            }

            const int slotCount = MaxSlots;
            IReadOnlyList<CanteenMachineDefinition> machines = CanteenBalance.Machines;
            for (int machine = 0; machine < machines.Count; machine++)
            {
                for (int index = 0, slot = 0; index < machines[machine].Products.Count && slot < slotCount; index++)
                {
                    if (!ownedProducts.Contains(machines[machine].Products[index].Key))
                    {
                        continue;
                    }

                    List<string> loaded;
                    if (!slots.TryGetValue(machines[machine].Key, out loaded))
                    {
                        loaded = new List<string>
                        {
                            null, null, null, null
                        };
                        slots.Add(machines[machine].Key, loaded);
                    }
                    loaded[slot++] = machines[machine].Products[index].Key;
                }
            }
        }

        // Unknown keys are kept aside and written back at capture.
        private void RestoreOwnership(CanteenSaveData data)
        {
            for (int index = 0; data.ownedMachines != null && index < data.ownedMachines.Count; index++)
            {
                string key = data.ownedMachines[index];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                CanteenMachineDefinition machine;
                if (CanteenBalance.TryGetMachine(key, out machine))
                {
                    ownedMachines.Add(key);
                }
                else if (!unknownMachines.Contains(key))
                {
                    unknownMachines.Add(key);
                }
            }

            for (int index = 0; data.ownedProducts != null && index < data.ownedProducts.Count; index++)
            {
                string key = data.ownedProducts[index];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                CanteenProductDefinition product;
                if (CanteenBalance.TryGetProduct(key, out product))
                {
                    ownedProducts.Add(key);
                }
                else if (!unknownProducts.Contains(key))
                {
                    unknownProducts.Add(key);
                }
            }
        }

        /// <summary>
        /// Keys are not checked for ownership or machine here; GetSlotProductDefinition filters
        /// them when slots are read.
        /// </summary>
        private void RestoreSlots(List<CanteenMachineSlotsSaveData> saved)
        {
            for (int index = 0; saved != null && index < saved.Count; index++)
            {
                CanteenMachineSlotsSaveData entry = saved[index];
                if (entry == null || string.IsNullOrEmpty(entry.machineKey))
                {
                    continue;
                }

                // The saved list is copied, so later edits to slots never reach the save data
                // object.
                List<string> loaded = entry.slots != null ? new List<string>(entry.slots) : new List<string>();
                CanteenMachineDefinition machine;
                if (!CanteenBalance.TryGetMachine(entry.machineKey, out machine))
                {
                    unknownSlots.Add(new CanteenMachineSlotsSaveData { machineKey = entry.machineKey, slots = loaded });
                    continue;
                }

                // The first entry for a machine wins; empty strings become empty
                // slots, the list is padded to the full slot count, and a
                // product is never loaded twice.
                if (slots.ContainsKey(entry.machineKey))
                {
                    continue;
                }

                for (int slot = 0; slot < loaded.Count; slot++)
                {
                    loaded[slot] = string.IsNullOrEmpty(loaded[slot]) ? null : loaded[slot];
                }
                while (loaded.Count < MaxSlots)
                {
                    loaded.Add(null);
                }
                // Example: ["A", "", "A"] becomes [A, null, null, null]; the later copy of a
                // duplicate is the one emptied.
                for (int slot = 0; slot < loaded.Count; slot++)
                {
                    for (int earlier = 0; loaded[slot] != null && earlier < slot; earlier++)
                    {
                        if (string.Equals(loaded[earlier], loaded[slot], StringComparison.Ordinal))
                        {
                            loaded[slot] = null;
                        }
                    }
                }

                slots.Add(entry.machineKey, loaded);
            }
        }

        /// <summary>
        /// Repeated entries for one machine add up; unknown machines are kept as saved, and
        /// non-positive amounts for known machines are ignored.
        /// </summary>
        private void RestoreMachineRevenue(List<CanteenMachineRevenueSaveData> saved)
        {
            for (int index = 0; saved != null && index < saved.Count; index++)
            {
                CanteenMachineRevenueSaveData entry = saved[index];
                if (entry == null || string.IsNullOrEmpty(entry.machineKey))
                {
                    continue;
                }

                int machine = CanteenBalance.GetMachineIndex(entry.machineKey);
                BigDouble amount = entry.revenue != null ? entry.revenue.ToBigDouble() : BigDouble.Zero;
                if (machine < 0)
                {
                    unknownRevenue.Add(new CanteenMachineRevenueSaveData { machineKey = entry.machineKey, revenue = entry.revenue });
                }
                else if (amount > BigDouble.Zero)
                {
                    machineRevenue[machine] += amount;
                }
            }
        }

        // Only customers whose session still exists come back.
        private void RestoreCustomers(List<CanteenCustomerSaveData> saved)
        {
            for (int index = 0; saved != null && index < saved.Count; index++)
            {
                CanteenCustomerSaveData entry = saved[index];
                CustomerSessionRuntime session;
                if (entry == null || records.ContainsKey(entry.customerId)
                    || customers == null || !customers.TryGetSessionByCustomerId(entry.customerId, out session))
                {
                    continue;
                }

                // Times are sanitized to finite, non-negative values, and retries are clamped to
                // 0..3.
                CustomerRecord record = new CustomerRecord(entry.customerId, session.SlotIndex)
                {
                    Elapsed = Sanitize(entry.elapsedSeconds),
                    DecisionAt = Sanitize(entry.decisionAtSeconds),
                    DecisionDone = entry.decisionDone,
                    Retries = Math.Max(0, Math.Min(DecisionRetryCount, entry.retries)),
                    ThirstyPending = entry.thirstyPending,
                    ThirstyAt = Sanitize(entry.thirstyAtSeconds),
                    SecondVisitDone = entry.secondVisitDone
                };

                for (int purchase = 0; entry.purchases != null && purchase < entry.purchases.Count; purchase++)
                {
                    CanteenPurchaseSaveData savedPurchase = entry.purchases[purchase];
                    CanteenProductDefinition product;
                    if (savedPurchase != null && CanteenBalance.TryGetProduct(savedPurchase.productKey, out product))
                    {
                        // A NaN remaining time restores as an ended effect, and any negative value
                        // as an untimed one.
                        float remaining = float.IsNaN(savedPurchase.effectRemainingSeconds) ? 0f : savedPurchase.effectRemainingSeconds;
                        record.Purchases.Add(new Purchase(product)
                        {
                            Remaining = remaining < 0f ? -1f : remaining,
                            HabitTimer = Sanitize(savedPurchase.habitTimerSeconds),
                            SalePaid = savedPurchase.salePaid
                        });
                    }
                }

                records.Add(entry.customerId, record);
            }
        }

        /// <summary>
        /// A trip past its purchase is kept only through that purchase; after a reload its unpaid
        /// sale is settled at session end. A cooler trip is dropped entirely.
        /// </summary>
        private static CanteenCustomerSaveData CaptureRecord(CustomerRecord record)
        {
            CanteenCustomerSaveData data = new CanteenCustomerSaveData
            {
                customerId = record.CustomerId,
                elapsedSeconds = record.Elapsed,
                decisionAtSeconds = record.DecisionAt,
                decisionDone = record.DecisionDone,
                retries = record.Retries,
                thirstyPending = record.ThirstyPending,
                thirstyAtSeconds = record.ThirstyAt,
                secondVisitDone = record.SecondVisitDone
            };

            // A machine trip that has not bought yet is saved as the question
            // it came from, so a reload asks it again.
            if (record.HasTrip && !record.TripPurchased && !record.TripIsCooler)
            {
                if (record.TripIsThirsty)
                {
                    data.thirstyPending = true;
                    // Saving the current time makes the question due on the first tick after a
                    // reload.
                    data.thirstyAtSeconds = record.Elapsed;
                }
                else
                {
                    data.decisionDone = false;
                    data.decisionAtSeconds = record.Elapsed;
                }
            }

            for (int index = 0; index < record.Purchases.Count; index++)
            {
                data.purchases.Add(new CanteenPurchaseSaveData
                {
                    productKey = record.Purchases[index].Product.Key,
                    effectRemainingSeconds = record.Purchases[index].Remaining,
                    habitTimerSeconds = record.Purchases[index].HabitTimer,
                    salePaid = record.Purchases[index].SalePaid
                });
            }

            return data;
        }

        private static float Sanitize(float value)
        {
            // NaN, infinities and negatives all become 0.
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
        }

        private void PublishChanged()
        {
            // One general notice that UI state should refresh, sent after every ownership, slot or
            // research change and after a restore.
            events?.Publish(new CanteenChanged());
        }

        /// <summary>
        /// Holds one customer's canteen state between ticks: decision timing, the thirsty and
        /// second-visit flags, the current trip and the purchases made.
        /// </summary>
        private sealed class CustomerRecord
        {
            public readonly int CustomerId;
            public int SlotIndex;
            /// <summary>
            /// Seconds of the session seen by this service; DecisionAt and ThirstyAt are measured
            /// against it.
            /// </summary>
            public float Elapsed;
            public float DecisionAt;
            public bool DecisionDone;
            public bool WantsToBuy;
            /// <summary>
            /// Shared by buy decisions and thirsty rounds; BuyAtMachine and ScheduleSecondVisit
            /// reset it.
            /// </summary>
            public int Retries;
            public bool ThirstyPending;
            public float ThirstyAt;
            public bool SecondVisitDone;
            /// <summary>
            /// The trip fields are valid only while HasTrip is true; TripOut, TripWait and TripBack
            /// are phase lengths compared against TripElapsed.
            /// </summary>
            public bool HasTrip;
            public CanteenProductDefinition TripProduct;
            public float TripOut;
            public float TripWait;
            public float TripBack;
            public float TripElapsed;
            /// <summary>
            /// Set on arrival; for a cooler trip it marks that the session was already extended.
            /// </summary>
            public bool TripPurchased;
            /// <summary>
            /// The purchase still waiting for PayTripSale, cleared when paid or dropped.
            /// </summary>
            public Purchase TripPurchase;
            public bool TripIsThirsty;
            public bool TripIsCooler;
            public bool CoolerDone;
            public readonly List<Purchase> Purchases = new List<Purchase>();
            /// <summary>
            /// -1 until TryCoolerTrip rolls the cooler moment.
            /// </summary>
            public float CoolerAt = -1f;

            public CustomerRecord(int customerId, int slotIndex)
            {
                CustomerId = customerId;
                SlotIndex = slotIndex;
            }
        }

        // Remaining is -1 for an effect without a duration, and 0 once it has ended.
        private sealed class Purchase
        {
            public readonly CanteenProductDefinition Product;
            /// <summary>
            /// Seconds until the next habit payout; it is only used for habit products.
            /// </summary>
            public float HabitTimer;
            /// <summary>
            /// Set once the product's sale has been paid, so neither a trip nor the session end
            /// pays it twice.
            /// </summary>
            public bool SalePaid;
            public float Remaining = -1f;

            /// <summary>
            /// Untimed effects, with Remaining -1, stay active until ProcessSessionEnd sets them to
            /// 0.
            /// </summary>
            public bool IsActive => Remaining != 0f;

            public Purchase(CanteenProductDefinition product)
            {
                Product = product;
            }
        }

        // One second per bucket over the rolling window.
        private sealed class Window
        {
            public readonly BigDouble[] Revenue = new BigDouble[RollingWindowSeconds];
            public readonly int[] Sales = new int[RollingWindowSeconds];
            public readonly int[] Trips = new int[RollingWindowSeconds];

            /// <summary>
            /// Resets a single second across all three counters.
            /// </summary>
            public void Clear(int bucket)
            {
                Revenue[bucket] = BigDouble.Zero;
                Sales[bucket] = 0;
                Trips[bucket] = 0;
            }

            public void ClearAll()
            {
                for (int index = 0; index < RollingWindowSeconds; index++)
                {
                    Clear(index);
                }
            }

            /// <summary>
            /// Sums every bucket; BigDouble addition keeps large totals from overflowing.
            /// </summary>
            public BigDouble SumRevenue()
            {
                BigDouble total = BigDouble.Zero;
                for (int index = 0; index < Revenue.Length; index++)
                {
                    total += Revenue[index];
                }
                return total;
            }

            public int SumSales()
            {
                int total = 0;
                for (int index = 0; index < Sales.Length; index++)
                {
                    total += Sales[index];
                }
                return total;
            }

            public int SumTrips()
            {
                int total = 0;
                for (int index = 0; index < Trips.Length; index++)
                {
                    total += Trips[index];
                }
                return total;
            }
        }
    }
}
