/*
 * Keeps the hall's PC slots and handles every way a PC enters or changes in a slot: buying the
 * starter PC, installing single components, installing ready-made offers, multi-part builds and
 * overclocking. Purchases other than overclocking go through a quote method first. The quote
 * checks the slot, the components, research locks, upgrade rules and money. The matching Try
 * method then spends from the wallet, builds a new component list, stores the resulting PcRuntime
 * with SetPc and publishes events. Prices pass through progression pricing, balance adjustments,
 * market discounts, build-cost research and store reductions. Revenue comes from
 * PcRevenueCalculator and is rescaled so that per-PC multipliers survive whenever the calculator
 * or the components change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class PcService
    {
        /// <summary>
        /// Returns the live slot list itself. The interface is read-only, but its elements are the
        /// same PcSlotRuntime objects that installs, migrations and RestoreSlots change.
        /// </summary>
        public IReadOnlyList<PcSlotRuntime> Slots => slots;

        /// <summary>
        /// Only PurchaseStarterPc sets this to true, and RestoreSlots can set it from saved data.
        /// While it is true, GetStarterPcPurchaseQuote refuses any further starter purchase.
        /// </summary>
        public bool HasPurchasedStarterPc { get; private set; }

        /// <summary>
        /// Holds the same text as StarterPcId. IsLegacyStarterComponent takes its first eight
        /// characters, "starter_", as the id prefix that marks old starter parts.
        /// </summary>
        public const string StarterPcRuntimeId = "starter_pc";
        /// <summary>
        /// The PcId given to a purchased starter PC. MigrateLegacyStarterPcComponents finds starter
        /// PCs by exact ordinal match on this id.
        /// </summary>
        private const string StarterPcId = "starter_pc";
        private static string StarterPcName => Loc.Get("pcstore.pc_name.starter");
        /// <summary>
        /// CreateReadyPcId puts this at the front of every ready-made PC id. IsReadyPc checks for
        /// it so that ready PCs are exempt from the build quality floor.
        /// </summary>
        private const string ReadyPcIdPrefix = "ready_pc_slot_";
        /// <summary>
        /// Used twice. ApplyOverclockBonus adds it to the weighted score, and
        /// GetOverclockRevenueMultiplier uses it as the exponent, so with a gain of 1.125 revenue
        /// is multiplied by 1.125^3 ≈ 1.4238.
        /// </summary>
        public const double OverclockQualityBonus = 3d;
        /// <summary>
        /// GetOverclockFee multiplies a PC's income per second by this, so a PC earning 2 per
        /// second costs 1200 to overclock.
        /// </summary>
        public const float OverclockFeeSeconds = 600f;

        private readonly WalletService wallet;
        private readonly RuntimeEventDispatcher events;
        private readonly List<PcSlotRuntime> slots;
        /// <summary>
        /// Stays empty until SetStarterComponentCatalog finds one starter part for every required
        /// type. While it is empty, starter purchases are refused and the starter price is zero. It
        /// is also passed to PcComponentPriceCalculator for every progression price.
        /// </summary>
        private IReadOnlyList<PcComponentDefinition> starterPcComponents;
        /// <summary>
        /// The constructor seeds it with the default starter parts. RefreshRevenueCalculator
        /// replaces it whenever the balance config or the starter catalog changes.
        /// </summary>
        private PcRevenueCalculator revenueCalculator;
        /// <summary>
        /// Optional and set after construction. While it is null, every component counts as
        /// unlocked, refunds and research price cuts are off, and hall seats default to 15.
        /// </summary>
        private ResearchService research;
        /// <summary>
        /// While this is null, component prices use the base price with no market discount.
        /// </summary>
        private MarketService market;
        /// <summary>
        /// While this is null, pricing and revenue use the hard-coded fallbacks seen in
        /// GetProgressionAdjustedComponentPrice, CalculateRevenue and ApplyBuildCostMultiplier.
        /// </summary>
        private BalanceConfig balanceConfig;
        /// <summary>
        /// Makes sure the missing-catalog warning in CreateStarterPcComponents is logged at most
        /// once for each service instance.
        /// </summary>
        private bool warnedStarterCatalogUnavailable;

        public PcService(
            GameRuntimeState state,
            WalletService wallet,
            RuntimeEventDispatcher events,
            NetworkService network = null)
        {
            this.wallet = wallet;
            this.events = events;
            // The slot count is fixed here from PhysicalPcSlotCount. Network capacity only toggles
            // availability and never adds or removes slots.
            slots = new List<PcSlotRuntime>(state.PhysicalPcSlotCount);
            starterPcComponents = new List<PcComponentDefinition>();
            // Starts with the default starter parts so revenue can be calculated before any
            // catalog or balance config is supplied.
            revenueCalculator = new PcRevenueCalculator(RuntimeDefaultPcData.CreateStarterComponents());

            // Research is always null at this point, so the clamp uses the default of 15 seats. A
            // capacity of 20 makes slots 0 to 14 available; a capacity of 8 makes slots 0 to 7
            // available.
            int availableSlots = ClampToHallSeats(network != null ? network.GetNetworkCapacity() : state.NetworkCapacity);
            for (int i = 0; i < state.PhysicalPcSlotCount; i++)
            {
                // Availability depends only on the index: each slot whose index is below the
                // clamped capacity starts available.
                slots.Add(new PcSlotRuntime(i, i < availableSlots));
            }

            // The null-conditional lets the service run without a dispatcher. Later network
            // changes re-evaluate availability through ApplyNetworkCapacity.
            events?.Subscribe<CurrentNetworkChanged>(OnCurrentNetworkChanged);
            // A research change can raise BuildQualityMultiplier, so existing complete built PCs
            // are re-floored right away. The count returned is discarded here.
            events?.Subscribe<ResearchEffectsChanged>(_ => ApplyBuildQualityFloorToExistingPcs());
        }

        /// <summary>
        /// Only stores the reference. Nothing is recalculated until the next research or network
        /// event, or the next quote.
        /// </summary>
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetMarketService(MarketService marketService)
        {
            market = marketService;
        }

        /// <summary>
        /// The order matters. Scales are measured against the old calculator before the config is
        /// swapped. Each PC is then recalculated from its parts and the captured ratio is
        /// reapplied, so quality-floor and other per-PC multipliers carry over. Overclock
        /// multipliers are refreshed last because they depend on PcRevenueGainMultiplier.
        /// </summary>
        public void SetBalanceConfig(BalanceConfig config)
        {
            var priorRevenueScales = CaptureExistingPcRevenueScales();
            balanceConfig = config;
            RefreshRevenueCalculator();
            RecalculateExistingPcRevenue(priorRevenueScales);
            RefreshOverclockRevenueMultipliers();
        }

        /// <summary>
        /// Uses the same capture-and-reapply pattern as SetBalanceConfig. Migration runs after the
        /// calculator is rebuilt and before recalculation, so migrated starter PCs get the captured
        /// scale reapplied on their new parts.
        /// </summary>
        public void SetStarterComponentCatalog(PcComponentCatalog componentCatalog)
        {
            var priorRevenueScales = CaptureExistingPcRevenueScales();
            starterPcComponents = CreateStarterPcComponents(componentCatalog);
            RefreshRevenueCalculator();
            MigrateLegacyStarterPcComponents();
            RecalculateExistingPcRevenue(priorRevenueScales);
        }

        public IReadOnlyList<PcComponentDefinition> GetStarterPcComponents()
        {
            return starterPcComponents;
        }

        /// <summary>
        /// True only when the catalog supplied a complete starter build. Starter quotes and the
        /// starter price depend on it, and so does the choice of scaling parts in
        /// RefreshRevenueCalculator.
        /// </summary>
        public bool HasStarterPcBuildConfigured => PcRevenueCalculator.IsComplete(starterPcComponents);

        public PcRevenueCalculation CalculateStarterPcRevenue()
        {
            return CalculateRevenue(starterPcComponents);
        }

        /// <summary>
        /// Chooses the lowest-index slot that is both network-available and empty. This is the same
        /// rule the no-argument quote uses, so the quote shown matches the slot that gets filled.
        /// </summary>
        public RuntimeActionResult PurchaseStarterPc()
        {
            PcSlotRuntime targetSlot = FindFirstAvailableEmptySlot();
            if (targetSlot == null)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.NoAvailablePcSlot,
                    Loc.Get("pcstore.message.no_available_empty_slot"));
            }

            return PurchaseStarterPc(targetSlot.SlotIndex);
        }

        public RuntimeActionResult PurchaseStarterPc(int targetSlotIndex)
        {
            // Every validation lives in the quote, so a failed quote is returned unchanged and
            // nothing is spent.
            RuntimeActionResult quote = GetStarterPcPurchaseQuote(targetSlotIndex);
            if (quote.Failed)
            {
                return quote;
            }

            BigDouble price = GetStarterPcPrice();

            // TrySpend can still refuse the purchase; its failure is returned as it is, before any
            // slot is touched.
            RuntimeActionResult spendResult = wallet.TrySpend(price, "Starter PC purchase");
            if (spendResult.Failed)
            {
                return spendResult;
            }

            // The result is ignored because the quote has already confirmed that the index is in
            // range.
            TryGetSlot(targetSlotIndex, out PcSlotRuntime targetSlot);
            IReadOnlyList<PcComponentDefinition> components = GetStarterPcComponents();
            // Revenue is calculated fresh from the starter parts with no build quality multiplier
            // and no rescaling.
            PcRevenueCalculation calculation = CalculateRevenue(components);
            PcRuntime starterPc = new PcRuntime(
                StarterPcId,
                StarterPcName,
                components,
                calculation);

            targetSlot.SetPc(starterPc);
            HasPurchasedStarterPc = true;
            events?.Publish(new PcPurchased(
                targetSlot.SlotIndex,
                starterPc.PcId,
                starterPc.PcName,
                price));

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Quotes the starter PC for the first empty slot, the slot PurchaseStarterPc() fills.
        /// </summary>
        public RuntimeActionResult GetStarterPcPurchaseQuote()
        {
            PcSlotRuntime targetSlot = FindFirstAvailableEmptySlot();
            if (targetSlot == null)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.NoAvailablePcSlot,
                    Loc.Get("pcstore.message.no_available_empty_slot"));
            }

            return GetStarterPcPurchaseQuote(targetSlot.SlotIndex);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure is returned: already purchased, bad
        /// index, locked by capacity, occupied, incomplete catalog, then funds.
        /// </summary>
        public RuntimeActionResult GetStarterPcPurchaseQuote(int targetSlotIndex)
        {
            if (HasPurchasedStarterPc)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.StarterPcAlreadyPurchased,
                    Loc.Get("pcstore.message.starter_already_purchased"));
            }

            if (!TryGetSlot(targetSlotIndex, out PcSlotRuntime targetSlot))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.InvalidPcSlot,
                    Loc.Get("pcstore.message.invalid_slot_index"));
            }

            if (targetSlot.IsLockedByCapacity)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.PcSlotLockedByCapacity,
                    Loc.Get("pcstore.message.slot_locked_network_capacity"));
            }

            if (targetSlot.HasPc)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.PcSlotOccupied,
                    Loc.Get("pcstore.message.slot_occupied"));
            }

            if (!HasStarterPcBuildConfigured)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    Loc.Get("pcstore.message.starter_catalog_incomplete"));
            }

            BigDouble price = GetStarterPcPrice();
            // A missing wallet is treated the same as being unable to afford the price.
            if (wallet == null || !wallet.CanAfford(price))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.InsufficientFunds,
                    Loc.Get("pcstore.message.not_enough_money"));
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Returns zero while the catalog is incomplete. Otherwise it sums the progression prices
        /// and runs the build-cost chain; with no config and no research, parts priced 100 and 50
        /// cost exactly 150.
        /// </summary>
        public BigDouble GetStarterPcPrice()
        {
            if (!HasStarterPcBuildConfigured)
            {
                return BigDouble.Zero;
            }

            return CalculateStarterPcBuildPrice(starterPcComponents);
        }

        /// <summary>
        /// Follows the same price chain as GetComponentInstallQuote: progression price, balance
        /// adjustment, market discount, then the store reduction. With no market service it builds
        /// a zero-discount offer at the component's base price.
        /// </summary>
        public BigDouble GetComponentPurchasePrice(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            ComponentMarketOffer marketOffer = market != null
                ? market.GetComponentOffer(component)
                : new ComponentMarketOffer(component, 0f, component.BasePrice);

            return ApplyPcStorePriceReduction(GetMarketAdjustedComponentPrice(component, marketOffer));
        }

        /// <summary>
        /// The per-part price used for builds. It goes through build-cost adjustments and research
        /// reductions with no market discount, so it can differ from GetComponentPurchasePrice for
        /// the same part.
        /// </summary>
        public BigDouble GetBuildPartCost(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            return ApplyPcStorePriceReduction(ApplyBuildCostReduction(
                GetAdjustedBuildCost(GetProgressionAdjustedComponentPrice(component))));
        }

        /// <summary>
        /// A bounds check only. Callers still test the slot for null because RestoreSlots copies
        /// entries as they come.
        /// </summary>
        public bool TryGetSlot(int slotIndex, out PcSlotRuntime slot)
        {
            if (slotIndex < 0 || slotIndex >= slots.Count)
            {
                slot = null;
                return false;
            }

            slot = slots[slotIndex];
            return true;
        }

        public PcComponentInstallQuote GetComponentInstallQuote(int slotIndex, PcComponentDefinition component)
        {
            return GetComponentInstallQuote(slotIndex, component, false);
        }

        public ReadyPcInstallQuote GetReadyPcOfferInstallQuote(int slotIndex, ReadyPcOffer offer)
        {
            return GetReadyPcOfferInstallQuote(slotIndex, offer, false);
        }

        public BuildPcQuote GetBuildPcQuote(int slotIndex, IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            return GetBuildPcQuote(slotIndex, selectedParts, false);
        }

        /// <summary>
        /// This public overload always checks affordability. The prepaid quote calls the private
        /// overload with false.
        /// </summary>
        public ReadyPcInstallQuote GetReadyPcOfferInstallQuote(
            int slotIndex,
            ReadyPcOffer offer,
            bool hasActiveCustomerInSlot)
        {
            return GetReadyPcOfferInstallQuote(slotIndex, offer, hasActiveCustomerInSlot, true);
        }

        /// <summary>
        /// Structural problems come first and return Failure without prices: a missing offer, bad
        /// components, research locks and a bad index. After that, current and preview values are
        /// computed, and capacity locks, identical PCs, non-upgrades and lack of funds return
        /// Blocked quotes that still carry the prices.
        /// </summary>
        private ReadyPcInstallQuote GetReadyPcOfferInstallQuote(
            int slotIndex,
            ReadyPcOffer offer,
            bool hasActiveCustomerInSlot,
            bool checkAffordability)
        {
            if (offer == null)
            {
                return ReadyPcInstallQuote.Failure(
                    slotIndex,
                    ReadyPcInstallFailureReason.MissingOffer,
                    Loc.Get("pcstore.message.ready_pc_offer_required"));
            }

            // Also produces the offer's parts in RequiredComponentTypes order, which the research
            // check and the identical-PC comparison use.
            if (!TryCreateCompleteReadyPcComponents(
                offer,
                out List<PcComponentDefinition> offerComponents,
                out ReadyPcInstallFailureReason componentFailureReason,
                out string componentFailureMessage))
            {
                return ReadyPcInstallQuote.Failure(
                    slotIndex,
                    componentFailureReason,
                    componentFailureMessage,
                    offer);
            }

            if (!AreComponentsUnlocked(offerComponents, out string componentLockedReason))
            {
                return ReadyPcInstallQuote.Failure(
                    slotIndex,
                    ReadyPcInstallFailureReason.ComponentLockedByResearch,
                    componentLockedReason,
                    offer);
            }

            if (!TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null)
            {
                return ReadyPcInstallQuote.Failure(
                    slotIndex,
                    ReadyPcInstallFailureReason.InvalidSlot,
                    Loc.Get("pcstore.message.invalid_slot_index"),
                    offer);
            }

            // The cost is the full offer price. The value of the parts being replaced is reported
            // as oldTargetValue but is never subtracted.
            BigDouble offerPrice = offer.Price;
            // The preview uses the offer's own quality and per-minute revenue, not a recalculation
            // of its parts, so balance changes do not affect it.
            PcRevenueCalculation offerCalculation = CreateReadyPcOfferRevenueCalculation(offer);
            PcRuntime currentPc = slot.Pc;
            bool targetHasAnyParts = HasAnyComponents(currentPc != null ? currentPc.Components : null);
            BigDouble oldTargetValue = CalculateTotalAdjustedComponentValue(currentPc != null ? currentPc.Components : null);
            BigDouble finalCost = offerPrice;
            PcComponentInstallTargetState targetState = GetTargetState(slot);
            PcRevenueCalculation currentCalculation = CreateCurrentRevenueCalculation(currentPc);
            PcRevenueCalculation previewCalculation = offerCalculation;
            if (slot.IsLockedByCapacity)
            {
                return ReadyPcInstallQuote.Blocked(
                    slotIndex,
                    ReadyPcInstallFailureReason.SlotLockedByNetworkCapacity,
                    Loc.Get("pcstore.message.slot_locked_network_capacity"),
                    false,
                    targetState,
                    offer,
                    false,
                    BigDouble.Zero,
                    offerPrice,
                    BigDouble.Zero,
                    currentCalculation,
                    previewCalculation);
            }

            // Refused only when the slot already holds a complete PC with exactly the same part id
            // in every required category.
            if (currentPc != null && currentPc.IsComplete &&
                HaveSameRequiredComponentIds(currentPc.Components, offerComponents))
            {
                return ReadyPcInstallQuote.Blocked(
                    slotIndex,
                    ReadyPcInstallFailureReason.IdenticalPcAlreadyInstalled,
                    Loc.Get("pcstore.message.ready_pc_already_installed"),
                    true,
                    targetState,
                    offer,
                    targetHasAnyParts,
                    oldTargetValue,
                    offerPrice,
                    finalCost,
                    currentCalculation,
                    previewCalculation);
            }

            // Refused only when the current PC is complete and the offer earns strictly less per
            // minute. With a current revenue of 10, an offer of 9 is blocked and an offer of 10
            // passes.
            if (currentCalculation.IsComplete &&
                previewCalculation.PcMinuteRevenue < currentCalculation.PcMinuteRevenue)
            {
                return ReadyPcInstallQuote.Blocked(
                    slotIndex,
                    ReadyPcInstallFailureReason.ReadyPcNotAnUpgrade,
                    Loc.Get("pcstore.message.ready_pc_not_upgrade"),
                    true,
                    targetState,
                    offer,
                    targetHasAnyParts,
                    oldTargetValue,
                    offerPrice,
                    finalCost,
                    currentCalculation,
                    previewCalculation);
            }

            // Prepaid installs pass false here, so the wallet is not consulted.
            if (checkAffordability && !wallet.CanAfford(finalCost))
            {
                return ReadyPcInstallQuote.Blocked(
                    slotIndex,
                    ReadyPcInstallFailureReason.InsufficientFunds,
                    Loc.Get("pcstore.message.not_enough_money"),
                    true,
                    targetState,
                    offer,
                    targetHasAnyParts,
                    oldTargetValue,
                    offerPrice,
                    finalCost,
                    currentCalculation,
                    previewCalculation);
            }

            return ReadyPcInstallQuote.Success(
                slotIndex,
                targetState,
                offer,
                targetHasAnyParts,
                oldTargetValue,
                offerPrice,
                finalCost,
                currentCalculation,
                previewCalculation);
        }

        /// <summary>
        /// Merges a list of selected parts into the slot. Parts that cannot apply are skipped or
        /// abort the build, the price depends on whether the result counts as a full build, and
        /// affordability is checked once on the total.
        /// </summary>
        public BuildPcQuote GetBuildPcQuote(
            int slotIndex,
            IReadOnlyList<PcComponentDefinition> selectedParts,
            bool hasActiveCustomerInSlot)
        {
            int selectedCount = selectedParts != null ? selectedParts.Count : 0;
            // Null and empty selections both fail; selectedCount is 0 for null so the failure can
            // still report a count.
            if (selectedParts == null || selectedParts.Count == 0)
            {
                return BuildPcQuote.Failure(
                    slotIndex,
                    BuildPcFailureReason.MissingParts,
                    Loc.Get("pcstore.message.build_requires_selected_parts"),
                    selectedCount,
                    selectedParts);
            }

            // Two parts of the same required type are refused before the slot is looked up. Null
            // parts and non-required types are ignored here and are handled later by the per-part
            // quotes.
            HashSet<PcComponentType> selectedTypes = new HashSet<PcComponentType>();
            for (int i = 0; i < selectedParts.Count; i++)
            {
                PcComponentDefinition selectedPart = selectedParts[i];
                if (selectedPart != null &&
                    PcComponentRules.IsRequiredComponentType(selectedPart.ComponentType) &&
                    !selectedTypes.Add(selectedPart.ComponentType))
                {
                    return BuildPcQuote.Failure(
                        slotIndex,
                        BuildPcFailureReason.DuplicatePartCategory,
                        Loc.Get("pcstore.message.build_duplicate_categories"),
                        selectedCount,
                        selectedParts);
                }
            }

            if (!TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null)
            {
                return BuildPcQuote.Failure(
                    slotIndex,
                    BuildPcFailureReason.InvalidSlot,
                    Loc.Get("pcstore.message.invalid_slot_index"),
                    selectedCount,
                    selectedParts);
            }

            PcRuntime currentPc = slot.Pc;
            PcComponentInstallTargetState targetState = GetTargetState(slot);
            IReadOnlyList<PcComponentDefinition> currentComponents = currentPc != null ? currentPc.Components : null;
            bool targetHasAnyParts = HasAnyComponents(currentComponents);
            BigDouble oldTargetValue = CalculateTotalAdjustedComponentValue(currentComponents);
            PcRevenueCalculation currentCalculation = CreateCurrentRevenueCalculation(currentPc);
            // A locked slot reports zero price and cost, and uses the current calculation as both
            // current and preview.
            if (slot.IsLockedByCapacity)
            {
                return BuildPcQuote.Blocked(
                    slotIndex,
                    BuildPcFailureReason.SlotLockedByNetworkCapacity,
                    Loc.Get("pcstore.message.slot_locked_network_capacity"),
                    false,
                    targetState,
                    selectedParts,
                    null,
                    null,
                    false,
                    targetHasAnyParts,
                    oldTargetValue,
                    BigDouble.Zero,
                    BigDouble.Zero,
                    false,
                    currentCalculation,
                    currentCalculation);
            }

            // previewComponents accumulates every applicable part. Each part quote, though, reads
            // the slot's current PC, not the earlier selections. Since duplicate types were
            // rejected above, no type is quoted twice.
            var applicableQuotes = new List<PcComponentInstallQuote>();
            var skippedParts = new List<BuildPartSkip>();
            var previewComponents = CopyComponents(currentComponents);
            BigDouble applicableCost = BigDouble.Zero;

            for (int i = 0; i < selectedParts.Count; i++)
            {
                PcComponentDefinition selectedPart = selectedParts[i];
                // Affordability is switched off for each part and checked once on the combined
                // cost below.
                PcComponentInstallQuote partQuote = GetComponentInstallQuote(
                    slotIndex,
                    selectedPart,
                    hasActiveCustomerInSlot,
                    false);

                if (partQuote.CanInstall)
                {
                    applicableQuotes.Add(partQuote);
                    previewComponents = CreateInstalledComponents(previewComponents, selectedPart);
                    applicableCost += partQuote.FinalCost;
                    continue;
                }

                // Already installed, not an upgrade, locked by research, wrong category and null
                // parts are recorded and not charged. Any other part failure, such as an invalid
                // slot, aborts the whole build with reason Unknown and that part's message.
                if (IsSkippableBuildPartFailure(partQuote.FailureReason))
                {
                    skippedParts.Add(new BuildPartSkip(selectedPart, partQuote.FailureReason));
                    continue;
                }

                return BuildPcQuote.Failure(
                    slotIndex,
                    BuildPcFailureReason.Unknown,
                    partQuote.Message,
                    selectedCount,
                    selectedParts);
            }

            // A full build needs exactly RequiredComponentCount selections, all of them applicable
            // and none skipped. Selecting every category while one part is already installed
            // therefore makes it a partial build.
            bool isFullBuild = selectedParts.Count == PcComponentRules.RequiredComponentCount &&
                applicableQuotes.Count == PcComponentRules.RequiredComponentCount &&
                skippedParts.Count == 0;
            // A full build is priced from the summed progression values through the build-cost
            // chain, with no market discount. A partial build costs the sum of the per-part quoted
            // costs, which include market discounts.
            BigDouble quantityAdjustedPrice = isFullBuild
                ? ApplyPcStorePriceReduction(ApplyBuildCostReduction(GetAdjustedBuildCost(CalculateTotalPartValue(selectedParts))))
                : applicableCost;
            BigDouble price = quantityAdjustedPrice;
            BigDouble finalCost = price;
            // A full build gets a fresh calculation times the research build quality multiplier,
            // dropping the old PC's scale and overclock. A partial build keeps the existing PC's
            // scale and its overclock bonus.
            PcRevenueCalculation previewCalculation = isFullBuild
                ? ApplyBuildQualityMultiplier(CalculateRevenue(previewComponents))
                : ApplyOverclockBonus(currentPc, CalculateRevenuePreservingExistingScale(currentPc, previewComponents));
            // With nothing to install, the quote is blocked, but it still reports prices, skips
            // and whether the wallet could cover the cost.
            if (applicableQuotes.Count == 0)
            {
                return BuildPcQuote.Blocked(
                    slotIndex,
                    BuildPcFailureReason.NoApplicableParts,
                    Loc.Get("pcstore.message.build_no_applicable_parts"),
                    true,
                    targetState,
                    selectedParts,
                    applicableQuotes,
                    skippedParts,
                    false,
                    targetHasAnyParts,
                    oldTargetValue,
                    price,
                    finalCost,
                    wallet.CanAfford(finalCost),
                    currentCalculation,
                    previewCalculation);
            }

            if (!wallet.CanAfford(finalCost))
            {
                return BuildPcQuote.Blocked(
                    slotIndex,
                    BuildPcFailureReason.InsufficientFunds,
                    Loc.Get("pcstore.message.not_enough_money"),
                    true,
                    targetState,
                    selectedParts,
                    applicableQuotes,
                    skippedParts,
                    isFullBuild,
                    targetHasAnyParts,
                    oldTargetValue,
                    price,
                    finalCost,
                    false,
                    currentCalculation,
                    previewCalculation);
            }

            return BuildPcQuote.Success(
                slotIndex,
                targetState,
                selectedParts,
                applicableQuotes,
                skippedParts,
                isFullBuild,
                targetHasAnyParts,
                oldTargetValue,
                price,
                finalCost,
                currentCalculation,
                previewCalculation);
        }

        public PcComponentInstallQuote GetComponentInstallQuote(
            int slotIndex,
            PcComponentDefinition component,
            bool hasActiveCustomerInSlot)
        {
            return GetComponentInstallQuote(slotIndex, component, hasActiveCustomerInSlot, true);
        }

        /// <summary>
        /// Quotes one component for one slot. Null, wrong category, research lock and bad index
        /// return Failure. Prices and the preview are computed before the capacity check, so later
        /// Blocked results carry full pricing for display.
        /// </summary>
        private PcComponentInstallQuote GetComponentInstallQuote(
            int slotIndex,
            PcComponentDefinition component,
            bool hasActiveCustomerInSlot,
            bool checkAffordability)
        {
            if (component == null)
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.MissingComponent,
                    Loc.Get("pcstore.message.component_required"));
            }

            if (!PcComponentRules.IsRequiredComponentType(component.ComponentType))
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.InvalidComponentCategory,
                    Loc.Get("pcstore.message.component_category_not_installable"),
                    component);
            }

            if (!IsComponentUnlocked(component, out string lockedReason))
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.ComponentLockedByResearch,
                    lockedReason,
                    component);
            }

            if (!TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null)
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.InvalidSlot,
                    Loc.Get("pcstore.message.invalid_slot_index"),
                    component);
            }

            PcRuntime currentPc = slot.Pc;
            IReadOnlyList<PcComponentDefinition> currentComponents = currentPc != null
                ? currentPc.Components
                : null;
            // The part of the same type already in the slot, or null when the slot is empty or
            // lacks that type.
            PcComponentDefinition installedComponent = FindComponent(currentComponents, component.ComponentType);
            ComponentMarketOffer marketOffer = market != null
                ? market.GetComponentOffer(component)
                : new ComponentMarketOffer(component, 0f, component.BasePrice);
            BigDouble price = ApplyPcStorePriceReduction(
                GetMarketAdjustedComponentPrice(component, marketOffer));
            BigDouble finalCost = price;
            PcComponentInstallTargetState targetState = GetTargetState(slot);
            // Built from the PC's stored values, so an overclocked PC's current figures are
            // compared as they are stored.
            PcRevenueCalculation currentCalculation = new PcRevenueCalculation(
                currentPc != null && currentPc.IsComplete,
                currentPc != null ? currentPc.WeightedScore : 0,
                currentPc != null ? currentPc.PcMinuteRevenue : BigDouble.Zero);
            // The preview swaps in the new part, recalculates, reapplies the existing PC's scale
            // (floored for built PCs), then adds the overclock bonus when the PC is overclocked.
            PcRevenueCalculation previewCalculation = ApplyOverclockBonus(
                currentPc,
                CalculateRevenuePreservingExistingScale(
                    currentPc,
                    CreateInstalledComponents(currentComponents, component)));

            if (slot.IsLockedByCapacity)
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.SlotLockedByNetworkCapacity,
                    Loc.Get("pcstore.message.slot_locked_network_capacity"),
                    component);
            }

            // Same type and an ordinal-equal id. Because a null installed part never matches, an
            // empty category is never "already installed".
            if (IsSameComponent(installedComponent, component))
            {
                return PcComponentInstallQuote.Blocked(
                    slotIndex,
                    PcComponentInstallFailureReason.ComponentAlreadyInstalled,
                    Loc.Get("pcstore.message.component_already_installed"),
                    targetState,
                    installedComponent,
                    component,
                    price,
                    finalCost,
                    currentCalculation,
                    previewCalculation,
                    marketOffer.HasDiscount,
                    marketOffer.DiscountPercent);
            }

            // The decision comes from PCStoreProgressComparison. Its Blocked result keeps both the
            // old and the new part for display.
            if (PCStoreProgressComparison.IsComponentSameOrDowngrade(installedComponent, component))
            {
                return PcComponentInstallQuote.Blocked(
                    slotIndex,
                    PcComponentInstallFailureReason.ComponentNotAnUpgrade,
                    Loc.Get("pcstore.message.component_not_upgrade"),
                    targetState,
                    installedComponent,
                    component,
                    price,
                    finalCost,
                    currentCalculation,
                    previewCalculation,
                    marketOffer.HasDiscount,
                    marketOffer.DiscountPercent);
            }

            // Prepaid quotes skip this check; build quotes also skip it and test the total
            // instead.
            if (checkAffordability && !wallet.CanAfford(finalCost))
            {
                return PcComponentInstallQuote.Blocked(
                    slotIndex,
                    PcComponentInstallFailureReason.InsufficientFunds,
                    Loc.Get("pcstore.message.not_enough_money"),
                    targetState,
                    installedComponent,
                    component,
                    price,
                    finalCost,
                    currentCalculation,
                    previewCalculation,
                    marketOffer.HasDiscount,
                    marketOffer.DiscountPercent);
            }

            return PcComponentInstallQuote.Success(
                slotIndex,
                targetState,
                installedComponent,
                component,
                price,
                finalCost,
                currentCalculation,
                previewCalculation,
                marketOffer.HasDiscount,
                marketOffer.DiscountPercent);
        }

        public PcComponentInstallResult TryInstallComponent(
            int slotIndex,
            PcComponentDefinition component)
        {
            return TryInstallComponent(slotIndex, component, false);
        }

        public ReadyPcInstallResult TryInstallReadyPcOffer(
            int slotIndex,
            ReadyPcOffer offer)
        {
            return TryInstallReadyPcOffer(slotIndex, offer, false);
        }

        public BuildPcResult TryInstallBuildPc(
            int slotIndex,
            IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            return TryInstallBuildPc(slotIndex, selectedParts, false);
        }

        /// <summary>
        /// Runs every check except affordability. This is meant for pairing with
        /// TryInstallPrepaidComponent, which also skips spending.
        /// </summary>
        public PcComponentInstallQuote GetPrepaidComponentInstallQuote(
            int slotIndex,
            PcComponentDefinition component)
        {
            return GetComponentInstallQuote(slotIndex, component, false, false);
        }

        public ReadyPcInstallQuote GetPrepaidReadyPcOfferInstallQuote(
            int slotIndex,
            ReadyPcOffer offer)
        {
            return GetReadyPcOfferInstallQuote(slotIndex, offer, false, false);
        }

        /// <summary>
        /// Installs without charging the wallet and without paying a swap meet refund for the
        /// replaced part.
        /// </summary>
        public PcComponentInstallResult TryInstallPrepaidComponent(
            int slotIndex,
            PcComponentDefinition component)
        {
            return TryInstallComponent(slotIndex, component, false, true);
        }

        public ReadyPcInstallResult TryInstallPrepaidReadyPcOffer(
            int slotIndex,
            ReadyPcOffer offer)
        {
            return TryInstallReadyPcOffer(slotIndex, offer, false, true);
        }

        public ReadyPcInstallResult TryInstallReadyPcOffer(
            int slotIndex,
            ReadyPcOffer offer,
            bool hasActiveCustomerInSlot)
        {
            return TryInstallReadyPcOffer(slotIndex, offer, hasActiveCustomerInSlot, false);
        }

        /// <summary>
        /// Repeats the quote, with affordability skipped when prepaid, spends unless prepaid,
        /// replaces the slot's whole PC, then publishes events. A spend failure is wrapped as a
        /// Blocked quote with the mapped reason and the wallet's message.
        /// </summary>
        private ReadyPcInstallResult TryInstallReadyPcOffer(
            int slotIndex,
            ReadyPcOffer offer,
            bool hasActiveCustomerInSlot,
            bool prepaid)
        {
            ReadyPcInstallQuote quote = GetReadyPcOfferInstallQuote(
                slotIndex,
                offer,
                hasActiveCustomerInSlot,
                !prepaid);
            if (!quote.CanInstall)
            {
                PublishReadyPcInstallFailed(quote);
                return ReadyPcInstallResult.Failure(quote);
            }

            RuntimeActionResult spendResult = prepaid
                ? RuntimeActionResult.Success()
                : wallet.TrySpend(quote.FinalCost, "Ready PC install");
            if (spendResult.Failed)
            {
                ReadyPcInstallQuote failedQuote = ReadyPcInstallQuote.Blocked(
                    slotIndex,
                    MapReadyPcSpendFailure(spendResult.FailureReason),
                    spendResult.Message,
                    quote.HasValidTarget,
                    quote.TargetState,
                    quote.Offer,
                    quote.TargetHasAnyParts,
                    quote.OldTargetValue,
                    quote.OfferPrice,
                    quote.FinalCost,
                    quote.CurrentRevenueCalculation,
                    quote.PreviewRevenueCalculation);
                PublishReadyPcInstallFailed(failedQuote);
                return ReadyPcInstallResult.Failure(failedQuote);
            }

            // Direct indexing is reached only after the quote has validated the index.
            PcSlotRuntime slot = slots[slotIndex];
            PcRuntime previousPc = slot.Pc;
            // The previous values are captured before SetPc. They feed the replacement event, the
            // became-complete test and the revenue-changed comparison.
            double previousScore = previousPc != null ? previousPc.WeightedScore : 0;
            BigDouble previousRevenue = previousPc != null ? previousPc.PcMinuteRevenue : BigDouble.Zero;
            bool wasComplete = previousPc != null && previousPc.IsComplete;
            string previousPcId = previousPc != null ? previousPc.PcId : string.Empty;
            string previousPcName = previousPc != null ? previousPc.PcName : string.Empty;

            // A new list is built so the PC does not share the offer's list instance; null and
            // non-gameplay entries are dropped.
            var offerComponents = CopyComponents(quote.Offer.Components);
            // A brand-new PcRuntime is created from the offer, and nothing from the previous
            // PcRuntime is passed in. Its revenue is the quote's preview, which is the offer's own
            // stated figures.
            PcRuntime installedPc = PcRuntime.CreateFromComponents(
                CreateReadyPcId(slotIndex, quote.Offer),
                quote.Offer.DisplayName,
                offerComponents,
                quote.PreviewRevenueCalculation);
            slot.SetPc(installedPc);

            // Events go out in order: replaced or installed, then PcPurchased, then
            // PcBecameComplete on an incomplete-to-complete transition, then PcRevenueChanged if
            // revenue or score moved.
            if (quote.IsReplacement)
            {
                events?.Publish(new ReadyPcReplaced(
                    slotIndex,
                    installedPc.PcId,
                    installedPc.PcName,
                    previousPcId,
                    previousPcName,
                    quote.Offer.OfferId,
                    quote.Offer.DisplayName,
                    quote.OldTargetValue,
                    quote.OfferPrice,
                    quote.FinalCost));
            }
            else
            {
                events?.Publish(new ReadyPcInstalled(
                    slotIndex,
                    installedPc.PcId,
                    installedPc.PcName,
                    quote.Offer.OfferId,
                    quote.Offer.DisplayName,
                    quote.OfferPrice,
                    quote.FinalCost));
            }

            events?.Publish(new PcPurchased(
                slotIndex,
                installedPc.PcId,
                installedPc.PcName,
                quote.FinalCost));

            if (!wasComplete && installedPc.IsComplete)
            {
                events?.Publish(new PcBecameComplete(
                    slotIndex,
                    installedPc.PcId,
                    installedPc.PcName,
                    installedPc.WeightedScore,
                    installedPc.PcMinuteRevenue));
            }

            // Fires only when the per-minute revenue or the weighted score actually differs from
            // before the install.
            if (previousRevenue != installedPc.PcMinuteRevenue || previousScore != installedPc.WeightedScore)
            {
                events?.Publish(new PcRevenueChanged(
                    slotIndex,
                    installedPc.PcId,
                    previousRevenue,
                    installedPc.PcMinuteRevenue,
                    previousScore,
                    installedPc.WeightedScore));
            }

            return ReadyPcInstallResult.Success(
                quote,
                installedPc,
                previousScore,
                previousRevenue);
        }

        /// <summary>
        /// There is no prepaid variant of this install, so the wallet is always charged the quoted
        /// total.
        /// </summary>
        public BuildPcResult TryInstallBuildPc(
            int slotIndex,
            IReadOnlyList<PcComponentDefinition> selectedParts,
            bool hasActiveCustomerInSlot)
        {
            BuildPcQuote quote = GetBuildPcQuote(slotIndex, selectedParts, hasActiveCustomerInSlot);
            if (!quote.CanInstall)
            {
                PublishBuildPcInstallFailed(quote);
                return BuildPcResult.Failure(quote);
            }

            RuntimeActionResult spendResult = wallet.TrySpend(quote.FinalCost, "Build PC install");
            if (spendResult.Failed)
            {
                BuildPcQuote failedQuote = BuildPcQuote.Blocked(
                    slotIndex,
                    MapBuildPcSpendFailure(spendResult.FailureReason),
                    spendResult.Message,
                    quote.HasValidTarget,
                    quote.TargetState,
                    quote.SelectedParts,
                    quote.ApplicablePartQuotes,
                    quote.SkippedParts,
                    quote.IsFullBuild,
                    quote.TargetHasAnyParts,
                    quote.OldTargetValue,
                    quote.Price,
                    quote.FinalCost,
                    false,
                    quote.CurrentRevenueCalculation,
                    quote.PreviewRevenueCalculation);
                PublishBuildPcInstallFailed(failedQuote);
                return BuildPcResult.Failure(failedQuote);
            }

            PcSlotRuntime slot = slots[slotIndex];
            PcRuntime previousPc = slot.Pc;
            double previousScore = previousPc != null ? previousPc.WeightedScore : 0;
            BigDouble previousRevenue = previousPc != null ? previousPc.PcMinuteRevenue : BigDouble.Zero;
            bool wasComplete = previousPc != null && previousPc.IsComplete;
            string previousPcId = previousPc != null ? previousPc.PcId : string.Empty;
            string previousPcName = previousPc != null ? previousPc.PcName : string.Empty;

            // The applicable parts are merged in quote order on top of a copy of the old parts,
            // each one replacing any part of the same type.
            var mergedComponents = CopyComponents(previousPc != null ? previousPc.Components : null);
            for (int i = 0; i < quote.ApplicablePartQuotes.Count; i++)
            {
                mergedComponents = CreateInstalledComponents(mergedComponents, quote.ApplicablePartQuotes[i].NewComponent);
            }

            PcRuntime builtPc;
            // There are three outcomes. A full build becomes a new custom-build PC. A partial
            // build on an existing PC keeps that PC's identity through WithComponents. A partial
            // build on an empty slot becomes a new built PC.
            if (quote.IsFullBuild)
            {
                builtPc = PcRuntime.CreateFromComponents(
                    CreateBuildPcId(slotIndex),
                    CreateBuildPcName(slotIndex),
                    mergedComponents,
                    quote.PreviewRevenueCalculation);
            }
            else if (previousPc != null)
            {
                builtPc = previousPc.WithComponents(
                    mergedComponents,
                    GetBaseInstallCalculation(previousPc, mergedComponents, quote.PreviewRevenueCalculation));
            }
            else
            {
                builtPc = PcRuntime.CreateFromComponents(
                    CreateBuiltPcId(slotIndex),
                    CreateBuiltPcName(slotIndex),
                    mergedComponents,
                    quote.PreviewRevenueCalculation);
            }

            slot.SetPc(builtPc);
            // Each applicable part quote's old component may earn a refund. PaySwapMeetRefund
            // returns early for a null old component or when research grants no refund bonus.
            for (int i = 0; i < quote.ApplicablePartQuotes.Count; i++)
            {
                PaySwapMeetRefund(quote.ApplicablePartQuotes[i].OldComponent);
            }

            // Full builds publish a single build event. Partial builds publish one component event
            // per applied part, and only full builds also publish PcPurchased.
            if (quote.IsFullBuild && quote.IsReplacement)
            {
                events?.Publish(new BuildPcReplaced(
                    slotIndex,
                    builtPc.PcId,
                    builtPc.PcName,
                    previousPcId,
                    previousPcName,
                    quote.OldTargetValue,
                    quote.Price,
                    quote.FinalCost));
            }
            else if (quote.IsFullBuild)
            {
                events?.Publish(new BuildPcInstalled(
                    slotIndex,
                    builtPc.PcId,
                    builtPc.PcName,
                    quote.Price,
                    quote.FinalCost));
            }
            else
            {
                for (int i = 0; i < quote.ApplicablePartQuotes.Count; i++)
                {
                    PcComponentInstallQuote partQuote = quote.ApplicablePartQuotes[i];
                    if (partQuote.IsReplacement)
                    {
                        events?.Publish(new PcComponentReplaced(
                            slotIndex,
                            builtPc.PcId,
                            partQuote.OldComponent.Id,
                            partQuote.NewComponent.Id,
                            partQuote.NewComponent.ComponentType,
                            partQuote.FinalCost));
                    }
                    else
                    {
                        events?.Publish(new PcComponentInstalled(
                            slotIndex,
                            builtPc.PcId,
                            partQuote.NewComponent.Id,
                            partQuote.NewComponent.ComponentType,
                            partQuote.FinalCost));
                    }
                }
            }

            if (quote.IsFullBuild)
            {
                events?.Publish(new PcPurchased(
                    slotIndex,
                    builtPc.PcId,
                    builtPc.PcName,
                    quote.FinalCost));
            }

            if (!wasComplete && builtPc.IsComplete)
            {
                events?.Publish(new PcBecameComplete(
                    slotIndex,
                    builtPc.PcId,
                    builtPc.PcName,
                    builtPc.WeightedScore,
                    builtPc.PcMinuteRevenue));
            }

            if (previousRevenue != builtPc.PcMinuteRevenue || previousScore != builtPc.WeightedScore)
            {
                events?.Publish(new PcRevenueChanged(
                    slotIndex,
                    builtPc.PcId,
                    previousRevenue,
                    builtPc.PcMinuteRevenue,
                    previousScore,
                    builtPc.WeightedScore));
            }

            return BuildPcResult.Success(
                quote,
                builtPc,
                previousScore,
                previousRevenue);
        }

        public PcComponentInstallResult TryInstallComponent(
            int slotIndex,
            PcComponentDefinition component,
            bool hasActiveCustomerInSlot)
        {
            return TryInstallComponent(slotIndex, component, hasActiveCustomerInSlot, false);
        }

        /// <summary>
        /// Follows the same pattern as the ready-PC install: quote, spend unless prepaid, update
        /// the slot, then publish events.
        /// </summary>
        private PcComponentInstallResult TryInstallComponent(
            int slotIndex,
            PcComponentDefinition component,
            bool hasActiveCustomerInSlot,
            bool prepaid)
        {
            PcComponentInstallQuote quote = GetComponentInstallQuote(slotIndex, component, hasActiveCustomerInSlot, !prepaid);
            if (!quote.CanInstall)
            {
                PublishInstallFailed(quote);
                return PcComponentInstallResult.Failure(quote);
            }

            RuntimeActionResult spendResult = prepaid
                ? RuntimeActionResult.Success()
                : wallet.TrySpend(quote.FinalCost, "PC component install");
            if (spendResult.Failed)
            {
                PcComponentInstallQuote failedQuote = PcComponentInstallQuote.Blocked(
                    slotIndex,
                    MapSpendFailure(spendResult.FailureReason),
                    spendResult.Message,
                    quote.TargetState,
                    quote.OldComponent,
                    quote.NewComponent,
                    quote.Price,
                    quote.FinalCost,
                    quote.CurrentRevenueCalculation,
                    quote.PreviewRevenueCalculation,
                    quote.HasMarketDiscount,
                    quote.MarketDiscountPercent);
                PublishInstallFailed(failedQuote);
                return PcComponentInstallResult.Failure(failedQuote);
            }

            PcSlotRuntime slot = slots[slotIndex];
            PcRuntime previousPc = slot.Pc;
            double previousScore = previousPc != null ? previousPc.WeightedScore : 0;
            BigDouble previousRevenue = previousPc != null ? previousPc.PcMinuteRevenue : BigDouble.Zero;
            bool wasComplete = previousPc != null && previousPc.IsComplete;
            var installedComponents = CreateInstalledComponents(
                previousPc != null ? previousPc.Components : null,
                quote.NewComponent);
            // An existing PC keeps its id and name and gets a calculation without the overclock
            // bonus. An empty slot gets a new built PC with the quoted preview.
            PcRuntime updatedPc = previousPc != null
                ? previousPc.WithComponents(
                    installedComponents,
                    GetBaseInstallCalculation(previousPc, installedComponents, quote.PreviewRevenueCalculation))
                : PcRuntime.CreateFromComponents(
                    CreateBuiltPcId(slotIndex),
                    CreateBuiltPcName(slotIndex),
                    installedComponents,
                    quote.PreviewRevenueCalculation);
            slot.SetPc(updatedPc);

            if (quote.IsReplacement)
            {
                // The refund is paid only on paid installs. A prepaid replacement still publishes
                // PcComponentReplaced but adds no money.
                if (!prepaid)
                {
                    PaySwapMeetRefund(quote.OldComponent);
                }

                events?.Publish(new PcComponentReplaced(
                    slotIndex,
                    updatedPc.PcId,
                    quote.OldComponent.Id,
                    quote.NewComponent.Id,
                    quote.NewComponent.ComponentType,
                    quote.FinalCost));
            }
            else
            {
                events?.Publish(new PcComponentInstalled(
                    slotIndex,
                    updatedPc.PcId,
                    quote.NewComponent.Id,
                    quote.NewComponent.ComponentType,
                    quote.FinalCost));
            }

            // Stored so the same flag can go into both the event test and the returned result.
            bool publishBecameComplete = !wasComplete && updatedPc.IsComplete;
            if (publishBecameComplete)
            {
                events?.Publish(new PcBecameComplete(
                    slotIndex,
                    updatedPc.PcId,
                    updatedPc.PcName,
                    updatedPc.WeightedScore,
                    updatedPc.PcMinuteRevenue));
            }

            if (previousRevenue != updatedPc.PcMinuteRevenue || previousScore != updatedPc.WeightedScore)
            {
                events?.Publish(new PcRevenueChanged(
                    slotIndex,
                    updatedPc.PcId,
                    previousRevenue,
                    updatedPc.PcMinuteRevenue,
                    previousScore,
                    updatedPc.WeightedScore));
            }

            return PcComponentInstallResult.Success(
                quote,
                updatedPc,
                publishBecameComplete,
                previousScore,
                previousRevenue);
        }

        /// <summary>
        /// The refund is the old part's swap meet list price times RefundValueBonus. A list price
        /// of 200 with a bonus of 0.25 earns 50. A bonus of zero or less, a null part or a
        /// non-positive price pays nothing.
        /// </summary>
        private void PaySwapMeetRefund(PcComponentDefinition oldComponent)
        {
            float refundBonus = research != null && research.Modifiers != null
                ? research.Modifiers.RefundValueBonus
                : 0f;
            if (refundBonus <= 0f || oldComponent == null)
            {
                return;
            }

            BigDouble oldListPrice = GetSwapMeetListPrice(oldComponent);
            if (oldListPrice > BigDouble.Zero)
            {
                wallet.Earn(oldListPrice * refundBonus, "Swap meet refund");
            }
        }

        /// <summary>
        /// Progression price plus the balance adjustment only, with no market discount and no store
        /// reduction.
        /// </summary>
        public BigDouble GetSwapMeetListPrice(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            return GetAdjustedComponentPrice(GetProgressionAdjustedComponentPrice(component));
        }

        /// <summary>
        /// Returns the lowest-index slot that is network-available and empty, or null when there is
        /// none.
        /// </summary>
        private PcSlotRuntime FindFirstAvailableEmptySlot()
        {
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot.IsAvailableByNetworkCapacity && slot.IsEmpty)
                {
                    return slot;
                }
            }

            return null;
        }

        private void OnCurrentNetworkChanged(CurrentNetworkChanged currentNetworkChanged)
        {
            ApplyNetworkCapacity(ClampToHallSeats(currentNetworkChanged.NetworkCapacity));
        }

        /// <summary>
        /// Returns the smaller of network capacity and hall seats. Hall seats come from research,
        /// or 15 without it. Research seats of 20 with capacity 25 give 20; capacity 12 gives 12.
        /// </summary>
        private int ClampToHallSeats(int networkCapacity)
        {
            int hallSeats = research != null && research.Modifiers != null
                ? research.Modifiers.HallSeatCapacity
                : 15;
            return networkCapacity >= hallSeats ? hallSeats : networkCapacity;
        }

        /// <summary>
        /// Each slot whose index is below the capacity is marked available and each other slot
        /// unavailable; this method does not touch the PCs in the slots. A capacity of zero or
        /// below marks every slot unavailable.
        /// </summary>
        private void ApplyNetworkCapacity(int networkCapacity)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null)
                {
                    slot.SetNetworkAvailability(i < networkCapacity);
                }
            }
        }

        /// <summary>
        /// An insufficient-funds failure logs a diagnostic warning first. A null quote still
        /// publishes, with slot -1, an empty id, reason Unknown and a generic localized message.
        /// </summary>
        private void PublishInstallFailed(PcComponentInstallQuote quote)
        {
            if (quote != null && quote.FailureReason == PcComponentInstallFailureReason.InsufficientFunds)
            {
                LogInsufficientFunds("PC component install", quote.FinalCost);
            }

            events?.Publish(new PcComponentInstallFailed(
                quote != null ? quote.SlotIndex : -1,
                quote != null && quote.NewComponent != null ? quote.NewComponent.Id : string.Empty,
                quote != null ? quote.FailureReason : PcComponentInstallFailureReason.Unknown,
                quote != null ? quote.Message : Loc.Get("pcstore.message.component_install_failed")));
        }

        /// <summary>
        /// Same pattern as PublishInstallFailed, for ready-PC quotes; the offer id is empty when
        /// the quote has no offer.
        /// </summary>
        private void PublishReadyPcInstallFailed(ReadyPcInstallQuote quote)
        {
            if (quote != null && quote.FailureReason == ReadyPcInstallFailureReason.InsufficientFunds)
            {
                LogInsufficientFunds("Ready PC install", quote.FinalCost);
            }

            events?.Publish(new ReadyPcInstallFailed(
                quote != null ? quote.SlotIndex : -1,
                quote != null && quote.Offer != null ? quote.Offer.OfferId : string.Empty,
                quote != null ? quote.FailureReason : ReadyPcInstallFailureReason.Unknown,
                quote != null ? quote.Message : Loc.Get("pcstore.message.ready_pc_install_failed")));
        }

        /// <summary>
        /// Same pattern for build quotes; the build failure event carries no part or offer id.
        /// </summary>
        private void PublishBuildPcInstallFailed(BuildPcQuote quote)
        {
            if (quote != null && quote.FailureReason == BuildPcFailureReason.InsufficientFunds)
            {
                LogInsufficientFunds("Build PC install", quote.FinalCost);
            }

            events?.Publish(new BuildPcInstallFailed(
                quote != null ? quote.TargetSlotIndex : -1,
                quote != null ? quote.FailureReason : BuildPcFailureReason.Unknown,
                quote != null ? quote.Message : Loc.Get("pcstore.message.build_install_failed")));
        }

        /// <summary>
        /// The warning records the balance, the required amount and a fresh CanAfford result, using
        /// exact formatting so rounding does not hide a near miss.
        /// </summary>
        private void LogInsufficientFunds(string reason, BigDouble cost)
        {
            BigDouble currentMoney = wallet != null ? wallet.CurrentMoney : BigDouble.Zero;
            bool canAfford = wallet != null && wallet.CanAfford(cost);
            Debug.LogWarning(
                "Purchase blocked: " +
                "currentMoney=" + BigDoubleFormatter.FormatExact(currentMoney) + " " +
                "required=" + BigDoubleFormatter.FormatExact(cost) + " " +
                "canAfford=" + canAfford + " " +
                "reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Only insufficient funds and invalid amount are translated; every other wallet failure
        /// becomes Unknown. The two maps below follow the same rule for their own reason types.
        /// </summary>
        private static PcComponentInstallFailureReason MapSpendFailure(RuntimeFailureReason failureReason)
        {
            switch (failureReason)
            {
                case RuntimeFailureReason.InsufficientFunds:
                    return PcComponentInstallFailureReason.InsufficientFunds;
                case RuntimeFailureReason.InvalidMoneyAmount:
                    return PcComponentInstallFailureReason.InvalidMoneyAmount;
                default:
                    return PcComponentInstallFailureReason.Unknown;
            }
        }

        private static ReadyPcInstallFailureReason MapReadyPcSpendFailure(RuntimeFailureReason failureReason)
        {
            switch (failureReason)
            {
                case RuntimeFailureReason.InsufficientFunds:
                    return ReadyPcInstallFailureReason.InsufficientFunds;
                case RuntimeFailureReason.InvalidMoneyAmount:
                    return ReadyPcInstallFailureReason.InvalidMoneyAmount;
                default:
                    return ReadyPcInstallFailureReason.Unknown;
            }
        }

        private static BuildPcFailureReason MapBuildPcSpendFailure(RuntimeFailureReason failureReason)
        {
            switch (failureReason)
            {
                case RuntimeFailureReason.InsufficientFunds:
                    return BuildPcFailureReason.InsufficientFunds;
                case RuntimeFailureReason.InvalidMoneyAmount:
                    return BuildPcFailureReason.InvalidMoneyAmount;
                default:
                    return BuildPcFailureReason.Unknown;
            }
        }

        /// <summary>
        /// These are the part failures that let a build continue by skipping the part. Slot-level
        /// failures are missing from the list, so they abort the build.
        /// </summary>
        private static bool IsSkippableBuildPartFailure(PcComponentInstallFailureReason failureReason)
        {
            return failureReason == PcComponentInstallFailureReason.ComponentAlreadyInstalled ||
                failureReason == PcComponentInstallFailureReason.ComponentNotAnUpgrade ||
                failureReason == PcComponentInstallFailureReason.ComponentLockedByResearch ||
                failureReason == PcComponentInstallFailureReason.InvalidComponentCategory ||
                failureReason == PcComponentInstallFailureReason.MissingComponent;
        }

        /// <summary>
        /// An empty slot or missing PC gives Empty; otherwise the PC's completeness chooses between
        /// Complete and Incomplete.
        /// </summary>
        private static PcComponentInstallTargetState GetTargetState(PcSlotRuntime slot)
        {
            if (slot == null || slot.Pc == null)
            {
                return PcComponentInstallTargetState.Empty;
            }

            return slot.Pc.IsComplete
                ? PcComponentInstallTargetState.Complete
                : PcComponentInstallTargetState.Incomplete;
        }

        /// <summary>
        /// Returns the first non-null part of the given type, or null for a null list or when no
        /// part has that type.
        /// </summary>
        private static PcComponentDefinition FindComponent(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentType componentType)
        {
            if (components == null)
            {
                return null;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    return component;
                }
            }

            return null;
        }

        private static bool IsSameComponent(PcComponentDefinition first, PcComponentDefinition second)
        {
            return first != null &&
                second != null &&
                first.ComponentType == second.ComponentType &&
                string.Equals(first.Id, second.Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// False unless both lists are complete. Otherwise each required type must resolve to the
        /// same id and type in both, so the order of the parts does not matter.
        /// </summary>
        private static bool HaveSameRequiredComponentIds(
            IReadOnlyList<PcComponentDefinition> firstComponents,
            IReadOnlyList<PcComponentDefinition> secondComponents)
        {
            if (!PcRevenueCalculator.IsComplete(firstComponents) ||
                !PcRevenueCalculator.IsComplete(secondComponents))
            {
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                PcComponentType componentType = requiredTypes[i];
                PcComponentDefinition firstComponent = FindComponent(firstComponents, componentType);
                PcComponentDefinition secondComponent = FindComponent(secondComponents, componentType);
                if (!IsSameComponent(firstComponent, secondComponent))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a new list: it keeps existing non-null gameplay parts of other types and appends
        /// the new part at the end. [CPU a, GPU b] plus CPU c gives [GPU b, CPU c].
        /// component.ComponentType is read for each existing part, so the new part must not be
        /// null.
        /// </summary>
        private static List<PcComponentDefinition> CreateInstalledComponents(
            IReadOnlyList<PcComponentDefinition> currentComponents,
            PcComponentDefinition component)
        {
            var components = new List<PcComponentDefinition>();
            if (currentComponents != null)
            {
                for (int i = 0; i < currentComponents.Count; i++)
                {
                    PcComponentDefinition currentComponent = currentComponents[i];
                    if (currentComponent != null &&
                        PcComponentRules.IsGameplayComponentType(currentComponent.ComponentType) &&
                        currentComponent.ComponentType != component.ComponentType)
                    {
                        components.Add(currentComponent);
                    }
                }
            }

            components.Add(component);
            return components;
        }

        /// <summary>
        /// The offer must have exactly RequiredComponentCount parts, none null, all of required
        /// types, and exactly one per required type. The output follows the order of
        /// RequiredComponentTypes. The first violation sets the reason and the localized message.
        /// </summary>
        private static bool TryCreateCompleteReadyPcComponents(
            ReadyPcOffer offer,
            out List<PcComponentDefinition> components,
            out ReadyPcInstallFailureReason failureReason,
            out string message)
        {
            components = new List<PcComponentDefinition>();
            failureReason = ReadyPcInstallFailureReason.None;
            message = string.Empty;

            // Checking the count first means a later duplicate shows up as a second match for one
            // type together with a missing match for another.
            if (offer == null || offer.Components == null || offer.Components.Count != PcComponentRules.RequiredComponentCount)
            {
                failureReason = ReadyPcInstallFailureReason.IncompleteOffer;
                message = Loc.Format("pcstore.message.ready_pc_exact_component_count", PcComponentRules.RequiredComponentCount);
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int requiredIndex = 0; requiredIndex < requiredTypes.Count; requiredIndex++)
            {
                PcComponentType requiredType = requiredTypes[requiredIndex];
                PcComponentDefinition selectedComponent = null;
                int matchingCount = 0;
                for (int componentIndex = 0; componentIndex < offer.Components.Count; componentIndex++)
                {
                    PcComponentDefinition component = offer.Components[componentIndex];
                    if (component == null)
                    {
                        failureReason = ReadyPcInstallFailureReason.IncompleteOffer;
                        message = Loc.Get("pcstore.message.ready_pc_missing_component");
                        return false;
                    }

                    if (!PcComponentRules.IsRequiredComponentType(component.ComponentType))
                    {
                        failureReason = ReadyPcInstallFailureReason.InvalidOfferComponents;
                        message = Loc.Get("pcstore.message.ready_pc_uninstallable_component_type");
                        return false;
                    }

                    if (component.ComponentType == requiredType)
                    {
                        selectedComponent = component;
                        matchingCount++;
                    }
                }

                if (matchingCount != 1)
                {
                    failureReason = ReadyPcInstallFailureReason.InvalidOfferComponents;
                    message = Loc.Format(
                        "pcstore.message.ready_pc_exact_one_category",
                        PcComponentCategoryGrouping.GetCategoryDisplayName(requiredType));
                    return false;
                }

                components.Add(selectedComponent);
            }

            return true;
        }

        /// <summary>
        /// Applies the same rules as the ready-PC check but reports duplicates and missing
        /// categories separately. Matches above one fail as duplicates, and zero matches fail as a
        /// missing required part.
        /// </summary>
        private static bool TryCreateCompleteBuildComponents(
            IReadOnlyList<PcComponentDefinition> selectedParts,
            out List<PcComponentDefinition> components,
            out BuildPcFailureReason failureReason,
            out string message)
        {
            components = new List<PcComponentDefinition>();
            failureReason = BuildPcFailureReason.None;
            message = string.Empty;

            if (selectedParts == null)
            {
                failureReason = BuildPcFailureReason.MissingParts;
                message = Loc.Get("pcstore.message.build_requires_selected_parts");
                return false;
            }

            if (selectedParts.Count != PcComponentRules.RequiredComponentCount)
            {
                failureReason = BuildPcFailureReason.IncompleteParts;
                message = Loc.Format("pcstore.message.build_exact_selected_part_count", PcComponentRules.RequiredComponentCount);
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int requiredIndex = 0; requiredIndex < requiredTypes.Count; requiredIndex++)
            {
                PcComponentType requiredType = requiredTypes[requiredIndex];
                PcComponentDefinition selectedComponent = null;
                int matchingCount = 0;

                for (int partIndex = 0; partIndex < selectedParts.Count; partIndex++)
                {
                    PcComponentDefinition part = selectedParts[partIndex];
                    if (part == null)
                    {
                        failureReason = BuildPcFailureReason.IncompleteParts;
                        message = Loc.Get("pcstore.message.build_missing_component");
                        return false;
                    }

                    if (!PcComponentRules.IsRequiredComponentType(part.ComponentType))
                    {
                        failureReason = BuildPcFailureReason.InvalidPartCategory;
                        message = Loc.Get("pcstore.message.build_uninstallable_component_type");
                        return false;
                    }

                    if (part.ComponentType == requiredType)
                    {
                        selectedComponent = part;
                        matchingCount++;
                    }
                }

                if (matchingCount > 1)
                {
                    failureReason = BuildPcFailureReason.DuplicatePartCategory;
                    message = Loc.Format(
                        "pcstore.message.build_only_one_category",
                        PcComponentCategoryGrouping.GetCategoryDisplayName(requiredType));
                    return false;
                }

                if (matchingCount == 0)
                {
                    failureReason = BuildPcFailureReason.MissingRequiredPart;
                    message = Loc.Format(
                        "pcstore.message.build_missing_category",
                        PcComponentCategoryGrouping.GetCategoryDisplayName(requiredType));
                    return false;
                }

                components.Add(selectedComponent);
            }

            return true;
        }

        /// <summary>
        /// Always returns a new list, empty for null input, holding only non-null parts of gameplay
        /// types in their original order.
        /// </summary>
        private static List<PcComponentDefinition> CopyComponents(
            IReadOnlyList<PcComponentDefinition> sourceComponents)
        {
            var components = new List<PcComponentDefinition>();
            if (sourceComponents == null)
            {
                return components;
            }

            for (int i = 0; i < sourceComponents.Count; i++)
            {
                if (sourceComponents[i] != null)
                {
                    if (PcComponentRules.IsGameplayComponentType(sourceComponents[i].ComponentType))
                    {
                        components.Add(sourceComponents[i]);
                    }
                }
            }

            return components;
        }

        /// <summary>
        /// True when at least one non-null gameplay part is present; null or all-filtered lists
        /// give false.
        /// </summary>
        private static bool HasAnyComponents(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != null && PcComponentRules.IsGameplayComponentType(components[i].ComponentType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops at the first locked part and returns that part's reason. A null list, or a list
        /// with only null entries, counts as unlocked.
        /// </summary>
        private bool AreComponentsUnlocked(
            IReadOnlyList<PcComponentDefinition> components,
            out string lockedReason)
        {
            lockedReason = string.Empty;
            if (components == null)
            {
                return true;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (!IsComponentUnlocked(components[i], out lockedReason))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null part or a missing research service counts as unlocked. A blank locked reason from
        /// research is replaced by the generic localized message.
        /// </summary>
        private bool IsComponentUnlocked(PcComponentDefinition component, out string lockedReason)
        {
            lockedReason = string.Empty;
            if (component == null ||
                research == null ||
                research.IsComponentUnlocked(component))
            {
                return true;
            }

            lockedReason = research.GetLockedReason(component);
            if (string.IsNullOrWhiteSpace(lockedReason))
            {
                lockedReason = Loc.Get("pcstore.message.component_locked_research");
            }

            return false;
        }

        /// <summary>
        /// Sums progression prices only, with no balance adjustment. Full-build and starter pricing
        /// use it before the build-cost chain.
        /// </summary>
        private BigDouble CalculateTotalPartValue(IReadOnlyList<PcComponentDefinition> components)
        {
            BigDouble total = BigDouble.Zero;
            if (components == null)
            {
                return total;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && PcComponentRules.IsGameplayComponentType(component.ComponentType))
                {
                    total += GetProgressionAdjustedComponentPrice(component);
                }
            }

            return total;
        }

        /// <summary>
        /// Sums progression prices after the balance price adjustment. It is used to report the
        /// value of a slot's current parts in quotes.
        /// </summary>
        private BigDouble CalculateTotalAdjustedComponentValue(IReadOnlyList<PcComponentDefinition> components)
        {
            BigDouble total = BigDouble.Zero;
            if (components == null)
            {
                return total;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && PcComponentRules.IsGameplayComponentType(component.ComponentType))
                {
                    total += GetAdjustedComponentPrice(GetProgressionAdjustedComponentPrice(component));
                }
            }

            return total;
        }

        private BigDouble CalculateStarterPcBuildPrice(IReadOnlyList<PcComponentDefinition> components)
        {
            return ApplyPcStorePriceReduction(ApplyBuildCostReduction(GetAdjustedBuildCost(CalculateTotalPartValue(components))));
        }

        private BigDouble GetAdjustedComponentPrice(BigDouble basePrice)
        {
            return balanceConfig != null ? balanceConfig.GetAdjustedComponentPrice(basePrice) : basePrice;
        }

        /// <summary>
        /// The discount is a fraction. A progression-adjusted price of 200 with a DiscountPercent
        /// of 0.25 becomes 150, and a discount of 1 or more makes the part free.
        /// </summary>
        private BigDouble GetMarketAdjustedComponentPrice(
            PcComponentDefinition component,
            ComponentMarketOffer marketOffer)
        {
            BigDouble progressionAdjustedPrice = GetAdjustedComponentPrice(GetProgressionAdjustedComponentPrice(component));
            if (!marketOffer.HasDiscount)
            {
                return progressionAdjustedPrice;
            }

            float discountedMultiplier = 1f - marketOffer.DiscountPercent;
            if (discountedMultiplier <= 0f)
            {
                return BigDouble.Zero;
            }

            return BigDouble.Max(
                BigDouble.Zero,
                progressionAdjustedPrice * discountedMultiplier);
        }

        /// <summary>
        /// The fallbacks without a config are a gain of 1.15, an early maximum multiplier of 1 and
        /// an end quality of 0. The tutorial part id is passed only when the config says early
        /// pricing does not affect that part.
        /// </summary>
        private BigDouble GetProgressionAdjustedComponentPrice(PcComponentDefinition component)
        {
            float priceGainMultiplier = balanceConfig != null ? balanceConfig.PcPriceGainMultiplier : 1.15f;
            return PcComponentPriceCalculator.Calculate(
                component,
                starterPcComponents,
                priceGainMultiplier,
                balanceConfig != null ? balanceConfig.EarlyComponentPriceMaxMultiplier : 1f,
                balanceConfig != null ? balanceConfig.EarlyComponentPriceEndQuality : 0,
                balanceConfig != null && !balanceConfig.EarlyComponentPriceAffectsTutorialPart
                    ? balanceConfig.FirstTutorialPartId
                    : null);
        }

        /// <summary>
        /// The fallbacks without a config are a starter revenue of 1 and a gain multiplier of
        /// 1.125.
        /// </summary>
        private PcRevenueCalculation CalculateRevenue(IReadOnlyList<PcComponentDefinition> components)
        {
            return revenueCalculator.Calculate(
                components,
                balanceConfig != null ? balanceConfig.StarterRevenue : BigDouble.One,
                balanceConfig != null ? balanceConfig.PcRevenueGainMultiplier : 1.125f);
        }

        /// <summary>
        /// Calculates the new parts fresh, then multiplies by the ratio the current PC had over its
        /// own fresh calculation. Built PCs have that ratio raised to the quality floor and ready
        /// PCs keep it as it is. An empty or incomplete PC contributes the identity scale.
        /// </summary>
        private PcRevenueCalculation CalculateRevenuePreservingExistingScale(
            PcRuntime currentPc,
            IReadOnlyList<PcComponentDefinition> previewComponents)
        {
            PcRevenueCalculation newBaseCalculation = CalculateRevenue(previewComponents);
            PcRevenueScale currentScale = CapturePcRevenueScale(currentPc);
            return ApplyRevenueScale(newBaseCalculation, IsReadyPc(currentPc) ? currentScale : ApplyBuildQualityFloor(currentScale));
        }

        /// <summary>
        /// Scaling uses the catalog starter build when it is complete and the default starter parts
        /// otherwise, so revenue stays defined before a catalog is set.
        /// </summary>
        private void RefreshRevenueCalculator()
        {
            IReadOnlyList<PcComponentDefinition> scalingComponents = HasStarterPcBuildConfigured
                ? starterPcComponents
                : RuntimeDefaultPcData.CreateStarterComponents();
            revenueCalculator = new PcRevenueCalculator(scalingComponents, balanceConfig);
        }

        /// <summary>
        /// On failure it returns a new empty list, which keeps starter purchases disabled until a
        /// usable catalog arrives.
        /// </summary>
        private IReadOnlyList<PcComponentDefinition> CreateStarterPcComponents(PcComponentCatalog componentCatalog)
        {
            if (TryCreateStarterPcComponentsFromCatalog(componentCatalog, out List<PcComponentDefinition> components))
            {
                return components;
            }

            if (!warnedStarterCatalogUnavailable)
            {
                warnedStarterCatalogUnavailable = true;
                Debug.LogWarning(
                    "Starter PC requires a PcComponentCatalog with one starter-unlocked component for every required PC category.",
                    componentCatalog);
            }

            return new List<PcComponentDefinition>();
        }

        /// <summary>
        /// All or nothing: one missing category clears the list and returns false, so a partial
        /// starter build is never kept.
        /// </summary>
        private static bool TryCreateStarterPcComponentsFromCatalog(
            PcComponentCatalog componentCatalog,
            out List<PcComponentDefinition> components)
        {
            components = new List<PcComponentDefinition>();
            if (componentCatalog == null)
            {
                return false;
            }

            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                PcComponentDefinitionAsset asset = FindStarterComponentAsset(componentCatalog, requiredTypes[i]);
                if (asset == null)
                {
                    components.Clear();
                    return false;
                }

                components.Add(asset.ToRuntimeDefinition());
            }

            return components.Count == PcComponentRules.RequiredComponentCount;
        }

        /// <summary>
        /// Among starter-unlocked candidates of the category it picks the lowest tier, then the
        /// lowest quality, then the lowest price, then the ordinally smallest id. Two tier-0 parts
        /// of quality 5 and 3 select the quality-3 part.
        /// </summary>
        private static PcComponentDefinitionAsset FindStarterComponentAsset(
            PcComponentCatalog componentCatalog,
            PcComponentType componentType)
        {
            IReadOnlyList<PcComponentDefinitionAsset> candidates = componentCatalog.GetByCategory(componentType);
            PcComponentDefinitionAsset selected = null;

            for (int i = 0; i < candidates.Count; i++)
            {
                PcComponentDefinitionAsset candidate = candidates[i];
                if (!IsStarterUnlockedCatalogComponent(candidate))
                {
                    continue;
                }

                if (selected == null || IsBetterStarterComponent(candidate, selected))
                {
                    selected = candidate;
                }
            }

            return selected;
        }

        /// <summary>
        /// A part qualifies when it is AlwaysUnlocked, or when it has tier 0 or lower with no
        /// required research id and no store tag.
        /// </summary>
        private static bool IsStarterUnlockedCatalogComponent(PcComponentDefinitionAsset component)
        {
            return component != null &&
                PcComponentRules.IsGameplayComponentType(component.ComponentType) &&
                (component.AlwaysUnlocked ||
                    (component.Tier <= 0 &&
                        string.IsNullOrWhiteSpace(component.RequiredResearchId) &&
                        string.IsNullOrWhiteSpace(component.StoreTag)));
        }

        private static bool IsBetterStarterComponent(
            PcComponentDefinitionAsset candidate,
            PcComponentDefinitionAsset selected)
        {
            if (candidate.Tier != selected.Tier)
            {
                return candidate.Tier < selected.Tier;
            }

            if (candidate.Quality != selected.Quality)
            {
                return candidate.Quality < selected.Quality;
            }

            if (candidate.Price != selected.Price)
            {
                return candidate.Price < selected.Price;
            }

            return string.CompareOrdinal(candidate.Id, selected.Id) < 0;
        }

        /// <summary>
        /// Only slots whose PC id equals StarterPcId and whose parts need migration are rewritten.
        /// The revenue set here is a fresh calculation, which the caller then rescales with the
        /// captured scale.
        /// </summary>
        private void MigrateLegacyStarterPcComponents()
        {
            if (!HasStarterPcBuildConfigured)
            {
                return;
            }

            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot == null || slot.Pc == null ||
                    !string.Equals(slot.Pc.PcId, StarterPcId, StringComparison.Ordinal) ||
                    !NeedsStarterCatalogMigration(slot.Pc.Components))
                {
                    continue;
                }

                List<PcComponentDefinition> migratedComponents = CreateCatalogStarterComponentsPreservingUpgrades(slot.Pc.Components);
                slot.SetPc(slot.Pc.WithComponents(migratedComponents, CalculateRevenue(migratedComponents)));
            }
        }

        /// <summary>
        /// Migration is needed when the parts are incomplete or when any part looks like a legacy
        /// starter part.
        /// </summary>
        private bool NeedsStarterCatalogMigration(IReadOnlyList<PcComponentDefinition> components)
        {
            if (!PcRevenueCalculator.IsComplete(components))
            {
                return true;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (IsLegacyStarterComponent(components[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Non-legacy parts the player installed are kept, and each legacy or missing category
        /// takes the catalog starter part of that type. A category the catalog lacks is left out.
        /// </summary>
        private List<PcComponentDefinition> CreateCatalogStarterComponentsPreservingUpgrades(
            IReadOnlyList<PcComponentDefinition> currentComponents)
        {
            var components = new List<PcComponentDefinition>();
            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                PcComponentType componentType = requiredTypes[i];
                PcComponentDefinition currentComponent = FindComponent(currentComponents, componentType);
                if (currentComponent != null && !IsLegacyStarterComponent(currentComponent))
                {
                    components.Add(currentComponent);
                    continue;
                }

                PcComponentDefinition catalogComponent = FindComponent(starterPcComponents, componentType);
                if (catalogComponent != null)
                {
                    components.Add(catalogComponent);
                }
            }

            return components;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive: an id starting with "starter_" or a display name
        /// starting with "Starter " marks a legacy part. A null part is never legacy.
        /// </summary>
        private static bool IsLegacyStarterComponent(PcComponentDefinition component)
        {
            if (component == null)
            {
                return false;
            }

            return StartsWithOrdinal(component.Id, StarterPcRuntimeId.Substring(0, 8)) ||
                StartsWithOrdinal(component.DisplayName, "Starter ");
        }

        private static bool StartsWithOrdinal(string value, string prefix)
        {
            return !string.IsNullOrEmpty(value) &&
                value.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies only to complete calculations when research modifiers exist. A multiplier of
        /// zero or less zeroes both values, and one within 0.0001 of 1 changes nothing. Otherwise
        /// 1.2 turns a score of 50 into 60 and a revenue of 10 into 12.
        /// </summary>
        private PcRevenueCalculation ApplyBuildQualityMultiplier(PcRevenueCalculation calculation)
        {
            if (!calculation.IsComplete || research == null || research.Modifiers == null)
            {
                return calculation;
            }

            float multiplier = research.Modifiers.BuildQualityMultiplier;
            if (multiplier <= 0f || Math.Abs(multiplier - 1f) <= 0.0001f)
            {
                if (multiplier <= 0f)
                {
                    return new PcRevenueCalculation(true, 0, BigDouble.Zero);
                }

                return calculation;
            }

            double adjustedScore = calculation.WeightedScore * multiplier;
            if (adjustedScore < 0 || double.IsNaN(adjustedScore) || double.IsInfinity(adjustedScore))
            {
                adjustedScore = 0;
            }

            BigDouble adjustedRevenue = calculation.PcMinuteRevenue > BigDouble.Zero
                ? calculation.PcMinuteRevenue * multiplier
                : BigDouble.Zero;

            return new PcRevenueCalculation(
                true,
                adjustedScore,
                BigDouble.Max(BigDouble.Zero, adjustedRevenue));
        }

        /// <summary>
        /// Does nothing when the floor is at or below 1.0001. Each complete built PC has its scale
        /// against a fresh calculation raised to the floor. PCs whose scale does not change, or
        /// whose stored base values would drop, are left alone. A single event reports how many PCs
        /// changed.
        /// </summary>
        public int ApplyBuildQualityFloorToExistingPcs()
        {
            if (GetBuildQualityFloor() <= 1.0001d)
            {
                return 0;
            }

            int updatedSlots = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                PcRuntime pc = slot != null ? slot.Pc : null;
                if (pc == null || !pc.IsComplete || IsReadyPc(pc))
                {
                    continue;
                }

                PcRevenueCalculation baseCalculation = CalculateRevenue(pc.Components);
                PcRevenueScale currentScale = CapturePcRevenueScale(pc, baseCalculation);
                PcRevenueScale flooredScale = ApplyBuildQualityFloor(currentScale);
                if (!baseCalculation.IsComplete ||
                    baseCalculation.WeightedScore <= 0d ||
                    flooredScale.ScoreMultiplier == currentScale.ScoreMultiplier)
                {
                    continue;
                }

                PcRevenueCalculation adjustedCalculation = ApplyRevenueScale(baseCalculation, flooredScale);
                // This guard makes sure the floor only ever raises a PC's stored base score and
                // revenue.
                if (adjustedCalculation.WeightedScore < pc.BaseWeightedScore ||
                    adjustedCalculation.PcMinuteRevenue < pc.BasePcMinuteRevenue)
                {
                    continue;
                }

                slot.SetPc(pc.WithComponents(pc.Components, adjustedCalculation));
                updatedSlots++;
            }

            if (updatedSlots > 0)
            {
                events?.Publish(new PcQualityFloorApplied(updatedSlots));
            }

            return updatedSlots;
        }

        private double GetBuildQualityFloor()
        {
            return research != null && research.Modifiers != null
                ? research.Modifiers.BuildQualityMultiplier
                : 1d;
        }

        /// <summary>
        /// Returns the scale unchanged when the floor is off, when the score multiplier is zero or
        /// less, or when it already reaches the floor. Otherwise a scale of (1.1, 1.1) with a floor
        /// of 1.5 uses a factor of about 1.3636 and becomes (1.5, 1.5).
        /// </summary>
        private PcRevenueScale ApplyBuildQualityFloor(PcRevenueScale scale)
        {
            double floor = GetBuildQualityFloor();
            if (floor <= 1.0001d ||
                scale.ScoreMultiplier <= 0d ||
                scale.ScoreMultiplier >= floor - 0.0000001d)
            {
                return scale;
            }

            BigDouble floorFactor = new BigDouble(floor / scale.ScoreMultiplier);
            return new PcRevenueScale(scale.RevenueMultiplier * floorFactor, floor);
        }

        private static bool IsReadyPc(PcRuntime pc)
        {
            return pc != null && StartsWithOrdinal(pc.PcId, ReadyPcIdPrefix);
        }

        /// <summary>
        /// Each slot's scale is matched by index, so the slot list must not change between capture
        /// and this call. A null or short scale list falls back to the identity scale.
        /// </summary>
        private void RecalculateExistingPcRevenue(
            IReadOnlyList<PcRevenueScale> revenueScales = null)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.Pc != null)
                {
                    PcRevenueCalculation baseCalculation = CalculateRevenue(slot.Pc.Components);
                    slot.SetPc(slot.Pc.WithComponents(
                        slot.Pc.Components,
                        ApplyRevenueScale(baseCalculation, GetRevenueScale(revenueScales, i))));
                }
            }
        }

        /// <summary>
        /// Captures one entry per slot, including an identity entry for each empty slot, so the
        /// indexes line up with the slots.
        /// </summary>
        private List<PcRevenueScale> CaptureExistingPcRevenueScales()
        {
            var scales = new List<PcRevenueScale>(slots.Count);
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                scales.Add(CapturePcRevenueScale(slot != null ? slot.Pc : null));
            }

            return scales;
        }

        /// <summary>
        /// Incomplete PCs and empty slots get the identity scale; otherwise the stored values are
        /// compared with a fresh calculation.
        /// </summary>
        private PcRevenueScale CapturePcRevenueScale(PcRuntime pc)
        {
            if (pc == null || !pc.IsComplete)
            {
                return PcRevenueScale.Identity;
            }

            return CapturePcRevenueScale(pc, CalculateRevenue(pc.Components));
        }

        /// <summary>
        /// Each multiplier is the stored base value divided by the fresh value. A stored revenue of
        /// 12 against a fresh 10 gives 1.2. A fresh value of zero keeps 1, and a stored zero
        /// against a positive fresh value gives 0.
        /// </summary>
        private static PcRevenueScale CapturePcRevenueScale(PcRuntime pc, PcRevenueCalculation baseCalculation)
        {
            if (pc == null || !pc.IsComplete || !baseCalculation.IsComplete)
            {
                return PcRevenueScale.Identity;
            }

            BigDouble revenueMultiplier = BigDouble.One;
            if (baseCalculation.PcMinuteRevenue > BigDouble.Zero)
            {
                revenueMultiplier = pc.BasePcMinuteRevenue > BigDouble.Zero
                    ? BigDouble.Divide(pc.BasePcMinuteRevenue, baseCalculation.PcMinuteRevenue)
                    : BigDouble.Zero;
            }

            double scoreMultiplier = 1d;
            if (baseCalculation.WeightedScore > 0d)
            {
                scoreMultiplier = pc.BaseWeightedScore > 0d
                    ? pc.BaseWeightedScore / baseCalculation.WeightedScore
                    : 0d;
            }

            return new PcRevenueScale(revenueMultiplier, SanitizeScoreMultiplier(scoreMultiplier));
        }

        private static PcRevenueScale GetRevenueScale(IReadOnlyList<PcRevenueScale> revenueScales, int slotIndex)
        {
            return revenueScales == null || slotIndex < 0 || slotIndex >= revenueScales.Count
                ? PcRevenueScale.Identity
                : revenueScales[slotIndex];
        }

        /// <summary>
        /// Incomplete calculations and the identity scale pass through unchanged. A score that
        /// comes out negative, NaN or infinite becomes 0, and revenue is never allowed below zero.
        /// </summary>
        private static PcRevenueCalculation ApplyRevenueScale(
            PcRevenueCalculation calculation,
            PcRevenueScale scale)
        {
            if (!calculation.IsComplete || scale.IsIdentity)
            {
                return calculation;
            }

            double adjustedScore = calculation.WeightedScore * scale.ScoreMultiplier;
            if (adjustedScore < 0d || double.IsNaN(adjustedScore) || double.IsInfinity(adjustedScore))
            {
                adjustedScore = 0d;
            }

            BigDouble adjustedRevenue = calculation.PcMinuteRevenue > BigDouble.Zero
                ? calculation.PcMinuteRevenue * scale.RevenueMultiplier
                : BigDouble.Zero;

            return new PcRevenueCalculation(
                calculation.IsComplete,
                adjustedScore,
                BigDouble.Max(BigDouble.Zero, adjustedRevenue));
        }

        /// <summary>
        /// NaN, infinite or negative ratios are replaced with 1, so one bad value leaves a PC's
        /// score unscaled instead of corrupting it.
        /// </summary>
        private static double SanitizeScoreMultiplier(double multiplier)
        {
            return double.IsNaN(multiplier) || double.IsInfinity(multiplier) || multiplier < 0d
                ? 1d
                : multiplier;
        }

        /// <summary>
        /// A pair of multipliers that carries a PC's revenue and score relative to a fresh
        /// calculation of its parts.
        /// </summary>
        private readonly struct PcRevenueScale
        {
            public PcRevenueScale(BigDouble revenueMultiplier, double scoreMultiplier)
            {
                RevenueMultiplier = revenueMultiplier;
                ScoreMultiplier = scoreMultiplier;
            }

            public static PcRevenueScale Identity => new PcRevenueScale(BigDouble.One, 1d);

            public BigDouble RevenueMultiplier { get; }

            public double ScoreMultiplier { get; }

            /// <summary>
            /// The revenue multiplier must equal one exactly, while the score multiplier is allowed
            /// a tolerance of 1e-7.
            /// </summary>
            public bool IsIdentity =>
                RevenueMultiplier == BigDouble.One &&
                Math.Abs(ScoreMultiplier - 1d) <= 0.0000001d;
        }

        /// <summary>
        /// Uses the offer's OverallQuality as the weighted score and its stated per-minute revenue.
        /// Completeness is judged from the offer's own component list.
        /// </summary>
        private static PcRevenueCalculation CreateReadyPcOfferRevenueCalculation(ReadyPcOffer offer)
        {
            return new PcRevenueCalculation(
                offer != null && PcRevenueCalculator.IsComplete(offer.Components),
                offer != null ? offer.OverallQuality : 0,
                offer != null ? offer.PcMinuteRevenue : BigDouble.Zero);
        }

        /// <summary>
        /// Without a config, the basis-point fallback leaves the cost unchanged.
        /// </summary>
        private BigDouble GetAdjustedBuildCost(BigDouble baseCost)
        {
            return balanceConfig != null
                ? balanceConfig.GetAdjustedBuildCost(baseCost)
                : ApplyBuildCostMultiplier(baseCost);
        }

        /// <summary>
        /// Applies the research multiplier first, then the reduction. A price of 400 with a
        /// multiplier of 0.9 and a reduction of 0.1 becomes 360 and then 324. A multiplier of zero
        /// or less, or a reduction of 1 or more, makes the cost zero.
        /// </summary>
        private BigDouble ApplyBuildCostReduction(BigDouble price)
        {
            float reduction = research != null && research.Modifiers != null
                ? research.Modifiers.BuildCostReduction
                : 0f;
            float researchMultiplier = research != null && research.Modifiers != null
                ? research.Modifiers.BuildCostMultiplier
                : 1f;
            if (researchMultiplier <= 0f)
            {
                return BigDouble.Zero;
            }

            BigDouble researchAdjusted = price * researchMultiplier;
            if (reduction <= 0f)
            {
                return researchAdjusted;
            }

            if (reduction >= 1f)
            {
                return BigDouble.Zero;
            }

            return BigDouble.Max(
                BigDouble.Zero,
                researchAdjusted * (1f - reduction));
        }

        /// <summary>
        /// A reduction within 0.0001 of zero leaves the price as it is. A reduction of 0.2 turns
        /// 500 into 400, and a reduction of 1 or more gives zero.
        /// </summary>
        private BigDouble ApplyPcStorePriceReduction(BigDouble price)
        {
            float reduction = research != null && research.Modifiers != null
                ? research.Modifiers.PcStorePriceReduction
                : 0f;
            if (Mathf.Abs(reduction) <= 0.0001f)
            {
                return price;
            }

            float multiplier = 1f - reduction;
            return multiplier <= 0f
                ? BigDouble.Zero
                : BigDouble.Max(BigDouble.Zero, price * multiplier);
        }

        /// <summary>
        /// 10000 basis points means unchanged. A value of 8500 turns 200 into 200 × 8500 / 10000 =
        /// 170, and zero or less makes the cost zero.
        /// </summary>
        private BigDouble ApplyBuildCostMultiplier(BigDouble price)
        {
            int multiplierBasisPoints = balanceConfig != null
                ? balanceConfig.BuildCostMultiplierBasisPoints
                : 10000;
            if (multiplierBasisPoints == 10000)
            {
                return price;
            }

            if (multiplierBasisPoints <= 0)
            {
                return BigDouble.Zero;
            }

            return BigDouble.Divide(
                BigDouble.Multiply(price, new BigDouble(multiplierBasisPoints)),
                new BigDouble(10000d));
        }

        /// <summary>
        /// Reads the PC's stored values; a missing PC gives an incomplete calculation with zero
        /// score and revenue.
        /// </summary>
        private static PcRevenueCalculation CreateCurrentRevenueCalculation(PcRuntime pc)
        {
            return new PcRevenueCalculation(
                pc != null && pc.IsComplete,
                pc != null ? pc.WeightedScore : 0,
                pc != null ? pc.PcMinuteRevenue : BigDouble.Zero);
        }

        /// <summary>
        /// Used for PCs that partial installs create in empty slots, so slot 3 gets
        /// "built_pc_slot_3".
        /// </summary>
        private static string CreateBuiltPcId(int slotIndex)
        {
            return "built_pc_slot_" + slotIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The display name uses a one-based slot number, so slot index 0 is shown as 1.
        /// </summary>
        private static string CreateBuiltPcName(int slotIndex)
        {
            return Loc.Format("pcstore.pc_name.built", (slotIndex + 1).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Produces "ready_pc_slot_", the slot index, an underscore and the offer id. A blank offer
        /// id falls back to "ready_pc". IsReadyPc depends on the prefix.
        /// </summary>
        private static string CreateReadyPcId(int slotIndex, ReadyPcOffer offer)
        {
            string offerId = offer != null && !string.IsNullOrWhiteSpace(offer.OfferId)
                ? offer.OfferId
                : "ready_pc";
            return ReadyPcIdPrefix + slotIndex.ToString(CultureInfo.InvariantCulture) + "_" + offerId;
        }

        /// <summary>
        /// Used only for full builds, which sets them apart from partial-build PCs created in empty
        /// slots.
        /// </summary>
        private static string CreateBuildPcId(int slotIndex)
        {
            return "custom_build_slot_" + slotIndex.ToString(CultureInfo.InvariantCulture);
        }

        private static string CreateBuildPcName(int slotIndex)
        {
            return Loc.Format("pcstore.pc_name.custom_build", (slotIndex + 1).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces the contents of the slot list with the restored objects, keeping the same list
        /// instance that Slots exposes. Overclock multipliers are refreshed so restored PCs use the
        /// current balance. Network availability is not reapplied here.
        /// </summary>
        internal void RestoreSlots(IReadOnlyList<PcSlotRuntime> restoredSlots, bool hasPurchasedStarterPc)
        {
            slots.Clear();
            if (restoredSlots != null)
            {
                for (int i = 0; i < restoredSlots.Count; i++)
                {
                    slots.Add(restoredSlots[i]);
                }
            }

            HasPurchasedStarterPc = hasPurchasedStarterPc;
            RefreshOverclockRevenueMultipliers();
        }
        public bool IsOverclockUnlocked()
        {
            return research != null && research.IsGameFeatureUnlocked("Overclock");
        }

        /// <summary>
        /// Requires the overclock feature to be unlocked, a valid index, a non-null active slot and
        /// a complete PC that is not yet overclocked.
        /// </summary>
        public bool CanOfferOverclock(int slotIndex)
        {
            return IsOverclockUnlocked() &&
                TryGetSlot(slotIndex, out PcSlotRuntime slot) &&
                slot != null &&
                slot.IsActive &&
                slot.Pc.IsComplete &&
                !slot.Pc.IsOverclocked;
        }

        /// <summary>
        /// Non-positive income gives a zero fee, which TryOverclockPc then refuses.
        /// </summary>
        public BigDouble GetOverclockFee(BigDouble pcIncomePerSecond)
        {
            return pcIncomePerSecond > BigDouble.Zero
                ? pcIncomePerSecond * OverclockFeeSeconds
                : BigDouble.Zero;
        }

        /// <summary>
        /// Checks run in order: eligibility, a positive fee, then the wallet. The PC is changed in
        /// place, not replaced. Its multiplier is set before the overclocked flag, and a
        /// revenue-changed event carries the before and after values.
        /// </summary>
        public RuntimeActionResult TryOverclockPc(int slotIndex, BigDouble pcIncomePerSecond)
        {
            if (!CanOfferOverclock(slotIndex))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "This PC cannot be overclocked.");
            }

            BigDouble fee = GetOverclockFee(pcIncomePerSecond);
            if (fee <= BigDouble.Zero)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidMoneyAmount, "Overclock fee must be positive.");
            }

            RuntimeActionResult spend = wallet.TrySpend(fee, "PC overclock");
            if (spend.Failed)
            {
                return spend;
            }

            PcRuntime pc = slots[slotIndex].Pc;
            double previousScore = pc.WeightedScore;
            BigDouble previousRevenue = pc.PcMinuteRevenue;
            pc.SetOverclockRevenueMultiplier(GetOverclockRevenueMultiplier());
            pc.SetOverclocked(true);
            events?.Publish(new PcRevenueChanged(
                slotIndex,
                pc.PcId,
                previousRevenue,
                pc.PcMinuteRevenue,
                previousScore,
                pc.WeightedScore));

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Raises the revenue gain multiplier to the power of OverclockQualityBonus. A configured
        /// gain of 1 or less falls back to 1.125, and a gain of 1.2 gives 1.2^3 = 1.728.
        /// </summary>
        private BigDouble GetOverclockRevenueMultiplier()
        {
            float configuredMultiplier = balanceConfig != null
                ? balanceConfig.PcRevenueGainMultiplier
                : 1.125f;
            double curveMultiplier = configuredMultiplier > 1f
                ? configuredMultiplier
                : 1.125f;
            return new BigDouble(Math.Pow(curveMultiplier, OverclockQualityBonus));
        }

        /// <summary>
        /// Sets the current multiplier on every PC, overclocked or not, so PCs overclocked later
        /// use current figures.
        /// </summary>
        private void RefreshOverclockRevenueMultipliers()
        {
            BigDouble multiplier = GetOverclockRevenueMultiplier();
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].Pc != null)
                {
                    slots[i].Pc.SetOverclockRevenueMultiplier(multiplier);
                }
            }
        }

        /// <summary>
        /// For overclocked PCs with a complete preview it adds OverclockQualityBonus to the score
        /// and multiplies revenue by the overclock multiplier, so the quote matches what the PC
        /// will earn.
        /// </summary>
        private PcRevenueCalculation ApplyOverclockBonus(PcRuntime pc, PcRevenueCalculation calculation)
        {
            if (pc == null || !pc.IsOverclocked || !calculation.IsComplete)
            {
                return calculation;
            }

            return new PcRevenueCalculation(
                true,
                calculation.WeightedScore + OverclockQualityBonus,
                calculation.PcMinuteRevenue * GetOverclockRevenueMultiplier());
        }

        /// <summary>
        /// Quoted previews include the overclock bonus. For an overclocked PC the scale-preserving
        /// calculation is redone without ApplyOverclockBonus, so WithComponents stores values that
        /// exclude the overclock bonus.
        /// </summary>
        private PcRevenueCalculation GetBaseInstallCalculation(
            PcRuntime previousPc,
            IReadOnlyList<PcComponentDefinition> components,
            PcRevenueCalculation quotedCalculation)
        {
            if (previousPc == null || !previousPc.IsOverclocked)
            {
                return quotedCalculation;
            }

            return CalculateRevenuePreservingExistingScale(previousPc, components);
        }
    }
}
