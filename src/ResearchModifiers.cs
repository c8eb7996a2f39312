/*
 * Accumulates the effects of completed research in one object: numeric multipliers, shares and
 * chances, one-way flags, tier counters and sets of unlocked keys. Other code reads it through the
 * public getters and Is... queries, while internal methods apply each research effect as it is
 * granted. Reset restores the no-research baseline and the constructor calls it, so a new instance
 * and a reset one hold the same values. Add methods sum into a running total and then clamp, so
 * their result can depend on call order. Raise keeps the larger value and Lower the smaller, Set
 * filters or clamps its input, and Enable or Unlock never turn a flag off or remove a key; only
 * Reset does.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public sealed class ResearchModifiers
    {
        /// <summary>
        /// Tiers at or below this number count as unlocked without research. IsHardwareTierUnlocked
        /// compares against it directly, and Reset also puts this tier back in the set so that
        /// UnlockedHardwareTiers lists it.
        /// </summary>
        private const int BaselineUnlockedHardwareTier = 1;
        /// <summary>
        /// Floor used by ClampMultiplier when no other minimum is given, so a multiplier stacked
        /// with negative research stays positive: 1 + (-1.2) is stored as 0.05, not -0.2.
        /// </summary>
        private const float MinMultiplier = 0.05f;
        /// <summary>
        /// These caps and the interval floor are used only by the matching Add methods. For
        /// example, three +0.3 manual income bonuses give 1 + 0.9, which is stored as 1.5.
        /// </summary>
        private const float MaxManualIncomeMultiplier = 1.5f;
        private const float MaxCustomerIncomeMultiplier = 2.75f;
        private const float MinCustomerIntervalMultiplier = 0.6f;
        private const float MaxSessionDurationMultiplier = 2f;

        /// <summary>
        /// String sets use the default case-sensitive comparer. The component-tier and store-tag
        /// unlock methods store keys as given, while the others trim first; the queries look keys
        /// up exactly as passed.
        /// </summary>
        private readonly HashSet<int> unlockedHardwareTiers;
        /// <summary>
        /// Keys have the form "&lt;component type name&gt;:&lt;tier&gt;" or "Any:&lt;tier&gt;",
        /// matching what IsComponentTierUnlocked builds.
        /// </summary>
        private readonly HashSet<string> unlockedComponentTiers;
        private readonly HashSet<string> enabledPcStoreTags;
        private readonly HashSet<string> unlockedTaskbarPanelIds;
        private readonly HashSet<string> unlockedFullGamePreviewIds;
        private readonly HashSet<string> unlockedCanteenItemKeys;
        private readonly HashSet<string> unlockedCanteenMachineKeys;
        private readonly HashSet<string> unlockedFranchiseRegionKeys;
        private readonly HashSet<string> unlockedGameFeatureIds;
        /// <summary>
        /// Only records that a trait is available; the trait's rate and strength live in the two
        /// arrays below.
        /// </summary>
        private readonly HashSet<PcTraitType> unlockedPcTraits;
        /// <summary>
        /// Indexed by the numeric value of PcTraitType and sized to its count of defined values.
        /// Rates start at 1 and compound by multiplication; magnitudes start at 0 and keep the
        /// largest value set.
        /// </summary>
        private readonly float[] pcTraitRateMultipliers;
        private readonly float[] pcTraitMagnitudes;
        /// <summary>
        /// False until the first positive hover interval is applied, so that first interval
        /// replaces the 0.2 default even if it is longer; after that only shorter intervals are
        /// kept.
        /// </summary>
        private bool hasHoverClickInterval;

        /// <summary>
        /// Kept between 0.05 and 1.5 by AddManualIncomeMultiplier.
        /// </summary>
        public float ManualIncomeMultiplier { get; private set; }
        public float ManualClickPowerMultiplier { get; private set; }
        public float CustomerIncomeMultiplier { get; private set; }
        public float PcOutputMultiplier { get; private set; }
        /// <summary>
        /// Never below 0.6, so research can shorten this multiplier to at most 60% of its baseline.
        /// </summary>
        public float CustomerIntervalMultiplier { get; private set; }
        public float SessionDurationMultiplier { get; private set; }
        public float ResearchSpeedMultiplier { get; private set; }
        public float ResearchScanSpeedMultiplier { get; private set; }
        public float ResearchDecodeSpeedMultiplier { get; private set; }
        public float ResearchPointRequirementMultiplier { get; private set; }
        public float ResearchCostMultiplier { get; private set; }
        public bool IsManualHoldUnlocked { get; private set; }
        /// <summary>
        /// Defaults to 0.5 seconds. Once a cap is set, SetManualHoldInterval stores the smaller of
        /// the requested interval and the cap.
        /// </summary>
        public float ManualHoldIntervalSeconds { get; private set; }
        public bool IsHoverClickUnlocked { get; private set; }
        public float HoverClickIntervalSeconds { get; private set; }
        public float ResearchCostReduction { get; private set; }
        public float PcStorePriceReduction { get; private set; }
        public float RefundValueBonus { get; private set; }
        public float MarketDiscountChanceBonus { get; private set; }
        public float MarketDiscountMagnitudeBonus { get; private set; }
        public float MarketRefreshIntervalMultiplier { get; private set; }
        public float MarketHighTierWeightBonus { get; private set; }
        /// <summary>
        /// The two chances are clamped to 0..1 separately. The output multipliers default to 0.7
        /// and 0.55 and are replaced outright by any positive value.
        /// </summary>
        public float DualResearchPackageChance { get; private set; }
        public float TripleResearchPackageChance { get; private set; }
        public float DualResearchOutputMultiplier { get; private set; }
        public float TripleResearchOutputMultiplier { get; private set; }
        /// <summary>
        /// Step counters, capped by their Advance methods at 3, 14 and 3 respectively.
        /// </summary>
        public int NetworkLineTier { get; private set; }
        public int NetworkConnectionTier { get; private set; }
        public int CafeRatePlanTier { get; private set; }
        /// <summary>
        /// Never exceeds 2 and never drops; see UnlockDefragAutomationStage.
        /// </summary>
        public int DefragAutomationStage { get; private set; }
        public float DefragJunkCapMultiplier { get; private set; }
        /// <summary>
        /// At least 1 from Reset onward, and only ever raised.
        /// </summary>
        public int DefragParallelDrives { get; private set; }
        public float DefragReclaimedMultiplier { get; private set; }
        public bool AutoBuilderUnlocked { get; private set; }
        public bool AutoBuilderEmptyDesksUnlocked { get; private set; }
        public int AutoBuilderTierLimit { get; private set; }
        public float CanteenBuyChanceMultiplier { get; private set; }
        public int CanteenSlotBonus { get; private set; }
        /// <summary>
        /// Each of these getters returns the live set itself rather than a copy, so callers see
        /// later unlocks and Reset straight away.
        /// </summary>
        public IReadOnlyCollection<string> UnlockedCanteenItemKeys { get { return unlockedCanteenItemKeys; } }
        public IReadOnlyCollection<string> UnlockedCanteenMachineKeys { get { return unlockedCanteenMachineKeys; } }
        public IReadOnlyCollection<string> UnlockedFranchiseRegionKeys { get { return unlockedFranchiseRegionKeys; } }
        public IReadOnlyCollection<int> UnlockedHardwareTiers { get { return unlockedHardwareTiers; } }
        public IReadOnlyCollection<string> UnlockedComponentTiers { get { return unlockedComponentTiers; } }
        public IReadOnlyCollection<string> EnabledPcStoreTags { get { return enabledPcStoreTags; } }
        public IReadOnlyCollection<string> UnlockedTaskbarPanelIds { get { return unlockedTaskbarPanelIds; } }
        public IReadOnlyCollection<string> UnlockedFullGamePreviewIds { get { return unlockedFullGamePreviewIds; } }
        public float ReadyPcMarkupReduction { get; private set; }
        public float ReadyPcPriceMultiplier { get; private set; }
        public int ReadyPcQualityFloorBonus { get; private set; }
        public float ReadyPcQualityMultiplier { get; private set; }
        public float BuildCostReduction { get; private set; }
        public float BuildCostMultiplier { get; private set; }
        public float BuildQualityMultiplier { get; private set; }
        public bool IsBuildPanelUnlocked { get; private set; }
        public float SlotUnlockCostReduction { get; private set; }
        public float CustomerTipChance { get; private set; }
        public float CustomerTipIncomeMultiplier { get; private set; }
        public float PeakHourCustomerIncomeMultiplier { get; private set; }
        public float PeakHourCustomerIntervalMultiplier { get; private set; }
        public float ResearchStaffOutputMultiplier { get; private set; }
        public float ResearcherHireCostReduction { get; private set; }
        public bool IsNewbieUnlocked { get; private set; }
        public bool IsScriptKiddieUnlocked { get; private set; }
        public bool IsPhreakerUnlocked { get; private set; }
        public bool IsHackerUnlocked { get; private set; }
        public bool IsEliteUnlocked { get; private set; }
        public bool IsResearchChoiceSwitchUnlocked { get; private set; }
        public float ManualResearchChargeFloor { get; private set; }
        public float ManualClickResearchStaffSeconds { get; private set; }
        public bool IsManualResearchAdvancedOutputUnlocked { get; private set; }
        public int NetworkCapacityBonus { get; private set; }
        /// <summary>
        /// Starts at 15 seats after Reset and only grows, through RaiseHallSeatCapacity.
        /// </summary>
        public int HallSeatCapacity { get; private set; }
        public float NetworkPingReduction { get; private set; }
        public int NetworkLineQualityBonus { get; private set; }
        public bool PacketStormGameplayEnabled { get; private set; }
        public float PacketStormDurationSeconds { get; private set; }
        /// <summary>
        /// Stored as a double, although SetPacketStormCustomerIncomeMultiplier takes a float; the
        /// float widens to double without loss.
        /// </summary>
        public double PacketStormCustomerIncomeMultiplier { get; private set; }
        public float PacketStormChanceMultiplier { get; private set; }
        public bool PacketStormFreezeCustomerSessionTimers { get; private set; }
        public float PacketStormAddSessionSecondsOnEndMultiplier { get; private set; }
        public bool PacketStormDoubleRemainingSessionOnce { get; private set; }
        public int PacketStormCompletedUpgradeTier { get; private set; }
        public bool PacketStormPrimaryRouteUpgraded { get; private set; }
        public float CustomerFriendGroupChance { get; private set; }
        public float CustomerSessionRepeatChance { get; private set; }
        public float NightSessionDurationMultiplier { get; private set; }
        public bool ManualClicksUseLicenceBonus { get; private set; }
        public bool HoverClickTableSweep { get; private set; }
        /// <summary>
        /// Zero means no cap. A positive value bounds ManualHoldIntervalSeconds from above.
        /// </summary>
        public float ManualHoldIntervalCapSeconds { get; private set; }
        public bool FrameBurstCanTriggerTwice { get; private set; }
        public bool ControlsOnHoldAndHoverClicks { get; private set; }
        public bool BootBonusOnCanteenReturn { get; private set; }
        public bool PacketStormLineRetrain { get; private set; }
        public float PacketStormDoubleCreditChance { get; private set; }
        public int DefragUpgradeLevelBonus { get; private set; }
        public float DefragLagSurchargeJunkShare { get; private set; }
        public float DefragHandMoveRewardMultiplier { get; private set; }
        public float DefragAutomationRewardMultiplier { get; private set; }
        public bool CanteenSecondVisit { get; private set; }
        public float CanteenCoffeeStaffResearchSeconds { get; private set; }
        public float CanteenSaleMultiplier { get; private set; }
        public float CanteenPriceRaisePercent { get; private set; }
        public float CanteenProductEffectStrength { get; private set; }
        public int LicenceGameQualityMargin { get; private set; }
        public float LicenceLanTablemateIncomeBonus { get; private set; }
        public float LicenceGameBonusShare { get; private set; }
        public float LicenceSoftwareBonusShare { get; private set; }
        public float FranchiseMissedCallRewardShare { get; private set; }
        public float FranchiseCallIntervalMultiplier { get; private set; }
        public bool FranchiseAnsweredCallSendsTrialCd { get; private set; }
        public bool PeakHourLunchRush { get; private set; }
        public bool PeakHourLateClosing { get; private set; }
        public float HappyHourCanteenBuyChanceMultiplier { get; private set; }
        public float CanteenCanSackIncomeSeconds { get; private set; }
        public float MorningSessionDurationMultiplier { get; private set; }
        public float MorningCustomerIncomeMultiplier { get; private set; }
        public float ResearchCompletionCustomerIncomeMultiplier { get; private set; }
        public bool ManualResearchAutoKeeper { get; private set; }
        public float DefragCleanStaffResearchSeconds { get; private set; }
        public float FullTier10BugReportChance { get; private set; }
        public float FullTier10BugReportSeconds { get; private set; }
        public float DefragGhostFloorShare { get; private set; }
        public float MidnightStaffResearchSeconds { get; private set; }

        /// <summary>
        /// Creates the sets and one trait slot per PcTraitType, then starts from the no-research
        /// defaults that Reset gives.
        /// </summary>
        public ResearchModifiers()
        {
            unlockedHardwareTiers = new HashSet<int>();
            unlockedComponentTiers = new HashSet<string>();
            enabledPcStoreTags = new HashSet<string>();
            unlockedTaskbarPanelIds = new HashSet<string>();
            unlockedFullGamePreviewIds = new HashSet<string>();
            unlockedCanteenItemKeys = new HashSet<string>();
            unlockedCanteenMachineKeys = new HashSet<string>();
            unlockedFranchiseRegionKeys = new HashSet<string>();
            unlockedGameFeatureIds = new HashSet<string>();
            unlockedPcTraits = new HashSet<PcTraitType>();
            // The array length equals the number of defined PcTraitType values, so trait lookups
            // work for numeric values from 0 up to that count minus one.
            int traitCount = Enum.GetValues(typeof(PcTraitType)).Length;
            pcTraitRateMultipliers = new float[traitCount];
            pcTraitMagnitudes = new float[traitCount];
            // Reset must run after the arrays exist because it loops over their length. Without
            // it, every float property would start at 0 instead of its baseline, such as 1 for
            // multipliers.
            Reset();
        }

        /// <summary>
        /// Any tier at or below 1, including 0 and negative tiers, is unlocked without a lookup.
        /// Higher tiers need an earlier UnlockHardwareTier call.
        /// </summary>
        public bool IsHardwareTierUnlocked(int tier)
        {
            return tier <= BaselineUnlockedHardwareTier || unlockedHardwareTiers.Contains(tier);
        }

        public bool IsComponentTierUnlocked(PcComponentType componentType, int tier)
        {
            // Tier 1 and below need no research for any component type.
            if (tier <= 1)
            {
                return true;
            }

            // An "Any:" key unlocks the tier for every component type; a typed key, built from the
            // enum member name, unlocks it for that one type only. InvariantCulture keeps the
            // digits the same whatever the current culture. For tier 3, the code checks "Any:3"
            // first and then the typed key for 3.
            string anyKey = "Any:" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string typedKey = componentType + ":" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return unlockedComponentTiers.Contains(anyKey) || unlockedComponentTiers.Contains(typedKey);
        }

        public bool IsPcStoreTagEnabled(string tag)
        {
            // Null, empty and whitespace-only tags are never enabled. Any other tag must match a
            // stored tag exactly, since EnablePcStoreTag stores tags untrimmed.
            return !string.IsNullOrWhiteSpace(tag) && enabledPcStoreTags.Contains(tag);
        }

        public bool IsTaskbarPanelUnlocked(string panelId)
        {
            // Blank ids return false without touching the set. UnlockTaskbarPanel trims before
            // storing, so an id passed here with surrounding spaces will not match.
            return !string.IsNullOrWhiteSpace(panelId) && unlockedTaskbarPanelIds.Contains(panelId);
        }

        /// <summary>
        /// Returns the live set, like the other collection getters.
        /// </summary>
        public IReadOnlyCollection<string> UnlockedGameFeatureIds { get { return unlockedGameFeatureIds; } }

        public bool IsGameFeatureUnlocked(string featureId)
        {
            return !string.IsNullOrWhiteSpace(featureId) && unlockedGameFeatureIds.Contains(featureId);
        }

        internal void UnlockGameFeature(string featureId)
        {
            // Blank ids are ignored and others are stored trimmed. Adding the same id twice leaves
            // one entry.
            if (!string.IsNullOrWhiteSpace(featureId))
            {
                unlockedGameFeatureIds.Add(featureId.Trim());
            }
        }

        public bool IsCanteenItemUnlocked(string itemKey)
        {
            // Same pattern as the other string queries: blank keys are false, and other keys are
            // an exact, case-sensitive lookup.
            return !string.IsNullOrWhiteSpace(itemKey) && unlockedCanteenItemKeys.Contains(itemKey);
        }

        public bool IsCanteenMachineUnlocked(string machineKey)
        {
            return !string.IsNullOrWhiteSpace(machineKey) && unlockedCanteenMachineKeys.Contains(machineKey);
        }

        public bool IsFranchiseRegionUnlocked(string regionKey)
        {
            return !string.IsNullOrWhiteSpace(regionKey) && unlockedFranchiseRegionKeys.Contains(regionKey);
        }

        public bool IsFullGamePreviewUnlocked(string previewId)
        {
            return !string.IsNullOrWhiteSpace(previewId) && unlockedFullGamePreviewIds.Contains(previewId);
        }

        /// <summary>
        /// Restores the no-research baseline in place. Most multipliers go back to 1, bonuses,
        /// chances and reductions to 0, flags to false, and every set is emptied. Some baselines
        /// are not neutral: a 0.5 s hold interval, a 0.2 s hover interval, 15 hall seats, 7 s
        /// packet storms and a 1.5 hand-move defrag reward. The same set instances are kept, so
        /// collections handed out earlier stay valid and now appear empty.
        /// </summary>
        internal void Reset()
        {
            ManualIncomeMultiplier = 1f;
            ManualClickPowerMultiplier = 1f;
            CustomerIncomeMultiplier = 1f;
            PcOutputMultiplier = 1f;
            CustomerIntervalMultiplier = 1f;
            SessionDurationMultiplier = 1f;
            ResearchSpeedMultiplier = 1f;
            ResearchScanSpeedMultiplier = 1f;
            ResearchDecodeSpeedMultiplier = 1f;
            ResearchPointRequirementMultiplier = 1f;
            ResearchCostMultiplier = 1f;
            IsManualHoldUnlocked = false;
            ManualHoldIntervalSeconds = 0.5f;
            IsHoverClickUnlocked = false;
            HoverClickIntervalSeconds = 0.2f;
            // Cleared together with the interval, so the next SetHoverClickInterval call may
            // replace the default with any positive value, even a longer one.
            hasHoverClickInterval = false;
            ResearchCostReduction = 0f;
            PcStorePriceReduction = 0f;
            RefundValueBonus = 0f;
            MarketDiscountChanceBonus = 0f;
            MarketDiscountMagnitudeBonus = 0f;
            MarketRefreshIntervalMultiplier = 1f;
            MarketHighTierWeightBonus = 0f;
            DualResearchPackageChance = 0f;
            TripleResearchPackageChance = 0f;
            DualResearchOutputMultiplier = 0.7f;
            TripleResearchOutputMultiplier = 0.55f;
            NetworkLineTier = 0;
            NetworkConnectionTier = 0;
            CafeRatePlanTier = 0;
            DefragAutomationStage = 0;
            DefragJunkCapMultiplier = 1f;
            DefragParallelDrives = 1;
            DefragReclaimedMultiplier = 1f;
            AutoBuilderUnlocked = false;
            AutoBuilderEmptyDesksUnlocked = false;
            AutoBuilderTierLimit = 0;
            CanteenBuyChanceMultiplier = 1f;
            CanteenSlotBonus = 0;
            unlockedCanteenItemKeys.Clear();
            unlockedCanteenMachineKeys.Clear();
            unlockedFranchiseRegionKeys.Clear();
            unlockedGameFeatureIds.Clear();
            unlockedPcTraits.Clear();
            // Trait rates return to the neutral factor 1 and magnitudes to 0; the arrays keep
            // their length.
            for (int i = 0; i < pcTraitRateMultipliers.Length; i++)
            {
                pcTraitRateMultipliers[i] = 1f;
                pcTraitMagnitudes[i] = 0f;
            }
            unlockedHardwareTiers.Clear();
            // Re-added so that UnlockedHardwareTiers still lists the baseline tier after a reset.
            unlockedHardwareTiers.Add(BaselineUnlockedHardwareTier);
            unlockedComponentTiers.Clear();
            enabledPcStoreTags.Clear();
            unlockedTaskbarPanelIds.Clear();
            unlockedFullGamePreviewIds.Clear();
            ReadyPcMarkupReduction = 0f;
            ReadyPcPriceMultiplier = 1f;
            ReadyPcQualityFloorBonus = 0;
            ReadyPcQualityMultiplier = 1f;
            BuildCostReduction = 0f;
            BuildCostMultiplier = 1f;
            BuildQualityMultiplier = 1f;
            IsBuildPanelUnlocked = false;
            SlotUnlockCostReduction = 0f;
            CustomerTipChance = 0f;
            CustomerTipIncomeMultiplier = 0f;
            PeakHourCustomerIncomeMultiplier = 1f;
            PeakHourCustomerIntervalMultiplier = 1f;
            ResearchStaffOutputMultiplier = 1f;
            ResearcherHireCostReduction = 0f;
            IsNewbieUnlocked = false;
            IsScriptKiddieUnlocked = false;
            IsPhreakerUnlocked = false;
            IsHackerUnlocked = false;
            IsEliteUnlocked = false;
            IsResearchChoiceSwitchUnlocked = false;
            ManualResearchChargeFloor = 0f;
            ManualClickResearchStaffSeconds = 0f;
            IsManualResearchAdvancedOutputUnlocked = false;
            NetworkCapacityBonus = 0;
            HallSeatCapacity = 15;
            NetworkPingReduction = 0f;
            NetworkLineQualityBonus = 0;
            PacketStormGameplayEnabled = false;
            PacketStormDurationSeconds = 7f;
            PacketStormCustomerIncomeMultiplier = 1d;
            PacketStormChanceMultiplier = 1f;
            PacketStormFreezeCustomerSessionTimers = false;
            PacketStormAddSessionSecondsOnEndMultiplier = 0f;
            PacketStormDoubleRemainingSessionOnce = false;
            PacketStormCompletedUpgradeTier = 0;
            PacketStormPrimaryRouteUpgraded = false;
            CustomerFriendGroupChance = 0f;
            CustomerSessionRepeatChance = 0f;
            NightSessionDurationMultiplier = 1f;
            ManualClicksUseLicenceBonus = false;
            HoverClickTableSweep = false;
            ManualHoldIntervalCapSeconds = 0f;
            FrameBurstCanTriggerTwice = false;
            ControlsOnHoldAndHoverClicks = false;
            BootBonusOnCanteenReturn = false;
            PacketStormLineRetrain = false;
            PacketStormDoubleCreditChance = 0f;
            DefragUpgradeLevelBonus = 0;
            DefragLagSurchargeJunkShare = 0f;
            DefragHandMoveRewardMultiplier = 1.5f;
            DefragAutomationRewardMultiplier = 1f;
            CanteenSecondVisit = false;
            CanteenCoffeeStaffResearchSeconds = 0f;
            CanteenSaleMultiplier = 1f;
            CanteenPriceRaisePercent = 0f;
            CanteenProductEffectStrength = 1f;
            LicenceGameQualityMargin = 0;
            LicenceLanTablemateIncomeBonus = 0f;
            LicenceGameBonusShare = 0f;
            LicenceSoftwareBonusShare = 0f;
            FranchiseMissedCallRewardShare = 0f;
            FranchiseCallIntervalMultiplier = 1f;
            FranchiseAnsweredCallSendsTrialCd = false;
            PeakHourLunchRush = false;
            PeakHourLateClosing = false;
            HappyHourCanteenBuyChanceMultiplier = 1f;
            CanteenCanSackIncomeSeconds = 0f;
            MorningSessionDurationMultiplier = 1f;
            MorningCustomerIncomeMultiplier = 1f;
            ResearchCompletionCustomerIncomeMultiplier = 1f;
            ManualResearchAutoKeeper = false;
            DefragCleanStaffResearchSeconds = 0f;
            FullTier10BugReportChance = 0f;
            FullTier10BugReportSeconds = 0f;
            DefragGhostFloorShare = 0f;
            MidnightStaffResearchSeconds = 0f;
        }

        internal void AddManualIncomeMultiplier(float value)
        {
            // Sums and then clamps to 0.05..1.5 on each call, so order matters. Starting from 1,
            // adding 0.8 then -0.3 gives 1.5 then 1.2, while adding -0.3 then 0.8 gives 0.7 then
            // 1.5.
            ManualIncomeMultiplier = ClampMultiplier(ManualIncomeMultiplier + value, MinMultiplier, MaxManualIncomeMultiplier);
        }
        /// <summary>
        /// Replaces the value rather than adding to it; the value is floored at 0.05 with no upper
        /// cap.
        /// </summary>
        internal void SetManualClickPowerMultiplier(float value) { ManualClickPowerMultiplier = ClampMultiplier(value); }
        internal void AddCustomerIncomeMultiplier(float value)
        {
            // Clamped to 0.05..2.75, so for example 1 + 2 = 3 is stored as 2.75.
            CustomerIncomeMultiplier = ClampMultiplier(CustomerIncomeMultiplier + value, MinMultiplier, MaxCustomerIncomeMultiplier);
        }
        internal void AddPcOutputMultiplier(float value) 
        { 
            // Floored at 0.05 with no upper cap. AdvanceNetworkLineTier also feeds this total.
            PcOutputMultiplier = ClampMultiplier(PcOutputMultiplier + value); 
        }
        internal void AddCustomerIntervalMultiplier(float value)
        {
            // Floored at 0.6, so for example 1 + (-0.5) = 0.5 is stored as 0.6.
            CustomerIntervalMultiplier = ClampMultiplier(CustomerIntervalMultiplier + value, MinCustomerIntervalMultiplier, float.MaxValue);
        }
        internal void AddSessionDurationMultiplier(float value)
        {
            // Clamped to 0.05..2, so 1 + 1.5 is stored as 2.
            SessionDurationMultiplier = ClampMultiplier(SessionDurationMultiplier + value, MinMultiplier, MaxSessionDurationMultiplier);
        }
        internal void AddResearchSpeedMultiplier(float value)
        {
            // The research speed, scan, decode, point-requirement and cost multipliers all sum and
            // then floor at 0.05, with no cap.
            ResearchSpeedMultiplier = ClampMultiplier(ResearchSpeedMultiplier + value);
        }
        internal void AddResearchScanSpeedMultiplier(float value)
        {
            ResearchScanSpeedMultiplier = ClampMultiplier(ResearchScanSpeedMultiplier + value);
        }
        internal void AddResearchDecodeSpeedMultiplier(float value)
        {
            ResearchDecodeSpeedMultiplier = ClampMultiplier(ResearchDecodeSpeedMultiplier + value);
        }
        internal void AddResearchPointRequirementMultiplier(float value)
        {
            ResearchPointRequirementMultiplier = ClampMultiplier(ResearchPointRequirementMultiplier + value);
        }
        internal void AddResearchCostMultiplier(float value)
        {
            ResearchCostMultiplier = ClampMultiplier(ResearchCostMultiplier + value);
        }
        internal void UnlockManualHold(float intervalSeconds)
        {
            // Sets the flag first and then the interval. The interval goes through the cap and
            // ignores non-positive values, which leave the old interval in place.
            IsManualHoldUnlocked = true;
            SetManualHoldInterval(intervalSeconds);
        }

        internal void SetManualHoldInterval(float intervalSeconds)
        {
            // Non-positive intervals are ignored. A positive cap smaller than the request wins:
            // with a cap of 0.3, a request of 0.5 stores 0.3 and a request of 0.2 stores 0.2.
            // Unlike the hover interval, a later longer request replaces a shorter one.
            if (intervalSeconds > 0f) ManualHoldIntervalSeconds = ManualHoldIntervalCapSeconds > 0f && ManualHoldIntervalCapSeconds < intervalSeconds ? ManualHoldIntervalCapSeconds : intervalSeconds;
        }

        internal void UnlockHoverClick(float intervalSeconds)
        {
            // Sets the flag first, then applies the interval through SetHoverClickInterval's
            // keep-the-shortest rule.
            IsHoverClickUnlocked = true;
            SetHoverClickInterval(intervalSeconds);
        }

        internal void SetHoverClickInterval(float intervalSeconds)
        {
            // Example from a reset: 0.5 is stored because no interval has been set yet, then 0.3
            // replaces it, then 0.4 is ignored because it is longer.
            if (intervalSeconds > 0f && (!hasHoverClickInterval || intervalSeconds < HoverClickIntervalSeconds))
            {
                HoverClickIntervalSeconds = intervalSeconds;
                hasHoverClickInterval = true;
            }
        }
        /// <summary>
        /// The sum is clamped to 0..1, so two 0.6 reductions leave 1.
        /// </summary>
        internal void AddResearchCostReduction(float value) { ResearchCostReduction = Clamp01(ResearchCostReduction + value); }
        /// <summary>
        /// Clamped to -1..1, so a negative total is kept rather than floored at 0.
        /// </summary>
        internal void AddPcStorePriceReduction(float value) { PcStorePriceReduction = Clamp(PcStorePriceReduction + value, -1f, 1f); }
        /// <summary>
        /// Clamped to -0.95..5 after summing.
        /// </summary>
        internal void AddRefundValueBonus(float value) { RefundValueBonus = Clamp(RefundValueBonus + value, -0.95f, 5f); }
        internal void AddMarketDiscountChanceBonus(float value) { MarketDiscountChanceBonus = Clamp(MarketDiscountChanceBonus + value, -1f, 1f); }
        /// <summary>
        /// Clamped to 0..0.95, so the sum never reaches 1.
        /// </summary>
        internal void AddMarketDiscountMagnitudeBonus(float value) { MarketDiscountMagnitudeBonus = Clamp(MarketDiscountMagnitudeBonus + value, 0f, 0.95f); }
        internal void AddMarketRefreshIntervalMultiplier(float value) { MarketRefreshIntervalMultiplier = ClampMultiplier(MarketRefreshIntervalMultiplier + value); }
        /// <summary>
        /// Clamped to 0..1 after summing.
        /// </summary>
        internal void AddMarketHighTierWeightBonus(float value) { MarketHighTierWeightBonus = Clamp(MarketHighTierWeightBonus + value, 0f, 1f); }
        internal void AddDualResearchPackageChance(float value) { DualResearchPackageChance = Clamp01(DualResearchPackageChance + value); }
        internal void AddTripleResearchPackageChance(float value) { TripleResearchPackageChance = Clamp01(TripleResearchPackageChance + value); }
        /// <summary>
        /// Both replace the defaults of 0.7 and 0.55 with any positive value, larger or smaller;
        /// zero, negative and NaN inputs fail the test and are ignored.
        /// </summary>
        internal void SetDualResearchOutputMultiplier(float value) { if (value > 0f) DualResearchOutputMultiplier = value; }
        internal void SetTripleResearchOutputMultiplier(float value) { if (value > 0f) TripleResearchOutputMultiplier = value; }
        internal void AdvanceNetworkLineTier()
        {
            // The line tier stops at 3; further calls do nothing and add no output.
            if (NetworkLineTier >= 3)
            {
                return;
            }

            NetworkLineTier++;
            // Each step adds to PcOutputMultiplier: +0.15 at tier 1, +0.15 at tier 2 and +0.2 at
            // tier 3. From a baseline of 1, all three steps give 1.5.
            AddPcOutputMultiplier(NetworkLineTier == 1 ? 0.15f : NetworkLineTier == 2 ? 0.15f : 0.2f);
        }
        /// <summary>
        /// Each call moves up one step and stops at 14; CafeRatePlanTier likewise stops at 3.
        /// </summary>
        internal void AdvanceNetworkConnectionTier() { if (NetworkConnectionTier < 14) NetworkConnectionTier++; }
        internal void AdvanceCafeRatePlanTier() { if (CafeRatePlanTier < 3) CafeRatePlanTier++; }
        /// <summary>
        /// Takes the larger of the current stage and the request capped at 2. Stage 1 followed by a
        /// request of 5 gives 2, and a later request of 1 leaves 2.
        /// </summary>
        internal void UnlockDefragAutomationStage(int stage) { DefragAutomationStage = Math.Max(DefragAutomationStage, Math.Min(2, stage)); }
        /// <summary>
        /// NaN is rejected because the clamp would pass it through. The multiplier is floored at
        /// 0.05 and only ever rises.
        /// </summary>
        internal void RaiseDefragJunkCapMultiplier(float multiplier) { if (!float.IsNaN(multiplier)) DefragJunkCapMultiplier = Math.Max(DefragJunkCapMultiplier, ClampMultiplier(multiplier)); }
        /// <summary>
        /// Rounds to the nearest whole drive with ties to even (2.5 becomes 2, 3.5 becomes 4),
        /// keeps at least 1, and never lowers the current count.
        /// </summary>
        internal void RaiseDefragParallelDrives(float drives) { if (!float.IsNaN(drives) && !float.IsInfinity(drives)) DefragParallelDrives = Math.Max(DefragParallelDrives, Math.Max(1, (int)Math.Round(drives))); }
        internal void RaiseDefragReclaimedMultiplier(float multiplier) { if (!float.IsNaN(multiplier)) DefragReclaimedMultiplier = Math.Max(DefragReclaimedMultiplier, ClampMultiplier(multiplier)); }
        internal void UnlockAutoBuilder() { AutoBuilderUnlocked = true; }
        internal void UnlockAutoBuilderEmptyDesks() { AutoBuilderEmptyDesksUnlocked = true; }
        /// <summary>
        /// Rounded the same way as the drive count. A negative tier cannot lower the limit below
        /// its current value, which starts at 0.
        /// </summary>
        internal void RaiseAutoBuilderTierLimit(float tier) { if (!float.IsNaN(tier) && !float.IsInfinity(tier)) AutoBuilderTierLimit = Math.Max(AutoBuilderTierLimit, (int)Math.Round(tier)); }
        public bool IsPcTraitUnlocked(PcTraitType traitType) { return unlockedPcTraits.Contains(traitType); }
        public float GetPcTraitRateMultiplier(PcTraitType traitType)
        {
            int index = (int)traitType;
            // Values outside the array return the neutral rate 1 instead of throwing.
            return index >= 0 && index < pcTraitRateMultipliers.Length ? pcTraitRateMultipliers[index] : 1f;
        }
        public float GetPcTraitMagnitude(PcTraitType traitType)
        {
            int index = (int)traitType;
            // Values outside the array return 0.
            return index >= 0 && index < pcTraitMagnitudes.Length ? pcTraitMagnitudes[index] : 0f;
        }
        /// <summary>
        /// Unlocking does not touch the rate or magnitude arrays.
        /// </summary>
        internal void UnlockPcTrait(PcTraitType traitType) { unlockedPcTraits.Add(traitType); }
        internal void MultiplyPcTraitRate(PcTraitType traitType, float multiplier)
        {
            int index = (int)traitType;
            // Rates compound, so two calls with 0.8 leave 0.64. Non-positive multipliers and
            // out-of-range traits are ignored.
            if (index >= 0 && index < pcTraitRateMultipliers.Length && multiplier > 0f) pcTraitRateMultipliers[index] *= multiplier;
        }
        internal void SetPcTraitMagnitude(PcTraitType traitType, float magnitude)
        {
            int index = (int)traitType;
            // Keeps the largest magnitude seen, so 0.3 then 0.2 leaves 0.3. Negative magnitudes
            // and out-of-range traits are ignored.
            if (index >= 0 && index < pcTraitMagnitudes.Length && magnitude >= 0f) pcTraitMagnitudes[index] = Math.Max(pcTraitMagnitudes[index], magnitude);
        }
        /// <summary>
        /// Tiers of 0 and below are ignored, since IsHardwareTierUnlocked already treats them as
        /// unlocked.
        /// </summary>
        internal void UnlockHardwareTier(int tier) { if (tier > 0) unlockedHardwareTiers.Add(tier); }
        /// <summary>
        /// Stored without trimming, so the key must read exactly "Any:&lt;tier&gt;" or
        /// "&lt;type&gt;:&lt;tier&gt;" to match IsComponentTierUnlocked.
        /// </summary>
        internal void UnlockComponentTier(string key) { if (!string.IsNullOrWhiteSpace(key)) unlockedComponentTiers.Add(key); }
        internal void EnablePcStoreTag(string tag) { if (!string.IsNullOrWhiteSpace(tag)) enabledPcStoreTags.Add(tag); }
        internal void UnlockTaskbarPanel(string panelId) { if (!string.IsNullOrWhiteSpace(panelId)) unlockedTaskbarPanelIds.Add(panelId.Trim()); }
        internal void UnlockCanteenItem(string itemKey) { if (!string.IsNullOrWhiteSpace(itemKey)) unlockedCanteenItemKeys.Add(itemKey.Trim()); }
        internal void UnlockFranchiseRegion(string regionKey) { if (!string.IsNullOrWhiteSpace(regionKey)) unlockedFranchiseRegionKeys.Add(regionKey.Trim()); }
        /// <summary>
        /// Adds the percent straight onto the multiplier with no cap, so 0.25 moves 1 to 1.25.
        /// Zero, negative, NaN and infinite inputs are ignored.
        /// </summary>
        internal void AddCanteenBuyChanceMultiplier(float percent) { if (!float.IsNaN(percent) && !float.IsInfinity(percent) && percent > 0f) CanteenBuyChanceMultiplier += percent; }
        internal void AddCanteenSlotBonus(int slots) { if (slots > 0) CanteenSlotBonus += slots; }
        internal void UnlockCanteenMachine(string machineKey) { if (!string.IsNullOrWhiteSpace(machineKey)) unlockedCanteenMachineKeys.Add(machineKey.Trim()); }
        internal void UnlockFullGamePreview(string previewId) { if (!string.IsNullOrWhiteSpace(previewId)) unlockedFullGamePreviewIds.Add(previewId.Trim()); }
        internal void AddReadyPcMarkupReduction(float value) { ReadyPcMarkupReduction = Clamp01(ReadyPcMarkupReduction + value); }
        internal void AddReadyPcPriceMultiplier(float value) { ReadyPcPriceMultiplier = ClampMultiplier(ReadyPcPriceMultiplier + value); }
        /// <summary>
        /// Summed and floored at 0, with no upper cap.
        /// </summary>
        internal void AddReadyPcQualityFloorBonus(int value) { ReadyPcQualityFloorBonus += value; if (ReadyPcQualityFloorBonus < 0) ReadyPcQualityFloorBonus = 0; }
        internal void AddReadyPcQualityMultiplier(float value) { ReadyPcQualityMultiplier = ClampMultiplier(ReadyPcQualityMultiplier + value); }
        internal void AddBuildCostReduction(float value) { BuildCostReduction = Clamp01(BuildCostReduction + value); }
        internal void AddBuildCostMultiplier(float value) { BuildCostMultiplier = ClampMultiplier(BuildCostMultiplier + value); }
        internal void AddBuildQualityMultiplier(float value) { BuildQualityMultiplier = ClampMultiplier(BuildQualityMultiplier + value); }
        internal void UnlockBuildPanel() { IsBuildPanelUnlocked = true; }
        internal void AddSlotUnlockCostReduction(float value) { SlotUnlockCostReduction = Clamp01(SlotUnlockCostReduction + value); }
        internal void AddCustomerTipChance(float value) { CustomerTipChance = Clamp01(CustomerTipChance + value); }
        /// <summary>
        /// Clamped to 0..5. It starts at 0, unlike the income multipliers, which start at 1.
        /// </summary>
        internal void AddCustomerTipIncomeMultiplier(float value) { CustomerTipIncomeMultiplier = Clamp(CustomerTipIncomeMultiplier + value, 0f, 5f); }
        internal void AddPeakHourCustomerIncomeMultiplier(float value) { PeakHourCustomerIncomeMultiplier = ClampMultiplier(PeakHourCustomerIncomeMultiplier + value); }
        internal void AddPeakHourCustomerIntervalMultiplier(float value) { PeakHourCustomerIntervalMultiplier = ClampMultiplier(PeakHourCustomerIntervalMultiplier + value); }
        internal void AddResearchStaffOutputMultiplier(float value) { ResearchStaffOutputMultiplier = ClampMultiplier(ResearchStaffOutputMultiplier + value); }
        internal void AddResearcherHireCostReduction(float value) { ResearcherHireCostReduction = Clamp01(ResearcherHireCostReduction + value); }
        internal void UnlockScriptKiddie() { IsScriptKiddieUnlocked = true; }
        internal void UnlockNewbie() { IsNewbieUnlocked = true; }
        internal void UnlockPhreaker() { IsPhreakerUnlocked = true; }
        internal void UnlockHacker() { IsHackerUnlocked = true; }
        internal void UnlockElite() { IsEliteUnlocked = true; }
        internal void UnlockResearchChoiceSwitch() { IsResearchChoiceSwitchUnlocked = true; }
        /// <summary>
        /// Clamped to 0..1 first and kept only when higher, so the floor never drops.
        /// </summary>
        internal void RaiseManualResearchChargeFloor(float value) { float clamped = Clamp01(value); if (clamped > ManualResearchChargeFloor) ManualResearchChargeFloor = clamped; }
        /// <summary>
        /// Keeps the larger value. NaN already fails the first comparison, and positive infinity is
        /// rejected explicitly.
        /// </summary>
        internal void RaiseManualClickResearchStaffSeconds(float value) { if (value > ManualClickResearchStaffSeconds && !float.IsNaN(value) && !float.IsInfinity(value)) ManualClickResearchStaffSeconds = value; }
        internal void UnlockManualResearchAdvancedOutput() { IsManualResearchAdvancedOutputUnlocked = true; }
        /// <summary>
        /// Summed with no clamp, so negative values lower the bonus.
        /// </summary>
        internal void AddNetworkCapacityBonus(int value) { NetworkCapacityBonus += value; }
        /// <summary>
        /// Never lowers the seat count below its baseline of 15 or a larger earlier value.
        /// </summary>
        internal void RaiseHallSeatCapacity(int seats) { HallSeatCapacity = Math.Max(HallSeatCapacity, seats); }
        internal void AddNetworkPingReduction(float value) { NetworkPingReduction = Clamp01(NetworkPingReduction + value); }
        internal void AddNetworkLineQualityBonus(int value) { NetworkLineQualityBonus += value; }
        internal void EnablePacketStormGameplay() { PacketStormGameplayEnabled = true; }
        internal void SetPacketStormDurationSeconds(float value) { if (value > 0f) PacketStormDurationSeconds = value; }
        /// <summary>
        /// Rejects non-positive and NaN values.
        /// </summary>
        internal void SetPacketStormCustomerIncomeMultiplier(float value) { if (value > 0f) PacketStormCustomerIncomeMultiplier = value; }
        /// <summary>
        /// This multiplier can reach 0, unlike the other multipliers with their 0.05 floor.
        /// </summary>
        internal void AddPacketStormChanceMultiplier(float value) { PacketStormChanceMultiplier = ClampMultiplier(PacketStormChanceMultiplier + value, 0f, float.MaxValue); }
        /// <summary>
        /// Compounds: two calls with 0.5 leave a quarter of the earlier value. Non-positive factors
        /// are ignored.
        /// </summary>
        internal void MultiplyPacketStormChanceMultiplier(float value) { if (value > 0f) PacketStormChanceMultiplier = ClampMultiplier(PacketStormChanceMultiplier * value, 0f, float.MaxValue); }
        internal void UpgradePacketStormPrimaryRoute() { PacketStormPrimaryRouteUpgraded = true; }
        /// <summary>
        /// Passing false never clears the flag; only Reset does.
        /// </summary>
        internal void SetPacketStormFreezeCustomerSessionTimers(bool value) { if (value) PacketStormFreezeCustomerSessionTimers = true; }
        /// <summary>
        /// Kept only when larger than the current value, which starts at 0.
        /// </summary>
        internal void SetPacketStormAddSessionSecondsOnEndMultiplier(float value) { if (value > PacketStormAddSessionSecondsOnEndMultiplier) PacketStormAddSessionSecondsOnEndMultiplier = value; }
        /// <summary>
        /// As with the freeze flag, false is ignored.
        /// </summary>
        internal void SetPacketStormDoubleRemainingSessionOnce(bool value) { if (value) PacketStormDoubleRemainingSessionOnce = true; }
        /// <summary>
        /// Only raises the recorded tier.
        /// </summary>
        internal void SetPacketStormCompletedUpgradeTier(int value) { if (value > PacketStormCompletedUpgradeTier) PacketStormCompletedUpgradeTier = value; }
        /// <summary>
        /// Clamped to 0..1 and kept only when higher than the current chance.
        /// </summary>
        internal void RaiseCustomerFriendGroupChance(float value) { CustomerFriendGroupChance = UnityEngine.Mathf.Max(CustomerFriendGroupChance, Clamp01(value)); }
        internal void RaiseCustomerSessionRepeatChance(float value) { CustomerSessionRepeatChance = UnityEngine.Mathf.Max(CustomerSessionRepeatChance, Clamp01(value)); }
        /// <summary>
        /// Keeps the larger value with no clamp; the baseline is 1.
        /// </summary>
        internal void RaiseNightSessionDurationMultiplier(float value) { NightSessionDurationMultiplier = UnityEngine.Mathf.Max(NightSessionDurationMultiplier, value); }
        internal void EnableManualClicksUseLicenceBonus() { ManualClicksUseLicenceBonus = true; }
        internal void EnableHoverClickTableSweep() { HoverClickTableSweep = true; }
        internal void CapManualHoldInterval(float intervalSeconds)
        {
            // Non-positive caps are ignored.
            if (intervalSeconds <= 0f) return;
            // The cap only tightens: a new cap replaces the old one when no cap is set yet or when
            // the new one is shorter.
            if (ManualHoldIntervalCapSeconds <= 0f || intervalSeconds < ManualHoldIntervalCapSeconds) ManualHoldIntervalCapSeconds = intervalSeconds;
            // An interval already above the new cap is pulled down to it, so an interval of 0.5
            // with a new cap of 0.3 becomes 0.3. Later SetManualHoldInterval calls apply the same
            // cap.
            if (ManualHoldIntervalSeconds > ManualHoldIntervalCapSeconds) ManualHoldIntervalSeconds = ManualHoldIntervalCapSeconds;
        }
        internal void EnableFrameBurstSecondTrigger() { FrameBurstCanTriggerTwice = true; }
        internal void EnableControlsOnHoldAndHoverClicks() { ControlsOnHoldAndHoverClicks = true; }
        internal void EnableBootBonusOnCanteenReturn() { BootBonusOnCanteenReturn = true; }
        internal void EnablePacketStormLineRetrain() { PacketStormLineRetrain = true; }
        internal void RaisePacketStormDoubleCreditChance(float value) { PacketStormDoubleCreditChance = UnityEngine.Mathf.Max(PacketStormDoubleCreditChance, Clamp01(value)); }
        /// <summary>
        /// Rounded with ties to even, floored at 0, and never lowered.
        /// </summary>
        internal void RaiseDefragUpgradeLevelBonus(float levels) { if (!float.IsNaN(levels) && !float.IsInfinity(levels)) DefragUpgradeLevelBonus = Math.Max(DefragUpgradeLevelBonus, Math.Max(0, (int)Math.Round(levels))); }
        /// <summary>
        /// Clamped to 0..1 and kept only when larger.
        /// </summary>
        internal void RaiseDefragLagSurchargeJunkShare(float share) { DefragLagSurchargeJunkShare = UnityEngine.Mathf.Max(DefragLagSurchargeJunkShare, Clamp01(share)); }
        /// <summary>
        /// Floored at 0.05 and kept only when above the current value, which starts at 1.5, so
        /// smaller requests are ignored.
        /// </summary>
        internal void RaiseDefragHandMoveRewardMultiplier(float multiplier) { if (!float.IsNaN(multiplier)) DefragHandMoveRewardMultiplier = Math.Max(DefragHandMoveRewardMultiplier, ClampMultiplier(multiplier)); }
        internal void RaiseDefragAutomationRewardMultiplier(float multiplier) { if (!float.IsNaN(multiplier)) DefragAutomationRewardMultiplier = Math.Max(DefragAutomationRewardMultiplier, ClampMultiplier(multiplier)); }
        internal void EnableCanteenSecondVisit() { CanteenSecondVisit = true; }
        /// <summary>
        /// Keeps the larger finite value.
        /// </summary>
        internal void RaiseCanteenCoffeeStaffResearchSeconds(float seconds) { if (!float.IsNaN(seconds) && !float.IsInfinity(seconds)) CanteenCoffeeStaffResearchSeconds = Math.Max(CanteenCoffeeStaffResearchSeconds, seconds); }
        /// <summary>
        /// Turns a percent into a factor, so 0.2 gives 1.2. The factor is kept only when above the
        /// current value, which starts at 1, so a negative percent has no effect.
        /// </summary>
        internal void RaiseCanteenSaleMultiplier(float percent) { if (!float.IsNaN(percent)) CanteenSaleMultiplier = Math.Max(CanteenSaleMultiplier, ClampMultiplier(1f + percent)); }
        /// <summary>
        /// Sums positive finite percents with no cap; the total starts at 0.
        /// </summary>
        internal void AddCanteenPriceRaisePercent(float percent) { if (!float.IsNaN(percent) && !float.IsInfinity(percent) && percent > 0f) CanteenPriceRaisePercent += percent; }
        /// <summary>
        /// Same percent-to-factor rule as the sale multiplier: 0.5 gives 1.5, kept only if higher.
        /// </summary>
        internal void RaiseCanteenProductEffectStrength(float percent) { if (!float.IsNaN(percent)) CanteenProductEffectStrength = Math.Max(CanteenProductEffectStrength, ClampMultiplier(1f + percent)); }
        /// <summary>
        /// Rounded to a whole number with ties to even, floored at 0, and never lowered.
        /// </summary>
        internal void RaiseLicenceGameQualityMargin(float quality) { if (!float.IsNaN(quality) && !float.IsInfinity(quality)) LicenceGameQualityMargin = Math.Max(LicenceGameQualityMargin, Math.Max(0, (int)Math.Round(quality))); }
        /// <summary>
        /// Keeps the larger of the current bonus and the input floored at 0.
        /// </summary>
        internal void RaiseLicenceLanTablemateIncomeBonus(float percent) { if (!float.IsNaN(percent) && !float.IsInfinity(percent)) LicenceLanTablemateIncomeBonus = Math.Max(LicenceLanTablemateIncomeBonus, Math.Max(0f, percent)); }
        internal void RaiseLicenceBonusShare(bool games, float share)
        {
            // NaN and infinite shares are rejected before either field is touched.
            if (float.IsNaN(share) || float.IsInfinity(share)) return;
            // The flag picks the field: true updates the game share and false the software share.
            // Each keeps its larger value and never goes below 0.
            if (games) LicenceGameBonusShare = Math.Max(LicenceGameBonusShare, Math.Max(0f, share));
            else LicenceSoftwareBonusShare = Math.Max(LicenceSoftwareBonusShare, Math.Max(0f, share));
        }
        /// <summary>
        /// Clamped to 0..1 and kept only when larger.
        /// </summary>
        internal void RaiseFranchiseMissedCallRewardShare(float share) { FranchiseMissedCallRewardShare = UnityEngine.Mathf.Max(FranchiseMissedCallRewardShare, Clamp01(share)); }
        /// <summary>
        /// Only lowers: a positive value below the current multiplier, which starts at 1, replaces
        /// it. For example, 0.8 then 0.9 leaves 0.8.
        /// </summary>
        internal void LowerFranchiseCallIntervalMultiplier(float multiplier) { if (!float.IsNaN(multiplier) && multiplier > 0f && multiplier < FranchiseCallIntervalMultiplier) FranchiseCallIntervalMultiplier = multiplier; }
        internal void EnableFranchiseAnsweredCallSendsTrialCd() { FranchiseAnsweredCallSendsTrialCd = true; }
        internal void EnablePeakHourLunchRush() { PeakHourLunchRush = true; }
        internal void EnablePeakHourLateClosing() { PeakHourLateClosing = true; }
        /// <summary>
        /// Kept only when larger, with no clamp.
        /// </summary>
        internal void RaiseHappyHourCanteenBuyChanceMultiplier(float value) { if (!float.IsNaN(value) && value > HappyHourCanteenBuyChanceMultiplier) HappyHourCanteenBuyChanceMultiplier = value; }
        internal void RaiseCanteenCanSackIncomeSeconds(float seconds) { if (!float.IsNaN(seconds) && seconds > CanteenCanSackIncomeSeconds) CanteenCanSackIncomeSeconds = seconds; }
        internal void RaiseMorningSessionDurationMultiplier(float value) { if (!float.IsNaN(value) && value > MorningSessionDurationMultiplier) MorningSessionDurationMultiplier = value; }
        /// <summary>
        /// Adds positive percents onto the baseline of 1, so 0.1 and 0.2 give 1.3.
        /// </summary>
        internal void AddMorningCustomerIncomeMultiplier(float percent) { if (!float.IsNaN(percent) && percent > 0f) MorningCustomerIncomeMultiplier += percent; }
        internal void EnableManualResearchAutoKeeper() { ManualResearchAutoKeeper = true; }
        /// <summary>
        /// Same rule as the morning income bonus: positive percents add onto 1 with no cap.
        /// </summary>
        internal void AddResearchCompletionCustomerIncomeMultiplier(float percent) { if (!float.IsNaN(percent) && percent > 0f) ResearchCompletionCustomerIncomeMultiplier += percent; }
        internal void RaiseDefragCleanStaffResearchSeconds(float seconds) { if (!float.IsNaN(seconds) && !float.IsInfinity(seconds)) DefragCleanStaffResearchSeconds = Math.Max(DefragCleanStaffResearchSeconds, seconds); }
        /// <summary>
        /// Chance and seconds rise independently, each keeping its own maximum, and the chance is
        /// clamped to 0..1. Both are skipped when the seconds are NaN or infinite or the chance is
        /// NaN.
        /// </summary>
        internal void RaiseFullTier10BugReport(float chance, float seconds) { if (!float.IsNaN(seconds) && !float.IsInfinity(seconds) && !float.IsNaN(chance)) { FullTier10BugReportChance = Math.Max(FullTier10BugReportChance, Clamp01(chance)); FullTier10BugReportSeconds = Math.Max(FullTier10BugReportSeconds, seconds); } }
        /// <summary>
        /// Clamped to 0..1 and kept only when larger.
        /// </summary>
        internal void RaiseDefragGhostFloorShare(float share) { if (!float.IsNaN(share)) DefragGhostFloorShare = Math.Max(DefragGhostFloorShare, Clamp01(share)); }
        internal void RaiseMidnightStaffResearchSeconds(float seconds) { if (!float.IsNaN(seconds) && !float.IsInfinity(seconds)) MidnightStaffResearchSeconds = Math.Max(MidnightStaffResearchSeconds, seconds); }
        private static float ClampMultiplier(float value)
        {
            // Floors at 0.05 with no upper cap other than float.MaxValue.
            return ClampMultiplier(value, MinMultiplier, float.MaxValue);
        }
        private static float ClampMultiplier(float value, float min, float max)
        {
            // Returns min for values below it and max for values above it. NaN fails both
            // comparisons and comes back unchanged, which is why several callers check for NaN
            // first.
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }
        private static float Clamp01(float value)
        {
            // Clamps to 0..1; negative and positive infinity become 0 and 1.
            if (value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }
        private static float Clamp(float value, float min, float max)
        {
            // Same comparison order as ClampMultiplier, so NaN also passes through here.
            if (value < min) return min;
            return value > max ? max : value;
        }
    }
}
