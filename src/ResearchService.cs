/*
 * Owns the research state and runs the research pipeline. Each tick picks a package of one to
 * three eligible definitions, scans a signal for a fixed number of points, decodes every package
 * entry with combined staff and manual output, and then holds a short discovered delay before
 * starting the next package. Decoded research is bought with money, either as a single purchase or
 * by picking one of two choices. Buying applies effects to ResearchModifiers and publishes change
 * events, and RebuildModifiersFromState resets the modifiers and replays every completed effect.
 * The class also runs the manual research timing mini-game, researcher hiring, choice switching
 * with a doubling fee, wait-state reporting and save restore. Other services arrive through
 * setters and may be null, so most reads fall back to constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ResearchService
    {
        /// <summary>
        /// Created once in the constructor and never replaced. Restore methods and ticks change it
        /// in place, so references to it stay valid.
        /// </summary>
        public ResearchState State { get; }
        /// <summary>
        /// Reads through to State.Modifiers. A rebuild calls Reset on that same object and refills
        /// it, so a held reference sees the rebuilt values.
        /// </summary>
        public ResearchModifiers Modifiers { get { return State.Modifiers; } }
        /// <summary>
        /// Goes through IsResearchCompleted, so the alias table applies. The same id is the apex
        /// that the all-other-research gate leaves out by default.
        /// </summary>
        public bool IsDemoCompleted { get { return IsResearchCompleted("LastKnownGoodConfig"); } }
        /// <summary>
        /// Incremented by PublishModifierEvents and by the debug PC Store unlock. A reader can
        /// cache derived values and refresh them when this number changes. A nested rebuild
        /// increments it once, at the outer level.
        /// </summary>
        public int ModifierRevision { get; private set; }

        /// <summary>
        /// The debug PC Store flag opens hardware and components up to this tier without research;
        /// tier 1 is always open.
        /// </summary>
        private const int MaxDemoHardwareTier = 3;
        /// <summary>
        /// Fallback growth factors per hire, used only when no BalanceConfig is set. Each hire
        /// multiplies the previous price, so with n Interns already hired the next costs 25 ×
        /// 1.225^n.
        /// </summary>
        private const float FallbackInternCostGrowthMultiplier = 1.225f;
        private const float FallbackScriptKiddieCostGrowthMultiplier = 1.2625f;
        private const float FallbackPhreakerCostGrowthMultiplier = 1.3f;
        private const float FallbackHackerCostGrowthMultiplier = 1.3375f;
        private const float FallbackEliteCostGrowthMultiplier = 1.375f;
        /// <summary>
        /// The choice switch fee buys this many seconds of the current income basis and doubles for
        /// each earlier switch of the same research. The same constant is also the fallback
        /// starting price of a ScriptKiddie hire.
        /// </summary>
        public const int ChoiceSwitchFeeIncomeSeconds = 300;
        /// <summary>
        /// Source id carried by events published after a full rebuild, as opposed to a single
        /// research id.
        /// </summary>
        internal const string ModifierRebuildSourceId = "ResearchModifierRebuild";
        /// <summary>
        /// Seconds the pipeline stays in Discovered after a package finishes decoding, before the
        /// next package is searched for.
        /// </summary>
        private const float DecodeCompletionSignalSearchDelaySeconds = 2f;
        /// <summary>
        /// Fallback tuning for the manual research mini-game, each read only through its getter
        /// when balanceConfig is null. Charge values are fractions of the 0..1 charge bar, and
        /// OneWaySeconds values are the time for one pass across the bar.
        /// </summary>
        private const float FallbackManualResearchChargePerSuccess = 0.1f;
        private const float FallbackManualResearchMissPenalty = 0.03f;
        private const float FallbackManualResearchDangerPenalty = 0.05f;
        private const float FallbackManualResearchDecayPerSecond = 0.01f;
        /// <summary>
        /// Full-charge manual output per second for each tier: the starting tier, the tier after
        /// the Intern unlock, and the tier after the advanced output unlock.
        /// </summary>
        private const float FallbackManualResearchStartingOutputPerSecond = 6f;
        private const float FallbackManualResearchNewbieOutputPerSecond = 48f;
        private const float FallbackManualResearchScriptKiddieOutputPerSecond = 256f;
        private const float FallbackManualResearchCursorOneWaySeconds = 2.2f;
        private const float FallbackManualResearchCursorFastOneWaySeconds = 1.1f;
        private const float FallbackManualResearchCursorAccelerationThreshold = 0.5f;
        private const float FallbackManualResearchSuccessZoneMoveThreshold = 0.33f;
        private const float FallbackManualResearchSuccessZoneOneWaySeconds = 8.3f;
        private const float FallbackManualResearchDangerZoneThreshold = 0.66f;
        private const float FallbackManualResearchDangerZoneOneWaySeconds = 5.6f;
        private const float FallbackManualResearchAdvancedTimingSpeedMultiplier = 1.66f;
        /// <summary>
        /// Output share by charge band. Below the low threshold the share is a third of full
        /// output, up to the high threshold it is two thirds, and above it full output. Zero charge
        /// gives nothing.
        /// </summary>
        private const float LowManualResearchOutputMultiplier = 0.33333334f;
        private const float MediumManualResearchOutputMultiplier = 0.6666667f;
        /// <summary>
        /// Band edges on the 0..1 charge bar: 0.25 separates Red from Yellow and 0.66 separates
        /// Yellow from Green. The auto keeper tops charge up to the high edge and raises the charge
        /// floor to the low edge.
        /// </summary>
        internal const float ManualResearchLowChargeThreshold = 0.25f;
        internal const float ManualResearchHighChargeThreshold = 0.66f;
        /// <summary>
        /// Seconds between automatic charge top-ups once the auto keeper modifier is on.
        /// </summary>
        public const float ManualResearchAutoKeeperIntervalSeconds = 2.5f;
        /// <summary>
        /// Decay factor by manual research stage value: below 2 there is no reduction, from 2 the
        /// factor is 0.75, from 4 it is 0.55, and from 8 it is 0.4.
        /// </summary>
        private const float ManualResearchDecayFactorNoStage = 1f;
        private const float ManualResearchDecayFactorStage2 = 0.75f;
        private const float ManualResearchDecayFactorStage4 = 0.55f;
        private const float ManualResearchDecayFactorStage8 = 0.4f;

        private readonly WalletService wallet;
        private readonly InternetCafeRuntime runtime;
        private readonly GameRuntimeState runtimeState;
        private readonly RuntimeEventDispatcher events;
        private ResearchDatabase database;
        private BalanceConfig balanceConfig;
        private NetworkService network;
        private PcService pcs;
        private MarketService market;
        private ManualClickService manualClick;
        private CustomerService customers;
        /// <summary>
        /// Research chosen to lead the next package. It is dropped when read while no longer queued
        /// for decode, and after every package start whether or not it was used.
        /// </summary>
        private string pinnedNextResearchId = string.Empty;
        /// <summary>
        /// Keys already warned about, so each validation or effect problem is logged only once per
        /// service lifetime.
        /// </summary>
        private readonly HashSet<string> warnedResearchValidationIds = new HashSet<string>();
        private readonly HashSet<string> warnedEffectIssues = new HashSet<string>();
        /// <summary>
        /// Nesting depth of RebuildModifiersFromState. While it is above zero, ApplyEffects leaves
        /// publishing to the outermost rebuild.
        /// </summary>
        private int modifierRebuildDepth;
        /// <summary>
        /// Nesting depth of the choice switch quote pass. While it is positive, the fee income
        /// basis is measured once and reused.
        /// </summary>
        private int choiceSwitchQuotePassDepth;
        private bool hasChoiceSwitchPassBasis;
        private BigDouble choiceSwitchPassBasis;
        /// <summary>
        /// Set by ApplyEffects during a rebuild when any effect ran, so the outer rebuild knows
        /// whether to publish.
        /// </summary>
        private bool rebuildAppliedAnyEffect;
        /// <summary>
        /// Seconds left in the Discovered hold. Zero also means the hold is not armed, and the tick
        /// re-arms it to the full delay when it finds zero.
        /// </summary>
        private float decodedSignalSearchDelayRemaining;
        private float manualResearchAutoKeeperSeconds;
        /// <summary>
        /// Staff seconds banked by the grant methods and turned into points by the next scan or
        /// decode tick. The bonus counter is the part of the pending seconds that is left out of
        /// the paid event. Both counters are cleared at the end of every tick.
        /// </summary>
        private float pendingStaffResearchSeconds;
        private float pendingBonusStaffResearchSeconds;

        /// <summary>
        /// Services other than these four are injected later through setters and can stay null.
        /// Only the manual click event is subscribed here, so the research panel can be revealed
        /// between ticks.
        /// </summary>
        public ResearchService(
            WalletService wallet,
            InternetCafeRuntime runtime,
            GameRuntimeState runtimeState,
            RuntimeEventDispatcher events)
        {
            this.wallet = wallet;
            this.runtime = runtime;
            this.runtimeState = runtimeState;
            this.events = events;
            State = new ResearchState();

            if (events != null)
            {
                events.Subscribe<ManualClickCountChanged>(OnManualClickCountChanged);
            }
        }

        /// <summary>
        /// Assigning the database rebuilds the modifiers from completed research, then drops a
        /// restored package whose entries no longer meet their unlock conditions.
        /// ValidateRestoredActivePackage does nothing until a database exists, which is why it is
        /// called again here.
        /// </summary>
        public void SetDatabase(ResearchDatabase researchDatabase)
        {
            database = researchDatabase;

            RebuildModifiersFromState();
            ValidateRestoredActivePackage();
        }

        /// <summary>
        /// No rebuild follows. Costs, rates and required points read balanceConfig on every call,
        /// so the new config applies from the next read.
        /// </summary>
        public void SetBalanceConfig(BalanceConfig config)
        {
            balanceConfig = config;
        }

        public void SetNetworkService(NetworkService networkService)
        {
            network = networkService;
        }

        public void SetPcService(PcService pcService)
        {
            pcs = pcService;
        }

        public void SetMarketService(MarketService marketService)
        {
            market = marketService;
        }

        public void SetManualClickService(ManualClickService manualClickService)
        {
            manualClick = manualClickService;
        }

        public void SetCustomerService(CustomerService customerService)
        {
            customers = customerService;
        }

        public IReadOnlyList<ResearchDefinition> GetResearchDefinitions()
        {
            return GetDefinitions();
        }

        public bool TryGetResearchDefinition(string researchId, out ResearchDefinition definition)
        {
            return TryGetDefinition(researchId, out definition);
        }

        public bool IsResearchPanelRevealed()
        {
            return State.IsResearchPanelRevealed;
        }

        /// <summary>
        /// Revealed, decoded or completed all count, and blank ids are never revealed. An id is
        /// marked revealed when a signal scan for its package completes.
        /// </summary>
        public bool IsResearchRevealed(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId)
                && (State.IsRevealed(researchId) || IsResearchDecoded(researchId) || IsResearchCompleted(researchId));
        }

        /// <summary>
        /// Returns every definition whose status is not Locked, so completed, decoded and active
        /// research are included along with available research. Null entries are skipped.
        /// </summary>
        public IReadOnlyList<ResearchDefinition> GetAvailableResearch()
        {
            List<ResearchDefinition> available = new List<ResearchDefinition>();
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition != null && GetResearchStatus(definition.ResearchId) != ResearchStatus.Locked)
                {
                    available.Add(definition);
                }
            }

            return available;
        }

        /// <summary>
        /// Checks run in a fixed order: unknown id, completed one-shot research, completed
        /// repeatable research, package membership, decoded state, then unlock conditions. A
        /// completed repeatable research is Available again while its conditions still hold and
        /// Locked otherwise, so it is never reported as Active or Decoded.
        /// </summary>
        public ResearchStatus GetResearchStatus(string researchId)
        {
            ResearchDefinition definition;
            if (string.IsNullOrWhiteSpace(researchId) || !TryGetDefinition(researchId, out definition))
            {
                return ResearchStatus.Unknown;
            }

            if (IsResearchCompleted(researchId) && !definition.Repeatable)
            {
                return ResearchStatus.Completed;
            }

            if (IsResearchCompleted(researchId) && definition.Repeatable)
            {
                return IsResearchUnlocked(definition) ? ResearchStatus.Available : ResearchStatus.Locked;
            }

            // A package member reports Decoded once it is decoded. Otherwise it reports Decoded
            // during the Discovered hold and Active the rest of the time.
            if (State.ActivePackage.Contains(researchId) || State.ActiveResearchId == researchId)
            {
                if (IsResearchDecoded(researchId))
                {
                    return ResearchStatus.Decoded;
                }

                return State.PipelineState == ResearchPipelineState.Discovered ? ResearchStatus.Decoded : ResearchStatus.Active;
            }

            if (IsResearchDecoded(researchId))
            {
                return ResearchStatus.Decoded;
            }

            return IsResearchUnlocked(definition) ? ResearchStatus.Available : ResearchStatus.Locked;
        }

        public bool IsResearchDecoded(string researchId)
        {
            return State.IsDecoded(researchId);
        }

        /// <summary>
        /// Completion is looked up through the alias table, so an older id such as ClickReceipts
        /// answers for DoubleClickDriver. The decoded check above uses the id as given.
        /// </summary>
        public bool IsResearchCompleted(string researchId)
        {
            return State.IsCompleted(NormalizeResearchIdAlias(researchId));
        }

        public bool ArePcStoreClarityTagsUnlocked()
        {
            return true;
        }

        public bool IsPcStoreTagEnabled(string tagId)
        {
            return Modifiers != null && Modifiers.IsPcStoreTagEnabled(tagId);
        }

        /// <summary>
        /// Tier 1 and below are always open, and the debug flag opens tiers up to 3. Higher tiers
        /// need an UnlockHardwareTier effect to be in the modifier set.
        /// </summary>
        public bool IsHardwareTierUnlocked(int tier)
        {
            if ((State.PcStoreUnlockedForDebug && tier <= MaxDemoHardwareTier) || tier <= 1)
            {
                return true;
            }

            return Modifiers != null && Modifiers.IsHardwareTierUnlocked(tier);
        }

        /// <summary>
        /// Starts from 1, or from 3 with the debug flag, and raises that to the largest tier in the
        /// unlocked set. The set does not have to be contiguous, so a lone tier 5 unlock returns 5.
        /// </summary>
        public int GetHighestUnlockedHardwareTier()
        {
            int highestUnlockedTier = State.PcStoreUnlockedForDebug ? MaxDemoHardwareTier : 1;
            if (Modifiers == null || Modifiers.UnlockedHardwareTiers == null)
            {
                return highestUnlockedTier;
            }

            foreach (int tier in Modifiers.UnlockedHardwareTiers)
            {
                if (tier > highestUnlockedTier)
                {
                    highestUnlockedTier = tier;
                }
            }

            return highestUnlockedTier;
        }

        /// <summary>
        /// A null asset counts as unlocked; otherwise the asset is converted to its runtime
        /// definition and checked by the overload below.
        /// </summary>
        public bool IsComponentUnlocked(PcComponentDefinitionAsset componentDefinition)
        {
            return componentDefinition == null ? true : IsComponentUnlocked(componentDefinition.ToRuntimeDefinition());
        }

        /// <summary>
        /// Checks run in order. Non-gameplay component types are locked. The debug flag opens tiers
        /// up to 3. Null or AlwaysUnlocked definitions are open. A required research must be
        /// completed, not merely decoded. The tier must be open, globally or through a component
        /// tier key. Finally, any store tag must be enabled.
        /// </summary>
        public bool IsComponentUnlocked(PcComponentDefinition componentDefinition)
        {
            if (componentDefinition != null && !PcComponentRules.IsGameplayComponentType(componentDefinition.ComponentType))
            {
                return false;
            }

            if (State.PcStoreUnlockedForDebug && componentDefinition != null && componentDefinition.Tier <= MaxDemoHardwareTier)
            {
                return true;
            }

            if (componentDefinition == null || componentDefinition.AlwaysUnlocked)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(componentDefinition.RequiredResearchId) && !IsResearchCompleted(componentDefinition.RequiredResearchId))
            {
                return false;
            }

            // The per-component key lets research open one component type at a tier without
            // opening that whole hardware tier.
            if (!IsHardwareTierUnlocked(componentDefinition.Tier) &&
                (Modifiers == null || !Modifiers.IsComponentTierUnlocked(componentDefinition.ComponentType, componentDefinition.Tier)))
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(componentDefinition.StoreTag) ||
                   (Modifiers != null && Modifiers.IsPcStoreTagEnabled(componentDefinition.StoreTag));
        }

        public string GetLockedReason(PcComponentDefinitionAsset componentDefinition)
        {
            return componentDefinition == null ? string.Empty : GetLockedReason(componentDefinition.ToRuntimeDefinition());
        }

        /// <summary>
        /// Follows the same order as IsComponentUnlocked and reports the first reason that applies.
        /// Every reason uses the research requirement text: it names the required research, the
        /// store tag resolved as a research name, or the research tied to the hardware tier.
        /// Returns empty for null or unlocked definitions.
        /// </summary>
        public string GetLockedReason(PcComponentDefinition componentDefinition)
        {
            if (componentDefinition == null || IsComponentUnlocked(componentDefinition))
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(componentDefinition.RequiredResearchId) && !IsResearchCompleted(componentDefinition.RequiredResearchId))
            {
                return Loc.Format("research.requirement.research", FormatResearchName(componentDefinition.RequiredResearchId));
            }

            if (!string.IsNullOrWhiteSpace(componentDefinition.StoreTag) && (Modifiers == null || !Modifiers.IsPcStoreTagEnabled(componentDefinition.StoreTag)))
            {
                return Loc.Format("research.requirement.research", FormatResearchName(componentDefinition.StoreTag));
            }

            return Loc.Format("research.requirement.research", GetHardwareTierDisplayName(componentDefinition.Tier));
        }

        public bool IsBuildPanelUnlocked()
        {
            return State.PcStoreUnlockedForDebug || (Modifiers != null && Modifiers.IsBuildPanelUnlocked);
        }

        public bool IsGameFeatureUnlocked(string featureId)
        {
            return Modifiers != null && Modifiers.IsGameFeatureUnlocked(featureId);
        }

        public bool IsPacketSnifferUnlocked()
        {
            return IsGameFeatureUnlocked("PacketSniffer");
        }

        /// <summary>
        /// True only when Packet Sniffer is unlocked and the research could lead a new package
        /// right now: defined, not completed, not decoded, not already in the active package, and
        /// unlocked. Choice research may lead a package.
        /// </summary>
        public bool IsResearchQueuedForDecode(string researchId)
        {
            ResearchDefinition definition;
            return IsPacketSnifferUnlocked() &&
                   TryGetDefinition(researchId, out definition) &&
                   IsEligibleForPackage(definition, true);
        }

        /// <summary>
        /// A pin that is no longer queued, for example because it was decoded or its feature was
        /// lost, is erased when read.
        /// </summary>
        public string GetPinnedNextResearchId()
        {
            if (!string.IsNullOrEmpty(pinnedNextResearchId) && !IsResearchQueuedForDecode(pinnedNextResearchId))
            {
                pinnedNextResearchId = string.Empty;
            }

            return pinnedNextResearchId;
        }

        public bool IsResearchPinnedNext(string researchId)
        {
            return !string.IsNullOrWhiteSpace(researchId) && GetPinnedNextResearchId() == researchId;
        }

        /// <summary>
        /// The Packet Sniffer check comes first so the caller gets the more specific message. A
        /// successful pin replaces any earlier one and takes effect at the next package start.
        /// </summary>
        public RuntimeActionResult TryPinNextResearch(string researchId)
        {
            if (!IsPacketSnifferUnlocked())
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Packet Sniffer is not unlocked.");
            }

            if (!IsResearchQueuedForDecode(researchId))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research is not queued for decoding.");
            }

            pinnedNextResearchId = researchId;
            return RuntimeActionResult.Success();
        }

        public bool HasChoiceBeenSelected(string researchId)
        {
            return State.HasSelectedChoice(researchId);
        }

        public string GetSelectedChoiceId(string researchId)
        {
            return State.GetSelectedChoiceId(researchId);
        }

        public IReadOnlyCollection<string> GetSkippedChoiceIds(string researchId)
        {
            return State.GetSkippedChoiceIds(researchId);
        }

        /// <summary>
        /// Active package progress takes priority because it is the live value during decoding.
        /// Other research falls back to the stored per-research progress, and negative values or
        /// blank ids read as zero.
        /// </summary>
        public float GetResearchProgress(string researchId)
        {
            if (State.ActivePackage.Contains(researchId))
            {
                return State.ActivePackage.GetProgress(researchId);
            }

            float progress;
            return !string.IsNullOrWhiteSpace(researchId) && State.ProgressByResearchId.TryGetValue(researchId, out progress)
                ? Math.Max(0f, progress)
                : 0f;
        }

        /// <summary>
        /// Research that needs zero points reads as fully done once decoded or completed, and as
        /// empty before that. Otherwise the result is progress over the requirement, clamped to
        /// 0..1: 30 of 120 points gives 0.25.
        /// </summary>
        public float GetResearchProgress01(string researchId)
        {
            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition))
            {
                return 0f;
            }

            float requiredPoints = GetRequiredResearchPoints(definition);
            if (requiredPoints <= 0f)
            {
                return IsResearchDecoded(researchId) || IsResearchCompleted(researchId) ? 1f : 0f;
            }

            float progress01 = GetResearchProgress(researchId) / requiredPoints;
            return Mathf.Clamp01(progress01);
        }

        /// <summary>
        /// Unknown ids need zero points.
        /// </summary>
        internal float GetRequiredResearchPoints(string researchId)
        {
            ResearchDefinition definition;
            return TryGetDefinition(researchId, out definition) ? GetRequiredResearchPoints(definition) : 0f;
        }

        /// <summary>
        /// Unknown ids cost zero. Known ids pass their catalog money cost through balance
        /// escalation and the research cost modifiers.
        /// </summary>
        public BigDouble GetResearchPurchaseCost(string researchId)
        {
            ResearchDefinition definition;
            return !TryGetDefinition(researchId, out definition) ? BigDouble.Zero : GetAdjustedResearchCost(definition.MoneyCost);
        }

        /// <summary>
        /// A choice may override the research's money cost. Whichever base is used goes through the
        /// same adjustment as single-choice research.
        /// </summary>
        public BigDouble GetResearchChoicePurchaseCost(string researchId, string choiceId)
        {
            ResearchDefinition definition;
            ResearchChoiceDefinition choice;
            if (!TryGetDefinition(researchId, out definition) || !definition.TryGetChoice(choiceId, out choice))
            {
                return BigDouble.Zero;
            }

            BigDouble baseCost = choice.HasMoneyCostOverride ? choice.OptionalMoneyCostOverride : definition.MoneyCost;
            return GetAdjustedResearchCost(baseCost);
        }

        /// <summary>
        /// Prefers the amount recorded at purchase, which already includes every adjustment; debug
        /// completion records zero. Without a record it returns the unadjusted catalog cost of the
        /// selected choice or of the research.
        /// </summary>
        public BigDouble GetCompletedResearchPaidAmountOrFallback(string researchId)
        {
            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition))
            {
                return BigDouble.Zero;
            }

            BigDouble recordedAmount;
            if (State.TryGetResearchPurchaseAmount(researchId, out recordedAmount))
            {
                return recordedAmount;
            }

            ResearchChoiceDefinition selectedChoice;
            if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB &&
                definition.TryGetChoice(GetSelectedChoiceId(researchId), out selectedChoice))
            {
                return selectedChoice.HasMoneyCostOverride ? selectedChoice.OptionalMoneyCostOverride : definition.MoneyCost;
            }

            return definition.MoneyCost;
        }

        public bool CanPurchaseResearch(string researchId)
        {
            return CanCompleteResearch(researchId);
        }

        public RuntimeActionResult TryPurchaseResearch(string researchId)
        {
            return TryCompleteResearch(researchId);
        }

        public RuntimeActionResult TryPurchaseResearchChoice(string researchId, string choiceId)
        {
            return TryChooseResearchOption(researchId, choiceId);
        }

        /// <summary>
        /// Finds the first prerequisite that must be completed before this research can be bought.
        /// Unlock checks accept a decoded prerequisite, so a research can finish decoding before
        /// its prerequisite is bought; this check then holds its purchase back. Returns false with
        /// a null blocker when every such prerequisite is completed or when an unmet one has no
        /// definition.
        /// </summary>
        public bool TryGetInstallBlocker(string researchId, out ResearchDefinition blocker)
        {
            blocker = null;
            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition))
            {
                return false;
            }

            IReadOnlyList<ResearchUnlockCondition> conditions = definition.UnlockConditions;
            for (int i = 0; conditions != null && i < conditions.Count; i++)
            {
                ResearchUnlockCondition condition = conditions[i];
                // Only completion-type conditions can block. The either-or condition blocks only
                // while total earnings are below its threshold or there is no wallet, because
                // earning enough satisfies it without the research.
                if (condition == null ||
                    (condition.ConditionType != ResearchUnlockConditionType.CompletedResearch
                     && condition.ConditionType != ResearchUnlockConditionType.CompletedResearchStrict
                     && !(condition.ConditionType == ResearchUnlockConditionType.CompletedResearchOrTotalEarnedAtLeast
                          && (wallet == null || wallet.TotalEarned < condition.MoneyValue))))
                    continue;

                // A prerequisite that is already completed never blocks, even if it is repeatable.
                if (IsResearchCompleted(condition.IdValue))
                {
                    continue;
                }

                if (TryGetDefinition(condition.IdValue, out blocker))
                {
                    return true;
                }
            }

            blocker = null;
            return false;
        }

        /// <summary>
        /// Mirrors the checks in TryCompleteResearchCore. Without a wallet, cost never blocks.
        /// </summary>
        public bool CanCompleteResearch(string researchId)
        {
            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition))
            {
                return false;
            }

            ResearchDefinition blocker;
            return GetResearchStatus(researchId) == ResearchStatus.Decoded
                && definition.ChoiceMode == ResearchChoiceMode.Single
                && !TryGetInstallBlocker(researchId, out blocker)
                && (wallet == null || wallet.CanAfford(GetResearchPurchaseCost(researchId)));
        }

        /// <summary>
        /// Mirrors TryChooseResearchOptionCore: an A/B research, a known choice, no choice selected
        /// yet, decoded, no install blocker, a contract choice that is not maxed, and an affordable
        /// price.
        /// </summary>
        public bool CanChooseResearchOption(string researchId, string choiceId)
        {
            ResearchDefinition definition;
            ResearchChoiceDefinition choice;
            ResearchDefinition blocker;
            return TryGetDefinition(researchId, out definition)
                && definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB
                && definition.TryGetChoice(choiceId, out choice)
                && !HasChoiceBeenSelected(researchId)
                && IsResearchDecoded(researchId)
                && (!TryGetInstallBlocker(researchId, out blocker))
                && IsContractChoiceAvailable(researchId, choiceId)
                && (wallet == null || wallet.CanAfford(GetResearchChoicePurchaseCost(researchId, choiceId)));
        }

        /// <summary>
        /// These tooling entry points skip the install order check but still spend money and still
        /// require decoded status.
        /// </summary>
        public RuntimeActionResult TryPurchaseResearchForTooling(string researchId)
        {
            return TryCompleteResearchCore(researchId, true);
        }

        public RuntimeActionResult TryPurchaseResearchChoiceForTooling(string researchId, string choiceId)
        {
            return TryChooseResearchOptionCore(researchId, choiceId, true);
        }

        public RuntimeActionResult TryCompleteResearch(string researchId)
        {
            return TryCompleteResearchCore(researchId, false);
        }

        /// <summary>
        /// The order matters. Status and blocker checks come first, then the spend, the record of
        /// the paid amount, ResearchPurchaseStarting, the effects and finally completion. Effects
        /// are applied before completion, so ResearchCompleted subscribers already see the new
        /// modifiers. A failed spend returns before any state changes.
        /// </summary>
        private RuntimeActionResult TryCompleteResearchCore(string researchId, bool ignoreInstallOrder)
        {
            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research is not ready to complete.");
            }

            ResearchDefinition blocker;
            if (GetResearchStatus(researchId) != ResearchStatus.Decoded
                || definition.ChoiceMode != ResearchChoiceMode.Single
                || (!ignoreInstallOrder && TryGetInstallBlocker(researchId, out blocker)))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research is not ready to complete.");
            }

            // The cost is recomputed here rather than reused from CanCompleteResearch, so the
            // amount spent and recorded is the current adjusted cost.
            BigDouble cost = GetAdjustedResearchCost(definition.MoneyCost);
            RuntimeActionResult spendResult = SpendResearchCost(cost, "Purchase research");
            if (spendResult.Failed)
            {
                return spendResult;
            }

            State.RecordResearchPurchaseAmount(definition.ResearchId, cost);
            if (events != null)
            {
                events.Publish(new ResearchPurchaseStarting(definition.ResearchId, string.Empty, false, null));
            }

            ApplySingleChoiceEffects(definition, false);
            CompleteDataDrivenResearch(definition);
            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult TryChooseResearchOption(string researchId, string choiceId)
        {
            return TryChooseResearchOptionCore(researchId, choiceId, false);
        }

        /// <summary>
        /// Follows the same sequence as single-choice research, but the choice is recorded before
        /// its effects apply. Selected-choice lookups inside ApplyEffect, such as the Packet Storm
        /// route upgrade, therefore already see it. ResearchChoiceSelected is published last, after
        /// completion.
        /// </summary>
        private RuntimeActionResult TryChooseResearchOptionCore(string researchId, string choiceId, bool ignoreInstallOrder)
        {
            ResearchDefinition definition;
            ResearchChoiceDefinition choice;
            if (!TryGetDefinition(researchId, out definition)
                || definition.ChoiceMode != ResearchChoiceMode.ChoiceAorB
                || !definition.TryGetChoice(choiceId, out choice)
                || HasChoiceBeenSelected(researchId)
                || !IsResearchDecoded(researchId))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research choice is not available.");
            }

            ResearchDefinition blocker;
            if ((!ignoreInstallOrder && TryGetInstallBlocker(researchId, out blocker)) || !IsContractChoiceAvailable(researchId, choiceId))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research choice is not available.");
            }

            BigDouble baseCost = choice.HasMoneyCostOverride ? choice.OptionalMoneyCostOverride : definition.MoneyCost;
            BigDouble cost = GetAdjustedResearchCost(baseCost);
            RuntimeActionResult spendResult = SpendResearchCost(cost, "Purchase research choice");
            if (spendResult.Failed)
            {
                return spendResult;
            }

            State.RecordResearchPurchaseAmount(definition.ResearchId, cost);
            if (events != null)
            {
                events.Publish(new ResearchPurchaseStarting(definition.ResearchId, choiceId, false, null));
            }

            RecordResearchChoice(definition, choiceId);
            ApplyChoiceEffects(definition, choice, false);
            CompleteDataDrivenResearch(definition);

            if (events != null)
            {
                events.Publish(new ResearchChoiceSelected(researchId, choiceId, choice.DisplayName));
            }
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Non-contract research always allows both choices. On ISP contracts each choice stops
        /// being offered once its tier reaches 3, and any choice id other than the two known ones
        /// is never available.
        /// </summary>
        private bool IsContractChoiceAvailable(string researchId, string choiceId)
        {
            if (!IsIspContract(researchId))
            {
                return true;
            }

            if (choiceId == "LineUpgrade")
            {
                return Modifiers == null || Modifiers.NetworkLineTier < 3;
            }

            return choiceId == "CafeRatePlan" && (Modifiers == null || Modifiers.CafeRatePlanTier < 3);
        }

        public bool IsContractChoiceMaxed(string researchId, string choiceId)
        {
            return IsIspContract(researchId) && !IsContractChoiceAvailable(researchId, choiceId);
        }

        /// <summary>
        /// Combines the next network step with the next tier step of the chosen option. Tier 0
        /// shows the tier_1 text, tier 1 shows tier_2, tier 2 shows tier_3, and any other tier
        /// shows the complete text. Non-contract research and unknown choices get an empty string.
        /// </summary>
        public string GetContractChoiceRuntimeSummary(string researchId, string choiceId)
        {
            if (!IsIspContract(researchId))
            {
                return string.Empty;
            }

            string networkStep = GetNextContractNetworkSummary();
            string optionStep;
            if (choiceId == "LineUpgrade")
            {
                int tier = Modifiers != null ? Modifiers.NetworkLineTier : 0;
                optionStep = tier == 2
                    ? Loc.Get("research.contract.line_optimization.tier_3")
                    : tier == 1
                        ? Loc.Get("research.contract.line_optimization.tier_2")
                        : tier == 0
                            ? Loc.Get("research.contract.line_optimization.tier_1")
                            : Loc.Get("research.contract.line_optimization.complete");
            }
            else if (choiceId == "CafeRatePlan")
            {
                int planTier = Modifiers != null ? Modifiers.CafeRatePlanTier : 0;
                optionStep = planTier == 2
                    ? Loc.Get("research.contract.customer.tier_3")
                    : planTier == 1
                        ? Loc.Get("research.contract.customer.tier_2")
                        : planTier == 0
                            ? Loc.Get("research.contract.customer.tier_1")
                            : Loc.Get("research.contract.customer.complete");
            }
            else
            {
                return string.Empty;
            }

            return Loc.Format("research.contract.choice_summary", networkStep, optionStep);
        }

        /// <summary>
        /// A connection tier of 14 or more means there is no further network. If the live network
        /// is already at or beyond the next contract tier, it is shown as preserved. Otherwise the
        /// next tier's name, capacity, ping and line quality are shown, or the complete text if no
        /// network has that tier.
        /// </summary>
        private string GetNextContractNetworkSummary()
        {
            int modifierTier = Modifiers != null ? Modifiers.NetworkConnectionTier : 0;
            if (modifierTier >= 14)
            {
                return Loc.Get("research.contract.network.complete");
            }

            int nextTier = modifierTier + 1;
            int currentNetworkTier = network != null ? network.GetCurrentNetworkTier() : -1;
            NetworkConnectionDefinition preservedNetwork;
            if (currentNetworkTier >= nextTier && network != null && network.TryGetByTier(currentNetworkTier, out preservedNetwork))
            {
                return Loc.Format(
                    "research.contract.network.preserved",
                    preservedNetwork.DisplayName,
                    RegionalFormat.FormatInteger(preservedNetwork.NetworkCapacity, true, null));
            }

            NetworkConnectionDefinition nextNetwork;
            return network != null && network.TryGetByTier(nextTier, out nextNetwork)
                ? Loc.Format(
                    "research.contract.network.upgrade",
                    nextNetwork.DisplayName,
                    RegionalFormat.FormatInteger(nextNetwork.NetworkCapacity, true, null),
                    RegionalFormat.FormatInteger(nextNetwork.MedianPingMs, true, null),
                    RegionalFormat.FormatInteger(nextNetwork.LineQualityPercent, true, null))
                : Loc.Get("research.contract.network.complete");
        }

        /// <summary>
        /// Fixed set of contract research ids. These get the line and rate plan choice rules and
        /// never allow a choice switch.
        /// </summary>
        private static bool IsIspContract(string researchId)
        {
            return researchId == "DialUpLine56k"
                || researchId == "ISDNBasicLine"
                || researchId == "DualISDNLine"
                || researchId == "IspContractIV"
                || researchId == "IspContractV"
                || researchId == "IspContractVI";
        }

        /// <summary>
        /// Records a choice without charging, applying effects or completing the research. It still
        /// requires every CanChooseResearchOption condition, affordability included.
        /// </summary>
        public RuntimeActionResult TryRecordResearchChoice(string researchId, string choiceId)
        {
            ResearchDefinition definition;
            if (!CanChooseResearchOption(researchId, choiceId) || !TryGetDefinition(researchId, out definition))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research choice is not available.");
            }

            RecordResearchChoice(definition, choiceId);
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Collects the ids of every non-null choice and hands them, with the selected id, to
        /// State.SelectChoice.
        /// </summary>
        private void RecordResearchChoice(ResearchDefinition definition, string choiceId)
        {
            List<string> skippedChoiceIds = new List<string>();
            IReadOnlyList<ResearchChoiceDefinition> choices = definition.Choices;
            for (int i = 0; i < choices.Count; i++)
            {
                if (choices[i] != null)
                {
                    skippedChoiceIds.Add(choices[i].ChoiceId);
                }
            }

            State.SelectChoice(definition.ResearchId, choiceId, skippedChoiceIds);
        }

        public bool IsResearchChoiceSwitchUnlocked()
        {
            return Modifiers != null && Modifiers.IsResearchChoiceSwitchUnlocked;
        }

        /// <summary>
        /// Unknown ids count zero switches. Known ids are looked up by their resolved research id,
        /// so aliases share one count.
        /// </summary>
        public int GetChoiceSwitchCount(string researchId)
        {
            ResearchDefinition definition;
            return TryGetDefinition(researchId, out definition) ? State.GetChoiceSwitchCount(definition.ResearchId) : 0;
        }

        public bool IsChoiceSwitchLocked(string researchId)
        {
            ResearchDefinition definition;
            return !TryGetDefinition(researchId, out definition) || IsChoiceSwitchLocked(definition);
        }

        /// <summary>
        /// Checks run in order: switching unlocked, an A/B research, completed with a recorded
        /// choice, switching allowed for its effects, another choice exists. Only when all of them
        /// pass is a fee quoted, based on the current switch count. CannotAfford is still a full
        /// quote with the fee, so a caller can show the price.
        /// </summary>
        public ResearchChoiceSwitchQuote GetChoiceSwitchQuote(string researchId)
        {
            string sourceId = researchId ?? string.Empty;
            if (!IsResearchChoiceSwitchUnlocked())
            {
                return ResearchChoiceSwitchQuote.Blocked(sourceId, ResearchChoiceSwitchBlockReason.NotUnlocked);
            }

            ResearchDefinition definition;
            if (!TryGetDefinition(researchId, out definition)
                || definition.ChoiceMode != ResearchChoiceMode.ChoiceAorB)
            {
                return ResearchChoiceSwitchQuote.Blocked(sourceId, ResearchChoiceSwitchBlockReason.NotChoiceResearch);
            }

            string resolvedId = definition.ResearchId;
            if (!IsResearchCompleted(resolvedId) || !State.HasSelectedChoice(resolvedId))
            {
                return ResearchChoiceSwitchQuote.Blocked(resolvedId, ResearchChoiceSwitchBlockReason.NotCompleted);
            }

            if (IsChoiceSwitchLocked(definition))
            {
                return ResearchChoiceSwitchQuote.Blocked(resolvedId, ResearchChoiceSwitchBlockReason.Locked);
            }

            ResearchChoiceDefinition targetChoice = GetOtherChoice(definition, State.GetSelectedChoiceId(resolvedId));
            if (targetChoice == null)
            {
                return ResearchChoiceSwitchQuote.Blocked(resolvedId, ResearchChoiceSwitchBlockReason.NoOtherChoice);
            }

            int switchCount = State.GetChoiceSwitchCount(resolvedId);
            BigDouble fee = GetChoiceSwitchFee(switchCount);
            bool canAfford = wallet == null || wallet.CanAfford(fee);
            return new ResearchChoiceSwitchQuote(
                resolvedId,
                targetChoice.ChoiceId,
                targetChoice.DisplayName,
                fee,
                switchCount,
                canAfford ? ResearchChoiceSwitchBlockReason.None : ResearchChoiceSwitchBlockReason.CannotAfford);
        }

        /// <summary>
        /// CannotAfford is reported as insufficient funds before the general check; any other block
        /// is reported as unavailable. After the spend, ResearchPurchaseStarting carries the old
        /// choice as PreviousChoiceId, because it is published before the new choice is recorded.
        /// </summary>
        public RuntimeActionResult TrySwitchResearchChoice(string researchId)
        {
            ResearchChoiceSwitchQuote quote = GetChoiceSwitchQuote(researchId);
            if (quote.BlockReason == ResearchChoiceSwitchBlockReason.CannotAfford)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.InsufficientFunds,
                    "Not enough money to switch this research choice.");
            }

            ResearchDefinition definition;
            ResearchChoiceDefinition targetChoice;
            if (!quote.CanSwitch
                || !TryGetDefinition(quote.ResearchId, out definition)
                || !definition.TryGetChoice(quote.TargetChoiceId, out targetChoice))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Research choice cannot be switched.");
            }

            RuntimeActionResult spendResult = SpendResearchCost(quote.Fee, "Switch research choice");
            if (spendResult.Failed)
            {
                return spendResult;
            }

            if (events != null)
            {
                events.Publish(new ResearchPurchaseStarting(
                    definition.ResearchId,
                    targetChoice.ChoiceId,
                    true,
                    State.GetSelectedChoiceId(definition.ResearchId)));
            }

            RecordResearchChoice(definition, targetChoice.ChoiceId);
            State.IncrementChoiceSwitchCount(definition.ResearchId);
            // The full rebuild is what removes the old choice's effects: the modifiers are reset
            // and only the now-selected choice of each completed research is replayed. Applying
            // the new choice alone would leave the old effects stacked.
            RebuildModifiersFromState();
            if (events != null)
            {
                events.Publish(new ResearchChoiceSelected(definition.ResearchId, targetChoice.ChoiceId, targetChoice.DisplayName));
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Income basis for the switch fee: the larger of PC income per second and customer income
        /// per second. Without the PC or manual click service it is zero, and so is the fee.
        /// </summary>
        public BigDouble GetChoiceSwitchIncomeBasisPerSecond()
        {
            if (pcs == null || manualClick == null)
            {
                return BigDouble.Zero;
            }

            BigDouble pcIncomePerSecond = MiniGameRewardBasis.GetPerSecond(
                MiniGameRewardBasis.GetTotalPcOutputPerSecond(pcs, manualClick),
                MiniGameRewardBasis.GetBestClickIncome(pcs, manualClick));
            BigDouble customerIncomePerSecond = GetChoiceSwitchCustomerIncomePerSecond();
            return BigDouble.Max(pcIncomePerSecond, customerIncomePerSecond);
        }

        /// <summary>
        /// Sums over active slots with positive per-minute revenue. Each slot's revenue is divided
        /// by the customer divisor, adjusted by the balance config, then multiplied by the
        /// customer, PC output and network multipliers and by the slot's desk boost. For example,
        /// revenue 120 with divisor 4 and every multiplier at 1 gives 30 for that slot. A zero desk
        /// boost skips the slot, and any non-positive shared multiplier makes the total zero.
        /// </summary>
        public BigDouble GetChoiceSwitchCustomerIncomePerSecond()
        {
            BigDouble total = BigDouble.Zero;
            IReadOnlyList<PcSlotRuntime> slots = pcs == null || customers == null ? null : pcs.Slots;
            if (slots == null)
            {
                return total;
            }

            float customerDivisor = balanceConfig != null ? balanceConfig.CustomerBaseIncomeDivisor : 1f;
            float customerMultiplier = Modifiers.CustomerIncomeMultiplier;
            float pcOutputMultiplier = Modifiers.PcOutputMultiplier;
            float networkIncomeMultiplier = network != null ? network.GetCustomerIncomeMultiplier() : 1f;
            if (customerDivisor <= 0f || customerMultiplier <= 0f || pcOutputMultiplier <= 0f || networkIncomeMultiplier <= 0f)
            {
                return total;
            }

            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot == null || !slot.IsActive || slot.Pc.PcMinuteRevenue <= BigDouble.Zero)
                {
                    continue;
                }

                BigDouble baseCustomerIncome = BigDouble.Divide(slot.Pc.PcMinuteRevenue, new BigDouble(customerDivisor));
                BigDouble adjustedCustomerIncome = balanceConfig != null
                    ? balanceConfig.GetAdjustedCustomerIncome(baseCustomerIncome)
                    : baseCustomerIncome;
                float deskBoost = customers.GetDeskBoost(slot.SlotIndex);
                if (adjustedCustomerIncome > BigDouble.Zero && deskBoost > 0f)
                {
                    total += adjustedCustomerIncome
                             * customerMultiplier
                             * pcOutputMultiplier
                             * networkIncomeMultiplier
                             * deskBoost;
                }
            }

            return total;
        }

        /// <summary>
        /// Begin/End pairs may nest. While any pass is open, the fee basis is measured once and
        /// reused, so quoting many research in one UI refresh uses one consistent income figure.
        /// </summary>
        public void BeginChoiceSwitchQuotePass()
        {
            choiceSwitchQuotePassDepth++;
        }

        /// <summary>
        /// Extra End calls are ignored. The cached basis is dropped only when the outermost pass
        /// ends, so the next pass measures again.
        /// </summary>
        public void EndChoiceSwitchQuotePass()
        {
            if (choiceSwitchQuotePassDepth <= 0)
            {
                return;
            }

            if (--choiceSwitchQuotePassDepth == 0)
            {
                hasChoiceSwitchPassBasis = false;
            }
        }

        private BigDouble GetChoiceSwitchFeeBasisPerSecond()
        {
            if (choiceSwitchQuotePassDepth <= 0)
            {
                return GetChoiceSwitchIncomeBasisPerSecond();
            }

            if (!hasChoiceSwitchPassBasis)
            {
                choiceSwitchPassBasis = GetChoiceSwitchIncomeBasisPerSecond();
                hasChoiceSwitchPassBasis = true;
            }

            return choiceSwitchPassBasis;
        }

        /// <summary>
        /// Fee = basis × 300, doubled once for each earlier switch. A basis of 2 per second gives
        /// 600 for the first switch and 2400 after two switches. The result is never negative.
        /// </summary>
        private BigDouble GetChoiceSwitchFee(int switchCount)
        {
            BigDouble fee = GetChoiceSwitchFeeBasisPerSecond() * new BigDouble(ChoiceSwitchFeeIncomeSeconds);
            BigDouble doubleCost = new BigDouble(2d);
            for (int i = 0; i < switchCount; i++)
            {
                fee *= doubleCost;
            }

            return BigDouble.Max(BigDouble.Zero, fee);
        }

        /// <summary>
        /// Returns the first choice with a non-blank id that differs from the selected one; with a
        /// null selection that is simply the first valid choice.
        /// </summary>
        private static ResearchChoiceDefinition GetOtherChoice(ResearchDefinition definition, string selectedChoiceId)
        {
            IReadOnlyList<ResearchChoiceDefinition> choices = definition != null ? definition.Choices : null;
            for (int i = 0; choices != null && i < choices.Count; i++)
            {
                ResearchChoiceDefinition candidate = choices[i];
                if (candidate != null
                    && !string.IsNullOrWhiteSpace(candidate.ChoiceId)
                    && candidate.ChoiceId != selectedChoiceId)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// ISP contracts and the two named research are always locked. For any other research,
        /// every effect of every choice must be of a type the list below allows; a single other
        /// type locks the whole research.
        /// </summary>
        private static bool IsChoiceSwitchLocked(ResearchDefinition definition)
        {
            if (definition == null
                || IsIspContract(definition.ResearchId)
                || definition.ResearchId == "BeigeBoxWarranty"
                || definition.ResearchId == "RedStaplerBudget")
            {
                return true;
            }

            IReadOnlyList<ResearchChoiceDefinition> choices = definition.Choices;
            for (int choiceIndex = 0; choices != null && choiceIndex < choices.Count; choiceIndex++)
            {
                IReadOnlyList<ResearchEffectDefinition> effects = choices[choiceIndex] != null ? choices[choiceIndex].Effects : null;
                for (int effectIndex = 0; effects != null && effectIndex < effects.Count; effectIndex++)
                {
                    if (effects[effectIndex] != null && !IsEffectSafeToSwitch(effects[effectIndex].EffectType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Allow list of effect types that a choice switch may swap. Any type not listed, for
        /// example free market refresh charges or hardware tier unlocks, locks switching for the
        /// research.
        /// </summary>
        private static bool IsEffectSafeToSwitch(ResearchEffectType effectType)
        {
            switch (effectType)
            {
                case ResearchEffectType.None:
                case ResearchEffectType.CustomerIncomeMultiplier:
                case ResearchEffectType.SessionDurationMultiplier:
                case ResearchEffectType.ManualIncomeMultiplier:
                case ResearchEffectType.ReadyPcMarkupReduction:
                case ResearchEffectType.BuildCostReduction:
                case ResearchEffectType.ResearchCostReduction:
                case ResearchEffectType.ResearchPointRequirementMultiplier:
                case ResearchEffectType.DualResearchPackageChance:
                case ResearchEffectType.EnablePacketStormGameplay:
                case ResearchEffectType.PacketStormDurationSeconds:
                case ResearchEffectType.PacketStormCustomerIncomeMultiplier:
                case ResearchEffectType.PacketStormFreezeCustomerSessionTimers:
                case ResearchEffectType.PacketStormAddSessionSecondsOnEndMultiplier:
                case ResearchEffectType.PacketStormCompletedUpgradeTier:
                case ResearchEffectType.PeakHourCustomerIncomeMultiplier:
                case ResearchEffectType.PeakHourCustomerIntervalMultiplier:
                case ResearchEffectType.PcTraitRateMultiplier:
                case ResearchEffectType.PcTraitMagnitude:
                case ResearchEffectType.DualResearchOutputMultiplier:
                case ResearchEffectType.PacketStormFrequencyMultiplier:
                case ResearchEffectType.UpgradePacketStormPrimaryRoute:
                case ResearchEffectType.HoverClickTableSweep:
                case ResearchEffectType.ManualHoldIntervalCap:
                case ResearchEffectType.PacketStormLineRetrain:
                case ResearchEffectType.PacketStormDoubleCreditChance:
                case ResearchEffectType.DefragHandMoveRewardMultiplier:
                case ResearchEffectType.DefragAutomationRewardMultiplier:
                case ResearchEffectType.CanteenSaleMultiplier:
                case ResearchEffectType.CanteenProductEffectStrength:
                case ResearchEffectType.FranchiseMissedCallRewardShare:
                case ResearchEffectType.FranchiseCallIntervalMultiplier:
                case ResearchEffectType.CanteenPriceRaisePercent:
                case ResearchEffectType.MorningSessionDurationMultiplier:
                case ResearchEffectType.MorningCustomerIncomePercent:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The parameterless hire helpers all refer to the Intern type.
        /// </summary>
        public BigDouble GetNextResearcherCost()
        {
            return GetResearcherCost(ResearcherType.Intern);
        }

        /// <summary>
        /// Staff-only total: for each type, count × base output × speed modifier × manual zone
        /// staff multiplier. Manual base output is not included, unlike the combined rate the
        /// pipeline uses.
        /// </summary>
        public float GetTotalResearchOutputPerSecond()
        {
            float output = GetResearcherOutputPerSecond(ResearcherType.Intern)
                + GetResearcherOutputPerSecond(ResearcherType.ScriptKiddie)
                + GetResearcherOutputPerSecond(ResearcherType.Phreaker)
                + GetResearcherOutputPerSecond(ResearcherType.Hacker)
                + GetResearcherOutputPerSecond(ResearcherType.Elite);
            return Mathf.Max(0f, output);
        }

        /// <summary>
        /// Manual base output, already banded by charge, times the research speed modifier.
        /// </summary>
        public float GetManualResearchOutputPerSecond()
        {
            float researchSpeedMultiplier = Modifiers != null ? Modifiers.ResearchSpeedMultiplier : 1f;
            float output = GetManualResearchBaseOutputPerSecond() * researchSpeedMultiplier;
            return Mathf.Max(0f, output);
        }

        /// <summary>
        /// The timing mini view appears only after the Intern type is unlocked. The danger zone
        /// flag is set only when that view is visible and the charge is above the danger threshold.
        /// </summary>
        public ManualResearchUiSnapshot GetManualResearchUiSnapshot()
        {
            ManualResearchState manualResearch = State.ManualResearch;
            bool timingMiniViewVisible = IsResearcherTypeUnlocked(ResearcherType.Intern);
            return new ManualResearchUiSnapshot(
                manualResearch.Charge01,
                manualResearch.CursorPosition01,
                manualResearch.SuccessZonePosition01,
                manualResearch.DangerZonePosition01,
                timingMiniViewVisible,
                timingMiniViewVisible && IsManualResearchDangerZoneActive());
        }

        /// <summary>
        /// Before the Intern unlock, every press simply adds one success worth of charge. After it,
        /// the danger zone is checked before the success zone, so a cursor over both counts as a
        /// danger hit. A success moves the success zone; danger and miss penalties are clamped at
        /// the charge floor. With fallback values and charge 0.7: success gives 0.8, miss 0.67,
        /// danger 0.65.
        /// </summary>
        public ManualResearchLoadOutcome TryLoadManualResearch(bool cursorInSuccessZone, bool cursorInDangerZone)
        {
            ManualResearchState manualResearch = State.ManualResearch;
            if (!IsResearcherTypeUnlocked(ResearcherType.Intern))
            {
                manualResearch.Charge01 = Mathf.Clamp01(manualResearch.Charge01 + GetManualResearchChargePerSuccess());
                return ManualResearchLoadOutcome.Charged;
            }

            if (IsManualResearchDangerZoneActive() && cursorInDangerZone)
            {
                manualResearch.Charge01 = ClampManualResearchCharge(manualResearch.Charge01 - GetManualResearchDangerPenalty());
                return ManualResearchLoadOutcome.Danger;
            }

            if (cursorInSuccessZone)
            {
                // A success clamps only to 0..1, not to the floor, since adding charge cannot go
                // below it.
                manualResearch.Charge01 = Mathf.Clamp01(manualResearch.Charge01 + GetManualResearchChargePerSuccess());
                RelocateManualResearchSuccessZone();
                return ManualResearchLoadOutcome.Success;
            }

            manualResearch.Charge01 = ClampManualResearchCharge(manualResearch.Charge01 - GetManualResearchMissPenalty());
            return ManualResearchLoadOutcome.Miss;
        }

        /// <summary>
        /// Uses the same edges as the output bands: 0 or less is None, below 0.25 is Red, up to and
        /// including 0.66 is Yellow, and above that is Green.
        /// </summary>
        public static ManualResearchZone GetManualResearchZone(float charge01)
        {
            if (charge01 <= 0f)
            {
                return ManualResearchZone.None;
            }

            if (charge01 < ManualResearchLowChargeThreshold)
            {
                return ManualResearchZone.Red;
            }

            return charge01 <= ManualResearchHighChargeThreshold
                ? ManualResearchZone.Yellow
                : ManualResearchZone.Green;
        }

        /// <summary>
        /// The staff multiplier is the full stage value in Green, half of it in Yellow, a quarter
        /// in Red, and 1 with no zone; it is never below 1. Stage 4 gives 4, 2 and 1. Stage 2 in
        /// Red gives 0.5, which is raised to 1. A stage of 0 or less always gives 1.
        /// </summary>
        public static float GetManualResearchStaffZoneMultiplier(float stageValue, ManualResearchZone zone)
        {
            if (stageValue <= 0f)
            {
                return 1f;
            }

            float multiplier;
            switch (zone)
            {
                case ManualResearchZone.Green:
                    multiplier = stageValue;
                    break;
                case ManualResearchZone.Yellow:
                    multiplier = stageValue * 0.5f;
                    break;
                case ManualResearchZone.Red:
                    multiplier = stageValue * 0.25f;
                    break;
                default:
                    multiplier = 1f;
                    break;
            }

            return multiplier < 1f ? 1f : multiplier;
        }

        /// <summary>
        /// Manual Research decay multiplier for a stage: base decay is multiplied
        /// by this factor.
        /// </summary>
        public static float GetManualResearchDecayStageFactor(float stageValue)
        {
            // The highest matching bracket wins: stage 5 gives 0.55, and stage 1 gives 1, which
            // leaves decay unchanged.
            if (stageValue >= 8f)
            {
                return ManualResearchDecayFactorStage8;
            }

            if (stageValue >= 4f)
            {
                return ManualResearchDecayFactorStage4;
            }

            return stageValue >= 2f
                ? ManualResearchDecayFactorStage2
                : ManualResearchDecayFactorNoStage;
        }

        /// <summary>Current manual research stage value.</summary>
        public float GetManualResearchStage()
        {
            // The stage comes from the ManualClickResearchStaffSeconds modifier. With no modifiers
            // it is 0, which makes both the staff multiplier and the decay factor 1.
            return Modifiers == null ? 0f : Modifiers.ManualClickResearchStaffSeconds;
        }

        /// <summary>The research manual mini-game's current charge zone.</summary>
        public ManualResearchZone GetManualResearchZone()
        {
            return GetManualResearchZone(State.ManualResearch.Charge01);
        }

        /// <summary>Staff multiplier the manual charge zone grants this tick.</summary>
        public float GetManualResearchStaffMultiplier()
        {
            return GetManualResearchStaffZoneMultiplier(GetManualResearchStage(), GetManualResearchZone());
        }

        /// <summary>
        /// The floor is the modifier floor, raised to the 0.25 low threshold while the auto keeper
        /// is on; a floor of 0.1 with the keeper becomes 0.25. Decay, miss and danger changes use
        /// this clamp.
        /// </summary>
        private float ClampManualResearchCharge(float charge01)
        {
            float floor = Modifiers != null ? Modifiers.ManualResearchChargeFloor : 0f;
            if (Modifiers != null && Modifiers.ManualResearchAutoKeeper && floor < ManualResearchLowChargeThreshold)
            {
                floor = ManualResearchLowChargeThreshold;
            }

            return Mathf.Clamp(charge01, floor, 1f);
        }

        /// <summary>
        /// Accumulates tick time and fires every 2.5 seconds. Each firing adds one success worth of
        /// charge but never lifts the charge past 0.66, and it leaves a charge already above 0.66
        /// alone. Turning the keeper off resets the timer.
        /// </summary>
        private void TickManualResearchAutoKeeper(ManualResearchState manualResearch, float deltaTime)
        {
            if (Modifiers == null || !Modifiers.ManualResearchAutoKeeper)
            {
                manualResearchAutoKeeperSeconds = 0f;
                return;
            }

            manualResearchAutoKeeperSeconds += deltaTime;
            if (manualResearchAutoKeeperSeconds < ManualResearchAutoKeeperIntervalSeconds)
            {
                return;
            }

            manualResearchAutoKeeperSeconds = 0f;
            if (manualResearch.Charge01 < ManualResearchHighChargeThreshold)
            {
                manualResearch.Charge01 = Mathf.Min(
                    ManualResearchHighChargeThreshold,
                    manualResearch.Charge01 + GetManualResearchChargePerSuccess());
            }
        }

        /// <summary>
        /// For one type: count × base output × research speed modifier × manual zone staff
        /// multiplier. Negative stored counts read as zero, and unknown types give zero.
        /// </summary>
        public float GetResearcherOutputPerSecond(ResearcherType type)
        {
            int count;
            float baseOutput;

            if (type == ResearcherType.Intern)
            {
                count = State.ResearcherCount < 0 ? 0 : State.ResearcherCount;
                baseOutput = GetInternOutputPerSecond();
            }
            else if (type == ResearcherType.ScriptKiddie)
            {
                count = State.ScriptKiddieCount < 0 ? 0 : State.ScriptKiddieCount;
                baseOutput = GetScriptKiddieOutputPerSecond();
            }
            else if (IsAdvancedResearcherType(type))
            {
                count = GetAdvancedResearcherCount(type);
                baseOutput = GetAdvancedResearcherOutputPerSecond(type);
            }
            else
            {
                return 0f;
            }

            float researchSpeedMultiplier = Modifiers != null ? Modifiers.ResearchSpeedMultiplier : 1f;
            float output = count * baseOutput * researchSpeedMultiplier * GetManualResearchStaffMultiplier();
            return Mathf.Max(0f, output);
        }

        /// <summary>
        /// The Intern type unlocks through either the legacy flag kept in manual research state or
        /// the Newbie modifier. Every other type needs modifiers and its own unlock flag.
        /// </summary>
        public bool IsResearcherTypeUnlocked(ResearcherType type)
        {
            if (type == ResearcherType.Intern)
            {
                return State.ManualResearch.LegacyNewbieUnlocked
                    || (Modifiers != null && Modifiers.IsNewbieUnlocked);
            }

            if (Modifiers == null)
            {
                return false;
            }

            switch (type)
            {
                case ResearcherType.ScriptKiddie:
                    return Modifiers.IsScriptKiddieUnlocked;
                case ResearcherType.Phreaker:
                    return Modifiers.IsPhreakerUnlocked;
                case ResearcherType.Hacker:
                    return Modifiers.IsHackerUnlocked;
                case ResearcherType.Elite:
                    return Modifiers.IsEliteUnlocked;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Negative counts read as zero. Types other than the first two go through the advanced
        /// count helper, which returns 0 for unknown types.
        /// </summary>
        public int GetResearcherCount(ResearcherType type)
        {
            switch (type)
            {
                case ResearcherType.Intern:
                    return State.ResearcherCount < 0 ? 0 : State.ResearcherCount;
                case ResearcherType.ScriptKiddie:
                    return State.ScriptKiddieCount < 0 ? 0 : State.ScriptKiddieCount;
                default:
                    return GetAdvancedResearcherCount(type);
            }
        }

        /// <summary>
        /// Takes the base price for the current count from the balance config or the fallback
        /// growth loop, then applies the hire cost reduction. A reduction of 1 or more makes hiring
        /// free. With the fallback and 2 Interns hired the price is 25 × 1.225² ≈ 37.52, and with a
        /// 0.2 reduction about 30.01.
        /// </summary>
        public BigDouble GetResearcherCost(ResearcherType type)
        {
            BigDouble baseCost;
            if (type == ResearcherType.Intern)
            {
                int currentInternCount = State.ResearcherCount < 0 ? 0 : State.ResearcherCount;
                baseCost = balanceConfig != null ? balanceConfig.GetInternCost(currentInternCount) : GetFallbackInternCost(currentInternCount);
            }
            else if (type == ResearcherType.ScriptKiddie)
            {
                int currentScriptKiddieCount = State.ScriptKiddieCount < 0 ? 0 : State.ScriptKiddieCount;
                baseCost = balanceConfig != null ? balanceConfig.GetScriptKiddieCost(currentScriptKiddieCount)
                    : GetFallbackScriptKiddieCost(currentScriptKiddieCount);
            }
            else if (IsAdvancedResearcherType(type))
            {
                baseCost = GetAdvancedResearcherBaseCost(type, GetAdvancedResearcherCount(type));
            }
            else
            {
                return BigDouble.Zero;
            }

            float hireCostReduction = Modifiers != null ? Modifiers.ResearcherHireCostReduction : 0f;
            return hireCostReduction >= 1f
                ? BigDouble.Zero
                : BigDouble.Max(BigDouble.Zero, baseCost * (1f - hireCostReduction));
        }

        public bool CanAffordNextResearcher()
        {
            return CanAffordResearcher(ResearcherType.Intern);
        }

        public bool CanAffordResearcher(ResearcherType type)
        {
            return IsKnownResearcherType(type) && wallet.CanAfford(GetResearcherCost(type));
        }

        public bool CanHireResearcher()
        {
            return CanHireResearcher(ResearcherType.Intern);
        }

        /// <summary>
        /// Requires a known type, a revealed panel, the type's unlock and an affordable price.
        /// TryHireResearcher repeats these checks before spending.
        /// </summary>
        public bool CanHireResearcher(ResearcherType type)
        {
            return IsKnownResearcherType(type)
                && State.IsResearchPanelRevealed
                && IsResearcherTypeUnlocked(type)
                && CanAffordResearcher(type);
        }

        public RuntimeActionResult TryHireResearcher()
        {
            return TryHireResearcher(ResearcherType.Intern);
        }

        /// <summary>
        /// Money is spent only after the panel, type and unlock checks pass. The event carries the
        /// total across all types. An idle pipeline is started immediately, so the first hire
        /// begins scanning without waiting for the next tick.
        /// </summary>
        public RuntimeActionResult TryHireResearcher(ResearcherType type)
        {
            if (!State.IsResearchPanelRevealed)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchPanelNotRevealed,
                    "Research panel is not revealed.");
            }

            if (!IsKnownResearcherType(type))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Researcher type is not available.");
            }

            if (!IsResearcherTypeUnlocked(type))
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    Loc.Get(GetResearcherUnlockRequiredKey(type)));
            }

            BigDouble cost = GetResearcherCost(type);
            RuntimeActionResult spendResult = wallet.TrySpend(cost, "Hire researcher");
            if (spendResult.Failed)
            {
                return spendResult;
            }

            // Intern has no case of its own and falls to the default branch; the type was already
            // validated above.
            switch (type)
            {
                case ResearcherType.ScriptKiddie:
                    State.ScriptKiddieCount++;
                    break;
                case ResearcherType.Phreaker:
                    State.PhreakerCount++;
                    break;
                case ResearcherType.Hacker:
                    State.HackerCount++;
                    break;
                case ResearcherType.Elite:
                    State.EliteCount++;
                    break;
                default:
                    State.ResearcherCount++;
                    break;
            }

            if (events != null)
            {
                events.Publish(new ResearcherHired(State.TotalResearcherCount, cost));
            }

            if (State.PipelineState == ResearchPipelineState.Idle)
            {
                StartNextDataDrivenResearch();
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Fallback Intern price: 25 multiplied by 1.225 once for each Intern already hired.
        /// Negative counts count as zero.
        /// </summary>
        private static BigDouble GetFallbackInternCost(int currentInternCount)
        {
            int safeCurrentInternCount = currentInternCount < 0 ? 0 : currentInternCount;
            BigDouble cost = 25d;
            for (int i = 0; i < safeCurrentInternCount; i++)
            {
                cost *= FallbackInternCostGrowthMultiplier;
            }

            return cost;
        }

        /// <summary>
        /// Fallback ScriptKiddie price: 300 multiplied by 1.2625 for each one already hired, giving
        /// 300, 378.75, then about 478.17.
        /// </summary>
        private static BigDouble GetFallbackScriptKiddieCost(int currentScriptKiddieCount)
        {
            int safeCurrentScriptKiddieCount = currentScriptKiddieCount < 0 ? 0 : currentScriptKiddieCount;
            BigDouble cost = ChoiceSwitchFeeIncomeSeconds;
            for (int i = 0; i < safeCurrentScriptKiddieCount; i++)
            {
                cost *= FallbackScriptKiddieCostGrowthMultiplier;
            }

            return cost;
        }

        private static bool IsKnownResearcherType(ResearcherType type)
        {
            return type == ResearcherType.Intern
                || type == ResearcherType.ScriptKiddie
                || IsAdvancedResearcherType(type);
        }

        private static bool IsAdvancedResearcherType(ResearcherType type)
        {
            return type == ResearcherType.Phreaker
                || type == ResearcherType.Hacker
                || type == ResearcherType.Elite;
        }

        private static string GetResearcherUnlockRequiredKey(ResearcherType type)
        {
            switch (type)
            {
                case ResearcherType.Phreaker:
                    return "research.researcher.phreaker_unlock_required";
                case ResearcherType.Hacker:
                    return "research.researcher.hacker_unlock_required";
                case ResearcherType.Elite:
                    return "research.researcher.elite_unlock_required";
                default:
                    return "research.researcher.script_kiddie_unlock_required";
            }
        }

        private int GetAdvancedResearcherCount(ResearcherType type)
        {
            int count;
            switch (type)
            {
                case ResearcherType.Phreaker:
                    count = State.PhreakerCount;
                    break;
                case ResearcherType.Hacker:
                    count = State.HackerCount;
                    break;
                case ResearcherType.Elite:
                    count = State.EliteCount;
                    break;
                default:
                    return 0;
            }

            return count < 0 ? 0 : count;
        }

        /// <summary>
        /// Uses the balance config when present. Otherwise it starts from 170000, 25000000 or
        /// 1700000000 and grows by the type's factor once per hire already made. Unknown types cost
        /// zero.
        /// </summary>
        private BigDouble GetAdvancedResearcherBaseCost(ResearcherType type, int currentCount)
        {
            int safeCurrentCount = currentCount < 0 ? 0 : currentCount;
            if (balanceConfig != null)
            {
                switch (type)
                {
                    case ResearcherType.Phreaker:
                        return balanceConfig.GetPhreakerCost(currentCount);
                    case ResearcherType.Hacker:
                        return balanceConfig.GetHackerCost(currentCount);
                    case ResearcherType.Elite:
                        return balanceConfig.GetEliteCost(currentCount);
                }
            }

            BigDouble cost;
            float growthMultiplier;
            switch (type)
            {
                case ResearcherType.Phreaker:
                    cost = 170000d;
                    growthMultiplier = FallbackPhreakerCostGrowthMultiplier;
                    break;
                case ResearcherType.Hacker:
                    cost = 25000000d;
                    growthMultiplier = FallbackHackerCostGrowthMultiplier;
                    break;
                case ResearcherType.Elite:
                    cost = 1700000000d;
                    growthMultiplier = FallbackEliteCostGrowthMultiplier;
                    break;
                default:
                    return BigDouble.Zero;
            }

            for (int i = 0; i < safeCurrentCount; i++)
            {
                cost *= growthMultiplier;
            }

            return cost;
        }

        /// <summary>
        /// Snapshot of the active research id, its progress and its requirement. Without an active,
        /// known id it returns an empty snapshot that is neither complete nor discovered.
        /// </summary>
        public ResearchProgressSnapshot GetActiveResearchProgress()
        {
            ResearchDefinition definition;
            if (!string.IsNullOrWhiteSpace(State.ActiveResearchId) && TryGetDefinition(State.ActiveResearchId, out definition))
            {
                return new ResearchProgressSnapshot(
                    State.ActiveResearchId,
                    GetResearchProgress(State.ActiveResearchId),
                    GetRequiredResearchPoints(definition),
                    IsResearchCompleted(State.ActiveResearchId),
                    IsResearchDecoded(State.ActiveResearchId));
            }

            return new ResearchProgressSnapshot(string.Empty, 0f, 0f, false);
        }

        /// <summary>
        /// Calling this again does nothing; the reveal event fires only on the first reveal.
        /// </summary>
        public RuntimeActionResult RevealResearchForDebug()
        {
            if (State.IsResearchPanelRevealed)
            {
                return RuntimeActionResult.Success();
            }

            RevealResearchPanel("Debug reveal.");
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Sets the debug flag and publishes the four modifier events directly, without a rebuild,
        /// because unlock queries read the flag from State rather than from the modifiers. A second
        /// call publishes nothing.
        /// </summary>
        internal RuntimeActionResult UnlockPcStoreForDebug()
        {
            if (State.PcStoreUnlockedForDebug)
            {
                return RuntimeActionResult.Success();
            }

            State.PcStoreUnlockedForDebug = true;
            ModifierRevision++;

            if (events != null)
            {
                events.Publish(new ResearchEffectsChanged("Debug PC Store unlock"));
                events.Publish(new GameplayModifiersChanged("Debug PC Store unlock"));
                events.Publish(new HardwareUnlockChanged("Debug PC Store unlock"));
                events.Publish(new PcStoreTagsChanged("Debug PC Store unlock"));
            }

            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Needs definitions, and reveals the panel first if needed. For each A/B research with no
        /// selection it records the first valid choice, then marks every unfinished research
        /// completed with a zero paid amount and full progress. The pipeline is reset, one rebuild
        /// applies all completed effects, and a single ResearchCompleted is published for the last
        /// newly completed definition rather than one per research.
        /// </summary>
        internal RuntimeActionResult CompleteAllResearchForDebug()
        {
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            if (definitions == null || definitions.Count == 0)
            {
                return RuntimeActionResult.Failure(
                    RuntimeFailureReason.ResearchUnavailable,
                    "Debug research completion requires a configured research database.");
            }

            if (!State.IsResearchPanelRevealed)
            {
                RevealResearchPanel("Debug complete all research.");
            }

            bool wasDemoCompleted = IsDemoCompleted;
            ResearchDefinition lastCompletedDefinition = null;
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition == null)
                {
                    continue;
                }

                // Without a recorded choice, the rebuild would apply nothing for an A/B research,
                // so one is picked before completion.
                if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB
                    && !HasChoiceBeenSelected(definition.ResearchId))
                {
                    IReadOnlyList<ResearchChoiceDefinition> choices = definition.Choices;
                    for (int choiceIndex = 0; choices != null && choiceIndex < choices.Count; choiceIndex++)
                    {
                        ResearchChoiceDefinition choice = choices[choiceIndex];
                        if (choice == null || string.IsNullOrWhiteSpace(choice.ChoiceId))
                        {
                            continue;
                        }

                        RecordResearchChoice(definition, choice.ChoiceId);
                        if (events != null)
                        {
                            events.Publish(new ResearchChoiceSelected(
                                definition.ResearchId,
                                choice.ChoiceId,
                                choice.DisplayName));
                        }
                        break;
                    }
                }

                if (!IsResearchCompleted(definition.ResearchId))
                {
                    State.RecordResearchPurchaseAmount(definition.ResearchId, BigDouble.Zero);
                    State.MarkCompleted(definition.ResearchId);
                    State.SetProgress(definition.ResearchId, GetRequiredResearchPoints(definition));
                    lastCompletedDefinition = definition;
                }
            }

            State.PipelineState = ResearchPipelineState.Idle;
            State.ActiveResearchId = string.Empty;
            State.ActivePackage.Clear();
            State.OpenInternetCafeSignalScanProgress = 0f;
            decodedSignalSearchDelayRemaining = 0f;
            RebuildModifiersFromState();

            // Progress is written again after the rebuild because required points depend on the
            // point requirement modifier, which the rebuild may have changed.
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition != null)
                {
                    State.SetProgress(definition.ResearchId, GetRequiredResearchPoints(definition));
                }
            }

            // DemoCompleted fires only when the demo end research went from incomplete to complete
            // during this call.
            if (!wasDemoCompleted && IsDemoCompleted && events != null)
            {
                events.Publish(new DemoCompleted("LastKnownGoodConfig"));
            }

            if (lastCompletedDefinition != null && events != null)
            {
                events.Publish(new ResearchCompleted(lastCompletedDefinition.ResearchId, lastCompletedDefinition.DisplayName));
            }

            return RuntimeActionResult.Success();
        }

        public RuntimeActionResult RevealResearchPanelForCafeOpen()
        {
            if (State.IsResearchPanelRevealed)
            {
                return RuntimeActionResult.Success();
            }

            RevealResearchPanel("Cafe opened.");
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// Manual charge decays and the mini-game moves even while the research panel is hidden.
        /// The pipeline runs only once the panel is revealed and some research output exists.
        /// Pending staff seconds are cleared on every path, so a grant that arrives while the
        /// pipeline cannot use it is lost.
        /// </summary>
        public void TickResearch(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            UpdateResearchPanelReveal();
            TickManualResearch(deltaTime);

            if (!State.IsResearchPanelRevealed)
            {
                pendingStaffResearchSeconds = 0f;
                pendingBonusStaffResearchSeconds = 0f;
                return;
            }

            // With no output, a package that has not gained any scan progress is released back to
            // idle. A partly scanned or decoding package is kept for later.
            if (GetCombinedResearchOutputPerSecond() <= 0f)
            {
                pendingStaffResearchSeconds = 0f;
                pendingBonusStaffResearchSeconds = 0f;
                if (State.PipelineState == ResearchPipelineState.ScanningSignal && State.OpenInternetCafeSignalScanProgress <= 0f)
                {
                    ClearActivePackage();
                }

                return;
            }

            TickDataDrivenResearch(deltaTime);
            pendingStaffResearchSeconds = 0f;
            pendingBonusStaffResearchSeconds = 0f;
        }

        /// <summary>
        /// Starts a package when idle, replaces a package whose entries lost an unlock condition,
        /// then advances whichever phase the pipeline is in. A package started during this call is
        /// scanned in the same call.
        /// </summary>
        private void TickDataDrivenResearch(float deltaTime)
        {
            if (State.PipelineState == ResearchPipelineState.Idle || string.IsNullOrWhiteSpace(State.ActiveResearchId))
            {
                StartNextDataDrivenResearch();
            }

            if (!IsActivePackageStillUnlocked())
            {
                ClearActivePackage();
                StartNextDataDrivenResearch();
            }

            if (State.PipelineState == ResearchPipelineState.ScanningSignal)
            {
                TickSignalScan(deltaTime);
            }
            else if (State.PipelineState == ResearchPipelineState.Discovered)
            {
                TickDiscoveredSignalSearchDelay(deltaTime);
            }
            else
            {
                ResearchDefinition primaryDefinition;
                ResearchDefinition secondaryDefinition;
                ResearchDefinition tertiaryDefinition;
                // Only a decoding pipeline with a resolvable package gains points. Every other
                // state does nothing here, including idle after no eligible research was found.
                if (State.PipelineState != ResearchPipelineState.Decoding
                    || string.IsNullOrWhiteSpace(State.ActiveResearchId)
                    || !TryGetActivePackageDefinitions(out primaryDefinition, out secondaryDefinition, out tertiaryDefinition))
                {
                    return;
                }

                // Combined output over the tick plus banked staff points, multiplied by research
                // speed and decode speed. For example, 10 per second over 0.5 seconds plus 3
                // banked, with multipliers 1.2 and 1.5, gives (5 + 3) × 1.8 = 14.4 points.
                float pointsToAdd = (GetCombinedResearchOutputPerSecond() * deltaTime + TakePendingStaffResearchPoints())
                                    * Modifiers.ResearchSpeedMultiplier
                                    * Modifiers.ResearchDecodeSpeedMultiplier;
                DecodeActivePackage(primaryDefinition, secondaryDefinition, tertiaryDefinition, pointsToAdd);
                PublishPackageProgress(primaryDefinition, secondaryDefinition, tertiaryDefinition);
                // If the focused entry has finished but another entry is still decoding, focus
                // moves to it before the package-done check.
                FocusRemainingPackageDecodeTargetIfNeeded(primaryDefinition, secondaryDefinition, tertiaryDefinition);

                // Once every entry is decoded, the pipeline holds in Discovered on a decoded,
                // unbought entry for the fixed delay before searching again.
                if (IsPackageDecoded(primaryDefinition, secondaryDefinition, tertiaryDefinition))
                {
                    State.ActiveResearchId = GetPackageDiscoveredFocusResearchId(primaryDefinition, secondaryDefinition, tertiaryDefinition);
                    State.PipelineState = ResearchPipelineState.Discovered;
                    decodedSignalSearchDelayRemaining = DecodeCompletionSignalSearchDelaySeconds;
                }
            }
        }

        /// <summary>
        /// A missing active definition resets the pipeline to idle. Scan points use the combined
        /// output plus banked staff points, multiplied by research speed and scan speed; 6 points
        /// per second with no multipliers fills the 15-point scan in 2.5 seconds. Overshoot is
        /// discarded when the scan completes.
        /// </summary>
        private void TickSignalScan(float deltaTime)
        {
            ResearchDefinition definition;
            if (string.IsNullOrWhiteSpace(State.ActiveResearchId) || !TryGetDefinition(State.ActiveResearchId, out definition))
            {
                State.PipelineState = ResearchPipelineState.Idle;
                State.ActiveResearchId = string.Empty;
                State.ActivePackage.Clear();
                State.OpenInternetCafeSignalScanProgress = 0f;
                return;
            }

            float requiredScanPoints = GetRequiredSignalScanPoints(definition);
            // A requirement of zero or less completes the scan at once, without using the tick's
            // output.
            if (requiredScanPoints <= 0f)
            {
                CompleteSignalScan(definition);
                return;
            }

            float deltaScanPoints = (GetCombinedResearchOutputPerSecond() * deltaTime + TakePendingStaffResearchPoints())
                                    * Modifiers.ResearchSpeedMultiplier
                                    * Modifiers.ResearchScanSpeedMultiplier;
            float progress = State.OpenInternetCafeSignalScanProgress + deltaScanPoints;
            if (progress < requiredScanPoints)
            {
                State.OpenInternetCafeSignalScanProgress = Mathf.Max(0f, progress);
                events?.Publish(new ResearchSignalScanProgressChanged(State.OpenInternetCafeSignalScanProgress, requiredScanPoints));
                return;
            }

            progress = requiredScanPoints;
            State.OpenInternetCafeSignalScanProgress = progress;
            events?.Publish(new ResearchSignalScanProgressChanged(progress, requiredScanPoints));
            CompleteSignalScan(definition);
        }

        /// <summary>
        /// If the focused research is missing, not decoded or already bought, the hold ends at
        /// once. Otherwise the remaining delay counts down, and the next package starts when it
        /// reaches zero. Either way the package is cleared without resetting per-research progress,
        /// unlike ClearActivePackage.
        /// </summary>
        private void TickDiscoveredSignalSearchDelay(float deltaTime)
        {
            ResearchDefinition definition;
            if (string.IsNullOrWhiteSpace(State.ActiveResearchId)
                || !TryGetDefinition(State.ActiveResearchId, out definition)
                || !IsResearchDecoded(definition.ResearchId)
                || IsResearchCompleted(definition.ResearchId))
            {
                decodedSignalSearchDelayRemaining = 0f;
                State.ActiveResearchId = string.Empty;
                State.PipelineState = ResearchPipelineState.Idle;
                State.ActivePackage.Clear();
                StartNextDataDrivenResearch();
                return;
            }

            // A zero delay, for example after restoring into Discovered, is re-armed to the full
            // delay instead of ending at once.
            if (decodedSignalSearchDelayRemaining <= 0f)
            {
                decodedSignalSearchDelayRemaining = DecodeCompletionSignalSearchDelaySeconds;
            }

            decodedSignalSearchDelayRemaining -= deltaTime;
            if (decodedSignalSearchDelayRemaining > 0f)
            {
                return;
            }

            decodedSignalSearchDelayRemaining = 0f;
            State.ActiveResearchId = string.Empty;
            State.PipelineState = ResearchPipelineState.Idle;
            State.ActivePackage.Clear();
            StartNextDataDrivenResearch();
        }

        /// <summary>
        /// Moves the pipeline to Decoding, marks every package entry revealed, copies package
        /// progress into the per-research store, and publishes the signal-found and progress
        /// events. If the package cannot be resolved, the scanned definition alone is used as
        /// primary for the reveal and the events.
        /// </summary>
        private void CompleteSignalScan(ResearchDefinition definition)
        {
            State.PipelineState = ResearchPipelineState.Decoding;
            ResearchDefinition primaryDefinition;
            ResearchDefinition secondaryDefinition;
            ResearchDefinition tertiaryDefinition;
            if (!TryGetActivePackageDefinitions(out primaryDefinition, out secondaryDefinition, out tertiaryDefinition))
            {
                primaryDefinition = definition;
            }

            MarkActivePackageRevealed(primaryDefinition, secondaryDefinition, tertiaryDefinition);
            SyncActivePackageProgress();
            events?.Publish(new ResearchSignalFound(definition.ResearchId, definition.DisplayName));
            PublishPackageProgress(primaryDefinition, secondaryDefinition, tertiaryDefinition);
        }

        /// <summary>
        /// Walks the definitions in list order, starting at the pinned research if there is a valid
        /// pin, and makes the first eligible one the package leader. The pin is cleared either way.
        /// Up to two more entries may join by chance, the package output multiplier follows the
        /// package size, and the scan starts from zero. When nothing is eligible, the pipeline is
        /// left idle with an empty package.
        /// </summary>
        private void StartNextDataDrivenResearch()
        {
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            int pinnedIndex = FindPinnedNextResearchIndex(definitions);
            pinnedNextResearchId = string.Empty;
            // With a pin, research listed before it is not considered as leader in this call. If
            // the pinned research itself is not eligible, the search continues after it.
            int firstEligibleIndex = pinnedIndex >= 0 ? pinnedIndex : 0;
            for (int i = firstEligibleIndex; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (!IsEligibleForPackage(definition, true))
                {
                    continue;
                }

                // With a pin, the search for followers starts at the top of the list instead of
                // after the leader.
                List<ResearchDefinition> package = BuildNewPackageDefinitions(
                    definitions,
                    pinnedIndex >= 0 ? -1 : i,
                    definition);
                List<string> ids = new List<string>(package.Count);
                List<float> progress = new List<float>(package.Count);
                for (int packageIndex = 0; packageIndex < package.Count; packageIndex++)
                {
                    ids.Add(package[packageIndex].ResearchId);
                    progress.Add(0f);
                }

                // Three or more entries use the triple multiplier, two entries the dual
                // multiplier, and a single entry uses 1. The multiplier scales every decode point
                // the package receives.
                float outputMultiplier = package.Count >= 3
                    ? Modifiers.TripleResearchOutputMultiplier
                    : package.Count == 2
                        ? Modifiers.DualResearchOutputMultiplier
                        : 1f;
                State.PipelineState = ResearchPipelineState.ScanningSignal;
                State.ActiveResearchId = definition.ResearchId;
                State.ActivePackage.Configure(ids, progress, outputMultiplier);
                State.OpenInternetCafeSignalScanProgress = 0f;
                SyncActivePackageProgress();
                events?.Publish(new ResearchStarted(definition.ResearchId, definition.DisplayName));
                events?.Publish(new ResearchSignalScanProgressChanged(0f, GetRequiredSignalScanPoints(definition)));
                return;
            }

            State.PipelineState = ResearchPipelineState.Idle;
            State.ActiveResearchId = string.Empty;
            State.ActivePackage.Clear();
            State.OpenInternetCafeSignalScanProgress = 0f;
        }

        /// <summary>
        /// Returns the index of the pinned research, or -1 when there is no valid pin. Reading the
        /// pin through the getter drops it if it is no longer queued.
        /// </summary>
        private int FindPinnedNextResearchIndex(IReadOnlyList<ResearchDefinition> definitions)
        {
            string pinnedId = GetPinnedNextResearchId();
            if (string.IsNullOrEmpty(pinnedId) || definitions == null)
            {
                return -1;
            }

            for (int index = 0; index < definitions.Count; index++)
            {
                if (definitions[index] != null && definitions[index].ResearchId == pinnedId)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// An idle pipeline has nothing to lose and counts as still unlocked. Otherwise the package
        /// must resolve and every present entry must still meet all of its unlock conditions.
        /// </summary>
        private bool IsActivePackageStillUnlocked()
        {
            if (State.PipelineState == ResearchPipelineState.Idle || string.IsNullOrWhiteSpace(State.ActiveResearchId))
            {
                return true;
            }

            ResearchDefinition primaryDefinition;
            ResearchDefinition secondaryDefinition;
            ResearchDefinition tertiaryDefinition;
            return TryGetActivePackageDefinitions(out primaryDefinition, out secondaryDefinition, out tertiaryDefinition)
                && IsResearchUnlocked(primaryDefinition)
                && (secondaryDefinition == null || IsResearchUnlocked(secondaryDefinition))
                && (tertiaryDefinition == null || IsResearchUnlocked(tertiaryDefinition));
        }

        /// <summary>
        /// Unlike the other resets, this one zeroes the stored progress of every package entry, so
        /// their decoding starts over when they are picked again.
        /// </summary>
        private void ClearActivePackage()
        {
            for (int i = 0; i < State.ActivePackage.Entries.Count; i++)
            {
                State.SetProgress(State.ActivePackage.Entries[i].ResearchId, 0f);
            }

            State.PipelineState = ResearchPipelineState.Idle;
            State.ActiveResearchId = string.Empty;
            State.ActivePackage.Clear();
            State.OpenInternetCafeSignalScanProgress = 0f;
            decodedSignalSearchDelayRemaining = 0f;
        }

        /// <summary>
        /// Only counts of 25 or more trigger the check; the reveal itself also needs the cafe to be
        /// open.
        /// </summary>
        private void OnManualClickCountChanged(ManualClickCountChanged manualClickCountChanged)
        {
            if (manualClickCountChanged.TotalSuccessfulManualClicks >= 25)
            {
                UpdateResearchPanelReveal();
            }
        }

        /// <summary>
        /// Reveals the panel once the cafe is open and at least 25 successful manual clicks are
        /// recorded. An already revealed panel returns at once.
        /// </summary>
        private void UpdateResearchPanelReveal()
        {
            if (State.IsResearchPanelRevealed)
            {
                return;
            }

            if (runtimeState != null
                && runtimeState.CafeStatus == CafeStatus.Open
                && runtimeState.TotalSuccessfulManualClicks >= 25)
            {
                RevealResearchPanel("Manual click threshold reached.");
            }
        }

        private void RevealResearchPanel(string reason)
        {
            State.IsResearchPanelRevealed = true;
            events?.Publish(new ResearchPanelRevealed(reason));
        }

        /// <summary>
        /// Replays every completed research effect into freshly reset modifiers. Nested calls are
        /// allowed, but only the outermost one publishes, and only when some effect ran. Hardware
        /// and tag events are published only if those sets differ from the snapshot. The network
        /// service is told a rebuild is running, and the finally block keeps the depth and that
        /// bracket balanced even if an effect throws.
        /// </summary>
        public void RebuildModifiersFromState()
        {
            // Snapshot the unlock sets first: the rebuild mutates the same
            // set instances, and the change flags are decided afterwards.
            HashSet<int> hardwareBefore = new HashSet<int>(Modifiers.UnlockedHardwareTiers);
            HashSet<string> componentBefore = new HashSet<string>(Modifiers.UnlockedComponentTiers);
            HashSet<string> tagsBefore = new HashSet<string>(Modifiers.EnabledPcStoreTags);

            if (modifierRebuildDepth++ == 0)
            {
                rebuildAppliedAnyEffect = false;
            }

            network?.BeginResearchRebuild();
            try
            {
                RebuildModifiersFromStateUnpublished();
            }
            finally
            {
                modifierRebuildDepth--;
                network?.EndResearchRebuild();
            }

            if (modifierRebuildDepth > 0 || !rebuildAppliedAnyEffect)
            {
                return;
            }

            bool hardwareChanged = !hardwareBefore.SetEquals(Modifiers.UnlockedHardwareTiers)
                                   || !componentBefore.SetEquals(Modifiers.UnlockedComponentTiers);
            bool tagsChanged = !tagsBefore.SetEquals(Modifiers.EnabledPcStoreTags);
            PublishModifierEvents(ModifierRebuildSourceId, hardwareChanged, tagsChanged);
        }

        /// <summary>
        /// Resets the modifiers, warns about empty effect lists, then applies the effects of
        /// completed research in list order with the rebuild flag set. An A/B research with no
        /// recorded choice contributes nothing.
        /// </summary>
        private void RebuildModifiersFromStateUnpublished()
        {
            State.Modifiers.Reset();
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            ValidateResearchDefinitions(definitions);
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition != null && IsResearchCompleted(definition.ResearchId))
                {
                    if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                    {
                        string choiceId = GetSelectedChoiceId(definition.ResearchId);
                        ResearchChoiceDefinition choice;
                        if (definition.TryGetChoice(choiceId, out choice))
                        {
                            ApplyChoiceEffects(definition, choice, true);
                        }
                    }
                    else
                    {
                        ApplySingleChoiceEffects(definition, true);
                    }
                }
            }
        }

        /// <summary>
        /// A zero cost, or no wallet, succeeds without calling the wallet, so free purchases never
        /// fail for lack of funds.
        /// </summary>
        private RuntimeActionResult SpendResearchCost(BigDouble cost, string reason)
        {
            if (wallet == null || cost == BigDouble.Zero)
            {
                return RuntimeActionResult.Success();
            }

            return wallet.TrySpend(cost, reason);
        }

        /// <summary>
        /// Applies balance escalation first, then the cost multiplier, then the reduction. Base
        /// 1000 with no escalation, multiplier 1.2 and reduction 0.25 gives 1000 × 1.2 × 0.75 =
        /// 900. A multiplier of zero or less makes research free.
        /// </summary>
        private BigDouble GetAdjustedResearchCost(BigDouble baseCost)
        {
            BigDouble escalatedCost = balanceConfig != null ? balanceConfig.GetAdjustedResearchCost(baseCost) : baseCost;
            float costReduction = Modifiers != null ? Modifiers.ResearchCostReduction : 0f;
            float costMultiplier = Modifiers != null ? Modifiers.ResearchCostMultiplier : 1f;
            if (costMultiplier <= 0f)
            {
                return BigDouble.Zero;
            }

            BigDouble multipliedCost = escalatedCost * costMultiplier;
            return costReduction <= 0f ? multipliedCost : multipliedCost * (1f - costReduction);
        }

        /// <summary>
        /// Catalog points, floored at zero, are escalated by the balance config and scaled by the
        /// requirement modifier. A modifier of zero or less means zero points are needed.
        /// </summary>
        private float GetRequiredResearchPoints(ResearchDefinition definition)
        {
            if (definition == null)
            {
                return 0f;
            }

            float catalogPoints = Math.Max(0f, definition.RequiredResearchPoints);
            float escalatedPoints = balanceConfig != null ? balanceConfig.GetAdjustedResearchPoints(catalogPoints) : catalogPoints;
            float pointMultiplier = Modifiers != null ? Modifiers.ResearchPointRequirementMultiplier : 1f;
            return pointMultiplier <= 0f ? 0f : escalatedPoints * pointMultiplier;
        }

        /// <summary>
        /// Every signal scan needs 15 points whatever the definition; Restore clamps saved scan
        /// progress to the same value.
        /// </summary>
        private float GetRequiredSignalScanPoints(ResearchDefinition definition)
        {
            return 15f;
        }

        /// <summary>
        /// Intern rate: config output × config speed, or 1 without a config, times the staff output
        /// modifier, and never negative.
        /// </summary>
        private float GetInternOutputPerSecond()
        {
            float outputPerSecond = balanceConfig != null
                ? balanceConfig.InternOutputPerSecond * balanceConfig.ResearchSpeedMultiplier
                : 1f;
            float staffOutputMultiplier = Modifiers != null ? Modifiers.ResearchStaffOutputMultiplier : 1f;
            outputPerSecond *= staffOutputMultiplier;
            return Mathf.Max(0f, outputPerSecond);
        }

        /// <summary>
        /// The ScriptKiddie rate works the same way, with a fallback of 8.
        /// </summary>
        private float GetScriptKiddieOutputPerSecond()
        {
            float outputPerSecond = balanceConfig != null
                ? balanceConfig.ScriptKiddieOutputPerSecond * balanceConfig.ResearchSpeedMultiplier
                : 8f;
            float staffOutputMultiplier = Modifiers != null ? Modifiers.ResearchStaffOutputMultiplier : 1f;
            outputPerSecond *= staffOutputMultiplier;
            return Mathf.Max(0f, outputPerSecond);
        }

        /// <summary>
        /// Advanced rates fall back to 40, 200 and 1000 points per second. The config speed
        /// multiplier applies only when a config exists.
        /// </summary>
        private float GetAdvancedResearcherOutputPerSecond(ResearcherType type)
        {
            float baseOutput;
            switch (type)
            {
                case ResearcherType.Phreaker:
                    baseOutput = balanceConfig != null ? balanceConfig.PhreakerOutputPerSecond : 40f;
                    break;
                case ResearcherType.Hacker:
                    baseOutput = balanceConfig != null ? balanceConfig.HackerOutputPerSecond : 200f;
                    break;
                case ResearcherType.Elite:
                    baseOutput = balanceConfig != null ? balanceConfig.EliteOutputPerSecond : 1000f;
                    break;
                default:
                    return 0f;
            }

            float outputPerSecond = balanceConfig != null
                ? baseOutput * balanceConfig.ResearchSpeedMultiplier
                : baseOutput;
            float staffOutputMultiplier = Modifiers != null ? Modifiers.ResearchStaffOutputMultiplier : 1f;
            outputPerSecond *= staffOutputMultiplier;
            return Mathf.Max(0f, outputPerSecond);
        }

        /// <summary>
        /// Banks staff research seconds; the next staff-points tick converts them
        /// into research points at the staff-only output rate.
        /// </summary>
        public void GrantResearchStaffSeconds(float seconds)
        {
            // NaN fails the positive test, so only finite positive seconds are banked. They are
            // converted at the next scan or decode tick, at the rate in effect then.
            if (seconds > 0f && !float.IsInfinity(seconds))
            {
                pendingStaffResearchSeconds += seconds;
            }
        }

        /// <summary>
        /// Banks bonus staff research seconds while a signal is being scanned or
        /// decoded. Returns the staff-only research points newly banked.
        /// </summary>
        public float GrantBonusResearchStaffSeconds(float seconds)
        {
            // Banks seconds only while scanning or decoding, and only when staff produce output.
            // The seconds go into both counters, so the tick can leave them out of the paid event.
            // The return value is the points they are expected to yield at the current rate and
            // phase multiplier: staff at 5 per second, 4 seconds and phase 1.2 return 24.
            if (seconds <= 0f
                || float.IsInfinity(seconds)
                || (State.PipelineState != ResearchPipelineState.ScanningSignal
                    && State.PipelineState != ResearchPipelineState.Decoding))
            {
                return 0f;
            }

            // The staff-only rate is the combined rate minus the manual base output, so granted
            // seconds never multiply manual play.
            float staffOnlyRate = GetCombinedResearchOutputPerSecond() - GetManualResearchBaseOutputPerSecond();
            if (staffOnlyRate <= 0f)
            {
                return 0f;
            }

            pendingStaffResearchSeconds += seconds;
            pendingBonusStaffResearchSeconds += seconds;
            return staffOnlyRate * seconds * GetStaffPointsPhaseMultiplier();
        }

        /// <summary>
        /// Converts all banked seconds at the current staff-only rate and returns those points
        /// unscaled; the caller applies the multipliers. Only the non-bonus share goes into
        /// ResearchStaffPointsPaid, scaled by the phase multiplier. For example, 10 seconds with 4
        /// of them bonus, at 5 per second, returns 50 and reports 6 seconds worth 30 × phase.
        /// </summary>
        private float TakePendingStaffResearchPoints()
        {
            if (pendingStaffResearchSeconds <= 0f)
            {
                return 0f;
            }

            float seconds = pendingStaffResearchSeconds;
            pendingStaffResearchSeconds = 0f;
            float staffOnlyRate = GetCombinedResearchOutputPerSecond() - GetManualResearchBaseOutputPerSecond();
            float points = staffOnlyRate > 0f ? staffOnlyRate * seconds : 0f;
            float paidSeconds = seconds - Mathf.Min(seconds, pendingBonusStaffResearchSeconds);
            pendingBonusStaffResearchSeconds = 0f;
            if (points > 0f && paidSeconds > 0f)
            {
                events?.Publish(new ResearchStaffPointsPaid(
                    points * (paidSeconds / seconds) * GetStaffPointsPhaseMultiplier(),
                    paidSeconds));
            }

            return points;
        }

        /// <summary>
        /// Matches the multipliers the tick applies to banked points: speed × scan speed while
        /// scanning, speed × decode speed while decoding, and speed alone otherwise.
        /// </summary>
        private float GetStaffPointsPhaseMultiplier()
        {
            if (Modifiers == null)
            {
                return 1f;
            }

            switch (State.PipelineState)
            {
                case ResearchPipelineState.ScanningSignal:
                    return Modifiers.ResearchSpeedMultiplier * Modifiers.ResearchScanSpeedMultiplier;
                case ResearchPipelineState.Decoding:
                    return Modifiers.ResearchSpeedMultiplier * Modifiers.ResearchDecodeSpeedMultiplier;
                default:
                    return Modifiers.ResearchSpeedMultiplier;
            }
        }

        /// <summary>
        /// Staff output of all five types times the manual zone staff multiplier, plus the manual
        /// base output. Research speed and phase multipliers are applied later by the tick, not
        /// here.
        /// </summary>
        private float GetCombinedResearchOutputPerSecond()
        {
            int internCount = State.ResearcherCount < 0 ? 0 : State.ResearcherCount;
            int scriptKiddieCount = State.ScriptKiddieCount < 0 ? 0 : State.ScriptKiddieCount;
            float outputPerSecond = internCount * GetInternOutputPerSecond()
                + scriptKiddieCount * GetScriptKiddieOutputPerSecond()
                + GetAdvancedResearcherCount(ResearcherType.Phreaker) * GetAdvancedResearcherOutputPerSecond(ResearcherType.Phreaker)
                + GetAdvancedResearcherCount(ResearcherType.Hacker) * GetAdvancedResearcherOutputPerSecond(ResearcherType.Hacker)
                + GetAdvancedResearcherCount(ResearcherType.Elite) * GetAdvancedResearcherOutputPerSecond(ResearcherType.Elite);
            return Mathf.Max(0f, outputPerSecond * GetManualResearchStaffMultiplier() + GetManualResearchBaseOutputPerSecond());
        }

        /// <summary>
        /// Band multiplier × full-charge output × config speed. Charge 0.5 falls in the two-thirds
        /// band, so with 48 full output and speed 1 the result is 32 per second.
        /// </summary>
        private float GetManualResearchBaseOutputPerSecond()
        {
            float fullChargeOutputPerSecond = GetManualResearchFullChargeOutputPerSecond();
            float researchMultiplier = balanceConfig != null ? balanceConfig.ResearchSpeedMultiplier : 1f;
            return Mathf.Max(
                0f,
                GetManualResearchChargeBandOutputMultiplier() * fullChargeOutputPerSecond * researchMultiplier);
        }

        /// <summary>
        /// Charge is clamped to 0..1 before banding, so out-of-range saved values still fall into a
        /// band.
        /// </summary>
        private float GetManualResearchChargeBandOutputMultiplier()
        {
            float charge01 = Mathf.Clamp01(State.ManualResearch.Charge01);
            if (charge01 <= 0f)
            {
                return 0f;
            }

            if (charge01 < ManualResearchLowChargeThreshold)
            {
                return LowManualResearchOutputMultiplier;
            }

            return charge01 <= ManualResearchHighChargeThreshold
                ? MediumManualResearchOutputMultiplier
                : 1f;
        }

        /// <summary>
        /// The highest unlocked tier wins: advanced output, then the Intern unlock, then the
        /// starting rate. Config values are used when present, floored at zero.
        /// </summary>
        public float GetManualResearchFullChargeOutputPerSecond()
        {
            if (Modifiers != null && Modifiers.IsManualResearchAdvancedOutputUnlocked)
            {
                return Mathf.Max(
                    0f,
                    balanceConfig != null
                        ? balanceConfig.ManualResearchScriptKiddieOutputPerSecond
                        : FallbackManualResearchScriptKiddieOutputPerSecond);
            }

            if (IsResearcherTypeUnlocked(ResearcherType.Intern))
            {
                return Mathf.Max(
                    0f,
                    balanceConfig != null
                        ? balanceConfig.ManualResearchNewbieOutputPerSecond
                        : FallbackManualResearchNewbieOutputPerSecond);
            }

            return Mathf.Max(
                0f,
                balanceConfig != null
                    ? balanceConfig.ManualResearchStartingOutputPerSecond
                    : FallbackManualResearchStartingOutputPerSecond);
        }

        /// <summary>
        /// Decay runs first and the auto keeper second, so a keeper top-up is not eaten by the same
        /// tick's decay. The cursor and zones move only after the Intern unlock. The cursor speeds
        /// up as charge rises past the acceleration threshold, the success zone moves only above
        /// its own threshold, and the danger zone moves only while it is active.
        /// </summary>
        private void TickManualResearch(float deltaTime)
        {
            ManualResearchState manualResearch = State.ManualResearch;
            manualResearch.Charge01 = ClampManualResearchCharge(
                manualResearch.Charge01 - GetManualResearchDecayPerSecond() * deltaTime);
            TickManualResearchAutoKeeper(manualResearch, deltaTime);

            if (!IsResearcherTypeUnlocked(ResearcherType.Intern))
            {
                return;
            }

            float timingSpeedMultiplier = GetManualResearchTimingSpeedMultiplier();
            float cursorFullOneWaySeconds = GetManualResearchCursorOneWaySeconds();
            float accelerationThreshold = GetManualResearchCursorAccelerationThreshold();
            if (manualResearch.Charge01 >= accelerationThreshold)
            {
                // Progress runs from the threshold up to full charge. With threshold 0.5 and
                // charge 0.75 the progress is 0.5, so the one-way time is halfway from 2.2 to 1.1,
                // that is 1.65 seconds. A threshold of 1 or more jumps straight to the fast time.
                float progress = accelerationThreshold >= 1f
                    ? 1f
                    : Mathf.InverseLerp(accelerationThreshold, 1f, manualResearch.Charge01);
                cursorFullOneWaySeconds = Mathf.Lerp(
                    cursorFullOneWaySeconds,
                    GetManualResearchCursorFastOneWaySeconds(),
                    progress);
            }

            int cursorDirection = manualResearch.CursorDirection;
            // The step is the fraction of one pass covered this tick. The divisor is held at no
            // less than 0.01 seconds so a zero or negative config value cannot divide by zero.
            manualResearch.CursorPosition01 = AdvancePingPong(
                manualResearch.CursorPosition01,
                ref cursorDirection,
                deltaTime * timingSpeedMultiplier
                    / Mathf.Max(FallbackManualResearchDecayPerSecond, cursorFullOneWaySeconds));
            manualResearch.CursorDirection = cursorDirection;

            // The success zone stays still until charge passes its move threshold, so early play
            // has a fixed target.
            if (manualResearch.Charge01 > GetManualResearchSuccessZoneMoveThreshold())
            {
                int successZoneDirection = manualResearch.SuccessZoneDirection;
                manualResearch.SuccessZonePosition01 = AdvancePingPong(
                    manualResearch.SuccessZonePosition01,
                    ref successZoneDirection,
                    deltaTime * timingSpeedMultiplier
                        / Mathf.Max(FallbackManualResearchDecayPerSecond, GetManualResearchSuccessZoneOneWaySeconds()));
                manualResearch.SuccessZoneDirection = successZoneDirection;
            }

            // The danger zone moves only while it is active, which is the same test that decides
            // whether a hit in it counts.
            if (IsManualResearchDangerZoneActive())
            {
                int dangerDirection = manualResearch.DangerZoneDirection;
                manualResearch.DangerZonePosition01 = AdvancePingPong(
                    manualResearch.DangerZonePosition01,
                    ref dangerDirection,
                    deltaTime * timingSpeedMultiplier
                        / Mathf.Max(FallbackManualResearchDecayPerSecond, GetManualResearchDangerZoneOneWaySeconds()));
                manualResearch.DangerZoneDirection = dangerDirection;
            }
        }

        private bool IsManualResearchDangerZoneActive()
        {
            return State.ManualResearch.Charge01 > GetManualResearchDangerZoneThreshold();
        }

        /// <summary>
        /// Picks a random position; if it lands within 0.1 of the old one, it is moved half the bar
        /// away with wrapping, so a success always shifts the target noticeably. An old position of
        /// 0.4 and a roll of 0.45 gives 0.95.
        /// </summary>
        private void RelocateManualResearchSuccessZone()
        {
            float currentPosition = State.ManualResearch.SuccessZonePosition01;
            float next = UnityEngine.Random.value;
            if (Mathf.Abs(next - currentPosition) < FallbackManualResearchChargePerSuccess)
            {
                next = Mathf.Repeat(next + 0.5f, 1f);
            }

            State.ManualResearch.SuccessZonePosition01 = Mathf.Clamp01(next);
        }

        /// <summary>
        /// Treats the back-and-forth path as a loop of length 2. Moving right, positions 0..1 map
        /// to 0..1; moving left, they map to 1..2. After adding the distance modulo 2, values below
        /// 1 move right and the rest reflect to 2 − t moving left. So 0.8 moving right by 0.5
        /// reaches 1.3 and becomes 0.7 moving left; 0.3 moving left by 0.5 reaches 2.2 mod 2 = 0.2
        /// and becomes 0.2 moving right.
        /// </summary>
        private static float AdvancePingPong(float position01, ref int direction, float normalizedDistance)
        {
            position01 = Mathf.Clamp01(position01);
            // Any non-negative direction, including 0 from an old save, is treated as moving
            // right.
            direction = direction < 0 ? -1 : 1;
            if (normalizedDistance <= 0f)
            {
                return position01;
            }

            float travelled = Mathf.Repeat(
                (direction > 0 ? position01 : 2f - position01) + normalizedDistance,
                2f);
            if (travelled < 1f)
            {
                position01 = travelled;
                direction = 1;
            }
            else
            {
                position01 = 2f - travelled;
                direction = -1;
            }

            return position01;
        }

        /// <summary>
        /// This getter and the manual research getters that follow return the config value when a
        /// config is set and the fallback constant otherwise, with no clamping.
        /// </summary>
        private float GetManualResearchChargePerSuccess()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchChargePerSuccess
                : FallbackManualResearchChargePerSuccess;
        }

        private float GetManualResearchMissPenalty()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchMissPenalty
                : FallbackManualResearchMissPenalty;
        }

        private float GetManualResearchDangerPenalty()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchDangerPenalty
                : FallbackManualResearchDangerPenalty;
        }

        /// <summary>
        /// Base decay scaled by the stage factor; the fallback 0.01 per second at stage 4 becomes
        /// 0.0055.
        /// </summary>
        private float GetManualResearchDecayPerSecond()
        {
            return (balanceConfig != null
                ? balanceConfig.ManualResearchDecayPerSecond
                : FallbackManualResearchDecayPerSecond)
                * GetManualResearchDecayStageFactor(GetManualResearchStage());
        }

        private float GetManualResearchCursorOneWaySeconds()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchCursorOneWaySeconds
                : FallbackManualResearchCursorOneWaySeconds;
        }

        private float GetManualResearchCursorFastOneWaySeconds()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchCursorFastOneWaySeconds
                : FallbackManualResearchCursorFastOneWaySeconds;
        }

        private float GetManualResearchCursorAccelerationThreshold()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchCursorAccelerationThreshold
                : FallbackManualResearchCursorAccelerationThreshold;
        }

        private float GetManualResearchSuccessZoneMoveThreshold()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchSuccessZoneMoveThreshold
                : FallbackManualResearchSuccessZoneMoveThreshold;
        }

        private float GetManualResearchSuccessZoneOneWaySeconds()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchSuccessZoneOneWaySeconds
                : FallbackManualResearchSuccessZoneOneWaySeconds;
        }

        private float GetManualResearchDangerZoneThreshold()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchDangerZoneThreshold
                : FallbackManualResearchDangerZoneThreshold;
        }

        private float GetManualResearchDangerZoneOneWaySeconds()
        {
            return balanceConfig != null
                ? balanceConfig.ManualResearchDangerZoneOneWaySeconds
                : FallbackManualResearchDangerZoneOneWaySeconds;
        }

        /// <summary>
        /// Only the advanced output unlock speeds up cursor and zone movement; before it the
        /// multiplier is 1.
        /// </summary>
        private float GetManualResearchTimingSpeedMultiplier()
        {
            if (Modifiers == null || !Modifiers.IsManualResearchAdvancedOutputUnlocked)
            {
                return 1f;
            }

            return balanceConfig != null
                ? balanceConfig.ManualResearchAdvancedTimingSpeedMultiplier
                : FallbackManualResearchAdvancedTimingSpeedMultiplier;
        }

        /// <summary>
        /// Resolves the primary from the package, falling back to the active id when the package
        /// has no primary that resolves. Secondary and tertiary ids that are blank or unknown come
        /// back null without failing the call.
        /// </summary>
        private bool TryGetActivePackageDefinitions(
            out ResearchDefinition primaryDefinition,
            out ResearchDefinition secondaryDefinition,
            out ResearchDefinition tertiaryDefinition)
        {
            primaryDefinition = null;
            secondaryDefinition = null;
            tertiaryDefinition = null;
            if (!TryGetDefinition(State.ActivePackage.PrimaryResearchId, out primaryDefinition)
                && !TryGetDefinition(State.ActiveResearchId, out primaryDefinition))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(State.ActivePackage.SecondaryResearchId))
            {
                TryGetDefinition(State.ActivePackage.SecondaryResearchId, out secondaryDefinition);
            }

            if (!string.IsNullOrWhiteSpace(State.ActivePackage.TertiaryResearchId))
            {
                TryGetDefinition(State.ActivePackage.TertiaryResearchId, out tertiaryDefinition);
            }

            return primaryDefinition != null;
        }

        /// <summary>
        /// First marks any entries already at their requirement, for example after a lower
        /// requirement took effect. Then each entry that is still undecoded receives the full
        /// points scaled by the package multiplier. Points are not split: 12 points with a 1.5
        /// multiplier give 18 to each entry. The target count only decides whether anything is
        /// added.
        /// </summary>
        private void DecodeActivePackage(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition,
            float pointsToAdd)
        {
            TryMarkPackageResearchDecodedIfComplete(primaryDefinition);
            TryMarkPackageResearchDecodedIfComplete(secondaryDefinition);
            TryMarkPackageResearchDecodedIfComplete(tertiaryDefinition);

            int decodeTargetCount = CountActivePackageDecodeTargets(primaryDefinition, secondaryDefinition, tertiaryDefinition);
            if (decodeTargetCount <= 0)
            {
                return;
            }

            float packagePointsToAdd = pointsToAdd * State.ActivePackage.OutputMultiplier;
            DecodePackageResearch(primaryDefinition, packagePointsToAdd);
            DecodePackageResearch(secondaryDefinition, packagePointsToAdd);
            DecodePackageResearch(tertiaryDefinition, packagePointsToAdd);
        }

        /// <summary>
        /// On the first success it caps the stored progress at the requirement, marks the research
        /// decoded and publishes ResearchDiscovered. Research that is already decoded or completed
        /// returns false.
        /// </summary>
        private bool TryMarkPackageResearchDecodedIfComplete(ResearchDefinition definition)
        {
            if (definition == null || IsResearchDecoded(definition.ResearchId) || IsResearchCompleted(definition.ResearchId))
            {
                return false;
            }

            float requiredPoints = GetRequiredResearchPoints(definition);
            if (State.ActivePackage.GetProgress(definition.ResearchId) < requiredPoints)
            {
                return false;
            }

            SetActivePackageResearchProgress(definition.ResearchId, requiredPoints);
            State.MarkDecoded(definition.ResearchId);
            PublishResearchDiscovered(definition);
            return true;
        }

        private int CountActivePackageDecodeTargets(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            int targetCount = 0;
            if (!IsPackageResearchDecoded(primaryDefinition))
            {
                targetCount++;
            }

            if (secondaryDefinition != null && !IsPackageResearchDecoded(secondaryDefinition))
            {
                targetCount++;
            }

            if (tertiaryDefinition != null && !IsPackageResearchDecoded(tertiaryDefinition))
            {
                targetCount++;
            }

            return targetCount;
        }

        /// <summary>
        /// Progress is capped at the requirement so overshoot is not stored, and reaching the
        /// requirement marks the research decoded in the same call.
        /// </summary>
        private void DecodePackageResearch(ResearchDefinition definition, float pointsToAdd)
        {
            if (definition == null || IsPackageResearchDecoded(definition))
            {
                return;
            }

            float requiredPoints = GetRequiredResearchPoints(definition);
            float progress = State.ActivePackage.GetProgress(definition.ResearchId) + pointsToAdd;
            if (progress >= requiredPoints)
            {
                progress = requiredPoints;
            }

            SetActivePackageResearchProgress(definition.ResearchId, progress);
            TryMarkPackageResearchDecodedIfComplete(definition);
        }

        /// <summary>
        /// Missing secondary and tertiary entries never hold the package back.
        /// </summary>
        private bool IsPackageDecoded(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            return IsPackageResearchDecoded(primaryDefinition)
                && (secondaryDefinition == null || IsPackageResearchDecoded(secondaryDefinition))
                && (tertiaryDefinition == null || IsPackageResearchDecoded(tertiaryDefinition));
        }

        /// <summary>
        /// Null counts as decoded. Otherwise decoded, completed or progress at the requirement all
        /// count, so an entry can count as done here before State records it as decoded.
        /// </summary>
        private bool IsPackageResearchDecoded(ResearchDefinition definition)
        {
            if (definition == null)
            {
                return true;
            }

            float requiredPoints = GetRequiredResearchPoints(definition);
            return IsResearchDecoded(definition.ResearchId)
                || IsResearchCompleted(definition.ResearchId)
                || State.ActivePackage.GetProgress(definition.ResearchId) >= requiredPoints;
        }

        /// <summary>
        /// Keeps focus on an entry that is still decoding; otherwise moves it to the first
        /// undecoded entry, if there is one.
        /// </summary>
        private void FocusRemainingPackageDecodeTargetIfNeeded(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (IsActivePackageFocusStillDecoding(primaryDefinition, secondaryDefinition, tertiaryDefinition))
            {
                return;
            }

            TryFocusRemainingPackageDecodeTarget(primaryDefinition, secondaryDefinition, tertiaryDefinition);
        }

        /// <summary>
        /// True only when the active id names a package entry that is still undecoded; an active id
        /// outside the package gives false.
        /// </summary>
        private bool IsActivePackageFocusStillDecoding(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (IsMatchingDefinition(State.ActiveResearchId, primaryDefinition))
            {
                return !IsPackageResearchDecoded(primaryDefinition);
            }

            if (IsMatchingDefinition(State.ActiveResearchId, secondaryDefinition))
            {
                return !IsPackageResearchDecoded(secondaryDefinition);
            }

            return IsMatchingDefinition(State.ActiveResearchId, tertiaryDefinition) &&
                   !IsPackageResearchDecoded(tertiaryDefinition);
        }

        /// <summary>
        /// Moves focus to the first undecoded entry, keeps the pipeline in Decoding and cancels any
        /// Discovered hold. Returns false when every entry is done.
        /// </summary>
        private bool TryFocusRemainingPackageDecodeTarget(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            string targetId = GetRemainingPackageDecodeTargetId(primaryDefinition, secondaryDefinition, tertiaryDefinition);
            if (string.IsNullOrWhiteSpace(targetId))
            {
                return false;
            }

            State.ActiveResearchId = targetId;
            State.PipelineState = ResearchPipelineState.Decoding;
            decodedSignalSearchDelayRemaining = 0f;
            return true;
        }

        /// <summary>
        /// Checked in package order: primary, then secondary, then tertiary.
        /// </summary>
        private string GetRemainingPackageDecodeTargetId(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (primaryDefinition != null && !IsPackageResearchDecoded(primaryDefinition))
            {
                return primaryDefinition.ResearchId;
            }

            if (secondaryDefinition != null && !IsPackageResearchDecoded(secondaryDefinition))
            {
                return secondaryDefinition.ResearchId;
            }

            return tertiaryDefinition != null && !IsPackageResearchDecoded(tertiaryDefinition)
                ? tertiaryDefinition.ResearchId
                : string.Empty;
        }

        /// <summary>
        /// Prefers the first entry, in package order, that is decoded but not yet bought, so the
        /// Discovered hold points at something purchasable. If there is none, it falls back to the
        /// first present entry.
        /// </summary>
        private string GetPackageDiscoveredFocusResearchId(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (primaryDefinition != null && IsResearchDecoded(primaryDefinition.ResearchId) && !IsResearchCompleted(primaryDefinition.ResearchId))
            {
                return primaryDefinition.ResearchId;
            }

            if (secondaryDefinition != null && IsResearchDecoded(secondaryDefinition.ResearchId) && !IsResearchCompleted(secondaryDefinition.ResearchId))
            {
                return secondaryDefinition.ResearchId;
            }

            return tertiaryDefinition != null && IsResearchDecoded(tertiaryDefinition.ResearchId) && !IsResearchCompleted(tertiaryDefinition.ResearchId)
                ? tertiaryDefinition.ResearchId
                : primaryDefinition != null
                    ? primaryDefinition.ResearchId
                    : secondaryDefinition != null
                        ? secondaryDefinition.ResearchId
                        : tertiaryDefinition != null ? tertiaryDefinition.ResearchId : string.Empty;
        }

        private static bool IsMatchingDefinition(string researchId, ResearchDefinition definition)
        {
            return definition != null && definition.ResearchId == researchId;
        }

        /// <summary>
        /// Copies each package entry's progress into the per-research store, so status and progress
        /// queries outside the package agree with the package.
        /// </summary>
        private void SyncActivePackageProgress()
        {
            for (int i = 0; i < State.ActivePackage.Entries.Count; i++)
            {
                ActiveResearchPackageEntry entry = State.ActivePackage.Entries[i];
                SetActivePackageResearchProgress(entry.ResearchId, entry.Progress);
            }
        }

        /// <summary>
        /// Reads the value back from the package before storing it, so both stores hold the same
        /// number.
        /// </summary>
        private void SetActivePackageResearchProgress(string researchId, float progress)
        {
            State.ActivePackage.SetProgress(researchId, progress);
            State.SetProgress(researchId, State.ActivePackage.GetProgress(researchId));
        }

        /// <summary>
        /// Marks each present entry revealed, which makes IsResearchRevealed true for it.
        /// </summary>
        private void MarkActivePackageRevealed(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (primaryDefinition != null)
            {
                State.MarkRevealed(primaryDefinition.ResearchId);
            }

            if (secondaryDefinition != null)
            {
                State.MarkRevealed(secondaryDefinition.ResearchId);
            }

            if (tertiaryDefinition != null)
            {
                State.MarkRevealed(tertiaryDefinition.ResearchId);
            }
        }

        /// <summary>
        /// Publishes one progress event per present entry, using its live package progress and its
        /// requirement.
        /// </summary>
        private void PublishPackageProgress(
            ResearchDefinition primaryDefinition,
            ResearchDefinition secondaryDefinition,
            ResearchDefinition tertiaryDefinition)
        {
            if (primaryDefinition != null)
            {
                events?.Publish(new ResearchProgressChanged(
                    primaryDefinition.ResearchId,
                    State.ActivePackage.GetProgress(primaryDefinition.ResearchId),
                    GetRequiredResearchPoints(primaryDefinition)));
            }

            if (secondaryDefinition != null)
            {
                events?.Publish(new ResearchProgressChanged(
                    secondaryDefinition.ResearchId,
                    State.ActivePackage.GetProgress(secondaryDefinition.ResearchId),
                    GetRequiredResearchPoints(secondaryDefinition)));
            }

            if (tertiaryDefinition != null)
            {
                events?.Publish(new ResearchProgressChanged(
                    tertiaryDefinition.ResearchId,
                    State.ActivePackage.GetProgress(tertiaryDefinition.ResearchId),
                    GetRequiredResearchPoints(tertiaryDefinition)));
            }
        }

        private void PublishResearchDiscovered(ResearchDefinition definition)
        {
            if (definition != null)
            {
                events?.Publish(new ResearchDiscovered(definition.ResearchId, definition.DisplayName));
            }
        }

        /// <summary>
        /// A chance above 1 is treated as 1, and a chance of zero or less never rolls; Unity's
        /// Random.value lies in 0..1.
        /// </summary>
        private bool RollDualPackage()
        {
            float dualChance = Modifiers != null ? Modifiers.DualResearchPackageChance : 0f;
            if (dualChance <= 0f)
            {
                return false;
            }

            return UnityEngine.Random.value < (dualChance > 1f ? 1f : dualChance);
        }

        /// <summary>
        /// The same rule as the dual roll, used for adding a third entry.
        /// </summary>
        private bool RollTriplePackage()
        {
            float tripleChance = Modifiers != null ? Modifiers.TripleResearchPackageChance : 0f;
            return tripleChance > 0f && UnityEngine.Random.value < (tripleChance > 1f ? 1f : tripleChance);
        }

        /// <summary>
        /// The leader is always first. A second entry is searched for only if the dual roll
        /// succeeds, and a third only if a second was found and the triple roll also succeeds. Both
        /// searches start after the leader's index, or at the top when pinned, and skip entries
        /// already in the package.
        /// </summary>
        private List<ResearchDefinition> BuildNewPackageDefinitions(
            IReadOnlyList<ResearchDefinition> definitions,
            int primaryIndex,
            ResearchDefinition primaryDefinition)
        {
            List<ResearchDefinition> package = new List<ResearchDefinition>(3) { primaryDefinition };
            if (!RollDualPackage())
            {
                return package;
            }

            AddNextEligiblePackageDefinition(definitions, primaryIndex + 1, package);
            if (package.Count == 2 && RollTriplePackage())
            {
                AddNextEligiblePackageDefinition(definitions, primaryIndex + 1, package);
            }

            return package;
        }

        /// <summary>
        /// Adds the first candidate from startIndex onward that can join a package and is not
        /// already in it. Choice research cannot be a follower.
        /// </summary>
        private void AddNextEligiblePackageDefinition(
            IReadOnlyList<ResearchDefinition> definitions,
            int startIndex,
            List<ResearchDefinition> package)
        {
            for (int index = startIndex; definitions != null && index < definitions.Count; index++)
            {
                ResearchDefinition candidate = definitions[index];
                if (IsEligibleForPackage(candidate, false) && !ContainsResearchDefinition(package, candidate))
                {
                    package.Add(candidate);
                    return;
                }
            }
        }

        /// <summary>
        /// Compares entries by research id, not by reference.
        /// </summary>
        private static bool ContainsResearchDefinition(IReadOnlyList<ResearchDefinition> definitions, ResearchDefinition candidate)
        {
            for (int index = 0; definitions != null && index < definitions.Count; index++)
            {
                if (definitions[index] != null && candidate != null && definitions[index].ResearchId == candidate.ResearchId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Eligible means defined, not completed, not decoded, not in the active package, and
        /// unlocked. A/B research qualifies only when allowChoiceResearch is true, which is the
        /// case for package leaders.
        /// </summary>
        private bool IsEligibleForPackage(ResearchDefinition definition, bool allowChoiceResearch)
        {
            return definition != null
                && (allowChoiceResearch || definition.ChoiceMode != ResearchChoiceMode.ChoiceAorB)
                && !IsResearchCompleted(definition.ResearchId)
                && !IsResearchDecoded(definition.ResearchId)
                && !State.ActivePackage.Contains(definition.ResearchId)
                && IsResearchUnlocked(definition);
        }

        /// <summary>
        /// Does nothing for null or already completed research. Otherwise it records completion
        /// with full progress and publishes DemoCompleted for the demo end research. If the
        /// research is in the active package and another entry is still undecoded, focus moves
        /// there and decoding continues. Otherwise, if this was the active research, the pipeline
        /// returns to idle. ResearchCompleted is published exactly once on either path.
        /// </summary>
        private void CompleteDataDrivenResearch(ResearchDefinition definition)
        {
            if (definition == null || IsResearchCompleted(definition.ResearchId))
            {
                return;
            }

            float requiredPoints = GetRequiredResearchPoints(definition);
            State.MarkCompleted(definition.ResearchId);
            State.SetProgress(definition.ResearchId, requiredPoints);
            if (definition.ResearchId == "LastKnownGoodConfig")
            {
                events?.Publish(new DemoCompleted(definition.ResearchId));
            }

            ResearchDefinition primaryDefinition;
            ResearchDefinition secondaryDefinition;
            ResearchDefinition tertiaryDefinition;
            if (State.ActivePackage.Contains(definition.ResearchId)
                && TryGetActivePackageDefinitions(out primaryDefinition, out secondaryDefinition, out tertiaryDefinition)
                && TryFocusRemainingPackageDecodeTarget(primaryDefinition, secondaryDefinition, tertiaryDefinition))
            {
                events?.Publish(new ResearchCompleted(definition.ResearchId, definition.DisplayName));
                return;
            }

            if (State.ActiveResearchId == definition.ResearchId)
            {
                State.ActiveResearchId = string.Empty;
                State.PipelineState = ResearchPipelineState.Idle;
                State.ActivePackage.Clear();
                decodedSignalSearchDelayRemaining = 0f;
            }

            events?.Publish(new ResearchCompleted(definition.ResearchId, definition.DisplayName));
        }

        /// <summary>
        /// Single-choice effects use the group id research:single, which keeps their applied-effect
        /// ids apart from choice effects.
        /// </summary>
        private void ApplySingleChoiceEffects(ResearchDefinition definition, bool rebuild)
        {
            if (definition == null)
            {
                return;
            }

            ApplyEffects(definition.ResearchId, definition.SingleChoiceEffects, definition.ResearchId + ":single", rebuild);
        }

        /// <summary>
        /// Choice effects use the group id research:choice, so the two choices of one research are
        /// tracked separately.
        /// </summary>
        private void ApplyChoiceEffects(ResearchDefinition definition, ResearchChoiceDefinition choice, bool rebuild)
        {
            if (definition == null || choice == null)
            {
                return;
            }

            ApplyEffects(definition.ResearchId, choice.Effects, definition.ResearchId + ":" + choice.ChoiceId, rebuild);
        }

        /// <summary>
        /// Each effect gets an instance id built from its group, index and type. Outside a rebuild
        /// an instance already applied is skipped, so buying twice cannot stack. During a rebuild
        /// every effect is applied again because the modifiers were reset, and alreadyApplied lets
        /// one-shot grants avoid repeating. Events are published once per call, or left to the
        /// outer rebuild.
        /// </summary>
        private void ApplyEffects(
            string sourceId,
            IReadOnlyList<ResearchEffectDefinition> effectsToApply,
            string effectGroupId,
            bool rebuild)
        {
            if (effectsToApply == null || effectsToApply.Count == 0)
            {
                return;
            }

            bool appliedAnyEffect = false;
            bool hardwareChanged = false;
            bool tagsChanged = false;
            for (int i = 0; i < effectsToApply.Count; i++)
            {
                ResearchEffectDefinition effect = effectsToApply[i];
                if (effect == null || effect.EffectType == ResearchEffectType.None)
                {
                    continue;
                }

                // The first single-choice effect of DoubleClickDriver gets
                // "DoubleClickDriver:single:0:ManualIncomeMultiplier". Because the index is part
                // of the id, reordering effects in the data changes their ids.
                string effectInstanceId = effectGroupId + ":" + i.ToString(CultureInfo.InvariantCulture) + ":" + effect.EffectType;
                bool alreadyApplied = State.HasAppliedEffect(effectInstanceId);
                if (!rebuild && alreadyApplied)
                {
                    continue;
                }

                ApplyEffect(sourceId, effect, rebuild, alreadyApplied, ref hardwareChanged, ref tagsChanged);
                State.MarkAppliedEffect(effectInstanceId);
                appliedAnyEffect = true;
            }

            if (!appliedAnyEffect)
            {
                return;
            }

            if (modifierRebuildDepth > 0)
            {
                // The outer rebuild publishes once with the diffed change set.
                rebuildAppliedAnyEffect = true;
                return;
            }

            PublishModifierEvents(sourceId, hardwareChanged, tagsChanged);
        }

        /// <summary>
        /// Always bumps the revision and publishes the two general events; the hardware and tag
        /// events are published only when those unlocks changed.
        /// </summary>
        private void PublishModifierEvents(string sourceId, bool hardwareChanged, bool tagsChanged)
        {
            ModifierRevision++;
            events?.Publish(new ResearchEffectsChanged(sourceId));
            events?.Publish(new GameplayModifiersChanged(sourceId));
            if (hardwareChanged)
            {
                events?.Publish(new HardwareUnlockChanged(sourceId));
            }

            if (tagsChanged)
            {
                events?.Publish(new PcStoreTagsChanged(sourceId));
            }
        }

        /// <summary>
        /// Most branches add to or raise a modifier value, unlock branches set flags, and a few
        /// reach into other services. The ref flags report whether hardware tiers or store tags
        /// were touched, so only the events that are needed get published.
        /// </summary>
        private void ApplyEffect(
            string sourceId,
            ResearchEffectDefinition effect,
            bool rebuild,
            bool alreadyApplied,
            ref bool hardwareChanged,
            ref bool tagsChanged)
        {
            switch (effect.EffectType)
            {
                case ResearchEffectType.CustomerIncomePercent:
                case ResearchEffectType.CustomerIncomeMultiplier:
                    Modifiers.AddCustomerIncomeMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.PcOutputMultiplier:
                    Modifiers.AddPcOutputMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.CustomerIntervalPercent:
                case ResearchEffectType.CustomerIntervalMultiplier:
                    Modifiers.AddCustomerIntervalMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.CustomerSessionDurationPercent:
                case ResearchEffectType.SessionDurationMultiplier:
                    Modifiers.AddSessionDurationMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ManualIncomeMultiplier:
                    // For this research the click power multiplier is set to 1 plus its percent,
                    // instead of being added to the manual income multiplier.
                    if (sourceId == "DoubleClickDriver")
                    {
                        Modifiers.SetManualClickPowerMultiplier(1f + effect.PercentValue);
                    }
                    else
                    {
                        Modifiers.AddManualIncomeMultiplier(effect.PercentValue);
                    }
                    break;
                case ResearchEffectType.ResearchSpeedPercent:
                case ResearchEffectType.ResearchSpeedMultiplier:
                    Modifiers.AddResearchSpeedMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchScanSpeedMultiplier:
                    Modifiers.AddResearchScanSpeedMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchDecodeSpeedMultiplier:
                    Modifiers.AddResearchDecodeSpeedMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchPointRequirementMultiplier:
                    Modifiers.AddResearchPointRequirementMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.UnlockManualHold:
                    Modifiers.UnlockManualHold(effect.FlatValue);
                    break;
                case ResearchEffectType.SetManualHoldInterval:
                    Modifiers.SetManualHoldInterval(effect.FlatValue);
                    break;
                case ResearchEffectType.UnlockHoverClick:
                    Modifiers.UnlockHoverClick(effect.FlatValue);
                    break;
                case ResearchEffectType.SetHoverClickInterval:
                    Modifiers.SetHoverClickInterval(effect.FlatValue);
                    break;
                case ResearchEffectType.ResearchCostReduction:
                    Modifiers.AddResearchCostReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchCostMultiplier:
                    Modifiers.AddResearchCostMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.MarketDiscountPercent:
                case ResearchEffectType.MarketDiscountChanceBonus:
                    Modifiers.AddMarketDiscountChanceBonus(effect.PercentValue);
                    break;
                case ResearchEffectType.MarketDiscountMagnitudeBonus:
                    Modifiers.AddMarketDiscountMagnitudeBonus(effect.PercentValue);
                    break;
                case ResearchEffectType.MarketRefreshIntervalMultiplier:
                    Modifiers.AddMarketRefreshIntervalMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.MarketHighTierWeightBonus:
                    Modifiers.AddMarketHighTierWeightBonus(effect.PercentValue);
                    break;
                case ResearchEffectType.FreeMarketRefreshCharges:
                    // A one-shot grant to the market. It is applied on purchase, and during a
                    // rebuild only when this instance was never marked applied, so rebuilds do not
                    // hand out the charges again.
                    if (!rebuild || !alreadyApplied)
                    {
                        market?.AddFreeManualRefreshCharges(RoundToInt(effect.FlatValue));
                    }
                    break;
                case ResearchEffectType.DualResearchPackageChance:
                    Modifiers.AddDualResearchPackageChance(effect.PercentValue);
                    break;
                case ResearchEffectType.TripleResearchPackageChance:
                    Modifiers.AddTripleResearchPackageChance(effect.PercentValue);
                    break;
                case ResearchEffectType.DualResearchOutputMultiplier:
                    Modifiers.SetDualResearchOutputMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.TripleResearchOutputMultiplier:
                    Modifiers.SetTripleResearchOutputMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.UnlockPcTrait:
                    {
                        PcTraitType unlockTraitType;
                        // An unknown trait name logs once and unlocks nothing. The rate and
                        // magnitude branches below skip unknown names without any warning.
                        if (TryParseTraitType(effect.TargetId, out unlockTraitType))
                        {
                            Modifiers.UnlockPcTrait(unlockTraitType);
                        }
                        else
                        {
                            WarnOnce(sourceId + ":trait:" + effect.TargetId, "Unknown PC trait target '" + effect.TargetId + "'.");
                        }
                    }
                    break;
                case ResearchEffectType.PcTraitRateMultiplier:
                    {
                        PcTraitType rateTraitType;
                        if (TryParseTraitType(effect.TargetId, out rateTraitType))
                        {
                            Modifiers.MultiplyPcTraitRate(rateTraitType, effect.FlatValue);
                        }
                    }
                    break;
                case ResearchEffectType.PcTraitMagnitude:
                    {
                        PcTraitType magnitudeTraitType;
                        if (TryParseTraitType(effect.TargetId, out magnitudeTraitType))
                        {
                            Modifiers.SetPcTraitMagnitude(magnitudeTraitType, effect.FlatValue);
                        }
                    }
                    break;
                case ResearchEffectType.AdvanceNetworkLineTier:
                    Modifiers.AdvanceNetworkLineTier();
                    break;
                case ResearchEffectType.AdvanceCafeRatePlanTier:
                    Modifiers.AdvanceCafeRatePlanTier();
                    break;
                case ResearchEffectType.UnlockDefragAllHardDrives:
                    Modifiers.UnlockDefragAutomationStage(1);
                    break;
                case ResearchEffectType.UnlockDefragMaintenanceWizard:
                    Modifiers.UnlockDefragAutomationStage(2);
                    break;
                case ResearchEffectType.DefragJunkCapMultiplier:
                    Modifiers.RaiseDefragJunkCapMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.DefragParallelDrives:
                    Modifiers.RaiseDefragParallelDrives(effect.FlatValue);
                    break;
                case ResearchEffectType.DefragReclaimedMultiplier:
                    Modifiers.RaiseDefragReclaimedMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.UnlockAutoBuilder:
                    Modifiers.UnlockAutoBuilder();
                    break;
                case ResearchEffectType.UnlockAutoBuilderEmptyDesks:
                    Modifiers.UnlockAutoBuilderEmptyDesks();
                    break;
                case ResearchEffectType.AutoBuilderTierLimit:
                    Modifiers.RaiseAutoBuilderTierLimit(effect.FlatValue);
                    break;
                case ResearchEffectType.UnlockCanteenItems:
                    ApplyUnlockCanteenItems(sourceId, effect);
                    break;
                case ResearchEffectType.CanteenBuyChanceMultiplier:
                    Modifiers.AddCanteenBuyChanceMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.CanteenSlotBonus:
                    Modifiers.AddCanteenSlotBonus(effect.FlatValue > 0f ? Mathf.Max(1, Mathf.RoundToInt(effect.FlatValue)) : 1);
                    break;
                case ResearchEffectType.UnlockCanteenMachine:
                    ApplyUnlockCanteenMachine(sourceId, effect);
                    break;
                case ResearchEffectType.UnlockFranchiseRegion:
                    ApplyUnlockFranchiseRegion(sourceId, effect);
                    break;
                case ResearchEffectType.AdvanceNetworkConnectionTier:
                    // After the contract tier advances, the network service is moved to the
                    // matching tier so the live connection follows the contract.
                    Modifiers.AdvanceNetworkConnectionTier();
                    SyncNetworkFromContractTier(sourceId);
                    break;
                case ResearchEffectType.EnablePacketStormGameplay:
                    Modifiers.EnablePacketStormGameplay();
                    break;
                case ResearchEffectType.PacketStormDurationSeconds:
                    Modifiers.SetPacketStormDurationSeconds(effect.FlatValue);
                    break;
                case ResearchEffectType.PacketStormCustomerIncomeMultiplier:
                    Modifiers.SetPacketStormCustomerIncomeMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.PacketStormChanceMultiplier:
                    Modifiers.AddPacketStormChanceMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.PacketStormFrequencyMultiplier:
                    Modifiers.MultiplyPacketStormChanceMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.UpgradePacketStormPrimaryRoute:
                    Modifiers.UpgradePacketStormPrimaryRoute();
                    // The route upgrade also sets values based on the choice picked for the first
                    // Packet Storm research.
                    ApplyPacketStormPrimaryRouteUpgrade();
                    break;
                case ResearchEffectType.PacketStormFreezeCustomerSessionTimers:
                    Modifiers.SetPacketStormFreezeCustomerSessionTimers(effect.FlatValue > 0f);
                    break;
                case ResearchEffectType.PacketStormAddSessionSecondsOnEndMultiplier:
                    Modifiers.SetPacketStormAddSessionSecondsOnEndMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.PacketStormDoubleRemainingSessionOnce:
                    Modifiers.SetPacketStormDoubleRemainingSessionOnce(effect.FlatValue > 0f);
                    break;
                case ResearchEffectType.PacketStormCompletedUpgradeTier:
                    Modifiers.SetPacketStormCompletedUpgradeTier(effect.Tier > 0 ? effect.Tier : RoundToInt(effect.FlatValue));
                    break;
                case ResearchEffectType.UnlockHardwareTier:
                    Modifiers.UnlockHardwareTier(effect.Tier);
                    // Hardware and component unlocks set hardwareChanged even when the tier was
                    // already open; the rebuild path diffs the sets instead.
                    hardwareChanged = true;
                    break;
                case ResearchEffectType.UnlockComponentTier:
                    Modifiers.UnlockComponentTier(GetComponentTierKey(effect));
                    hardwareChanged = true;
                    break;
                case ResearchEffectType.UnlockPcStoreTag:
                    WarnIfMissingTarget(sourceId, effect, "PC Store tag id");
                    Modifiers.EnablePcStoreTag(effect.TargetId);
                    tagsChanged = true;
                    break;
                case ResearchEffectType.UnlockTaskbarPanel:
                    ApplyUnlockTaskbarPanel(sourceId, effect);
                    break;
                case ResearchEffectType.UnlockGameFeature:
                    WarnIfMissingTarget(sourceId, effect, "game feature id");
                    // An unknown feature id is stored anyway after the warning.
                    if (!ResearchGameFeatureIds.IsKnown(effect.TargetId))
                    {
                        WarnOnce(sourceId + ":feature:" + effect.TargetId,
                            "Research effect UnlockGameFeature target '" + effect.TargetId
                            + "' is not a ResearchGameFeatureIds value; it is stored but nothing reads it.");
                    }
                    Modifiers.UnlockGameFeature(effect.TargetId);
                    break;
                case ResearchEffectType.ReadyPcPricePercent:
                case ResearchEffectType.ReadyPcMarkupReduction:
                    Modifiers.AddReadyPcMarkupReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.ReadyPcPriceMultiplier:
                    Modifiers.AddReadyPcPriceMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ReadyPcQualityFloorBonus:
                    Modifiers.AddReadyPcQualityFloorBonus(RoundToInt(effect.FlatValue));
                    break;
                case ResearchEffectType.ReadyPcQualityMultiplier:
                    Modifiers.AddReadyPcQualityMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.PcStorePricePercent:
                    Modifiers.AddPcStorePriceReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.BuildCostReduction:
                    Modifiers.AddBuildCostReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.BuildCostMultiplier:
                    Modifiers.AddBuildCostMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.BuildQualityMultiplier:
                    Modifiers.AddBuildQualityMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.UnlockBuildPanel:
                    Modifiers.UnlockBuildPanel();
                    break;
                case ResearchEffectType.SlotUnlockCostReduction:
                    Modifiers.AddSlotUnlockCostReduction(effect.PercentValue);
                    // The reduction is stored, and a one-time warning is logged per service
                    // lifetime.
                    WarnOnce("SlotUnlockCostReduction:no-consumer", "Research effect SlotUnlockCostReduction is stored, but no slot unlock purchase consumer exists in this demo runtime.");
                    break;
                case ResearchEffectType.CustomerTipChance:
                    Modifiers.AddCustomerTipChance(effect.PercentValue);
                    break;
                case ResearchEffectType.CustomerTipIncomeMultiplier:
                    Modifiers.AddCustomerTipIncomeMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.PeakHourCustomerIncomeMultiplier:
                    Modifiers.AddPeakHourCustomerIncomeMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.PeakHourCustomerIntervalMultiplier:
                    Modifiers.AddPeakHourCustomerIntervalMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchStaffOutputMultiplier:
                    Modifiers.AddResearchStaffOutputMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearcherHireCostReduction:
                    Modifiers.AddResearcherHireCostReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.UnlockScriptKiddie:
                    Modifiers.UnlockScriptKiddie();
                    break;
                case ResearchEffectType.UnlockPhreaker:
                    Modifiers.UnlockPhreaker();
                    break;
                case ResearchEffectType.UnlockHacker:
                    Modifiers.UnlockHacker();
                    break;
                case ResearchEffectType.UnlockElite:
                    Modifiers.UnlockElite();
                    break;
                case ResearchEffectType.UnlockResearchChoiceSwitch:
                    Modifiers.UnlockResearchChoiceSwitch();
                    break;
                case ResearchEffectType.ManualResearchChargeFloor:
                    Modifiers.RaiseManualResearchChargeFloor(effect.FlatValue);
                    break;
                case ResearchEffectType.ManualClickResearchStaffSeconds:
                    Modifiers.RaiseManualClickResearchStaffSeconds(effect.FlatValue);
                    break;
                case ResearchEffectType.UnlockNewbie:
                    // Tier unlocks go through a helper that also publishes the output change the
                    // first time the tier is unlocked outside a rebuild.
                    ApplyManualResearchOutputTierUnlock(ManualResearchOutputTier.Newbie, rebuild, alreadyApplied);
                    break;
                case ResearchEffectType.UnlockManualResearchAdvancedOutput:
                    ApplyManualResearchOutputTierUnlock(ManualResearchOutputTier.Advanced, rebuild, alreadyApplied);
                    break;
                case ResearchEffectType.NetworkCapacityFlat:
                case ResearchEffectType.NetworkCapacityBonus:
                    Modifiers.AddNetworkCapacityBonus(RoundToInt(effect.FlatValue));
                    break;
                case ResearchEffectType.SetHallSeatCapacity:
                    Modifiers.RaiseHallSeatCapacity(RoundToInt(effect.FlatValue));
                    break;
                case ResearchEffectType.NetworkPingPercent:
                case ResearchEffectType.NetworkPingReduction:
                    Modifiers.AddNetworkPingReduction(effect.PercentValue);
                    break;
                case ResearchEffectType.NetworkLineQualityBonus:
                    Modifiers.AddNetworkLineQualityBonus(RoundToInt(effect.FlatValue));
                    break;
                case ResearchEffectType.SetNetworkConnection:
                    WarnIfMissingTarget(sourceId, effect, "network id");
                    // Without a network service only a warning is logged and nothing changes.
                    if (network == null)
                    {
                        WarnOnce(sourceId + ":network-service-missing", "Research effect SetNetworkConnection has no NetworkService.");
                        break;
                    }

                    // A failed lookup leaves the current network as it was and logs once per id.
                    RuntimeActionResult networkResult = network.TrySetCurrentNetworkById(effect.TargetId);
                    if (networkResult.Failed)
                    {
                        WarnOnce(sourceId + ":network:" + effect.TargetId, "Research effect SetNetworkConnection could not find network id '" + effect.TargetId + "'.");
                    }
                    break;
                case ResearchEffectType.RefundValueBonus:
                    Modifiers.AddRefundValueBonus(effect.PercentValue);
                    break;
                case ResearchEffectType.CustomerFriendGroupChance:
                    Modifiers.RaiseCustomerFriendGroupChance(effect.FlatValue);
                    break;
                case ResearchEffectType.CustomerSessionRepeatChance:
                    Modifiers.RaiseCustomerSessionRepeatChance(effect.FlatValue);
                    break;
                case ResearchEffectType.NightSessionDurationMultiplier:
                    Modifiers.RaiseNightSessionDurationMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.ManualClickLicenceBonus:
                    Modifiers.EnableManualClicksUseLicenceBonus();
                    break;
                case ResearchEffectType.HoverClickTableSweep:
                    Modifiers.EnableHoverClickTableSweep();
                    break;
                case ResearchEffectType.ManualHoldIntervalCap:
                    Modifiers.CapManualHoldInterval(effect.FlatValue);
                    break;
                case ResearchEffectType.FrameBurstSecondTrigger:
                    Modifiers.EnableFrameBurstSecondTrigger();
                    break;
                case ResearchEffectType.ControlsOnHoldAndHoverClicks:
                    Modifiers.EnableControlsOnHoldAndHoverClicks();
                    break;
                case ResearchEffectType.BootBonusOnCanteenReturn:
                    Modifiers.EnableBootBonusOnCanteenReturn();
                    break;
                case ResearchEffectType.PacketStormLineRetrain:
                    Modifiers.EnablePacketStormLineRetrain();
                    break;
                case ResearchEffectType.PacketStormDoubleCreditChance:
                    Modifiers.RaisePacketStormDoubleCreditChance(effect.FlatValue);
                    break;
                case ResearchEffectType.DefragUpgradeLevelBonus:
                    Modifiers.RaiseDefragUpgradeLevelBonus(effect.FlatValue);
                    break;
                case ResearchEffectType.DefragLagSurchargeJunkShare:
                    Modifiers.RaiseDefragLagSurchargeJunkShare(effect.PercentValue);
                    break;
                case ResearchEffectType.DefragHandMoveRewardMultiplier:
                    Modifiers.RaiseDefragHandMoveRewardMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.DefragAutomationRewardMultiplier:
                    Modifiers.RaiseDefragAutomationRewardMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.CanteenSecondVisit:
                    Modifiers.EnableCanteenSecondVisit();
                    break;
                case ResearchEffectType.CanteenCoffeeStaffResearchSeconds:
                    Modifiers.RaiseCanteenCoffeeStaffResearchSeconds(effect.FlatValue);
                    break;
                case ResearchEffectType.CanteenSaleMultiplier:
                    Modifiers.RaiseCanteenSaleMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.CanteenPriceRaisePercent:
                    Modifiers.AddCanteenPriceRaisePercent(effect.PercentValue);
                    break;
                case ResearchEffectType.CanteenProductEffectStrength:
                    Modifiers.RaiseCanteenProductEffectStrength(effect.PercentValue);
                    break;
                case ResearchEffectType.LicenceGameQualityMargin:
                    Modifiers.RaiseLicenceGameQualityMargin(effect.FlatValue);
                    break;
                case ResearchEffectType.LicenceLanTablemateIncome:
                    Modifiers.RaiseLicenceLanTablemateIncomeBonus(effect.PercentValue);
                    break;
                case ResearchEffectType.LicenceGameBonusShare:
                    Modifiers.RaiseLicenceBonusShare(true, effect.PercentValue);
                    break;
                case ResearchEffectType.LicenceSoftwareBonusShare:
                    Modifiers.RaiseLicenceBonusShare(false, effect.PercentValue);
                    break;
                case ResearchEffectType.FranchiseMissedCallRewardShare:
                    Modifiers.RaiseFranchiseMissedCallRewardShare(effect.FlatValue);
                    break;
                case ResearchEffectType.FranchiseCallIntervalMultiplier:
                    Modifiers.LowerFranchiseCallIntervalMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.FranchiseAnsweredCallTrialCd:
                    Modifiers.EnableFranchiseAnsweredCallSendsTrialCd();
                    break;
                case ResearchEffectType.PeakHourLunchRush:
                    Modifiers.EnablePeakHourLunchRush();
                    break;
                case ResearchEffectType.PeakHourLateClosing:
                    Modifiers.EnablePeakHourLateClosing();
                    break;
                case ResearchEffectType.HappyHourCanteenBuyChanceMultiplier:
                    Modifiers.RaiseHappyHourCanteenBuyChanceMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.CanteenCanSackIncomeSeconds:
                    Modifiers.RaiseCanteenCanSackIncomeSeconds(effect.FlatValue);
                    break;
                case ResearchEffectType.MorningSessionDurationMultiplier:
                    Modifiers.RaiseMorningSessionDurationMultiplier(effect.FlatValue);
                    break;
                case ResearchEffectType.MorningCustomerIncomePercent:
                    Modifiers.AddMorningCustomerIncomeMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ResearchCompletionCustomerIncomePercent:
                    Modifiers.AddResearchCompletionCustomerIncomeMultiplier(effect.PercentValue);
                    break;
                case ResearchEffectType.ManualResearchAutoKeeper:
                    Modifiers.EnableManualResearchAutoKeeper();
                    break;
                case ResearchEffectType.DefragCleanStaffResearchSeconds:
                    Modifiers.RaiseDefragCleanStaffResearchSeconds(effect.FlatValue);
                    break;
                case ResearchEffectType.FullTier10SessionStaffResearch:
                    Modifiers.RaiseFullTier10BugReport(effect.PercentValue, effect.FlatValue);
                    break;
                case ResearchEffectType.DefragGhostFloorShare:
                    Modifiers.RaiseDefragGhostFloorShare(effect.PercentValue);
                    break;
                case ResearchEffectType.MidnightStaffResearchSeconds:
                    Modifiers.RaiseMidnightStaffResearchSeconds(effect.FlatValue);
                    break;
                // These types have no modifier effect here and are accepted without a warning.
                case ResearchEffectType.OpenInternetCafe:
                case ResearchEffectType.UnlockFullGamePreview:
                case ResearchEffectType.ReadyPcOfferCountBonus:
                    break;
                default:
                    // Any other type is logged once per research and type and otherwise ignored,
                    // but the caller still marks it as applied.
                    WarnOnce(sourceId + ":unsupported:" + effect.EffectType.ToString(), "Unsupported research effect type '" + effect.EffectType + "' on research '" + sourceId + "'.");
                    break;
            }
        }

        /// <summary>
        /// Parsing is case-insensitive. Enum.TryParse also accepts numeric text, so the range check
        /// limits results to FrameBurst through Controls in declaration order.
        /// </summary>
        private static bool TryParseTraitType(string value, out PcTraitType traitType)
        {
            return Enum.TryParse(value, true, out traitType) && traitType >= PcTraitType.FrameBurst && traitType <= PcTraitType.Controls;
        }

        /// <summary>
        /// Moves the network to the contract tier, capped at 14. A tier of zero or no network
        /// service does nothing, and a failed advance logs once per source and tier.
        /// </summary>
        private void SyncNetworkFromContractTier(string sourceId)
        {
            if (network == null || Modifiers.NetworkConnectionTier <= 0)
            {
                return;
            }

            int tierNumber = Mathf.Min(14, Modifiers.NetworkConnectionTier);
            RuntimeActionResult syncResult = network.TryAdvanceToNetworkTier(tierNumber);
            if (syncResult.Failed)
            {
                WarnOnce(sourceId + ":contract-network-tier:" + tierNumber.ToString(CultureInfo.InvariantCulture), "ISP contract could not advance to network tier '" + tierNumber.ToString(CultureInfo.InvariantCulture) + "'.");
            }
        }

        /// <summary>
        /// MeteredLag sets the Packet Storm customer income multiplier to 3. BorrowedMinutes
        /// freezes session timers and sets the end-of-storm session multiplier to 11. Any other
        /// choice, or none, changes nothing.
        /// </summary>
        private void ApplyPacketStormPrimaryRouteUpgrade()
        {
            string selectedChoiceId = GetSelectedChoiceId("PacketStormI");
            if (selectedChoiceId == "MeteredLag")
            {
                Modifiers.SetPacketStormCustomerIncomeMultiplier(3f);
            }
            else if (selectedChoiceId == "BorrowedMinutes")
            {
                Modifiers.SetPacketStormFreezeCustomerSessionTimers(true);
                Modifiers.SetPacketStormAddSessionSecondsOnEndMultiplier(11f);
            }
        }

        /// <summary>
        /// Only the six listed panel ids have runtime behavior. Other ids are stored after a
        /// one-time warning, and a blank id also gets the missing-target warning.
        /// </summary>
        private void ApplyUnlockTaskbarPanel(string sourceId, ResearchEffectDefinition effect)
        {
            WarnIfMissingTarget(sourceId, effect, "taskbar panel id");
            if (!string.Equals(effect.TargetId, "CafeView", StringComparison.Ordinal)
                && !string.Equals(effect.TargetId, "Defrag", StringComparison.Ordinal)
                && !string.Equals(effect.TargetId, "Reports", StringComparison.Ordinal)
                && !string.Equals(effect.TargetId, "Licences", StringComparison.Ordinal)
                && !string.Equals(effect.TargetId, "Canteen", StringComparison.Ordinal)
                && !string.Equals(effect.TargetId, "Franchise", StringComparison.Ordinal))
            {
                WarnOnce(sourceId + ":taskbar:" + effect.TargetId, "Research effect UnlockTaskbarPanel target '" + effect.TargetId + "' is stored, but only CafeView, Defrag, Reports, Licences, Canteen and Franchise have runtime taskbar behavior.");
            }

            Modifiers.UnlockTaskbarPanel(effect.TargetId);
        }

        /// <summary>
        /// The target is a comma-separated list, so "A, B" unlocks A and B. Blank entries are
        /// skipped, and unknown regions are unlocked anyway after a warning.
        /// </summary>
        private void ApplyUnlockFranchiseRegion(string sourceId, ResearchEffectDefinition effect)
        {
            WarnIfMissingTarget(sourceId, effect, "Franchise region key list");
            string[] keys = (effect.TargetId ?? string.Empty).Split(',');
            for (int i = 0; i < keys.Length; i++)
            {
                string regionKey = keys[i].Trim();
                if (string.IsNullOrWhiteSpace(regionKey))
                {
                    continue;
                }

                if (!FranchiseBalance.IsKnownRegion(regionKey))
                {
                    WarnOnce(sourceId + ":franchise:" + regionKey,
                        "Research effect UnlockFranchiseRegion target '" + regionKey + "' is not a known Franchise region.");
                }

                Modifiers.UnlockFranchiseRegion(regionKey);
            }
        }

        /// <summary>
        /// Comma-separated canteen item keys, trimmed, with blanks skipped. Unlike the other list
        /// effects, no warnings are logged.
        /// </summary>
        private void ApplyUnlockCanteenItems(string sourceId, ResearchEffectDefinition effect)
        {
            string[] typeKeys = (effect.TargetId ?? string.Empty).Split(',');
            for (int i = 0; i < typeKeys.Length; i++)
            {
                string key = typeKeys[i].Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                Modifiers.UnlockCanteenItem(key);
            }
        }

        /// <summary>
        /// Same list handling as franchise regions, but each key is checked against the canteen
        /// machine catalog.
        /// </summary>
        private void ApplyUnlockCanteenMachine(string sourceId, ResearchEffectDefinition effect)
        {
            WarnIfMissingTarget(sourceId, effect, "Canteen machine key list");
            string[] keys = (effect.TargetId ?? string.Empty).Split(',');
            for (int i = 0; i < keys.Length; i++)
            {
                string machineKey = keys[i].Trim();
                if (string.IsNullOrWhiteSpace(machineKey))
                {
                    continue;
                }

                CanteenMachineDefinition known;
                if (!CanteenBalance.TryGetMachine(machineKey, out known))
                {
                    WarnOnce(sourceId + ":canteen-machine:" + machineKey,
                        "Research effect UnlockCanteenMachine target '" + machineKey + "' is not a known Canteen machine.");
                }

                Modifiers.UnlockCanteenMachine(machineKey);
            }
        }

        /// <summary>
        /// Warns once when a target-based effect has a blank TargetId; the effect is still applied
        /// with that blank target.
        /// </summary>
        private void WarnIfMissingTarget(string sourceId, ResearchEffectDefinition effect, string targetDescription)
        {
            if (effect == null || !string.IsNullOrWhiteSpace(effect.TargetId))
            {
                return;
            }

            WarnOnce(sourceId + ":missing-target:" + effect.EffectType.ToString(), "Research effect " + effect.EffectType + " on '" + sourceId + "' is missing " + targetDescription + ".");
        }

        /// <summary>
        /// The key set keeps repeated warnings silent, and a blank key never logs.
        /// </summary>
        private void WarnOnce(string key, string message)
        {
            if (string.IsNullOrWhiteSpace(key) || !warnedEffectIssues.Add(key))
            {
                return;
            }

            Debug.LogWarning(message);
        }

        /// <summary>
        /// Warns once per research about single-choice research with no effects, except the demo
        /// end research, and about choices with no effects. It changes nothing.
        /// </summary>
        private void ValidateResearchDefinitions(IReadOnlyList<ResearchDefinition> definitions)
        {
            if (definitions == null)
            {
                return;
            }

            for (int definitionIndex = 0; definitionIndex < definitions.Count; definitionIndex++)
            {
                ResearchDefinition definition = definitions[definitionIndex];
                if (definition == null)
                {
                    continue;
                }

                if (definition.ChoiceMode == ResearchChoiceMode.Single)
                {
                    if ((definition.SingleChoiceEffects == null || definition.SingleChoiceEffects.Count == 0)
                        && definition.ResearchId != "LastKnownGoodConfig"
                        && warnedResearchValidationIds.Add(definition.ResearchId + ":empty-single"))
                    {
                        Debug.LogWarning("Research '" + definition.ResearchId + "' is a single-choice research with an empty effects list.");
                    }
                    continue;
                }

                IReadOnlyList<ResearchChoiceDefinition> choices = definition.Choices;
                for (int choiceIndex = 0; choices != null && choiceIndex < choices.Count; choiceIndex++)
                {
                    ResearchChoiceDefinition choice = choices[choiceIndex];
                    if (choice == null)
                    {
                        continue;
                    }

                    if ((choice.Effects == null || choice.Effects.Count == 0)
                        && warnedResearchValidationIds.Add(definition.ResearchId + ":" + choice.ChoiceId + ":empty-choice"))
                    {
                        Debug.LogWarning("Research choice '" + definition.ResearchId + "/" + choice.ChoiceId + "' has an empty effects list.");
                    }
                }
            }
        }

        /// <summary>
        /// The key is the component type name when the effect has one, otherwise TargetId, or Any
        /// when both are blank. It is joined to the tier with invariant digits, for example Any:2.
        /// </summary>
        private static string GetComponentTierKey(ResearchEffectDefinition effect)
        {
            string typeText = effect.HasComponentType ? effect.ComponentType.ToString() : effect.TargetId;
            if (string.IsNullOrWhiteSpace(typeText))
            {
                typeText = "Any";
            }

            return typeText + ":" + effect.Tier.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds halves away from zero: 2.5 gives 3 and -2.5 gives -3, whereas Mathf.RoundToInt
        /// rounds halves to even.
        /// </summary>
        private static int RoundToInt(float value)
        {
            return value >= 0f ? (int)(value + 0.5f) : (int)(value - 0.5f);
        }

        /// <summary>
        /// Restores the core state from a save: the panel flag, Intern and ScriptKiddie counts
        /// floored at zero, the debug flag, scan progress clamped to 0..15, and completed ids. It
        /// then derives a consistent pipeline state and active id. Advanced researchers, manual
        /// research and the full package are restored by the separate methods below, and the pin is
        /// always cleared.
        /// </summary>
        internal void Restore(
            bool isResearchPanelRevealed,
            int researcherCount,
            int scriptKiddieCount,
            bool pcStoreUnlockedForDebug,
            ResearchPipelineState pipelineState,
            string activeResearchId,
            string activeSecondaryResearchId,
            float activePackageProgress,
            float activePrimaryResearchProgress,
            float activeSecondaryResearchProgress,
            float openInternetCafeSignalScanProgress,
            IEnumerable<string> completedResearchIds)
        {
            pinnedNextResearchId = string.Empty;
            State.IsResearchPanelRevealed = isResearchPanelRevealed;
            State.ResearcherCount = researcherCount < 0 ? 0 : researcherCount;
            State.ScriptKiddieCount = scriptKiddieCount < 0 ? 0 : scriptKiddieCount;
            State.PcStoreUnlockedForDebug = pcStoreUnlockedForDebug;
            State.OpenInternetCafeSignalScanProgress = Clamp(openInternetCafeSignalScanProgress, 0f, 15f);
            State.RestoreCompletedIds(completedResearchIds);
            // Completed ids are restored first because the active id is kept only while it is not
            // completed.
            State.PipelineState = ResolveRestoredPipelineState(pipelineState, activeResearchId);
            string validActiveResearchId = !string.IsNullOrWhiteSpace(activeResearchId) && !State.IsCompleted(activeResearchId)
                ? activeResearchId
                : string.Empty;
            // Idle keeps no active id; Scanning, Decoding and Discovered keep the saved id if it
            // is still incomplete.
            State.ActiveResearchId = State.PipelineState == ResearchPipelineState.Idle
                ? string.Empty
                : State.PipelineState == ResearchPipelineState.Decoding
                    ? validActiveResearchId
                    : State.PipelineState == ResearchPipelineState.ScanningSignal
                        ? string.IsNullOrWhiteSpace(validActiveResearchId) ? string.Empty : validActiveResearchId
                        : State.PipelineState == ResearchPipelineState.Discovered
                            ? validActiveResearchId
                            : string.Empty;
            // A Discovered state with nothing to show falls back to idle.
            if (State.PipelineState == ResearchPipelineState.Discovered && string.IsNullOrWhiteSpace(State.ActiveResearchId))
            {
                State.PipelineState = ResearchPipelineState.Idle;
            }

            // A saved active id combined with a resolved idle state resumes decoding that research
            // instead of being dropped.
            if (!string.IsNullOrWhiteSpace(validActiveResearchId)
                && State.PipelineState != ResearchPipelineState.ScanningSignal
                && State.PipelineState != ResearchPipelineState.Discovered)
            {
                State.PipelineState = ResearchPipelineState.Decoding;
                State.ActiveResearchId = validActiveResearchId;
            }

            // Saves that hold only a package-wide progress value give it to both entries; if
            // either individual value is positive, the individual values are used. A completed
            // secondary id is dropped. A scanning state with no valid id clears the package, and
            // the next tick starts a new one.
            if (!string.IsNullOrWhiteSpace(State.ActiveResearchId) && State.PipelineState != ResearchPipelineState.Idle)
            {
                bool hasIndividualProgress = activePrimaryResearchProgress > 0f || activeSecondaryResearchProgress > 0f;
                float primaryProgress = hasIndividualProgress ? activePrimaryResearchProgress : activePackageProgress;
                float secondaryProgress = hasIndividualProgress ? activeSecondaryResearchProgress : activePackageProgress;
                State.ActivePackage.Configure(State.ActiveResearchId, string.IsNullOrWhiteSpace(activeSecondaryResearchId) || State.IsCompleted(activeSecondaryResearchId)
                    ? string.Empty
                    : activeSecondaryResearchId, primaryProgress, secondaryProgress);
                SyncActivePackageProgress();
            }
            else
            {
                State.ActivePackage.Clear();
            }

            // Reveals the panel if the restored click count and an open cafe already meet the
            // threshold, without publishing the reveal event.
            if (!State.IsResearchPanelRevealed
                && runtimeState != null
                && runtimeState.CafeStatus == CafeStatus.Open
                && runtimeState.TotalSuccessfulManualClicks >= 25)
            {
                State.IsResearchPanelRevealed = true;
            }
        }

        /// <summary>
        /// Unlocks the tier in the modifiers. ManualResearchOutputTierChanged is published only the
        /// first time the tier is unlocked: not during a rebuild, not for an instance applied
        /// before, and only if the tier went from locked to unlocked. The before and after values
        /// are full-charge rates; charge is left as it was, so both charge values are equal.
        /// </summary>
        private void ApplyManualResearchOutputTierUnlock(ManualResearchOutputTier tier, bool rebuild, bool alreadyApplied)
        {
            bool wasUnlocked = IsManualResearchOutputTierUnlocked(tier);
            float outputBefore = GetManualResearchFullChargeOutputPerSecond();
            float chargeBefore = Mathf.Clamp01(State.ManualResearch.Charge01);

            if (tier == ManualResearchOutputTier.Newbie)
            {
                Modifiers.UnlockNewbie();
            }
            else if (tier == ManualResearchOutputTier.Advanced)
            {
                Modifiers.UnlockManualResearchAdvancedOutput();
            }
            else
            {
                return;
            }

            bool unlocked = IsManualResearchOutputTierUnlocked(tier);
            if (rebuild || alreadyApplied || wasUnlocked || !unlocked)
            {
                return;
            }

            float outputAfter = GetManualResearchFullChargeOutputPerSecond();
            float chargeAfter = chargeBefore;
            events?.Publish(new ManualResearchOutputTierChanged(
                tier,
                outputBefore,
                outputAfter,
                chargeBefore,
                chargeAfter));
        }

        /// <summary>
        /// Starting is always unlocked; Newbie follows the Intern unlock, and Advanced follows its
        /// modifier flag.
        /// </summary>
        private bool IsManualResearchOutputTierUnlocked(ManualResearchOutputTier tier)
        {
            switch (tier)
            {
                case ManualResearchOutputTier.Starting:
                    return true;
                case ManualResearchOutputTier.Newbie:
                    return IsResearcherTypeUnlocked(ResearcherType.Intern);
                case ManualResearchOutputTier.Advanced:
                    return Modifiers != null && Modifiers.IsManualResearchAdvancedOutputUnlocked;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Advanced researcher counts are restored separately, each floored at zero.
        /// </summary>
        internal void RestoreAdvancedResearchers(int phreakerCount, int hackerCount, int eliteCount)
        {
            State.PhreakerCount = phreakerCount < 0 ? 0 : phreakerCount;
            State.HackerCount = hackerCount < 0 ? 0 : hackerCount;
            State.EliteCount = eliteCount < 0 ? 0 : eliteCount;
        }

        internal void RestoreManualResearch(
            float charge01,
            float cursorPosition01,
            float successZonePosition01,
            float dangerZonePosition01,
            int cursorDirection,
            int successZoneDirection,
            int dangerZoneDirection,
            bool legacyNewbieUnlocked)
        {
            State.ManualResearch.Restore(
                charge01,
                cursorPosition01,
                successZonePosition01,
                dangerZonePosition01,
                cursorDirection,
                successZoneDirection,
                dangerZoneDirection,
                legacyNewbieUnlocked);
        }

        /// <summary>
        /// Ignored when the pipeline is idle or the list is empty. Replaces the package built by
        /// Restore with the saved entries and multiplier, points the active id at the primary if it
        /// is not an entry, and drops the package if any entry is no longer unlocked.
        /// </summary>
        internal void RestoreActivePackage(
            IReadOnlyList<string> researchIds,
            IReadOnlyList<float> progress,
            float outputMultiplier)
        {
            if (State.PipelineState == ResearchPipelineState.Idle || researchIds == null || researchIds.Count <= 0)
            {
                return;
            }

            State.ActivePackage.Configure(researchIds, progress, outputMultiplier);
            SyncActivePackageProgress();
            if (!State.ActivePackage.Contains(State.ActiveResearchId))
            {
                State.ActiveResearchId = State.ActivePackage.PrimaryResearchId;
            }

            ValidateRestoredActivePackage();
        }

        /// <summary>
        /// Skipped until a database exists, because unlock checks need definitions; SetDatabase
        /// calls it again.
        /// </summary>
        internal void ValidateRestoredActivePackage()
        {
            if (database == null)
            {
                return;
            }

            if (!IsActivePackageStillUnlocked())
            {
                ClearActivePackage();
            }
        }

        /// <summary>
        /// Never null: without a database an empty array is returned, so callers can loop over it
        /// without a null check.
        /// </summary>
        private IReadOnlyList<ResearchDefinition> GetDefinitions()
        {
            return database != null ? database.GetAll() : Array.Empty<ResearchDefinition>();
        }

        /// <summary>
        /// Blank ids fail. Other ids are mapped through the alias table before the database lookup.
        /// </summary>
        private bool TryGetDefinition(string researchId, out ResearchDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(researchId))
            {
                return false;
            }

            researchId = NormalizeResearchIdAlias(researchId);

            return database != null && database.TryGetById(researchId, out definition);
        }

        /// <summary>
        /// Maps older research ids to current ids, sometimes several to one. Ids not listed,
        /// including current ones, pass through unchanged.
        /// </summary>
        private static string NormalizeResearchIdAlias(string researchId)
        {
            switch (researchId)
            {
                case "ClickReceipts":
                case "ClickBuffering":
                    return "DoubleClickDriver";
                case "PressAndHold":
                case "HoldMacro":
                    return "HoldClickBuffer";
                case "KeyRepeatTuning":
                    return "FastHoldInterrupt";
                case "InternWorkflow":
                case "ResearchBinder":
                case "ResearchShortcuts":
                    return "InternHandbook";
                case "OpenInternetCafe":
                    return "OpenCafePermit";
                case "UsedPartsCatalog":
                case "HardwareIndexI":
                case "UsedPartsShelf":
                    return "SocketMap98";
                case "DialUp56kModem":
                    return "DialUpLine56k";
                case "CustomerSignInSheet":
                case "CustomerBrowsingNotes":
                    return "AfterSchoolBell";
                case "WholesalePriceList":
                case "SupplierContacts":
                case "SupplierPhonebook":
                    return "WholesalePartsCall";
                case "StandardPartsCatalog":
                case "StandardPartsArchive":
                    return "SuperSocketNotes";
                case "ManualFocusVsCustomerFocus":
                case "CafeWorkPattern":
                    return "CafeWorkPattern";
                case "SupplierPolicy":
                case "BuyingStrategy":
                    return "BuyingStrategy";
                case "ScanScriptsVsDecodeTools":
                case "ResearchWorkflow":
                    return "ResearchWorkflow";
                case "CpuArchiveVsGpuArchive":
                case "HardwareArchiveRoute":
                case "PerformancePartsCatalog":
                    return "BXBoardBinder";
                case "MoreVisitorsVsLongerSessions":
                case "CustomerSessionStudy":
                    return "CustomerSessionStudy";
                default:
                    return researchId;
            }
        }

        /// <summary>
        /// Every condition must hold. A research with no conditions is unlocked, and a null
        /// condition counts as met.
        /// </summary>
        private bool IsResearchUnlocked(ResearchDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            IReadOnlyList<ResearchUnlockCondition> conditions = definition.UnlockConditions;
            if (conditions == null || conditions.Count == 0)
            {
                return true;
            }

            for (int i = 0; i < conditions.Count; i++)
            {
                if (!IsUnlockConditionMet(conditions[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Completion conditions also accept decoded research, so decoding can run ahead of
        /// purchases; the install blocker check then orders the purchases. Unknown condition types
        /// never pass.
        /// </summary>
        private bool IsUnlockConditionMet(ResearchUnlockCondition condition)
        {
            if (condition == null)
            {
                return true;
            }

            switch (condition.ConditionType)
            {
                case ResearchUnlockConditionType.CompletedResearch:
                    return IsResearchCompleted(condition.IdValue) || IsResearchDecoded(condition.IdValue);
                case ResearchUnlockConditionType.CompletedResearchStrict:
                    return IsResearchCompleted(condition.IdValue) || IsResearchDecoded(condition.IdValue);
                case ResearchUnlockConditionType.ChosenResearchChoice:
                    return IsChoiceConditionMet(condition.IdValue);
                case ResearchUnlockConditionType.CafeOpen:
                    return runtimeState != null && runtimeState.CafeStatus == CafeStatus.Open;
                case ResearchUnlockConditionType.ActivePcCountAtLeast:
                    return CountActivePcs() >= condition.IntValue;
                case ResearchUnlockConditionType.TotalEarnedAtLeast:
                    return wallet != null && wallet.TotalEarned >= condition.MoneyValue;
                case ResearchUnlockConditionType.SuccessfulManualClicksAtLeast:
                    return runtimeState != null && runtimeState.TotalSuccessfulManualClicks >= condition.IntValue;
                case ResearchUnlockConditionType.HardwareTierUnlocked:
                    return IsHardwareTierUnlocked(condition.IntValue);
                case ResearchUnlockConditionType.ResearcherCountAtLeast:
                    return State.TotalResearcherCount >= condition.IntValue;
                case ResearchUnlockConditionType.CompletedResearchCountAtLeast:
                    return State.CompletedResearchIds != null && State.CompletedResearchIds.Count >= condition.IntValue;
                case ResearchUnlockConditionType.PcStoreUsed:
                    return HasPcStoreUse();
                case ResearchUnlockConditionType.ReadyPcInstalledAtLeast:
                    return CountReadyPcs() >= condition.IntValue;
                case ResearchUnlockConditionType.CompletedResearchOrTotalEarnedAtLeast:
                    return IsResearchCompleted(condition.IdValue)
                        || IsResearchDecoded(condition.IdValue)
                        || (wallet != null && wallet.TotalEarned >= condition.MoneyValue);
                case ResearchUnlockConditionType.AllOtherResearchCompleted:
                    return AreAllOtherResearchesCompleted(condition.IdValue);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds the first incomplete research whose only unmet unlock condition
        /// is an AllOtherResearchCompleted gate and whose remaining researches are
        /// all decoded. Reports it and how many other researches are still
        /// incomplete.
        /// </summary>
        public bool TryGetAllOtherGate(out ResearchDefinition gated, out int remaining)
        {
            // Looks for an unbought research, in list order, whose only unmet condition is an
            // all-other gate. It is reported only when every research the gate still counts is
            // already decoded, so only buying remains.
            gated = null;
            remaining = 0;
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            for (int g = 0; definitions != null && g < definitions.Count; g++)
            {
                ResearchDefinition candidate = definitions[g];
                if (candidate == null || IsResearchCompleted(candidate.ResearchId))
                {
                    continue;
                }

                IReadOnlyList<ResearchUnlockCondition> conditions = candidate.UnlockConditions;
                ResearchUnlockCondition allOtherAnchor = null;
                bool unmetPropositionalCondition = false;
                // The first unmet gate becomes the anchor. Any other unmet condition, including a
                // second gate, rules the candidate out.
                for (int c = 0; conditions != null && c < conditions.Count; c++)
                {
                    ResearchUnlockCondition condition = conditions[c];
                    if (IsUnlockConditionMet(condition))
                    {
                        continue;
                    }

                    if (condition.ConditionType == ResearchUnlockConditionType.AllOtherResearchCompleted
                        && allOtherAnchor == null)
                    {
                        allOtherAnchor = condition;
                    }
                    else
                    {
                        unmetPropositionalCondition = true;
                        break;
                    }
                }

                if (allOtherAnchor == null || unmetPropositionalCondition)
                {
                    continue;
                }

                // Counts without stopping early, to get both the unbought total and how many of
                // those are still undecoded.
                int remainingCount = CountIncompleteOtherResearches(
                    allOtherAnchor.IdValue,
                    false,
                    out int undecodedCount);
                if (undecodedCount > 0)
                {
                    continue;
                }

                gated = candidate;
                remaining = remainingCount;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Describes why the idle research pipeline is waiting: an
        /// all-other-research gate, a decoded research awaiting purchase, or
        /// nothing left to decode. Returns the default state while research is
        /// hidden, running, or can still start.
        /// </summary>
        public ResearchWaitState GetResearchWaitState()
        {
            // Only an idle pipeline on a revealed panel can have a wait reason.
            if (State == null || !State.IsResearchPanelRevealed
                || State.PipelineState != ResearchPipelineState.Idle)
            {
                return default;
            }

            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            // If any research could start a package, the pipeline is about to run and there is
            // nothing to report.
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                if (IsEligibleForPackage(definitions[i], true))
                {
                    return default;
                }
            }

            // A gate with nothing left to buy is not reported; the money branch below then
            // describes the next step.
            if (TryGetAllOtherGate(out ResearchDefinition gatedRoot, out int gateRemaining)
                && gateRemaining > 0)
            {
                return new ResearchWaitState(
                    ResearchWaitKind.Gate,
                    gatedRoot,
                    gateRemaining,
                    BigDouble.Zero,
                    false);
            }

            ResearchDefinition blockingRoot = null;
            BigDouble blockingMoneyCost = BigDouble.Zero;
            bool blockingInstallable = false;
            bool anyPending = false;
            // Among unbought, non-repeatable research that is decoded, picks one to show.
            // Installable research beats blocked research, and at equal installability the cheaper
            // one wins. A/B research is priced at its cheapest choice.
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                ResearchDefinition candidate = definitions[i];
                if (candidate == null
                    || candidate.Repeatable
                    || IsResearchCompleted(candidate.ResearchId))
                {
                    continue;
                }

                anyPending = true;
                if (!IsResearchDecoded(candidate.ResearchId))
                {
                    continue;
                }

                BigDouble rootMoneyCost = GetResearchPurchaseCost(candidate.ResearchId);
                if (candidate.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                {
                    bool firstChoice = true;
                    for (int c = 0; c < candidate.Choices.Count; c++)
                    {
                        BigDouble choiceCost = GetResearchChoicePurchaseCost(
                            candidate.ResearchId, candidate.Choices[c].ChoiceId);
                        if (firstChoice || choiceCost < rootMoneyCost)
                        {
                            rootMoneyCost = choiceCost;
                            firstChoice = false;
                        }
                    }
                }

                ResearchDefinition installBlocker;
                bool installable = !TryGetInstallBlocker(candidate.ResearchId, out installBlocker);
                if (blockingRoot == null
                    || (installable && !blockingInstallable)
                    || (installable == blockingInstallable && rootMoneyCost < blockingMoneyCost))
                {
                    blockingRoot = candidate;
                    blockingMoneyCost = rootMoneyCost;
                    blockingInstallable = installable;
                }
            }

            // purchaseReady needs both no install blocker and enough money; without a wallet,
            // money always counts as enough.
            if (blockingRoot != null)
            {
                bool purchaseReady = blockingInstallable
                    && (wallet == null || wallet.CanAfford(blockingMoneyCost));
                return new ResearchWaitState(
                    ResearchWaitKind.Money,
                    blockingRoot,
                    0,
                    blockingMoneyCost,
                    purchaseReady);
            }

            // No unbought research at all means everything is done, so there is nothing to report.
            if (!anyPending)
            {
                return default;
            }

            // Some research is still unbought, but none is decoded or eligible, so the pipeline
            // has nothing to decode.
            return new ResearchWaitState(
                ResearchWaitKind.NothingToDecode,
                null,
                0,
                BigDouble.Zero,
                false);
        }

        /// <summary>True when every other counted research outside
        /// <paramref name="excludedResearchId"/>'s unlock closure has been
        /// completed: the gate on the progression graph's apex.</summary>
        private bool AreAllOtherResearchesCompleted(string excludedResearchId)
        {
            // Stops at the first incomplete research, so the count only answers zero or not zero.
            return CountIncompleteOtherResearches(excludedResearchId, true, out _) == 0;
        }

        /// <summary>
        /// Counts incomplete, non-repeatable researches other than the excluded
        /// one, the apex and everything unlocked after the excluded research.
        /// stopAtFirst exits as soon as any incomplete research is found.
        /// </summary>
        private int CountIncompleteOtherResearches(string excludedResearchId, bool stopAtFirst, out int undecoded)
        {
            // A blank excluded id means the demo end research itself. Once the demo end research
            // is completed, a gate for any other id is treated as satisfied.
            undecoded = 0;
            string excludedId = string.IsNullOrWhiteSpace(excludedResearchId)
                ? "LastKnownGoodConfig"
                : excludedResearchId;
            if (excludedId != "LastKnownGoodConfig"
                && IsResearchCompleted("LastKnownGoodConfig"))
            {
                return 0;
            }

            int remaining = 0;
            IReadOnlyList<ResearchDefinition> definitions = GetDefinitions();
            // Research that unlocks only after the excluded one cannot be finished before it, so
            // it is not counted against the gate.
            HashSet<string> unlockedAfterExclusion = CollectResearchUnlockedAfter(excludedId, definitions);
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                // Skips repeatables, the excluded research, the demo end research, anything
                // downstream of the exclusion, and completed research.
                if (definition == null
                    || definition.Repeatable
                    || definition.ResearchId == excludedId
                    || definition.ResearchId == "LastKnownGoodConfig"
                    || unlockedAfterExclusion.Contains(definition.ResearchId)
                    || IsResearchCompleted(definition.ResearchId))
                {
                    continue;
                }

                remaining++;
                if (!IsResearchDecoded(definition.ResearchId))
                {
                    undecoded++;
                }

                if (stopAtFirst)
                {
                    return remaining;
                }
            }

            return remaining;
        }

        /// <summary>
        /// Every research whose unlock derives, through research completion
        /// conditions only, from <paramref name="researchId"/>. Forward fixpoint,
        /// so the result does not depend on the definition list being
        /// topologically sorted.
        /// </summary>
        private static HashSet<string> CollectResearchUnlockedAfter(
            string researchId,
            IReadOnlyList<ResearchDefinition> definitions)
        {
            // Repeats full passes until a pass adds nothing. Each pass adds any research with a
            // completion condition on something already reached. For example, with C listed before
            // B, C needing B and B needing A, starting from A the first pass adds B and the second
            // adds C.
            HashSet<string> unlocked = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> satisfied = new HashSet<string>(StringComparer.Ordinal) { researchId };
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int i = 0; definitions != null && i < definitions.Count; i++)
                {
                    ResearchDefinition candidate = definitions[i];
                    if (candidate == null || satisfied.Contains(candidate.ResearchId))
                    {
                        continue;
                    }

                    IReadOnlyList<ResearchUnlockCondition> conditions = candidate.UnlockConditions;
                    for (int c = 0; conditions != null && c < conditions.Count; c++)
                    {
                        ResearchUnlockCondition condition = conditions[c];
                        if (condition != null
                            && (condition.ConditionType == ResearchUnlockConditionType.CompletedResearch
                                || condition.ConditionType == ResearchUnlockConditionType.CompletedResearchStrict)
                            && satisfied.Contains(condition.IdValue))
                        {
                            satisfied.Add(candidate.ResearchId);
                            unlocked.Add(candidate.ResearchId);
                            changed = true;
                            break;
                        }
                    }
                }
            }

            return unlocked;
        }

        /// <summary>
        /// Counts active slots only; with no PC service the count is zero.
        /// </summary>
        private int CountActivePcs()
        {
            int count = 0;
            IReadOnlyList<PcSlotRuntime> slots = pcs != null ? pcs.Slots : null;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].IsActive)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// True after the starter PC purchase, or when any slot holds a PC.
        /// </summary>
        private bool HasPcStoreUse()
        {
            if (pcs == null)
            {
                return false;
            }

            if (pcs.HasPurchasedStarterPc)
            {
                return true;
            }

            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].HasPc)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts PCs whose id starts with the ready PC slot prefix.
        /// </summary>
        private int CountReadyPcs()
        {
            int count = 0;
            IReadOnlyList<PcSlotRuntime> slots = pcs != null ? pcs.Slots : null;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcRuntime pc = slots[i] != null ? slots[i].Pc : null;
                if (pc != null && pc.PcId.StartsWith("ready_pc_slot_", StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Tiers 1 to 3 use localized names, tiers 4 to 10 use the display name of the research
        /// tied to each tier, and any other tier uses the fallback text with its number.
        /// </summary>
        private string GetHardwareTierDisplayName(int tier)
        {
            switch (tier)
            {
                case 1: return Loc.Get("research.hardware_tier.socket_map_98");
                case 2: return Loc.Get("research.hardware_tier.super_socket_notes");
                case 3: return Loc.Get("research.hardware_tier.bx_board_binder");
                case 4: return FormatResearchName("SlotARumorMill");
                case 5: return FormatResearchName("MillenniumPartsIndex");
                case 6: return FormatResearchName("DualSocketBoardManual");
                case 7: return FormatResearchName("GreyImportManifest");
                case 8: return FormatResearchName("BinningReport");
                case 9: return FormatResearchName("VaporPhaseCooler");
                case 10: return FormatResearchName("EngineeringSampleTray");
                default: return Loc.Format("research.hardware_tier.fallback", tier.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Unknown ids are shown with underscores turned into spaces, and a blank id uses the
        /// generic research text.
        /// </summary>
        private string FormatResearchName(string researchId)
        {
            ResearchDefinition definition;
            if (TryGetDefinition(researchId, out definition))
            {
                return definition.DisplayName;
            }

            return string.IsNullOrWhiteSpace(researchId)
                ? Loc.Get("research.fallback.research")
                : researchId.Replace('_', ' ');
        }

        /// <summary>
        /// Matches either a bare choice id selected in any research or the research:choice form,
        /// for example "PacketStormI:MeteredLag".
        /// </summary>
        private bool IsChoiceConditionMet(string idValue)
        {
            if (string.IsNullOrWhiteSpace(idValue))
            {
                return false;
            }

            foreach (KeyValuePair<string, string> selectedChoice in State.SelectedChoiceByResearchId)
            {
                if (selectedChoice.Value == idValue || selectedChoice.Key + ":" + selectedChoice.Value == idValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saved Scanning, Decoding and Discovered states are kept. Any other saved state becomes
        /// ScanningSignal when the panel is revealed and researchers exist, and Idle otherwise.
        /// </summary>
        private ResearchPipelineState ResolveRestoredPipelineState(ResearchPipelineState savedState, string activeResearchId)
        {
            if (savedState == ResearchPipelineState.ScanningSignal || savedState == ResearchPipelineState.Decoding || savedState == ResearchPipelineState.Discovered)
            {
                return savedState;
            }

            return State.IsResearchPanelRevealed && State.TotalResearcherCount > 0
                ? ResearchPipelineState.ScanningSignal
                : ResearchPipelineState.Idle;
        }

        /// <summary>
        /// Plain float clamp used for the restored scan progress.
        /// </summary>
        private static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
