/*
 * Defines the whole saved game state as a tree of System.Serializable classes with public fields
 * and no logic. RuntimeSaveData is the root. It holds top-level values plus one nested record per
 * game system: research, customers, canteen, franchise, defrag and others. Most nested objects and
 * lists are created by field initializers, so a freshly constructed tree has no null branches
 * except the fields noted below. Collections that act as lookups are stored as lists of key/value
 * records.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    [System.Serializable]
    public sealed class RuntimeSaveData
    {
        /// <summary>
        /// Version stamp for the current layout. A new instance takes it through saveVersion's
        /// initializer, and any other stored value replaces it when assigned after construction.
        /// </summary>
        public const int CurrentSaveVersion = 25;
        /// <summary>
        /// A separate, lower version constant kept next to the current one. Its use is not visible
        /// from this class, which only declares it.
        /// </summary>
        public const int LastDemoSaveVersion = 18;
        /// <summary>
        /// Initialized from CurrentSaveVersion, so a record built in code is always stamped with
        /// the current layout.
        /// </summary>
        public int saveVersion = CurrentSaveVersion;
        /// <summary>
        /// Starts from RuntimeDefaults.StartingCafeName rather than an empty string.
        /// </summary>
        public string cafeName = RuntimeDefaults.StartingCafeName;
        public CafeStatus cafeStatus;
        /// <summary>
        /// Money totals use BigDoubleSaveData from the Numbers namespace rather than double. Each
        /// one starts as a new instance, never null.
        /// </summary>
        public BigDoubleSaveData currentMoney = new BigDoubleSaveData();
        public BigDoubleSaveData totalEarned = new BigDoubleSaveData();
        public BigDoubleSaveData totalSpent = new BigDoubleSaveData();
        /// <summary>
        /// The in-game calendar starts at the fixed year, month and day shown, with hour and minute
        /// left at zero.
        /// </summary>
        public int gameYear = 1998;
        public int gameMonth = 1;
        public int gameDay = 1;
        public int gameHour;
        public int gameMinute;
        /// <summary>
        /// Default slot count and network capacity differ: 51 physical slots but a capacity of 1.
        /// PcSlotSaveData records availability per slot in isAvailableByNetworkCapacity.
        /// </summary>
        public int physicalSlotCount = 51;
        public int networkCapacity = 1;
        public string currentNetworkId = string.Empty;
        public bool emergencyCreditUsed;
        public bool isBankrupt;
        public int totalSuccessfulManualClicks;
        public IntroProgressionSaveData intro = new IntroProgressionSaveData();
        /// <summary>
        /// Starts empty. Each entry carries its own slotIndex, so a slot's identity is that field,
        /// not its list position.
        /// </summary>
        public List<PcSlotSaveData> pcSlots = new List<PcSlotSaveData>();
        public ResearchSaveData research = new ResearchSaveData();
        public MarketSaveData market = new MarketSaveData();
        public CustomerSaveData customers = new CustomerSaveData();
        public ReadyPcStoreSaveData readyPcs = new ReadyPcStoreSaveData();
        public BuildTemplateSaveData buildTemplate = new BuildTemplateSaveData();
        public CafeLogDirectorCapture cafeLog = new CafeLogDirectorCapture();
        public bool hasPurchasedStarterPc;
        public bool demoCompletedAcknowledged;
        public bool hundredPercentReached;
        public bool hundredPercentAcknowledged;
        public bool gameCompleteAcknowledged;
        public bool gameHundredPercentAcknowledged;
        public double totalPlaytimeSeconds;
        /// <summary>
        /// The remaining system records and the demoCarryoverApplied flag follow the same pattern:
        /// created empty on construction, so older data that lacks them still leaves non-null
        /// objects.
        /// </summary>
        public BombdusterSaveData bombduster = new BombdusterSaveData();
        public DefragSaveData defrag = new DefragSaveData();
        public LicencesSaveData licences = new LicencesSaveData();
        public ReportsSaveData reports = new ReportsSaveData();
        public CanteenSaveData canteen = new CanteenSaveData();
        public FranchiseSaveData franchise = new FranchiseSaveData();
        public FranchiseWorldSaveData franchiseWorld = new FranchiseWorldSaveData();
        public AchievementsSaveData achievements = new AchievementsSaveData();
        public bool demoCarryoverApplied;
        public AutoBuilderSaveData autoBuilder = new AutoBuilderSaveData();
    }

    [System.Serializable]
    public sealed class AchievementsSaveData
    {
        /// <summary>
        /// Unlocked ids are a plain list, so nothing here stops duplicates. Counters are key/value
        /// records holding long values.
        /// </summary>
        public List<string> unlockedIds = new List<string>();
        public List<AchievementCounterSaveData> counters = new List<AchievementCounterSaveData>();
    }

    [System.Serializable]
    public sealed class AchievementCounterSaveData
    {
        public string key = string.Empty;
        public long value;
    }

    [System.Serializable]
    public sealed class FranchiseSaveData
    {
        /// <summary>
        /// Branches in a list; each branch holds its own level, city key and open index.
        /// </summary>
        public List<FranchiseBranchSaveData> branches = new List<FranchiseBranchSaveData>();
        public BigDoubleSaveData totalRevenue = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class FranchiseBranchSaveData
    {
        public int level;
        public string cityKey = string.Empty;
        /// <summary>
        /// Starts at -1, outside the range of a list index, so it is distinguishable from a real
        /// index of 0.
        /// </summary>
        public int openIndex = -1;
    }

    [System.Serializable]
    public sealed class CanteenSaveData
    {
        /// <summary>
        /// Several lists here are keyed by string, by item, product or machine key. Nothing
        /// enforces unique keys, so any reader must decide what a repeated key means.
        /// </summary>
        public List<CanteenItemSaveData> items = new List<CanteenItemSaveData>();
        public long totalItemsSold;
        public BigDoubleSaveData totalRevenue = new BigDoubleSaveData();
        public List<CanteenSoldSaveData> itemsSold = new List<CanteenSoldSaveData>();
        public List<string> ownedMachines = new List<string>();
        public List<string> ownedProducts = new List<string>();
        /// <summary>
        /// Maps a machine key to its ordered list of slot strings, kept as records because the
        /// field shapes are lists, not dictionaries.
        /// </summary>
        public List<CanteenMachineSlotsSaveData> machineSlots = new List<CanteenMachineSlotsSaveData>();
        public List<CanteenMachineRevenueSaveData> machineRevenue = new List<CanteenMachineRevenueSaveData>();
        public List<CanteenCustomerSaveData> customers = new List<CanteenCustomerSaveData>();
    }

    [System.Serializable]
    public sealed class CanteenMachineSlotsSaveData
    {
        public string machineKey = string.Empty;
        public List<string> slots = new List<string>();
    }

    [System.Serializable]
    public sealed class CanteenMachineRevenueSaveData
    {
        public string machineKey = string.Empty;
        public BigDoubleSaveData revenue = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class CanteenCustomerSaveData
    {
        public int customerId;
        /// <summary>
        /// Timers are float seconds, and the customer's progress is kept through the elapsed,
        /// decision and thirsty fields plus flags, so a loaded customer resumes mid-visit.
        /// </summary>
        public float elapsedSeconds;
        public float decisionAtSeconds;
        public bool decisionDone;
        public int retries;
        public bool thirstyPending;
        public float thirstyAtSeconds;
        public bool secondVisitDone;
        public List<CanteenPurchaseSaveData> purchases = new List<CanteenPurchaseSaveData>();
    }

    [System.Serializable]
    public sealed class CanteenPurchaseSaveData
    {
        public string productKey = string.Empty;
        public float habitTimerSeconds;
        public bool salePaid;
        /// <summary>
        /// Defaults to -1 while habitTimerSeconds defaults to 0, so an untouched purchase record
        /// has a negative remaining time.
        /// </summary>
        public float effectRemainingSeconds = -1f;
    }

    [System.Serializable]
    public sealed class CanteenItemSaveData
    {
        public string key = string.Empty;
        public int level;
    }

    [System.Serializable]
    public sealed class CanteenSoldSaveData
    {
        public string key = string.Empty;
        public long count;
    }

    [System.Serializable]
    public sealed class ReportsSaveData
    {
        public long sessionsServed;
        public List<ReportsIncomeSaveData> incomeBySource = new List<ReportsIncomeSaveData>();
    }

    [System.Serializable]
    public sealed class ReportsIncomeSaveData
    {
        public string key = string.Empty;
        public BigDoubleSaveData amount = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class LicencesSaveData
    {
        public List<LicenceOwnershipSaveData> owned = new List<LicenceOwnershipSaveData>();
    }

    [System.Serializable]
    public sealed class LicenceOwnershipSaveData
    {
        public string key = string.Empty;
        /// <summary>
        /// The edition count is stored per licence key, and several records could share one key.
        /// </summary>
        public int edition;
    }

    [System.Serializable]
    public sealed class DefragSaveData
    {
        public bool unlockedForDebug;
        public BigDoubleSaveData reclaimedMegabytes = new BigDoubleSaveData();
        public List<DefragDeskSaveData> desks = new List<DefragDeskSaveData>();
        /// <summary>
        /// A fixed array of four zeroes, so code that indexes it expects up to four levels unless a
        /// loaded array has another length.
        /// </summary>
        public int[] upgradeLevels = new int[4];
        public List<string> foundFileIds = new List<string>();
        public int debugAutomationStage;
    }

    [System.Serializable]
    public sealed class DefragDeskSaveData
    {
        public int slotIndex;
        public BigDoubleSaveData junkMegabytes = new BigDoubleSaveData();
        public BigDoubleSaveData lifetimeCleanedMegabytes = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class BombdusterSaveData
    {
        /// <summary>
        /// Both arrays have three entries that start at -1, a value no non-negative count of
        /// seconds takes, so an unset entry can be told apart from a recorded zero. The two arrays
        /// have matching lengths, one entry per index.
        /// </summary>
        public int[] bestSeconds = new[] { -1, -1, -1 };
        public double[] lastRewardPlaytimeSeconds = new double[] { -1d, -1d, -1d };
    }

    [System.Serializable]
    public sealed class BuildTemplateSaveData
    {
        public List<BuildTemplatePartSaveData> selectedParts = new List<BuildTemplatePartSaveData>();
    }

    [System.Serializable]
    public sealed class BuildTemplatePartSaveData
    {
        /// <summary>
        /// Each selected part pairs a component type with an id, so one template can list parts of
        /// several types.
        /// </summary>
        public PcComponentType componentType;
        public string componentId = string.Empty;
    }

    [System.Serializable]
    public sealed class IntroProgressionSaveData
    {
        public bool introOverviewAcknowledged;
        public bool hasBoughtStarterPc;
        public BigDoubleSaveData firstMoneyGoalEarned = new BigDoubleSaveData();
        public bool firstMoneyGoalCompleted;
        public bool firstTutorialPartInstalled;
        /// <summary>
        /// Starts at -1 so that no slot is referenced until one is recorded, since slot indexes
        /// elsewhere start from 0.
        /// </summary>
        public int starterPcSlotIndex = -1;
        public string starterPcId = string.Empty;
        /// <summary>
        /// The only id field in the intro record with a non-empty default, so the first tutorial
        /// part is set even on a brand-new save.
        /// </summary>
        public string firstTutorialPartId = "cpu_amx_k6x_266";
        public bool cafeViewUnlocked;
        public bool openingReadinessCompleted;
        public BigDoubleSaveData openingReadinessEarned = new BigDoubleSaveData();
        public bool cafeOpened;
        public bool researchUnlocked;
        public bool introTutorialCompleted;
        public List<string> panelTutorialsSeen = new List<string>();
    }

    [System.Serializable]
    public sealed class PcSlotSaveData
    {
        public int slotIndex;
        public bool isAvailableByNetworkCapacity;
        /// <summary>
        /// Has no initializer, so it is null unless assigned, unlike the other nested objects. Code
        /// reading a slot must handle a null pc.
        /// </summary>
        public PcSaveData pc;
    }

    [System.Serializable]
    public sealed class PcSaveData
    {
        /// <summary>
        /// pcId and pcName also have no initializers and default to null, unlike the string.Empty
        /// defaults used elsewhere.
        /// </summary>
        public string pcId;
        public string pcName;
        public bool isComplete;
        public double weightedScore;
        public bool overclocked;
        public BigDoubleSaveData pcMinuteRevenue = new BigDoubleSaveData();
        public BigDoubleSaveData totalManualRevenue = new BigDoubleSaveData();
        public BigDoubleSaveData totalCustomerRevenue = new BigDoubleSaveData();
        public List<PcComponentSaveData> components = new List<PcComponentSaveData>();
    }

    [System.Serializable]
    public sealed class PcComponentSaveData
    {
        /// <summary>
        /// id and displayName default to null, while requiredResearchId and storeTag default to
        /// string.Empty, so the two groups need different empty checks.
        /// </summary>
        public string id;
        public string displayName;
        public PcComponentType componentType;
        public double qualityScore;
        public int tier;
        public bool alwaysUnlocked;
        public BigDoubleSaveData basePrice = new BigDoubleSaveData();
        public string requiredResearchId = string.Empty;
        public string storeTag = string.Empty;
    }

    [System.Serializable]
    public sealed class ResearchSaveData
    {
        public bool isResearchPanelRevealed;
        public int researcherCount;
        public int scriptKiddieCount;
        public int phreakerCount;
        public int hackerCount;
        public int eliteCount;
        public bool pcStoreUnlockedForDebug;
        public ResearchPipelineState pipelineState;
        public string activeResearchId = string.Empty;
        public float activePackageProgress;
        public string activeSecondaryResearchId = string.Empty;
        public float activePrimaryResearchProgress;
        public float activeSecondaryResearchProgress;
        /// <summary>
        /// Starts at 1 while every other progress float starts at 0, so a fresh record holds a
        /// neutral factor rather than zero.
        /// </summary>
        public float activePackageOutputMultiplier = 1f;
        public float openInternetCafeSignalScanProgress;
        public float openInternetCafeProgress;
        public bool hasOpenInternetCafeResearchStarted;
        public bool hasOpenInternetCafeResearchCompleted;
        public ManualResearchSaveData manualResearch = new ManualResearchSaveData();
        public List<ResearchPackageEntrySaveData> activePackageEntries = new List<ResearchPackageEntrySaveData>();
        public List<string> revealedResearchIds = new List<string>();
        public List<string> decodedResearchIds = new List<string>();
        public List<string> completedResearchIds = new List<string>();
        /// <summary>
        /// Research data is split across several lists keyed by researchId, covering paid amounts,
        /// progress and choices. Consistency between them is not enforced by this class.
        /// </summary>
        public List<ResearchPurchaseAmountSaveData> purchaseAmountsByResearchId =
            new List<ResearchPurchaseAmountSaveData>();
        public List<ResearchProgressSaveData> progressByResearchId = new List<ResearchProgressSaveData>();
        public List<ResearchChoiceSaveData> choicesByResearchId = new List<ResearchChoiceSaveData>();
        public List<string> appliedEffectIds = new List<string>();
    }

    [System.Serializable]
    public sealed class ManualResearchSaveData
    {
        public float charge01;
        public float cursorPosition01;
        /// <summary>
        /// The success and danger zones start at different positions, 0.15 and 0.75. Cursor and
        /// success zone start with direction 1, and the danger zone with -1.
        /// </summary>
        public float successZonePosition01 = 0.15f;
        public float dangerZonePosition01 = 0.75f;
        public int cursorDirection = 1;
        public int successZoneDirection = 1;
        public int dangerZoneDirection = -1;
        public bool legacyNewbieUnlocked;
    }

    [System.Serializable]
    public sealed class ResearchPurchaseAmountSaveData
    {
        public string researchId = string.Empty;
        public BigDoubleSaveData paidAmount = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class ResearchProgressSaveData
    {
        public string researchId = string.Empty;
        public float progress;
    }

    [System.Serializable]
    public sealed class ResearchPackageEntrySaveData
    {
        public string researchId = string.Empty;
        public float progress;
    }

    [System.Serializable]
    public sealed class ResearchChoiceSaveData
    {
        public string researchId = string.Empty;
        public string selectedChoiceId = string.Empty;
        public int switchCount;
        public List<string> skippedChoiceIds = new List<string>();
    }

    [System.Serializable]
    public sealed class CustomerSaveData
    {
        public float nextSpawnTimerSeconds;
        /// <summary>
        /// Starts at 1, so the first issued id differs from the 0 that customerId fields hold
        /// before being set.
        /// </summary>
        public int nextCustomerId = 1;
        public BigDoubleSaveData totalCustomerIncome = new BigDoubleSaveData();
        public List<CustomerArrivalSaveData> arrivingCustomers = new List<CustomerArrivalSaveData>();
        public List<CustomerSessionSaveData> activeSessions = new List<CustomerSessionSaveData>();
        public List<CustomerDepartureSaveData> departingCustomers = new List<CustomerDepartureSaveData>();
        public bool hasScheduledFirstCustomerAfterOpen;
        public int blockedCustomerAttempts;
    }

    [System.Serializable]
    public sealed class MarketSaveData
    {
        public int freeManualRefreshCharges;
        public int currentGenerationIndex;
    }

    [System.Serializable]
    public sealed class CustomerSessionSaveData
    {
        public int customerId;
        public int slotIndex;
        public float durationSeconds;
        public float remainingSeconds;
        public float incomeTickAccumulatorSeconds;
        /// <summary>
        /// Income fields use BigDoubleSaveData, while timers and the rate snapshot use float.
        /// </summary>
        public BigDoubleSaveData earnedThisSession = new BigDoubleSaveData();
        public float immersionBaseRateSnapshot;
        public BigDoubleSaveData qualifyingRecurringIncome = new BigDoubleSaveData();
    }

    [System.Serializable]
    public sealed class CustomerArrivalSaveData
    {
        public int customerId;
        public int slotIndex;
        public float durationSeconds;
        public float arrivalSeconds;
        public float remainingArrivalSeconds;
    }

    [System.Serializable]
    public sealed class CustomerDepartureSaveData
    {
        public int customerId;
        public int slotIndex;
        public float departureSeconds;
        public float remainingDepartureSeconds;
    }

    [System.Serializable]
    public sealed class ReadyPcStoreSaveData
    {
        public int currentGenerationIndex;
        /// <summary>
        /// Stored as an int alongside the generation index and the hasGenerated flag. The offers
        /// list keeps the generated set itself.
        /// </summary>
        public int generationSignature;
        public bool hasGenerated;
        public List<ReadyPcOfferSaveData> currentOffers = new List<ReadyPcOfferSaveData>();
    }

    [System.Serializable]
    public sealed class ReadyPcOfferSaveData
    {
        public string offerId = string.Empty;
        public string displayName = string.Empty;
        public List<PcComponentSaveData> components = new List<PcComponentSaveData>();
        public int overallQuality;
        public string pcClass = string.Empty;
        public BigDoubleSaveData pcMinuteRevenue = new BigDoubleSaveData();
        public BigDoubleSaveData basePartsCost = new BigDoubleSaveData();
        public BigDoubleSaveData price = new BigDoubleSaveData();
        /// <summary>
        /// Two units sit side by side: a float percent and an int in basis points, where 100 basis
        /// points equal one percent.
        /// </summary>
        public float discountPercent;
        public int markupBasisPoints;
        public bool isPinnedStarter;
        public bool isSold;
        /// <summary>
        /// Defaults to string.Empty like the other offer strings. No format for it is defined in
        /// this class.
        /// </summary>
        public string fingerprint = string.Empty;
    }
}
