/*
 * Research enums and the ResearchIds string table: categories, single or A/B choice modes, reasons
 * a choice switch is blocked, effect types, pipeline states, unlock condition types, wait kinds
 * and researcher types. ResearchEffectType is the only one here with explicit values, set in
 * numeric bands with gaps between some groups. The rest number from zero in declaration order.
 */
namespace InternetCafeIdle
{
public enum ResearchCategory
{
    Hardware,
    Operations,
    Market,
    Research,
    Network,
    Cafe,
    Customers,
    Finance,
}

public enum ResearchChoiceMode
{
    Single,
    ChoiceAorB,
}

public enum ResearchChoiceSwitchBlockReason
{
    None,
    NotUnlocked,
    NotChoiceResearch,
    NotCompleted,
    Locked,
    NoOtherChoice,
    CannotAfford,
}

/// <summary>
/// An implicit member takes the previous value plus one. A member inserted inside a band therefore
/// renumbers everything after it up to the next explicit value, and the explicit numbers below
/// anchor each band.
/// </summary>
public enum ResearchEffectType
{
    None,
    UnlockHardwareTier,
    PcStorePricePercent,
    ReadyPcPricePercent,
    CustomerIntervalPercent,
    CustomerSessionDurationPercent,
    CustomerIncomePercent,
    ResearchSpeedPercent,
    NetworkCapacityFlat,
    NetworkPingPercent,
    MarketDiscountPercent,
    /// <summary>
    /// MarketDiscountPercent is 10, so 11 has no member.
    /// </summary>
    MoneyFlat = 12,
    /// <summary>
    /// Starts the 100 band: CustomerIncomeMultiplier is 100, and the members run on to
    /// ResearchDecodeSpeedMultiplier at 106.
    /// </summary>
    CustomerIncomeMultiplier = 100,
    CustomerIntervalMultiplier,
    SessionDurationMultiplier,
    ManualIncomeMultiplier,
    ResearchSpeedMultiplier,
    ResearchScanSpeedMultiplier,
    ResearchDecodeSpeedMultiplier,
    /// <summary>
    /// Set to 108, which leaves 107 unused. UnlockComponentTier then jumps to 110, which leaves 109
    /// unused.
    /// </summary>
    MarketDiscountChanceBonus = 108,
    UnlockComponentTier = 110,
    UnlockPcStoreTag,
    ReadyPcMarkupReduction,
    ReadyPcQualityFloorBonus,
    BuildCostReduction,
    NetworkCapacityBonus,
    NetworkPingReduction,
    NetworkLineQualityBonus,
    OpenInternetCafe,
    UnlockManualHold,
    SetManualHoldInterval,
    ResearchCostReduction,
    SetNetworkConnection,
    RefundValueBonus,
    PcOutputMultiplier,
    /// <summary>
    /// Set to 126. PcOutputMultiplier above is 124, so 125 has no member.
    /// </summary>
    ResearchPointRequirementMultiplier = 126,
    ResearchCostMultiplier,
    BuildCostMultiplier,
    ReadyPcPriceMultiplier,
    DualResearchPackageChance,
    EnablePacketStormGameplay,
    PacketStormDurationSeconds,
    PacketStormCustomerIncomeMultiplier,
    PacketStormFreezeCustomerSessionTimers,
    PacketStormAddSessionSecondsOnEndMultiplier,
    PacketStormDoubleRemainingSessionOnce,
    PacketStormCompletedUpgradeTier,
    UnlockHoverClick,
    SetHoverClickInterval,
    UnlockTaskbarPanel,
    UnlockFullGamePreview,
    FreeMarketRefreshCharges,
    MarketDiscountMagnitudeBonus,
    /// <summary>
    /// Set to 145. MarketDiscountMagnitudeBonus above is 143, so 144 has no member.
    /// </summary>
    MarketRefreshIntervalMultiplier = 145,
    ReadyPcOfferCountBonus,
    ReadyPcQualityMultiplier,
    BuildQualityMultiplier,
    SlotUnlockCostReduction,
    CustomerTipChance,
    CustomerTipIncomeMultiplier,
    PeakHourCustomerIncomeMultiplier,
    PeakHourCustomerIntervalMultiplier,
    ResearchStaffOutputMultiplier,
    ResearcherHireCostReduction,
    MarketHighTierWeightBonus,
    PacketStormChanceMultiplier,
    UnlockPcTrait,
    PcTraitRateMultiplier,
    PcTraitMagnitude,
    TripleResearchPackageChance,
    DualResearchOutputMultiplier,
    TripleResearchOutputMultiplier,
    AdvanceNetworkLineTier,
    AdvanceCafeRatePlanTier,
    PacketStormFrequencyMultiplier,
    UpgradePacketStormPrimaryRoute,
    UnlockScriptKiddie,
    UnlockBuildPanel,
    UnlockNewbie,
    UnlockManualResearchAdvancedOutput,
    AdvanceNetworkConnectionTier,
    UnlockDefragAllHardDrives,
    UnlockDefragMaintenanceWizard,
    DefragJunkCapMultiplier,
    DefragParallelDrives,
    DefragReclaimedMultiplier,
    UnlockCanteenItems,
    CanteenBuyChanceMultiplier,
    UnlockFranchiseRegion,
    CanteenSlotBonus,
    UnlockCanteenMachine,
    UnlockAutoBuilder,
    UnlockAutoBuilderEmptyDesks,
    AutoBuilderTierLimit,
    SetHallSeatCapacity,
    UnlockResearchChoiceSwitch,
    ManualResearchChargeFloor,
    UnlockPhreaker,
    UnlockHacker,
    UnlockElite,
    CustomerFriendGroupChance,
    CustomerSessionRepeatChance,
    NightSessionDurationMultiplier,
    ManualClickLicenceBonus,
    HoverClickTableSweep,
    ManualHoldIntervalCap,
    FrameBurstSecondTrigger,
    ControlsOnHoldAndHoverClicks,
    BootBonusOnCanteenReturn,
    PacketStormLineRetrain,
    PacketStormDoubleCreditChance,
    DefragUpgradeLevelBonus,
    DefragLagSurchargeJunkShare,
    DefragHandMoveRewardMultiplier,
    DefragAutomationRewardMultiplier,
    CanteenSecondVisit,
    CanteenCoffeeStaffResearchSeconds,
    CanteenSaleMultiplier,
    CanteenProductEffectStrength,
    LicenceGameQualityMargin,
    /// <summary>
    /// Set to 213. LicenceGameQualityMargin is 211, so 212 is unused. LicenceLanTablemateIncome
    /// below is set to 217, after FranchiseAnsweredCallTrialCd at 215, which leaves 216 unused.
    /// </summary>
    FranchiseMissedCallRewardShare = 213,
    FranchiseCallIntervalMultiplier,
    FranchiseAnsweredCallTrialCd,
    LicenceLanTablemateIncome = 217,
    UnlockGameFeature,
    ManualClickResearchStaffSeconds,
    CanteenPriceRaisePercent,
    /// <summary>
    /// Set to 230. CanteenPriceRaisePercent above is 220, so 221 to 229 have no members.
    /// </summary>
    PeakHourLunchRush = 230,
    PeakHourLateClosing,
    HappyHourCanteenBuyChanceMultiplier,
    CanteenCanSackIncomeSeconds,
    MorningSessionDurationMultiplier,
    MorningCustomerIncomePercent,
    ResearchCompletionCustomerIncomePercent,
    ManualResearchAutoKeeper,
    /// <summary>
    /// Set to 240, after ManualResearchAutoKeeper at 237, which leaves 238 and 239 unused.
    /// </summary>
    LicenceGameBonusShare = 240,
    LicenceSoftwareBonusShare,
    /// <summary>
    /// This last band takes 250 to 253, ending at MidnightStaffResearchSeconds, the highest value
    /// in the enum. LicenceSoftwareBonusShare at 241 is the value just before it.
    /// </summary>
    DefragCleanStaffResearchSeconds = 250,
    FullTier10SessionStaffResearch,
    DefragGhostFloorShare,
    MidnightStaffResearchSeconds,
}

/// <summary>
/// The id is the string value, not the constant's name, and several differ: OpenInternetCafe holds
/// "OpenCafePermit" and HardwareTier4 holds "SlotARumorMill". Because these are const, each string
/// is copied into every use at compile time, so an edit takes effect only where code is rebuilt.
/// </summary>
public static class ResearchIds
{
    public const string OpenInternetCafe = "OpenCafePermit";
    public const string DoubleClickDriver = "DoubleClickDriver";
    public const string FastHoldInterrupt = "FastHoldInterrupt";
    public const string ManualResearchAccelerator = "ManualResearchAccelerator";
    public const string ManualResearchOverclock = "ManualResearchOverclock";
    public const string SuperClick = "SuperClick";
    public const string HyperHoverClick = "HyperHoverClick";
    public const string PacketStormI = "PacketStormI";
    public const string PacketStormII = "PacketStormII";
    public const string PacketStormIII = "PacketStormIII";
    public const string UndergroundBbs = "UndergroundBBS";
    public const string GoldMasterCd = "LastKnownGoodConfig";
    public const string HardwareTier4 = "SlotARumorMill";
    public const string HardwareTier5 = "MillenniumPartsIndex";
    public const string IspContractI = "DialUpLine56k";
    public const string IspContractII = "ISDNBasicLine";
    public const string IspContractIII = "DualISDNLine";
    public const string IspContractIV = "IspContractIV";
    public const string IspContractV = "IspContractV";
    public const string IspContractVI = "IspContractVI";
    public const string ContractLineChoice = "LineUpgrade";
    public const string ContractRateChoice = "CafeRatePlan";
    public const string BuildModeDiskette = "BuildModeDiskette";
    public const string BeigeBoxWarranty = "BeigeBoxWarranty";
    public const string RedStaplerBudget = "RedStaplerBudget";
    public const string DiskDefragmenter = "DiskDefragmenter";
    public const string RegistryChecker = "RegistryChecker";
    public const string AutoexecBat = "AutoexecBat";
    public const string BlueBoxSchematics = "BlueBoxSchematics";
    public const string RootShellAccount = "RootShellAccount";
    public const string InviteOnlyBoard = "InviteOnlyBoard";
    public const string HardwareTier6 = "DualSocketBoardManual";
    public const string HardwareTier7 = "GreyImportManifest";
    public const string HardwareTier8 = "BinningReport";
    public const string HardwareTier9 = "VaporPhaseCooler";
    public const string HardwareTier10 = "EngineeringSampleTray";
    public const string DebugExeScript = "DebugExeScript";
    public const string HexEditor = "HexEditor";
    public const string KernelDebugger = "KernelDebugger";
    public const string TurboButton = "TurboButton";
    public const string StaffPager = "StaffPager";
    public const string DistributedClient = "DistributedClient";
    public const string BeowulfCluster = "BeowulfCluster";
    public const string L2CacheModule = "L2CacheModule";
    public const string GraveyardShiftRoster = "GraveyardShiftRoster";
    public const string CanteenPriceGun = "CanteenPriceGun";
    public const string CanteenMillenniumMarkup = "CanteenMillenniumMarkup";
}

/// <summary>
/// Idle is 0, so a default ResearchPipelineState reads as Idle.
/// </summary>
public enum ResearchPipelineState
{
    Idle,
    ScanningSignal,
    Decoding,
    Discovered,
}

public enum ResearchUnlockConditionType
{
    CompletedResearch,
    ChosenResearchChoice,
    CafeOpen,
    ActivePcCountAtLeast,
    TotalEarnedAtLeast,
    SuccessfulManualClicksAtLeast,
    CustomerServedAtLeast,
    HardwareTierUnlocked,
    ResearcherCountAtLeast,
    CompletedResearchCountAtLeast,
    PcStoreUsed,
    ReadyPcInstalledAtLeast,
    CompletedResearchOrTotalEarnedAtLeast,
    CompletedResearchStrict,
    AllOtherResearchCompleted,
}

/// <summary>
/// None is 0 and therefore the default.
/// </summary>
public enum ResearchWaitKind
{
    None,
    Gate,
    Money,
    NothingToDecode,
}

/// <summary>
/// Intern is 0, so a default ResearcherType reads as Intern. The members run 0 to 4 in declaration
/// order.
/// </summary>
public enum ResearcherType
{
    Intern,
    ScriptKiddie,
    Phreaker,
    Hacker,
    Elite,
}
}
