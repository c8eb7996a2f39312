/*
 * Builds one game session by creating every game service around a single shared GameRuntimeState
 * and RuntimeEventDispatcher, then linking them to each other. The constructor runs in three
 * phases: it constructs the services, connects their mutual references through Set* calls, and
 * only then creates the services that take the whole context. Balance data and the starter
 * component catalog arrive later through SetBalanceConfig and SetStarterComponentCatalog, which
 * forward them to the services that use them. The public PC actions take a quote first, publish a
 * failure event when the quote refuses, and settle the slot's pending customer income before the
 * PC changes. The intro methods run the cafe-opening sequence in a fixed order.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Composition root for one game session. Callers reach each service through these read-only
    /// properties, and every service shares the same State and Events instances.
    /// </summary>
    public sealed class InternetCafeGameContext
    {
        /// <summary>
        /// Mutable session data. Most services receive this same instance, so a change made by one
        /// service is visible to the others.
        /// </summary>
        public GameRuntimeState State { get; }
        /// <summary>
        /// Shared event bus. Services publish to it, and the context also publishes install-failure
        /// events on it directly.
        /// </summary>
        public RuntimeEventDispatcher Events { get; }
        public InternetCafeRuntime Runtime { get; }
        /// <summary>
        /// Stays null until SetBalanceConfig is called. The constructor never assigns it.
        /// </summary>
        public BalanceConfig BalanceConfig { get; private set; }
        /// <summary>
        /// Stays null until SetStarterComponentCatalog is called. CompleteIntroTutorialForDebug
        /// refuses to run while it is null.
        /// </summary>
        public PcComponentCatalog ComponentCatalog { get; private set; }
        public WalletService Wallet { get; }
        public GameClockService Clock { get; }
        public PlaytimeService Playtime { get; }
        public NetworkService Network { get; }
        public PacketStormService PacketStorm { get; }
        public MarketService Market { get; }
        public PcService Pcs { get; }
        public ComponentTraitService ComponentTraits { get; }
        public ManualClickService ManualClick { get; }
        public ResearchService Research { get; }
        public DemoCompletionService DemoCompletion { get; }
        public IntroProgressionService Intro { get; }
        public CustomerService Customers { get; }
        public ReadyPcOfferStore ReadyPcs { get; }
        public BuildTemplateState BuildTemplate { get; }
        public PrizeIncomeBasis PrizeIncome { get; }
        public BombdusterService Bombduster { get; }
        public SyveTraService SyveTra { get; }
        public SolitaireService Solitaire { get; }
        public DefragService Defrag { get; }
        public AutoBuilderService AutoBuilder { get; }
        public LicenceService Licences { get; }
        public LicenceGamePrizeService LicenceGamePrizes { get; }
        public TournamentSignUpSheet TournamentSheet { get; }
        public CanteenService Canteen { get; }
        public FranchiseService Franchise { get; }
        public FranchiseWorldService FranchiseWorld { get; }
        public ReportsService Reports { get; }
        public AchievementService Achievements { get; }
        public CafeLogDirector CafeLog { get; }
        public CafeLogSelectionEngine CafeLogSelection { get; }
        public ResearchReceiptService ResearchReceipts { get; }
        public ResearchNoteService ResearchNotes { get; }
        public ResearchStaffBonusService ResearchStaffBonuses { get; }
        public WebHomepageService WebHomepage { get; }
        public IncomeBalanceDebugTracker IncomeBalanceDebug { get; }

        /// <summary>
        /// The network catalog is optional. When it is omitted, NetworkService receives null, and
        /// its fourth argument is false.
        /// </summary>
        public InternetCafeGameContext(
            GameRuntimeState state,
            RuntimeEventDispatcher events,
            NetworkConnectionCatalog networkCatalog = null)
        {
            // A null state or events argument throws before any service is built, so every service
            // below gets non-null shared objects.
            State = state ?? throw new ArgumentNullException(nameof(state));
            Events = events ?? throw new ArgumentNullException(nameof(events));
            Runtime = new InternetCafeRuntime(State, Events);
            Wallet = new WalletService(Events);
            Clock = new GameClockService(State, Runtime);
            Playtime = new PlaytimeService();
            // The fourth argument tells NetworkService whether a catalog was supplied: it is true
            // only when networkCatalog is non-null.
            Network = new NetworkService(State, Events, networkCatalog, networkCatalog != null);
            PacketStorm = new PacketStormService(State, Events);
            Market = new MarketService(Wallet, Events);
            Pcs = new PcService(State, Wallet, Events, Network);
            ComponentTraits = new ComponentTraitService(Events);
            ManualClick = new ManualClickService(State, Pcs, Wallet, Events);
            Research = new ResearchService(Wallet, Runtime, State, Events);
            DemoCompletion = new DemoCompletionService(State, Pcs, Research, Events);
            Intro = new IntroProgressionService(State, Wallet, Pcs, Research, Events);
            Customers = new CustomerService(State, Wallet, Pcs, Events);
            ReadyPcs = new ReadyPcOfferStore();
            BuildTemplate = new BuildTemplateState(Events);
            // Both income sources are lambdas, so they are read when PrizeIncome asks rather than
            // now. FranchiseWorld is assigned further down this constructor, and the null check
            // covers any call made before that. Until the franchise world has started, the first
            // source yields zero. The second source is five times the best click income, so a best
            // click income of 3 gives 15.
            PrizeIncome = new PrizeIncomeBasis(
                Events,
                () => FranchiseWorld != null && FranchiseWorld.HasStarted ? FranchiseWorld.IncomePerSecond : BigDouble.Zero,
                () => MiniGameRewardBasis.GetBestClickIncome(Pcs, ManualClick) * new BigDouble(5d));
            // The three mini-game services all pay through the same Wallet and use the same
            // PrizeIncome basis.
            Bombduster = new BombdusterService(Playtime, Wallet, PrizeIncome, Events);
            SyveTra = new SyveTraService(Wallet, PrizeIncome, Events);
            Solitaire = new SolitaireService(Wallet, PrizeIncome, Events);
            Defrag = new DefragService(Pcs, Events);
            AutoBuilder = new AutoBuilderService(Pcs, Wallet, Events, Clock);
            Licences = new LicenceService(Pcs, Wallet, Events);
            LicenceGamePrizes = new LicenceGamePrizeService(Wallet, PrizeIncome, Events);
            Canteen = new CanteenService(Wallet, Events, State);
            Franchise = new FranchiseService(Wallet, Events);
            FranchiseWorld = new FranchiseWorldService(Wallet, Events);
            IncomeBalanceDebug = new IncomeBalanceDebugTracker(Events);
            // Cross-links are set only after every service above exists. Several services need
            // each other: Research and Network, Customers and Licences, Customers and Canteen.
            // Those cycles cannot be passed through constructors, so they are connected here with
            // setters.
            Research.SetNetworkService(Network);
            Research.SetPcService(Pcs);
            Research.SetMarketService(Market);
            Research.SetManualClickService(ManualClick);
            Research.SetCustomerService(Customers);
            Network.SetResearchService(Research);
            PacketStorm.SetNetworkService(Network);
            PacketStorm.SetResearchService(Research);
            Market.SetResearchService(Research);
            Pcs.SetResearchService(Research);
            Pcs.SetMarketService(Market);
            ManualClick.SetResearchService(Research);
            ManualClick.SetComponentTraitService(ComponentTraits);
            ComponentTraits.SetResearchService(Research);
            Customers.SetResearchService(Research);
            Customers.SetComponentTraitService(ComponentTraits);
            Customers.SetNetworkService(Network);
            Customers.SetPacketStormService(PacketStorm);
            Customers.SetDefragService(Defrag);
            Defrag.SetResearchService(Research);
            AutoBuilder.SetResearchService(Research);
            AutoBuilder.SetDefragService(Defrag);
            AutoBuilder.SetReadyPcOfferStore(ReadyPcs);
            AutoBuilder.SetCustomerService(Customers);
            // Customers and Licences each receive the other, so neither of them can be handed the
            // other at construction.
            Customers.SetLicenceService(Licences);
            Licences.SetCustomerService(Customers);
            Licences.SetResearchService(Research);
            Licences.SetGameClock(Clock);
            ManualClick.SetLicenceService(Licences);
            Canteen.SetResearchService(Research);
            Canteen.SetCustomerService(Customers);
            Customers.SetCanteenService(Canteen);
            Franchise.SetResearchService(Research);
            FranchiseWorld.SetResearchService(Research);
            ReadyPcs.SetResearchService(Research);
            ReadyPcs.SetMarketService(Market);
            ReadyPcs.SetPcService(Pcs);
            // The log selection engine is seeded from the cafe name, so it is tied to this
            // session's name.
            CafeLogSelection = new CafeLogSelectionEngine(State.CafeName);
            // The director receives this context while the constructor is still running. At this
            // point TournamentSheet, the research helper services, Reports, WebHomepage and
            // Achievements are still null. The last argument is a stable hash of the cafe name, so
            // two sessions with the same cafe name get the same value.
            CafeLog = new CafeLogDirector(
                this,
                CafeLogSelection,
                CafeLogDefinitionSource.Instance,
                new CafeLogSpeakerAssignmentService(State.CafeName),
                CafeLogDefaultLoreProvider.Instance,
                null,
                null,
                null,
                256,
                64,
                CafeLogDeterministicRandom.StableHash(State.CafeName));
            // Franchise-world postcard notes are routed into the cafe log. The null-conditional
            // call skips them if CafeLog is null when the callback fires.
            FranchiseWorld.PostcardLogNote = payload => CafeLog?.RecordResearchNote(payload);
            // The sign-up sheet needs Customers and Research, so it is created only after both
            // exist and are linked.
            TournamentSheet = new TournamentSignUpSheet(Events, Customers, Research);
            // These services take the whole context, so they come after the services they can
            // reach through it.
            ResearchReceipts = new ResearchReceiptService(this);
            ResearchNotes = new ResearchNoteService(this);
            ResearchStaffBonuses = new ResearchStaffBonusService(this);
            Reports = new ReportsService(this);
            // Each registration takes a visibility lambda. The lambdas are evaluated against live
            // service state, so the canteen and franchise report entries depend on those panels
            // being unlocked, not on how the game stood at construction.
            Reports.RegisterIncomeSource("Canteen sale", "canteen", () => Canteen.IsPanelUnlocked);
            Reports.RegisterKey("Canteen", Canteen.WriteReportsValues, null, () => Canteen.IsPanelUnlocked);
            Reports.RegisterIncomeSource("Franchise royalties", "franchise", () => Franchise.IsPanelUnlocked);
            Reports.RegisterKey("Franchise", Franchise.WriteReportsValues, null, () => Franchise.IsPanelUnlocked);
            // Franchise-world income is registered as a source only. It has no key writer, and its
            // lambda checks whether the franchise world has started rather than whether a panel is
            // unlocked.
            Reports.RegisterIncomeSource("Franchise world", "franchiseworld", () => FranchiseWorld.HasStarted);
            // WebHomepage is built after Reports and Research so its lambdas have live targets. It
            // is passed PrizeIncome.GetPerSecond itself, and its notes go to the cafe log in the
            // same way as postcards.
            WebHomepage = new WebHomepageService(
                Wallet,
                Events,
                () => Reports.SessionsServed,
                () => Research.IsGameFeatureUnlocked("WebHomepage"),
                PrizeIncome.GetPerSecond,
                payload => CafeLog?.RecordResearchNote(payload));
            // Achievements is created last, with the context as its argument.
            Achievements = new AchievementService(this);
        }

        /// <summary>
        /// Stores the config and forwards it to six services: Pcs, ComponentTraits, ManualClick,
        /// Research, Intro and Customers. Any service not listed here does not receive the config
        /// from this method.
        /// </summary>
        public void SetBalanceConfig(BalanceConfig balanceConfig)
        {
            BalanceConfig = balanceConfig;
            Pcs.SetBalanceConfig(balanceConfig);
            ComponentTraits.SetBalanceConfig(balanceConfig);
            ManualClick.SetBalanceConfig(balanceConfig);
            Research.SetBalanceConfig(balanceConfig);
            Intro.SetBalanceConfig(balanceConfig);
            Customers.SetBalanceConfig(balanceConfig);
        }

        /// <summary>
        /// Stores the catalog and forwards it to four services. CompleteIntroTutorialForDebug later
        /// looks up the tutorial processor in this same catalog.
        /// </summary>
        public void SetStarterComponentCatalog(PcComponentCatalog componentCatalog)
        {
            ComponentCatalog = componentCatalog;
            Pcs.SetStarterComponentCatalog(componentCatalog);
            DemoCompletion.SetComponentCatalog(componentCatalog);
            Intro.SetComponentCatalog(componentCatalog);
            AutoBuilder.SetComponentCatalog(componentCatalog);
        }

        /// <summary>
        /// Starts a fresh session with a new runtime state for the cafe name and a new, empty event
        /// dispatcher.
        /// </summary>
        public static InternetCafeGameContext CreateNewGame(string cafeName, NetworkConnectionCatalog networkCatalog = null)
        {
            return new InternetCafeGameContext(GameRuntimeState.CreateNewSession(cafeName), new RuntimeEventDispatcher(), networkCatalog);
        }

        /// <summary>
        /// When the context is not initialized, this returns a failed quote rather than throwing.
        /// TryInstallComponent depends on that result to decide whether to continue.
        /// </summary>
        public PcComponentInstallQuote GetComponentInstallQuote(int slotIndex, PcComponentDefinition component)
        {
            if (!IsInitialized())
            {
                return PcComponentInstallQuote.Failure(
                    slotIndex,
                    PcComponentInstallFailureReason.RuntimeNotInitialized,
                    "Runtime context is not initialized.",
                    component);
            }

            return Pcs.GetComponentInstallQuote(slotIndex, component);
        }

        public ReadyPcInstallQuote GetReadyPcOfferInstallQuote(int slotIndex, ReadyPcOffer offer)
        {
            if (!IsInitialized())
            {
                return ReadyPcInstallQuote.Failure(
                    slotIndex,
                    ReadyPcInstallFailureReason.RuntimeNotInitialized,
                    "Runtime context is not initialized.",
                    offer);
            }

            return Pcs.GetReadyPcOfferInstallQuote(slotIndex, offer);
        }

        public RuntimeActionResult GetStarterPcPurchaseQuote()
        {
            if (!IsInitialized())
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, "Runtime context is not initialized.");
            }

            return Pcs.GetStarterPcPurchaseQuote();
        }

        /// <summary>
        /// A null component costs zero. Without initialization it falls back to the component's
        /// base price; otherwise PcService decides the price.
        /// </summary>
        public BigDouble GetComponentPurchasePrice(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            if (!IsInitialized())
            {
                return component.BasePrice;
            }

            return Pcs.GetComponentPurchasePrice(component);
        }

        /// <summary>
        /// Applies the same fallbacks as GetComponentPurchasePrice, but asks PcService for the
        /// build-part cost instead.
        /// </summary>
        public BigDouble GetBuildPartCost(PcComponentDefinition component)
        {
            if (component == null)
            {
                return BigDouble.Zero;
            }

            if (!IsInitialized())
            {
                return component.BasePrice;
            }

            return Pcs.GetBuildPartCost(component);
        }

        /// <summary>
        /// On failure the quote still records how many parts were requested, counting zero when the
        /// list is null.
        /// </summary>
        public BuildPcQuote GetBuildPcQuote(int slotIndex, IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            if (!IsInitialized())
            {
                return BuildPcQuote.Failure(
                    slotIndex,
                    BuildPcFailureReason.RuntimeNotInitialized,
                    "Runtime context is not initialized.",
                    selectedParts == null ? 0 : selectedParts.Count,
                    selectedParts);
            }

            return Pcs.GetBuildPcQuote(slotIndex, selectedParts);
        }

        /// <summary>
        /// Quote first, then act. When the quote refuses, a PcComponentInstallFailed event is
        /// published, with an empty id for a null component, and nothing is changed. When it allows
        /// the install, the slot's pending customer income is settled first, and then PcService
        /// performs the install.
        /// </summary>
        public PcComponentInstallResult TryInstallComponent(int slotIndex, PcComponentDefinition component)
        {
            PcComponentInstallQuote quote = GetComponentInstallQuote(slotIndex, component);
            if (!quote.CanInstall)
            {
                Events?.Publish(new PcComponentInstallFailed(
                    slotIndex,
                    component != null ? component.Id : string.Empty,
                    quote.FailureReason,
                    quote.Message));
                return PcComponentInstallResult.Failure(quote);
            }

            // Settling comes before the install, so income still pending for this slot is booked
            // before the slot's PC changes.
            SettlePendingCustomerIncomeBeforePcChange(slotIndex);
            return Pcs.TryInstallComponent(slotIndex, component);
        }

        /// <summary>
        /// Follows the same pattern as TryInstallComponent, for a ready-made PC offer. A null offer
        /// is reported with an empty offer id.
        /// </summary>
        public ReadyPcInstallResult TryInstallReadyPcOffer(int slotIndex, ReadyPcOffer offer)
        {
            ReadyPcInstallQuote quote = GetReadyPcOfferInstallQuote(slotIndex, offer);
            if (!quote.CanInstall)
            {
                Events?.Publish(new ReadyPcInstallFailed(
                    slotIndex,
                    offer != null ? offer.OfferId : string.Empty,
                    quote.FailureReason,
                    quote.Message));
                return ReadyPcInstallResult.Failure(quote);
            }

            SettlePendingCustomerIncomeBeforePcChange(slotIndex);
            return Pcs.TryInstallReadyPcOffer(slotIndex, offer);
        }

        /// <summary>
        /// Unlike the install methods, a failed quote here publishes no event, and customer income
        /// is not settled before the purchase.
        /// </summary>
        public RuntimeActionResult TryPurchaseStarterPc()
        {
            RuntimeActionResult quote = GetStarterPcPurchaseQuote();
            if (quote.Failed)
            {
                return quote;
            }

            return Pcs.PurchaseStarterPc();
        }

        /// <summary>
        /// Repeats the checks in TryOpenCafeFromIntro as a bool, and returns false wherever that
        /// method would fail before spending.
        /// </summary>
        public bool CanOpenCafeFromIntro()
        {
            if (!IsInitialized() || Runtime == null || Research == null || Intro == null)
            {
                return false;
            }

            IntroProgressionState intro = Intro.State;
            return intro != null &&
                   intro.FirstTutorialPartInstalled &&
                   !intro.CafeOpened &&
                   !State.IsBankrupt &&
                   Wallet.CanAfford(Intro.GetOpeningReadinessAmount());
        }

        /// <summary>
        /// Steps run in this order: precondition checks, paying the opening amount, marking the
        /// intro as opened, setting the cafe status, revealing the research panel, and marking
        /// research unlocked. Any failure ends the method early and returns that result.
        /// </summary>
        public RuntimeActionResult TryOpenCafeFromIntro()
        {
            if (!IsInitialized() || Runtime == null || Research == null || Intro == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, "Runtime context is not initialized.");
            }

            if (Intro.State.CafeOpened)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.CafeAlreadyOpen, "Cafe is already open.");
            }

            if (!Intro.State.FirstTutorialPartInstalled)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.UnsupportedAction,
                    "The tutorial processor must be installed before opening the cafe.");
            }

            if (State.IsBankrupt)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.BankruptcyLocked, "Cafe status cannot change while bankruptcy is active.");
            }

            // The amount comes from Intro.GetOpeningReadinessAmount, the same value
            // CanOpenCafeFromIntro checks with CanAfford.
            RuntimeActionResult spend = Wallet.TrySpend(Intro.GetOpeningReadinessAmount(), "Cafe opening costs");
            if (spend.Failed)
            {
                return spend;
            }

            RuntimeActionResult opened = Intro.MarkCafeOpenedByOpenDoors();
            if (opened.Failed)
            {
                return opened;
            }

            // The status is changed only if it is not already Open, so a cafe that is already open
            // is left as it is.
            if (State.CafeStatus != CafeStatus.Open)
            {
                RuntimeActionResult statusResult = Runtime.SetCafeStatus(CafeStatus.Open);
                if (statusResult.Failed)
                {
                    return statusResult;
                }
            }

            Research.RevealResearchPanelForCafeOpen();
            RuntimeActionResult unlocked = Intro.MarkResearchUnlockedAfterCafeOpen();
            // ResearchAlreadyCompleted counts as success, so research that is already unlocked
            // does not cause the opening to fail.
            if (unlocked.Failed && unlocked.FailureReason != RuntimeFailureReason.ResearchAlreadyCompleted)
            {
                return unlocked;
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Returns success without doing anything if the tutorial is already complete. Otherwise it
        /// makes sure a starter PC exists before handing off to Intro.SkipIntroTutorial.
        /// </summary>
        public RuntimeActionResult SkipIntroTutorial()
        {
            if (!IsInitialized() || Intro == null)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.RuntimeNotStarted, "Runtime context is not initialized.");
            }

            if (Intro.State.IntroTutorialCompleted)
            {
                return RuntimeActionResult.Success();
            }

            // A purchase is attempted only when neither the intro state nor PcService records a
            // starter PC. The normal purchase path is used, so a wallet that cannot afford the PC
            // makes the skip fail. StarterPcAlreadyPurchased is tolerated.
            if (!Intro.State.HasBoughtStarterPc && !Pcs.HasPurchasedStarterPc)
            {
                RuntimeActionResult purchase = TryPurchaseStarterPc();
                if (purchase.Failed && purchase.FailureReason != RuntimeFailureReason.StarterPcAlreadyPurchased)
                {
                    return purchase;
                }
            }

            return Intro.SkipIntroTutorial();
        }

        /// <summary>
        /// Debug path that walks through every intro milestone. Before each purchase it raises the
        /// wallet to the needed amount with EnsureMinimumBalance, so lack of funds does not stop
        /// it.
        /// </summary>
        internal RuntimeActionResult CompleteIntroTutorialForDebug()
        {
            if (!IsInitialized() || Runtime == null || Intro == null || Research == null || ComponentCatalog == null)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.RuntimeNotStarted,
                    "Debug tutorial completion requires an initialized runtime and PC component catalog.");
            }

            if (Intro.State.IntroTutorialCompleted)
            {
                return RuntimeActionResult.Success();
            }

            if (!Intro.State.HasBoughtStarterPc && !Pcs.HasPurchasedStarterPc)
            {
                // Raises the balance to at least the starter PC price before buying, so the
                // purchase is not refused for lack of money.
                Wallet.EnsureMinimumBalance(Pcs.GetStarterPcPrice());
                RuntimeActionResult purchase = Pcs.PurchaseStarterPc();
                if (purchase.Failed && purchase.FailureReason != RuntimeFailureReason.StarterPcAlreadyPurchased)
                {
                    return purchase;
                }
            }

            RuntimeActionResult moneyGoal = Intro.CompleteFirstMoneyGoalForDebug();
            if (moneyGoal.Failed)
            {
                return moneyGoal;
            }

            // The tutorial processor is resolved in three steps: the target slot and processor id
            // come from Intro, the asset comes from the catalog, and that asset is converted to a
            // runtime definition. If any step fails, the method stops with UnsupportedAction.
            if (!Intro.State.FirstTutorialPartInstalled)
            {
                if (!Intro.TryGetFirstTutorialProcessorTarget(out int slotIndex, out string processorId) ||
                    !ComponentCatalog.TryGetById(processorId, out PcComponentDefinitionAsset processorAsset) ||
                    processorAsset == null)
                {
                    return RuntimeActionResult.Failure(
                        RuntimeFailureReason.UnsupportedAction,
                        "Debug tutorial completion could not resolve the tutorial processor.");
                }

                PcComponentDefinition processor = processorAsset.ToRuntimeDefinition();
                PcSlotRuntime slot;
                // The bool result is ignored. When the lookup fails, slot stays null, and the null
                // checks below pass a null component list to FindComponent.
                Pcs.TryGetSlot(slotIndex, out slot);
                // When the slot's current processor is the same as the tutorial one or better,
                // nothing is installed and the milestone is only marked. This keeps an existing
                // better part from being replaced.
                if (PCStoreProgressComparison.IsComponentSameOrDowngrade(
                    PCStoreProgressComparison.FindComponent(slot != null ? slot.Pc?.Components : null, PcComponentType.Processor),
                    processor))
                {
                    RuntimeActionResult installedMarker = Intro.MarkFirstTutorialPartInstalledForDebug();
                    if (installedMarker.Failed)
                    {
                        return installedMarker;
                    }
                }
                else
                {
                    Wallet.EnsureMinimumBalance(Pcs.GetComponentPurchasePrice(processor));
                    PcComponentInstallQuote quote = Pcs.GetComponentInstallQuote(slotIndex, processor);
                    if (!quote.CanInstall)
                    {
                        return RuntimeActionResult.Failure(
                            RuntimeFailureReason.UnsupportedAction,
                            "Debug tutorial processor is unavailable: " + quote.Message);
                    }

                    Wallet.EnsureMinimumBalance(quote.FinalCost);
                    PcComponentInstallResult install = Pcs.TryInstallComponent(slotIndex, processor);
                    if (install.Failed)
                    {
                        return RuntimeActionResult.Failure(
                            RuntimeFailureReason.UnsupportedAction,
                            "Debug tutorial processor install failed: " + install.Message);
                    }
                }
            }

            RuntimeActionResult openingReadiness = Intro.CompleteOpeningReadinessForDebug();
            if (openingReadiness.Failed)
            {
                return openingReadiness;
            }

            // When the intro has not yet opened the cafe, the normal opening sequence runs,
            // including its payment. When it has, the status and research steps of that sequence
            // are repeated here so they are also in place.
            if (!Intro.State.CafeOpened)
            {
                RuntimeActionResult opened = TryOpenCafeFromIntro();
                if (opened.Failed)
                {
                    return opened;
                }
            }
            else
            {
                if (State.CafeStatus != CafeStatus.Open)
                {
                    RuntimeActionResult statusResult = Runtime.SetCafeStatus(CafeStatus.Open);
                    if (statusResult.Failed)
                    {
                        return statusResult;
                    }
                }

                Research.RevealResearchPanelForCafeOpen();
                RuntimeActionResult unlocked = Intro.MarkResearchUnlockedAfterCafeOpen();
                // As in TryOpenCafeFromIntro, research that is already completed does not count as
                // a failure.
                if (unlocked.Failed && unlocked.FailureReason != RuntimeFailureReason.ResearchAlreadyCompleted)
                {
                    return unlocked;
                }
            }

            // The tutorial is marked complete only after every earlier step has succeeded.
            return Intro.MarkIntroTutorialCompleted();
        }

        /// <summary>
        /// Follows the quote, failure-event, settle and install pattern for a PC built from a list
        /// of selected parts.
        /// </summary>
        public BuildPcResult TryInstallBuildPc(int slotIndex, IReadOnlyList<PcComponentDefinition> selectedParts)
        {
            BuildPcQuote quote = GetBuildPcQuote(slotIndex, selectedParts);
            if (!quote.CanInstall)
            {
                Events?.Publish(new BuildPcInstallFailed(
                    slotIndex,
                    quote.FailureReason,
                    quote.Message));
                return BuildPcResult.Failure(quote);
            }

            SettlePendingCustomerIncomeBeforePcChange(slotIndex);
            return Pcs.TryInstallBuildPc(slotIndex, selectedParts);
        }

        /// <summary>
        /// The null-conditional call skips settling if Customers is null.
        /// </summary>
        private void SettlePendingCustomerIncomeBeforePcChange(int slotIndex)
        {
            Customers?.SettlePendingIncomeForSlot(slotIndex);
        }

        /// <summary>
        /// Counts as ready only when State, Events, Wallet and Pcs are all set. The quote methods
        /// and intro methods check this first.
        /// </summary>
        private bool IsInitialized()
        {
            return State != null && Events != null && Wallet != null && Pcs != null;
        }
    }
}
