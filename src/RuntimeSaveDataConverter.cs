/*
 * Converts a live InternetCafeGameContext into a RuntimeSaveData snapshot, and rebuilds a running
 * context from such a snapshot while migrating saves written at older save versions. Capture reads
 * each service's state into plain save objects. RestoreContext creates a fresh game context,
 * pushes the saved values into each service in a fixed order, and applies saveVersion-gated
 * migrations along the way. Only after all of that does it call StartGame. Research ids pass
 * through one shared normalization layer in both directions: legacy names are mapped to current
 * ones and removed keys are dropped, so stale ids are filtered out before they reach ResearchState
 * or the written save.
 */
using InternetCafeIdle.Numbers;
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class RuntimeSaveDataConverter
    {
        /// <summary>
        /// Upper limit on restored cash for saves at version 18 or below that have not applied the
        /// demo carryover; RestoreContext lowers cash to this value with BigDouble.Min, so cash
        /// already below it is untouched.
        /// </summary>
        private static readonly BigDouble DemoCarryoverCashCap = new BigDouble(1.0, 6L);

        /// <summary>
        /// Builds the snapshot field by field. A null context returns a default RuntimeSaveData.
        /// Each optional subsystem that is null (cafe log, playtime, bombduster and the rest
        /// handled with a conditional below) is written as its empty save object rather than null.
        /// </summary>
        public static RuntimeSaveData Capture(InternetCafeGameContext context)
        {
            RuntimeSaveData data = new RuntimeSaveData();
            if (context == null)
            {
                return data;
            }

            GameRuntimeState state = context.State;
            data.cafeName = state.CafeName;
            data.cafeStatus = state.CafeStatus;
            // Money totals are stored as BigDoubleSaveData; RestoreContext converts them back with
            // ToBigDouble, which turns a missing entry into zero.
            data.currentMoney = BigDoubleSaveData.FromBigDouble(context.Wallet.CurrentMoney);
            data.totalEarned = BigDoubleSaveData.FromBigDouble(context.Wallet.TotalEarned);
            data.totalSpent = BigDoubleSaveData.FromBigDouble(context.Wallet.TotalSpent);
            // The game clock is split into separate integer fields; on restore each field is
            // range-checked on its own and replaced by a default if out of range.
            data.gameYear = state.CurrentTime.Year;
            data.gameMonth = state.CurrentTime.Month;
            data.gameDay = state.CurrentTime.Day;
            data.gameHour = state.CurrentTime.Hour;
            data.gameMinute = state.CurrentTime.Minute;
            data.physicalSlotCount = state.PhysicalPcSlotCount;
            data.networkCapacity = state.NetworkCapacity;
            data.currentNetworkId = state.CurrentNetworkId;
            data.emergencyCreditUsed = state.EmergencyCreditUsed;
            data.isBankrupt = state.IsBankrupt;
            data.totalSuccessfulManualClicks = state.TotalSuccessfulManualClicks;
            data.hasPurchasedStarterPc = context.Pcs.HasPurchasedStarterPc;
            // These helpers return an empty save object when handed a null state or service, so a
            // partially set up context still captures without throwing inside the helper.
            data.intro = CaptureIntro(context.Intro.State);
            data.pcSlots = CapturePcSlots(context.Pcs.Slots);
            data.research = CaptureResearch(context.Research.State);
            data.market = CaptureMarket(context.Market);
            data.customers = CaptureCustomers(context.Customers);
            data.readyPcs = CaptureReadyPcs(context.ReadyPcs);
            data.buildTemplate = CaptureBuildTemplate(context.BuildTemplate);
            data.cafeLog = context.CafeLog != null ? context.CafeLog.CaptureState() : new CafeLogDirectorCapture();
            data.demoCompletedAcknowledged = context.DemoCompletion.DemoCompletedAcknowledged;
            data.hundredPercentReached = context.DemoCompletion.HundredPercentReached;
            data.hundredPercentAcknowledged = context.DemoCompletion.HundredPercentAcknowledged;
            data.gameCompleteAcknowledged = context.DemoCompletion.GameCompleteAcknowledged;
            data.gameHundredPercentAcknowledged = context.DemoCompletion.GameHundredPercentAcknowledged;
            data.totalPlaytimeSeconds = context.Playtime != null ? context.Playtime.TotalSeconds : 0.0;
            data.bombduster = context.Bombduster != null ? context.Bombduster.CaptureState() : new BombdusterSaveData();
            data.defrag = context.Defrag != null ? context.Defrag.CaptureState() : new DefragSaveData();
            data.licences = context.Licences != null ? context.Licences.CaptureState() : new LicencesSaveData();
            data.reports = context.Reports != null ? context.Reports.CaptureState() : new ReportsSaveData();
            data.canteen = context.Canteen != null ? context.Canteen.CaptureState() : new CanteenSaveData();
            data.franchise = context.Franchise != null ? context.Franchise.CaptureState() : new FranchiseSaveData();
            data.franchiseWorld = context.FranchiseWorld != null ? context.FranchiseWorld.CaptureState() : new FranchiseWorldSaveData();
            data.achievements = context.Achievements != null ? context.Achievements.CaptureState() : new AchievementsSaveData();
            data.autoBuilder = context.AutoBuilder != null ? context.AutoBuilder.CaptureState() : new AutoBuilderSaveData();
            data.demoCarryoverApplied = state.DemoCarryoverApplied;
            return data;
        }

        /// <summary>
        /// Rebuilds a playable context from save data; null data is treated as a default
        /// RuntimeSaveData. The context starts as a new game, so anything this method does not
        /// restore keeps its new-game value. Order matters: Pcs before Customers because pre-5
        /// sessions read PCs from slots, Wallet and Customers before the legacy Reports fallback
        /// that reads their totals, Franchise before FranchiseWorld which receives it, and
        /// StartGame only once every service holds its restored state.
        /// </summary>
        public static InternetCafeGameContext RestoreContext(RuntimeSaveData data)
        {
            RuntimeSaveData safeData = data != null ? data : new RuntimeSaveData();
            // The id exactly as saved is kept because MigrateLegacyNetworkContracts needs the
            // pre-migration network id, while RestoreSession receives the migrated one.
            string savedNetworkId = safeData.currentNetworkId;
            string migratedNetworkId = MigrateReleasedNetworkCapacity(safeData);
            // CreateNewGame supplies defaults for every service; the calls below overwrite those
            // defaults from the save.
            InternetCafeGameContext context = InternetCafeGameContext.CreateNewGame(safeData.cafeName, null);

            // Out-of-range values are replaced by the default rather than pulled to the nearest
            // bound: month 13 becomes 1, not 12; minute 60 becomes 0; year 0 or negative becomes
            // 1998. Each field is checked alone, so day 31 is accepted with any month.
            RuntimeGameTime restoredTime = new RuntimeGameTime(
                GetPositiveOrDefault(safeData.gameYear, 1998),
                Clamp(safeData.gameMonth, 1, 12, 1),
                Clamp(safeData.gameDay, 1, 31, 1),
                Clamp(safeData.gameHour, 0, 23, 0),
                Clamp(safeData.gameMinute, 0, 59, 0));

            context.State.RestoreSession(
                safeData.cafeName,
                safeData.cafeStatus,
                safeData.physicalSlotCount,
                safeData.networkCapacity,
                migratedNetworkId,
                safeData.emergencyCreditUsed,
                safeData.isBankrupt,
                restoredTime);
            context.State.RestoreTotalSuccessfulManualClicks(safeData.totalSuccessfulManualClicks);
            // Example: saveVersion 18 with demoCarryoverApplied false sets this flag and caps
            // cash; version 19 with the same flag, or version 18 with the flag already true,
            // leaves cash as saved.
            bool restoredLegacyDemoCarryover = safeData.saveVersion <= 18 && !safeData.demoCarryoverApplied;
            BigDouble restoredMoney = ToBigDouble(safeData.currentMoney);
            if (restoredLegacyDemoCarryover)
            {
                // Only current cash is capped; totalEarned and totalSpent are passed through
                // unchanged on the next line.
                restoredMoney = BigDouble.Min(restoredMoney, DemoCarryoverCashCap);
            }

            context.Wallet.Restore(restoredMoney, ToBigDouble(safeData.totalEarned), ToBigDouble(safeData.totalSpent));
            // The applied flag becomes true either when it was already saved as true or when the
            // legacy cap was just applied here; the second argument tells the state which of the
            // two cases occurred.
            context.State.RestoreDemoCarryover(restoredLegacyDemoCarryover || safeData.demoCarryoverApplied, restoredLegacyDemoCarryover);
            // Slots are restored before customers because RestoreCustomerSessions looks up PCs
            // through context.Pcs for saves below version 5.
            context.Pcs.RestoreSlots(RestorePcSlots(safeData), safeData.hasPurchasedStarterPc);
            // The migrations below mutate this ResearchSaveData in place, adding ids and choice
            // entries, before any of it is handed to the research service.
            ResearchSaveData research = safeData.research ?? new ResearchSaveData();
            // Acts only on saves below version 5 and uses savedNetworkId, the value before
            // MigrateReleasedNetworkCapacity rewrote it.
            MigrateLegacyNetworkContracts(research, savedNetworkId, safeData.saveVersion);
            MigrateLegacyBuildPanelUnlock(research, safeData.saveVersion);
            // Evaluated here so the result survives into RestoreManualResearch. ContainsResearchId
            // normalizes stored ids, so a completed 'KeyRepeatTuning' also counts as
            // 'FastHoldInterrupt'.
            bool migratedLegacyManualResearchAccelerator = safeData.saveVersion < 9
                && ContainsResearchId(research.completedResearchIds, "FastHoldInterrupt");
            MigrateLegacyManualResearchAccelerator(research, safeData.saveVersion);
            // Must run before MigrateLegacyManualResearchOverclock, which acts only when
            // UndergroundBBS is completed, an id this step may have just added.
            PreserveLegacyGoldMasterProgress(research);
            MigrateLegacyManualResearchOverclock(research, safeData.saveVersion);
            // An empty activeResearchId also counts as removed, so a save with no active primary
            // restores with the pipeline Idle, empty active ids and zero progress in all three
            // progress fields.
            bool activePrimaryWasRemoved = IsRemovedResearchKey(research.activeResearchId);
            string activePrimaryId = NormalizeLegacyResearchId(research.activeResearchId);
            // Taken from activeSecondaryResearchId: a removed or empty secondary becomes empty,
            // anything else is normalized to its current name.
            string activePrimaryChoiceId = IsRemovedResearchKey(research.activeSecondaryResearchId) ? string.Empty : NormalizeLegacyResearchId(research.activeSecondaryResearchId);
            // Completed ids are filtered and normalized here; RestoreDataDrivenResearchState may
            // later pass the same filtered list again together with the other data-driven lists.
            context.Research.Restore(
                research.isResearchPanelRevealed,
                research.researcherCount,
                research.scriptKiddieCount,
                research.pcStoreUnlockedForDebug,
                activePrimaryWasRemoved ? ResearchPipelineState.Idle : research.pipelineState,
                activePrimaryWasRemoved ? string.Empty : activePrimaryId,
                activePrimaryWasRemoved ? string.Empty : activePrimaryChoiceId,
                activePrimaryWasRemoved ? 0f : research.activePackageProgress,
                activePrimaryWasRemoved ? 0f : research.activePrimaryResearchProgress,
                activePrimaryWasRemoved ? 0f : research.activeSecondaryResearchProgress,
                research.openInternetCafeSignalScanProgress,
                FilterLegacyResearchIds(research.completedResearchIds));
            // Advanced researcher counts are restored separately from the basic counts passed
            // above.
            context.Research.RestoreAdvancedResearchers(research.phreakerCount, research.hackerCount, research.eliteCount);
            // A save without manual research data restores with a default ManualResearchSaveData.
            ManualResearchSaveData manualResearch = research.manualResearch ?? new ManualResearchSaveData();
            // The last argument sets the legacy unlock. Below version 8 it is derived from
            // researcherCount > 0 and the saved flag is ignored; from version 8 the saved flag is
            // used. A migrated FastHoldInterrupt completion forces it on in either case.
            context.Research.RestoreManualResearch(
                manualResearch.charge01,
                manualResearch.cursorPosition01,
                manualResearch.successZonePosition01,
                manualResearch.dangerZonePosition01,
                manualResearch.cursorDirection,
                manualResearch.successZoneDirection,
                manualResearch.dangerZoneDirection,
                (safeData.saveVersion < 8
                    ? research.researcherCount > 0
                    : manualResearch.legacyNewbieUnlocked) || migratedLegacyManualResearchAccelerator);
            // Does nothing when the save has none of the data-driven lists, leaving the state that
            // Research.Restore established.
            RestoreDataDrivenResearchState(context.Research.State, research);
            // Switch counts are restored even when the data-driven step above was skipped; only
            // positive counts for non-removed ids are kept.
            context.Research.State.RestoreChoiceSwitchCounts(RestoreResearchChoiceSwitchCounts(research.choicesByResearchId));
            // Active package entries are read only from version 5 on;
            // ValidateRestoredActivePackage then runs for every version, including saves where the
            // package was not restored from entries.
            if (safeData.saveVersion >= 5)
            {
                context.Research.RestoreActivePackage(RestorePackageIds(research.activePackageEntries), RestorePackageProgress(research.activePackageEntries), research.activePackageOutputMultiplier);
            }

            context.Research.ValidateRestoredActivePackage();
            RestoreMarket(context.Market, safeData.market);
            // Modifiers are rebuilt only after research state, choices, the active package and the
            // market are all restored, so the rebuild reads the final restored values.
            context.Research.RebuildModifiersFromState();
            // A save without customer data restores with a default CustomerSaveData, which gives
            // empty session, arrival and departure lists.
            CustomerSaveData customerData = safeData.customers ?? new CustomerSaveData();
            context.Customers.Restore(
                customerData.blockedCustomerAttempts,
                ToBigDouble(customerData.totalCustomerIncome),
                customerData.nextSpawnTimerSeconds,
                customerData.hasScheduledFirstCustomerAfterOpen,
                customerData.nextCustomerId,
                RestoreCustomerSessions(customerData.activeSessions, context, safeData.saveVersion),
                RestoreCustomerArrivals(customerData.arrivingCustomers),
                RestoreCustomerDepartures(customerData.departingCustomers));
            RestoreReadyPcs(context.ReadyPcs, safeData.readyPcs);
            // The template is only read from saves at version 15 or later; see
            // RestoreBuildTemplate.
            RestoreBuildTemplate(context.BuildTemplate, safeData.buildTemplate, safeData.saveVersion);
            // Saves below version 3 ask the intro service to reconcile its flags with the runtime
            // state already restored above.
            RestoreIntro(context.Intro, safeData.intro, safeData.saveVersion < 3);
            context.DemoCompletion.Restore(
                safeData.demoCompletedAcknowledged,
                safeData.hundredPercentReached,
                safeData.hundredPercentAcknowledged,
                safeData.gameCompleteAcknowledged,
                safeData.gameHundredPercentAcknowledged);
            // Saves below version 16 restart playtime at zero.
            context.Playtime.RestoreTotalSeconds(safeData.saveVersion >= 16 ? safeData.totalPlaytimeSeconds : 0.0);
            // Each subsystem is read from the save only at or above its version threshold; below
            // it, Bombduster, Defrag and Licences are not restored at all and keep their new-game
            // state.
            if (safeData.saveVersion >= 18)
            {
                context.Bombduster.Restore(safeData.bombduster);
            }
            if (safeData.saveVersion >= 19)
            {
                context.Defrag.Restore(safeData.defrag);
            }
            if (safeData.saveVersion >= 20)
            {
                context.Licences.Restore(safeData.licences);
            }
            if (safeData.saveVersion >= 21)
            {
                context.Reports.Restore(safeData.reports);
            }
            else
            {
                // Saves below version 21 have no reports data, so Reports is seeded from the
                // already restored wallet TotalEarned and customer TotalCustomerIncome; this is
                // why Wallet and Customers are restored earlier.
                context.Reports.RestoreLegacy(context.Wallet.TotalEarned, context.Customers.State.TotalCustomerIncome);
            }

            // Canteen, Franchise and FranchiseWorld receive null for saves older than their
            // thresholds; Canteen and FranchiseWorld also get the save version.
            context.Canteen.Restore(safeData.saveVersion >= 22 ? safeData.canteen : null, safeData.saveVersion);
            context.Franchise.Restore(safeData.saveVersion >= 23 ? safeData.franchise : null);
            // FranchiseWorld receives the already restored Franchise service, so Franchise must be
            // restored on the line before.
            context.FranchiseWorld.Restore(safeData.saveVersion >= 25 ? safeData.franchiseWorld : null, safeData.saveVersion, context.Franchise);
            // AutoBuilder and Achievements have no version gate and receive whatever the save
            // holds, which may be null.
            context.AutoBuilder.Restore(safeData.autoBuilder);
            context.Achievements.Restore(safeData.achievements);
            // The saved log is tried only for version 17 or later, and only when both the saved
            // log and the CafeLog service exist; any failure of these checks, including TryRestore
            // returning false, takes the runtime rebuild branch.
            if (safeData.saveVersion >= 17 && safeData.cafeLog != null && context.CafeLog != null && context.CafeLog.TryRestore(safeData.cafeLog))
            {
                // The persisted log is authoritative; runtime sessions are only
                // supplemental when the save did not contain a readable log.
            }
            else
            {
                // Null-conditional so a context without a CafeLog still completes the restore.
                context.CafeLog?.RestoreActiveSessionsFromRuntime(true);
            }

            // StartGame runs last, after every service holds its restored state.
            context.Runtime.StartGame();

            return context;
        }

        /// <summary>
        /// Records the selected template parts as component type and id pairs in the order
        /// GetSelectedParts returns them; a null state gives an empty part list.
        /// </summary>
        private static BuildTemplateSaveData CaptureBuildTemplate(BuildTemplateState state)
        {
            BuildTemplateSaveData data = new BuildTemplateSaveData();
            if (state == null)
            {
                return data;
            }

            IReadOnlyList<BuildTemplatePartSelection> selectedParts = state.GetSelectedParts();
            for (int i = 0; i < selectedParts.Count; i++)
            {
                BuildTemplatePartSelection selection = selectedParts[i];
                data.selectedParts.Add(new BuildTemplatePartSaveData
                {
                    componentType = selection.ComponentType,
                    componentId = selection.ComponentId
                });
            }

            return data;
        }

        /// <summary>
        /// Saves below version 15, a missing data object or a missing part list restore the
        /// template with null. Otherwise null entries are skipped and the remaining parts are
        /// passed in saved order.
        /// </summary>
        private static void RestoreBuildTemplate(BuildTemplateState state, BuildTemplateSaveData data, int saveVersion)
        {
            if (state == null || saveVersion < 15 || data?.selectedParts == null)
            {
                // Null-conditional so a null state returns without calling anything.
                state?.Restore(null);
                return;
            }

            List<BuildTemplatePartSelection> selections = new List<BuildTemplatePartSelection>(data.selectedParts.Count);
            for (int i = 0; i < data.selectedParts.Count; i++)
            {
                BuildTemplatePartSaveData part = data.selectedParts[i];
                if (part != null)
                {
                    selections.Add(new BuildTemplatePartSelection(part.componentType, part.componentId));
                }
            }

            state.Restore(selections);
        }

        /// <summary>
        /// For saves below version 14, picks a current network id from a capacity figure: the
        /// larger of the legacy capacity implied by currentNetworkId and one past the highest slot
        /// index that was available or held a PC. Saves at version 14 or later keep their saved id,
        /// and null data gives an empty string.
        /// </summary>
        private static string MigrateReleasedNetworkCapacity(RuntimeSaveData data)
        {
            if (data == null || data.saveVersion >= 14)
            {
                return data == null ? string.Empty : data.currentNetworkId;
            }

            int networkVersion = GetLegacyNetworkCapacity(data.currentNetworkId);
            if (data.pcSlots != null)
            {
                for (int i = 0; i < data.pcSlots.Count; i++)
                {
                    PcSlotSaveData slotData = data.pcSlots[i];
                    // A slot counts if it was available by network capacity or holds a PC, so a PC
                    // in a slot that was no longer available still raises the figure.
                    if (slotData != null && (slotData.isAvailableByNetworkCapacity || slotData.pc != null))
                    {
                        // Example: currentNetworkId 'isdn_basic' gives 9; a PC in slot index 10
                        // raises the figure to 11, which falls past the 'isdn_dual' band, so the
                        // result is 'adsl_early'.
                        networkVersion = Math.Max(networkVersion, slotData.slotIndex + 1);
                    }
                }
            }

            // The checks form ascending bands of 1, 2, 3, 4 to 5, 6 to 7, 8 to 9, then anything
            // above 9. A save with no slots and an unrecognized id ends at capacity 1 and gets
            // 'dialup_26_6'.
            if (networkVersion <= 1) return "dialup_26_6";
            if (networkVersion <= 2) return "dialup_28_8";
            if (networkVersion <= 3) return "dialup_33_6";
            if (networkVersion <= 5) return "dialup_56_6";
            if (networkVersion <= 7) return "isdn_basic";
            if (networkVersion <= 9) return "isdn_dual";
            return "adsl_early";
        }

        /// <summary>
        /// Maps a saved network id to a legacy capacity figure; any id not listed, including null,
        /// falls to 1.
        /// </summary>
        private static int GetLegacyNetworkCapacity(string networkId)
        {
            switch (networkId)
            {
                case "dialup_28_8": return 3;
                case "dialup_56_6": return 4;
                case "isdn_basic": return 9;
                case "isdn_dual": return 15;
                case "adsl_early": return 18;
                default: return 1;
            }
        }

        /// <summary>
        /// Copies every intro flag and value into a save object; a null state gives default values.
        /// </summary>
        private static IntroProgressionSaveData CaptureIntro(IntroProgressionState state)
        {
            IntroProgressionSaveData data = new IntroProgressionSaveData();
            if (state == null)
            {
                return data;
            }

            data.introOverviewAcknowledged = state.IntroOverviewAcknowledged;
            data.hasBoughtStarterPc = state.HasBoughtStarterPc;
            data.firstMoneyGoalCompleted = state.FirstMoneyGoalCompleted;
            data.firstTutorialPartInstalled = state.FirstTutorialPartInstalled;
            data.cafeViewUnlocked = state.CafeViewUnlocked;
            data.openingReadinessCompleted = state.OpeningReadinessCompleted;
            data.cafeOpened = state.CafeOpened;
            data.researchUnlocked = state.ResearchUnlocked;
            data.introTutorialCompleted = state.IntroTutorialCompleted;
            // The earned amounts use the same BigDoubleSaveData form as the wallet and come back
            // through ToBigDouble in RestoreIntro.
            data.firstMoneyGoalEarned = BigDoubleSaveData.FromBigDouble(state.FirstMoneyGoalEarned);
            data.openingReadinessEarned = BigDoubleSaveData.FromBigDouble(state.OpeningReadinessEarned);
            data.starterPcSlotIndex = state.StarterPcSlotIndex;
            data.starterPcId = state.StarterPcId;
            data.firstTutorialPartId = state.FirstTutorialPartId;
            // A new list is built so later changes to the live set do not alter the captured data.
            data.panelTutorialsSeen = new List<string>(state.PanelTutorialsSeen);
            return data;
        }

        /// <summary>
        /// Writes one entry per non-null slot with its own SlotIndex, so the saved list may have
        /// gaps; RestorePcSlots matches entries by slotIndex, not by list position.
        /// </summary>
        private static List<PcSlotSaveData> CapturePcSlots(IReadOnlyList<PcSlotRuntime> slots)
        {
            List<PcSlotSaveData> values = new List<PcSlotSaveData>();
            if (slots == null)
            {
                return values;
            }

            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot == null)
                {
                    continue;
                }

                values.Add(new PcSlotSaveData
                {
                    slotIndex = slot.SlotIndex,
                    isAvailableByNetworkCapacity = slot.IsAvailableByNetworkCapacity,
                    pc = slot.HasPc ? CapturePc(slot.Pc) : null
                });
            }

            return values;
        }

        /// <summary>
        /// Saves the PC's base score and base minute revenue; RestorePc recomputes both from the
        /// components and uses these saved values only when both sides pass its checks.
        /// </summary>
        private static PcSaveData CapturePc(PcRuntime pc)
        {
            return new PcSaveData
            {
                pcId = pc.PcId,
                pcName = pc.PcName,
                isComplete = pc.IsComplete,
                weightedScore = pc.BaseWeightedScore,
                pcMinuteRevenue = BigDoubleSaveData.FromBigDouble(pc.BasePcMinuteRevenue),
                totalManualRevenue = BigDoubleSaveData.FromBigDouble(pc.TotalManualRevenue),
                totalCustomerRevenue = BigDoubleSaveData.FromBigDouble(pc.TotalCustomerRevenue),
                components = CaptureComponents(pc.Components),
                overclocked = pc.IsOverclocked
            };
        }

        /// <summary>
        /// Only components whose type passes PcComponentRules.IsGameplayComponentType are saved;
        /// RestoreComponents applies the same filter, so other types are dropped in both
        /// directions.
        /// </summary>
        private static List<PcComponentSaveData> CaptureComponents(IReadOnlyList<PcComponentDefinition> components)
        {
            List<PcComponentSaveData> values = new List<PcComponentSaveData>();
            if (components == null)
            {
                return values;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component == null || !PcComponentRules.IsGameplayComponentType(component.ComponentType))
                {
                    continue;
                }

                values.Add(new PcComponentSaveData
                {
                    id = component.Id,
                    displayName = component.DisplayName,
                    componentType = component.ComponentType,
                    qualityScore = component.QualityScore,
                    basePrice = BigDoubleSaveData.FromBigDouble(component.BasePrice),
                    tier = component.Tier,
                    requiredResearchId = component.RequiredResearchId,
                    alwaysUnlocked = component.AlwaysUnlocked,
                    storeTag = component.StoreTag
                });
            }

            return values;
        }

        /// <summary>
        /// Copies research counters, manual research state, the active package and the id lists.
        /// Active ids that are removed keys are written as empty, and the id lists go through
        /// FilterLegacyResearchIds, so they are saved without removed keys and under current names.
        /// </summary>
        private static ResearchSaveData CaptureResearch(ResearchState state)
        {
            ResearchSaveData data = new ResearchSaveData();
            if (state == null)
            {
                return data;
            }

            data.isResearchPanelRevealed = state.IsResearchPanelRevealed;
            data.researcherCount = state.ResearcherCount;
            data.scriptKiddieCount = state.ScriptKiddieCount;
            data.phreakerCount = state.PhreakerCount;
            data.hackerCount = state.HackerCount;
            data.eliteCount = state.EliteCount;
            data.pcStoreUnlockedForDebug = state.PcStoreUnlockedForDebug;
            data.manualResearch = new ManualResearchSaveData
            {
                charge01 = state.ManualResearch.Charge01,
                cursorPosition01 = state.ManualResearch.CursorPosition01,
                successZonePosition01 = state.ManualResearch.SuccessZonePosition01,
                dangerZonePosition01 = state.ManualResearch.DangerZonePosition01,
                cursorDirection = state.ManualResearch.CursorDirection,
                successZoneDirection = state.ManualResearch.SuccessZoneDirection,
                dangerZoneDirection = state.ManualResearch.DangerZoneDirection,
                legacyNewbieUnlocked = state.ManualResearch.LegacyNewbieUnlocked
            };
            data.pipelineState = state.PipelineState;
            // An empty active id also counts as removed and is written as empty.
            data.activeResearchId = IsRemovedResearchKey(state.ActiveResearchId) ? string.Empty : state.ActiveResearchId;
            data.activeSecondaryResearchId = IsRemovedResearchKey(state.ActivePackage.SecondaryResearchId) ? string.Empty : state.ActivePackage.SecondaryResearchId;
            data.activePackageProgress = state.ActivePackage.CurrentPoints;
            data.activePrimaryResearchProgress = state.ActivePackage.PrimaryProgress;
            data.activeSecondaryResearchProgress = state.ActivePackage.SecondaryProgress;
            data.activePackageOutputMultiplier = state.ActivePackage.OutputMultiplier;
            // Package entries are written without filtering; removed or legacy ids among them are
            // filtered when RestorePackageIds and RestorePackageProgress read them back.
            for (int i = 0; i < state.ActivePackage.Entries.Count; i++)
            {
                ActiveResearchPackageEntry entry = state.ActivePackage.Entries[i];
                data.activePackageEntries.Add(new ResearchPackageEntrySaveData
                {
                    researchId = entry.ResearchId,
                    progress = entry.Progress
                });
            }
            data.openInternetCafeSignalScanProgress = state.OpenInternetCafeSignalScanProgress;
            data.revealedResearchIds = FilterLegacyResearchIds(state.RevealedResearchIds);
            data.decodedResearchIds = FilterLegacyResearchIds(state.DecodedResearchIds);
            data.completedResearchIds = FilterLegacyResearchIds(state.CompletedResearchIdsInOrder);
            // Purchase amounts are written only for completed research that has a recorded amount;
            // see CaptureResearchPurchaseAmounts.
            data.purchaseAmountsByResearchId = CaptureResearchPurchaseAmounts(state);
            data.progressByResearchId = CaptureResearchProgress(state.ProgressByResearchId);
            data.choicesByResearchId = CaptureResearchChoices(state);
            data.appliedEffectIds = FilterLegacyResearchIds(state.AppliedEffectIds);
            return data;
        }

        /// <summary>
        /// Returns at most three normalized package ids, skipping null entries, blank ids and
        /// removed keys, and keeping saved order. The loop stops once three ids are collected, so
        /// entries after that are not read.
        /// </summary>
        private static List<string> RestorePackageIds(List<ResearchPackageEntrySaveData> entries)
        {
            List<string> ids = new List<string>();
            for (int i = 0; entries != null && i < entries.Count && ids.Count < 3; i++)
            {
                ResearchPackageEntrySaveData entry = entries[i];
                string researchId = NormalizeLegacyResearchId(entry != null ? entry.researchId : string.Empty);
                if (!string.IsNullOrWhiteSpace(researchId) && !IsRemovedResearchKey(researchId))
                {
                    ids.Add(researchId);
                }
            }

            return ids;
        }

        /// <summary>
        /// Applies the same skip rules and three-entry limit as RestorePackageIds, so index i in
        /// both lists describes the same entry; negative progress is stored as 0.
        /// </summary>
        private static List<float> RestorePackageProgress(List<ResearchPackageEntrySaveData> entries)
        {
            List<float> progress = new List<float>();
            for (int i = 0; entries != null && i < entries.Count && progress.Count < 3; i++)
            {
                if (entries[i] != null
                    && !string.IsNullOrWhiteSpace(entries[i].researchId)
                    && !IsRemovedResearchKey(entries[i].researchId))
                {
                    progress.Add(entries[i].progress < 0f ? 0f : entries[i].progress);
                }
            }

            return progress;
        }

        /// <summary>
        /// For saves below version 5, grants line contracts as completed research based on the
        /// saved network id, and gives each granted contract a default choice entry if it has none.
        /// </summary>
        private static void MigrateLegacyNetworkContracts(ResearchSaveData research, string currentNetworkId, int saveVersion)
        {
            if (research == null || saveVersion >= 5)
            {
                return;
            }

            // The count takes the first N contracts in the array order below: 'isdn_dual' gives 3,
            // 'isdn_basic' 2, 'dialup_56_6' 1, and any other id 0.
            int networkContracts = currentNetworkId == "isdn_dual"
                ? 3
                : currentNetworkId == "isdn_basic"
                    ? 2
                    : currentNetworkId == "dialup_56_6"
                        ? 1
                        : 0;
            string[] contractIds = new string[]
            {
                "DialUpLine56k",
                "ISDNBasicLine",
                "DualISDNLine"
            };

            // Null lists are created on the save data itself, so later migrations and restore
            // steps see these lists.
            if (research.completedResearchIds == null)
            {
                research.completedResearchIds = new List<string>();
            }

            if (research.choicesByResearchId == null)
            {
                research.choicesByResearchId = new List<ResearchChoiceSaveData>();
            }

            for (int i = 0; i < contractIds.Length; i++)
            {
                string researchId = contractIds[i];
                // A contract past the granted count is skipped unless it is already completed.
                // Example: 'isdn_basic' grants DialUpLine56k and ISDNBasicLine; DualISDNLine is
                // touched only if it was already in the completed list.
                if (!research.completedResearchIds.Contains(researchId) && i >= networkContracts)
                {
                    continue;
                }

                // This Contains check compares raw strings, without the normalization
                // ContainsResearchId applies.
                if (!research.completedResearchIds.Contains(researchId))
                {
                    research.completedResearchIds.Add(researchId);
                }

                bool hasChoice = false;
                for (int j = 0; j < research.choicesByResearchId.Count; j++)
                {
                    ResearchChoiceSaveData choice = research.choicesByResearchId[j];
                    if (choice != null && choice.researchId == researchId)
                    {
                        hasChoice = true;
                        break;
                    }
                }

                // The default choice marks LineUpgrade as selected and CafeRatePlan as skipped; an
                // existing choice entry for the id is left as it is.
                if (!hasChoice)
                {
                    research.choicesByResearchId.Add(new ResearchChoiceSaveData
                    {
                        researchId = researchId,
                        selectedChoiceId = "LineUpgrade",
                        skippedChoiceIds = new List<string> { "CafeRatePlan" }
                    });
                }
            }
        }

        /// <summary>
        /// For saves below version 7, marks BuildModeDiskette as revealed, decoded and completed;
        /// AddResearchId avoids duplicates when it is already present.
        /// </summary>
        private static void MigrateLegacyBuildPanelUnlock(ResearchSaveData research, int saveVersion)
        {
            if (research == null || saveVersion >= 7)
            {
                return;
            }

            AddResearchId(ref research.revealedResearchIds, "BuildModeDiskette");
            AddResearchId(ref research.decodedResearchIds, "BuildModeDiskette");
            AddResearchId(ref research.completedResearchIds, "BuildModeDiskette");
        }

        /// <summary>
        /// For saves below version 9 that completed FastHoldInterrupt, or an id that normalizes to
        /// it, grants ManualResearchAccelerator in all three lists.
        /// </summary>
        private static void MigrateLegacyManualResearchAccelerator(ResearchSaveData research, int saveVersion)
        {
            if (research == null || saveVersion >= 9 || !ContainsResearchId(research.completedResearchIds, "FastHoldInterrupt"))
            {
                return;
            }

            // Preserve the accelerator purchased from the legacy Fast Hold Interrupt id.
            AddResearchId(ref research.revealedResearchIds, "ManualResearchAccelerator");
            AddResearchId(ref research.decodedResearchIds, "ManualResearchAccelerator");
            AddResearchId(ref research.completedResearchIds, "ManualResearchAccelerator");
        }

        /// <summary>
        /// Runs for every save version: when LastKnownGoodConfig was reached in any of the ways
        /// HasReachedGoldMaster checks and UndergroundBBS is not yet completed, UndergroundBBS is
        /// added as revealed, decoded and completed.
        /// </summary>
        private static void PreserveLegacyGoldMasterProgress(ResearchSaveData research)
        {
            if (research == null || ContainsResearchId(research.completedResearchIds, "UndergroundBBS") || !HasReachedGoldMaster(research))
            {
                return;
            }

            AddResearchId(ref research.revealedResearchIds, "UndergroundBBS");
            AddResearchId(ref research.decodedResearchIds, "UndergroundBBS");
            AddResearchId(ref research.completedResearchIds, "UndergroundBBS");
        }

        /// <summary>
        /// For saves below version 10 with UndergroundBBS completed, grants ManualResearchOverclock
        /// in all three lists; this depends on PreserveLegacyGoldMasterProgress having run first.
        /// </summary>
        private static void MigrateLegacyManualResearchOverclock(ResearchSaveData research, int saveVersion)
        {
            if (research == null || saveVersion >= 10 || !ContainsResearchId(research.completedResearchIds, "UndergroundBBS"))
            {
                return;
            }

            AddResearchId(ref research.revealedResearchIds, "ManualResearchOverclock");
            AddResearchId(ref research.decodedResearchIds, "ManualResearchOverclock");
            AddResearchId(ref research.completedResearchIds, "ManualResearchOverclock");
        }

        /// <summary>
        /// True when LastKnownGoodConfig appears, after normalization, as the active primary, the
        /// active secondary, a decoded or completed id, or in any active package entry. Being
        /// revealed alone does not count.
        /// </summary>
        private static bool HasReachedGoldMaster(ResearchSaveData research)
        {
            if (string.Equals(NormalizeLegacyResearchId(research.activeResearchId), "LastKnownGoodConfig", StringComparison.Ordinal)
                || string.Equals(NormalizeLegacyResearchId(research.activeSecondaryResearchId), "LastKnownGoodConfig", StringComparison.Ordinal)
                || ContainsResearchId(research.decodedResearchIds, "LastKnownGoodConfig")
                || ContainsResearchId(research.completedResearchIds, "LastKnownGoodConfig"))
            {
                return true;
            }

            // Null package entries are skipped, and a null entry list ends the loop at once.
            for (int i = 0; research.activePackageEntries != null && i < research.activePackageEntries.Count; i++)
            {
                ResearchPackageEntrySaveData entry = research.activePackageEntries[i];
                if (entry != null && string.Equals(NormalizeLegacyResearchId(entry.researchId), "LastKnownGoodConfig", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Normalizes each stored value but compares it against researchId as given, so callers
        /// pass current names. A null list or blank target gives false.
        /// </summary>
        private static bool ContainsResearchId(IEnumerable<string> researchIds, string researchId)
        {
            if (researchIds == null || string.IsNullOrWhiteSpace(researchId))
            {
                return false;
            }

            foreach (string value in researchIds)
            {
                if (string.Equals(NormalizeLegacyResearchId(value), researchId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the list by ref so a null list is replaced by a new one on the save data itself.
        /// The id is added only if no stored value normalizes to it.
        /// </summary>
        private static void AddResearchId(ref List<string> researchIds, string researchId)
        {
            if (researchIds == null)
            {
                researchIds = new List<string>();
            }

            if (!ContainsResearchId(researchIds, researchId))
            {
                researchIds.Add(researchId);
            }
        }

        /// <summary>
        /// Walks completed research in completion order and writes an amount only for ids that are
        /// not blank, not removed, and have a recorded purchase amount.
        /// </summary>
        private static List<ResearchPurchaseAmountSaveData> CaptureResearchPurchaseAmounts(ResearchState state)
        {
            List<ResearchPurchaseAmountSaveData> purchaseAmounts = new List<ResearchPurchaseAmountSaveData>();
            if (state == null)
            {
                return purchaseAmounts;
            }

            IReadOnlyList<string> completedResearch = state.CompletedResearchIdsInOrder;
            for (int i = 0; i < completedResearch.Count; i++)
            {
                string researchId = completedResearch[i];
                BigDouble paidAmount;
                if (string.IsNullOrWhiteSpace(researchId)
                    || IsRemovedResearchKey(researchId)
                    || !state.TryGetResearchPurchaseAmount(researchId, out paidAmount))
                {
                    continue;
                }

                purchaseAmounts.Add(new ResearchPurchaseAmountSaveData
                {
                    researchId = researchId,
                    paidAmount = BigDoubleSaveData.FromBigDouble(paidAmount)
                });
            }

            return purchaseAmounts;
        }

        /// <summary>
        /// Writes one entry per non-blank, non-removed key, with negative progress stored as 0;
        /// entries are written in the dictionary's enumeration order.
        /// </summary>
        private static List<ResearchProgressSaveData> CaptureResearchProgress(IReadOnlyDictionary<string, float> progressByResearchId)
        {
            List<ResearchProgressSaveData> progress = new List<ResearchProgressSaveData>();
            if (progressByResearchId == null)
            {
                return progress;
            }

            foreach (KeyValuePair<string, float> pair in progressByResearchId)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || IsRemovedResearchKey(pair.Key))
                {
                    continue;
                }

                progress.Add(new ResearchProgressSaveData
                {
                    researchId = pair.Key,
                    progress = pair.Value < 0f ? 0f : pair.Value
                });
            }

            return progress;
        }

        /// <summary>
        /// Writes one entry for each selected choice whose research id and choice id are both
        /// non-blank and not removed keys, together with its skipped choices and switch count.
        /// </summary>
        private static List<ResearchChoiceSaveData> CaptureResearchChoices(ResearchState state)
        {
            List<ResearchChoiceSaveData> choices = new List<ResearchChoiceSaveData>();
            if (state == null)
            {
                return choices;
            }

            Dictionary<string, List<string>> skippedById = state.CopySkippedChoiceIdsByResearchId();
            foreach (KeyValuePair<string, string> pair in state.SelectedChoiceByResearchId)
            {
                if (string.IsNullOrWhiteSpace(pair.Key)
                    || string.IsNullOrWhiteSpace(pair.Value)
                    || IsRemovedResearchKey(pair.Key)
                    || IsRemovedResearchKey(pair.Value))
                {
                    continue;
                }

                List<string> skippedChoiceIds;
                // When the research has no skipped list, skippedChoiceIds stays null and
                // FilterLegacyResearchIds turns it into an empty list.
                skippedById.TryGetValue(pair.Key, out skippedChoiceIds);
                choices.Add(new ResearchChoiceSaveData
                {
                    researchId = pair.Key,
                    selectedChoiceId = pair.Value,
                    skippedChoiceIds = FilterLegacyResearchIds(skippedChoiceIds),
                    switchCount = state.GetChoiceSwitchCount(pair.Key)
                });
            }

            return choices;
        }

        /// <summary>
        /// Passes every data-driven list to ResearchState after filtering and normalizing; skipped
        /// when the state or data is null or no such list has entries.
        /// </summary>
        private static void RestoreDataDrivenResearchState(ResearchState state, ResearchSaveData research)
        {
            if (state == null || research == null || !HasDataDrivenResearchState(research))
            {
                return;
            }

            state.RestoreDataDrivenState(
                FilterLegacyResearchIds(research.revealedResearchIds),
                FilterLegacyResearchIds(research.decodedResearchIds),
                FilterLegacyResearchIds(research.completedResearchIds),
                RestoreResearchPurchaseAmounts(research.purchaseAmountsByResearchId),
                RestoreResearchProgress(research.progressByResearchId),
                RestoreSelectedResearchChoices(research.choicesByResearchId),
                RestoreSkippedResearchChoices(research.choicesByResearchId),
                FilterLegacyResearchIds(research.appliedEffectIds));
        }

        /// <summary>
        /// Keeps only positive switch counts for non-blank, non-removed ids; if two entries
        /// normalize to the same id, the later one wins.
        /// </summary>
        private static Dictionary<string, int> RestoreResearchChoiceSwitchCounts(List<ResearchChoiceSaveData> choiceData)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            for (int i = 0; choiceData != null && i < choiceData.Count; i++)
            {
                ResearchChoiceSaveData item = choiceData[i];
                if (item != null
                    && item.switchCount > 0
                    && !string.IsNullOrWhiteSpace(item.researchId)
                    && !IsRemovedResearchKey(item.researchId))
                {
                    counts[NormalizeLegacyResearchId(item.researchId)] = item.switchCount;
                }
            }

            return counts;
        }

        /// <summary>
        /// completedResearchIds is not among these checks, so a save whose only data-driven content
        /// is completed ids skips RestoreDataDrivenState; those ids still reach the state through
        /// Research.Restore.
        /// </summary>
        private static bool HasDataDrivenResearchState(ResearchSaveData research)
        {
            return HasAny(research.revealedResearchIds)
                || HasAny(research.decodedResearchIds)
                || HasAny(research.purchaseAmountsByResearchId)
                || HasAny(research.progressByResearchId)
                || HasAny(research.choicesByResearchId)
                || HasAny(research.appliedEffectIds);
        }

        /// <summary>
        /// Builds a normalized id to amount map. The first entry for a normalized id wins and later
        /// duplicates are skipped; negative amounts become zero.
        /// </summary>
        private static Dictionary<string, BigDouble> RestoreResearchPurchaseAmounts(List<ResearchPurchaseAmountSaveData> purchaseAmountData)
        {
            Dictionary<string, BigDouble> purchaseAmounts = new Dictionary<string, BigDouble>();
            if (purchaseAmountData == null)
            {
                return purchaseAmounts;
            }

            for (int i = 0; i < purchaseAmountData.Count; i++)
            {
                ResearchPurchaseAmountSaveData item = purchaseAmountData[i];
                // A null item yields an empty id here, and the check below then skips it.
                string researchId = NormalizeLegacyResearchId(item != null ? item.researchId : string.Empty);
                if (item == null
                    || string.IsNullOrWhiteSpace(researchId)
                    || IsRemovedResearchKey(researchId)
                    || purchaseAmounts.ContainsKey(researchId))
                {
                    continue;
                }

                purchaseAmounts[researchId] = BigDouble.Max(BigDouble.Zero, ToBigDouble(item.paidAmount));
            }

            return purchaseAmounts;
        }

        /// <summary>
        /// Builds a normalized id to progress map; negative progress becomes 0, and a later
        /// duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, float> RestoreResearchProgress(List<ResearchProgressSaveData> progressData)
        {
            Dictionary<string, float> progress = new Dictionary<string, float>();
            if (progressData == null)
            {
                return progress;
            }

            for (int i = 0; i < progressData.Count; i++)
            {
                ResearchProgressSaveData item = progressData[i];
                if (item != null && !string.IsNullOrWhiteSpace(item.researchId) && !IsRemovedResearchKey(item.researchId))
                {
                    progress[NormalizeLegacyResearchId(item.researchId)] = item.progress < 0f ? 0f : item.progress;
                }
            }

            return progress;
        }

        /// <summary>
        /// Builds a normalized research id to selected choice map; the choice id is normalized
        /// against the already normalized research id, so a legacy research name still gets its
        /// choice renamed.
        /// </summary>
        private static Dictionary<string, string> RestoreSelectedResearchChoices(List<ResearchChoiceSaveData> choiceData)
        {
            Dictionary<string, string> selectedChoices = new Dictionary<string, string>();
            if (choiceData == null)
            {
                return selectedChoices;
            }

            for (int i = 0; i < choiceData.Count; i++)
            {
                ResearchChoiceSaveData item = choiceData[i];
                if (item != null
                    && !string.IsNullOrWhiteSpace(item.researchId)
                    && !string.IsNullOrWhiteSpace(item.selectedChoiceId)
                    && !IsRemovedResearchKey(item.researchId)
                    && !IsRemovedResearchKey(item.selectedChoiceId))
                {
                    string researchId = NormalizeLegacyResearchId(item.researchId);
                    selectedChoices[researchId] = NormalizeLegacyChoiceId(researchId, item.selectedChoiceId);
                }
            }

            return selectedChoices;
        }

        /// <summary>
        /// Maps each normalized research id to its filtered skipped choices; a null skipped list
        /// becomes empty, and a later duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, IReadOnlyCollection<string>> RestoreSkippedResearchChoices(List<ResearchChoiceSaveData> choiceData)
        {
            Dictionary<string, IReadOnlyCollection<string>> skippedById = new Dictionary<string, IReadOnlyCollection<string>>();
            if (choiceData == null)
            {
                return skippedById;
            }

            for (int i = 0; i < choiceData.Count; i++)
            {
                ResearchChoiceSaveData item = choiceData[i];
                if (item != null && !string.IsNullOrWhiteSpace(item.researchId) && !IsRemovedResearchKey(item.researchId))
                {
                    skippedById[NormalizeLegacyResearchId(item.researchId)] = FilterLegacyResearchIds(item.skippedChoiceIds);
                }
            }

            return skippedById;
        }

        /// <summary>
        /// A null collection counts as empty.
        /// </summary>
        private static bool HasAny<T>(IReadOnlyCollection<T> values)
        {
            return values != null && values.Count > 0;
        }

        /// <summary>
        /// Saves only the free refresh charges and the generation index; a null service or state
        /// gives default values.
        /// </summary>
        private static MarketSaveData CaptureMarket(MarketService service)
        {
            MarketSaveData data = new MarketSaveData();
            if (service == null || service.State == null)
            {
                return data;
            }

            data.freeManualRefreshCharges = service.State.FreeManualRefreshCharges;
            data.currentGenerationIndex = service.State.CurrentGenerationIndex;
            return data;
        }

        /// <summary>
        /// Captures the customer timers, counters and the three in-flight lists; a negative spawn
        /// timer is saved as 0.
        /// </summary>
        private static CustomerSaveData CaptureCustomers(CustomerService service)
        {
            CustomerSaveData data = new CustomerSaveData();
            CustomerRuntimeState state = service != null ? service.State : null;
            if (state == null)
            {
                return data;
            }

            data.nextSpawnTimerSeconds = state.NextSpawnTimerSeconds < 0f ? 0f : state.NextSpawnTimerSeconds;
            data.hasScheduledFirstCustomerAfterOpen = state.HasScheduledFirstCustomerAfterOpen;
            data.nextCustomerId = service.NextCustomerId;
            data.blockedCustomerAttempts = state.BlockedCustomerAttempts;
            data.totalCustomerIncome = BigDoubleSaveData.FromBigDouble(state.TotalCustomerIncome);
            data.arrivingCustomers = CaptureCustomerArrivals(state.ArrivingCustomers);
            data.activeSessions = CaptureCustomerSessions(state.ActiveSessions);
            data.departingCustomers = CaptureCustomerDepartures(state.DepartingCustomers);
            return data;
        }

        /// <summary>
        /// Arrivals that have already finished (remaining time 0 or below) are not saved. The
        /// planned session duration goes into durationSeconds and the arrival's own duration into
        /// arrivalSeconds, the same order RestoreCustomerArrivals passes them back.
        /// </summary>
        private static List<CustomerArrivalSaveData> CaptureCustomerArrivals(IReadOnlyList<CustomerArrivalRuntime> arrivals)
        {
            List<CustomerArrivalSaveData> values = new List<CustomerArrivalSaveData>();
            if (arrivals == null)
            {
                return values;
            }

            for (int i = 0; i < arrivals.Count; i++)
            {
                CustomerArrivalRuntime arrival = arrivals[i];
                if (arrival == null || arrival.RemainingSeconds <= 0f)
                {
                    continue;
                }

                values.Add(new CustomerArrivalSaveData
                {
                    customerId = arrival.CustomerId,
                    slotIndex = arrival.SlotIndex,
                    durationSeconds = arrival.PlannedSessionDurationSeconds < 0f ? 0f : arrival.PlannedSessionDurationSeconds,
                    arrivalSeconds = arrival.DurationSeconds < 0f ? 0f : arrival.DurationSeconds,
                    remainingArrivalSeconds = arrival.RemainingSeconds
                });
            }

            return values;
        }

        /// <summary>
        /// Sessions with no remaining time are dropped; the remaining sessions keep their earnings,
        /// tick accumulator and immersion snapshot, with a negative duration saved as 0.
        /// </summary>
        private static List<CustomerSessionSaveData> CaptureCustomerSessions(IReadOnlyList<CustomerSessionRuntime> sessions)
        {
            List<CustomerSessionSaveData> values = new List<CustomerSessionSaveData>();
            if (sessions == null)
            {
                return values;
            }

            for (int i = 0; i < sessions.Count; i++)
            {
                CustomerSessionRuntime session = sessions[i];
                if (session == null || session.RemainingSeconds <= 0f)
                {
                    continue;
                }

                values.Add(new CustomerSessionSaveData
                {
                    customerId = session.CustomerId,
                    slotIndex = session.SlotIndex,
                    durationSeconds = session.DurationSeconds < 0f ? 0f : session.DurationSeconds,
                    remainingSeconds = session.RemainingSeconds,
                    earnedThisSession = BigDoubleSaveData.FromBigDouble(session.EarnedThisSession),
                    incomeTickAccumulatorSeconds = session.IncomeTickAccumulatorSeconds,
                    qualifyingRecurringIncome = BigDoubleSaveData.FromBigDouble(session.QualifyingRecurringIncome),
                    immersionBaseRateSnapshot = session.ImmersionBaseRateSnapshot
                });
            }

            return values;
        }

        /// <summary>
        /// Departures with no remaining time are dropped; a negative departure duration is saved as
        /// 0.
        /// </summary>
        private static List<CustomerDepartureSaveData> CaptureCustomerDepartures(IReadOnlyList<CustomerDepartureRuntime> departures)
        {
            List<CustomerDepartureSaveData> values = new List<CustomerDepartureSaveData>();
            if (departures == null)
            {
                return values;
            }

            for (int i = 0; i < departures.Count; i++)
            {
                CustomerDepartureRuntime departure = departures[i];
                if (departure == null || departure.RemainingSeconds <= 0f)
                {
                    continue;
                }

                values.Add(new CustomerDepartureSaveData
                {
                    customerId = departure.CustomerId,
                    slotIndex = departure.SlotIndex,
                    departureSeconds = departure.DurationSeconds < 0f ? 0f : departure.DurationSeconds,
                    remainingDepartureSeconds = departure.RemainingSeconds
                });
            }

            return values;
        }

        /// <summary>
        /// Saves the ready PC offer generation state and the current offers; a null store gives
        /// default values.
        /// </summary>
        private static ReadyPcStoreSaveData CaptureReadyPcs(ReadyPcOfferStore store)
        {
            ReadyPcStoreSaveData data = new ReadyPcStoreSaveData();
            if (store == null)
            {
                return data;
            }

            data.currentGenerationIndex = store.CurrentGenerationIndex;
            data.generationSignature = store.CurrentGenerationSignature;
            data.hasGenerated = store.HasGenerated;
            data.currentOffers = CaptureReadyPcOffers(store.GetCurrentOffers());
            return data;
        }

        /// <summary>
        /// Saves each non-null offer with its pricing, quality and flags; the components go through
        /// CaptureComponents and its gameplay-type filter.
        /// </summary>
        private static List<ReadyPcOfferSaveData> CaptureReadyPcOffers(IReadOnlyList<ReadyPcOffer> offers)
        {
            List<ReadyPcOfferSaveData> values = new List<ReadyPcOfferSaveData>();
            if (offers == null)
            {
                return values;
            }

            for (int i = 0; i < offers.Count; i++)
            {
                ReadyPcOffer offer = offers[i];
                if (offer == null)
                {
                    continue;
                }

                values.Add(new ReadyPcOfferSaveData
                {
                    offerId = offer.OfferId,
                    displayName = offer.DisplayName,
                    components = CaptureComponents(offer.Components),
                    overallQuality = offer.OverallQuality,
                    pcClass = offer.PcClass,
                    pcMinuteRevenue = BigDoubleSaveData.FromBigDouble(offer.PcMinuteRevenue),
                    basePartsCost = BigDoubleSaveData.FromBigDouble(offer.BasePartsCost),
                    price = BigDoubleSaveData.FromBigDouble(offer.Price),
                    discountPercent = offer.DiscountPercent,
                    markupBasisPoints = offer.MarkupBasisPoints,
                    fingerprint = offer.Fingerprint,
                    isPinnedStarter = offer.IsPinnedStarter,
                    isSold = offer.IsSold
                });
            }

            return values;
        }

        /// <summary>
        /// Builds a slot list of physicalSlotCount entries, but never fewer than 51. A negative
        /// network capacity falls back to 1. Slots without a saved entry are empty and available
        /// only when their index is below the network capacity.
        /// </summary>
        private static List<PcSlotRuntime> RestorePcSlots(RuntimeSaveData data)
        {
            int slotCount = data.physicalSlotCount > 51 ? data.physicalSlotCount : 51;
            int networkCapacity = data.networkCapacity >= 0 ? data.networkCapacity : 1;
            Dictionary<int, PcSlotSaveData> savedSlots = new Dictionary<int, PcSlotSaveData>();
            if (data.pcSlots != null)
            {
                for (int i = 0; i < data.pcSlots.Count; i++)
                {
                    PcSlotSaveData slotData = data.pcSlots[i];
                    if (slotData != null && slotData.slotIndex >= 0)
                    {
                        // A later entry with the same slotIndex replaces an earlier one, and saved
                        // indices at or beyond slotCount are never read by the loop below.
                        savedSlots[slotData.slotIndex] = slotData;
                    }
                }
            }

            List<PcSlotRuntime> slots = new List<PcSlotRuntime>(slotCount);
            for (int i = 0; i < slotCount; i++)
            {
                bool available = i < networkCapacity;
                PcRuntime pc = null;
                PcSlotSaveData slotData;
                if (savedSlots.TryGetValue(i, out slotData))
                {
                    // A saved slot keeps its own availability flag even when it disagrees with the
                    // capacity rule.
                    available = slotData.isAvailableByNetworkCapacity;
                    pc = slotData.pc != null ? RestorePc(slotData.pc, data.saveVersion) : null;
                }

                PcSlotRuntime slot = new PcSlotRuntime(i, available);
                slot.Restore(available, pc);
                slots.Add(slot);
            }

            return slots;
        }

        /// <summary>
        /// Rebuilds a PC from its saved components. IsComplete always comes from the recalculation.
        /// From version 12, the saved score and minute revenue are used instead of the recalculated
        /// ones only when both the recalculation and the saved values are positive and finite.
        /// </summary>
        private static PcRuntime RestorePc(PcSaveData data, int saveVersion)
        {
            List<PcComponentDefinition> components = RestoreComponents(data.components);
            // The calculator is constructed with the starter components on every call.
            PcRevenueCalculation restoredCalculation = new PcRevenueCalculator(RuntimeDefaultPcData.CreateStarterComponents())
                .Calculate(components);

            double weightedScore = restoredCalculation.WeightedScore;
            BigDouble pcMinuteRevenue = restoredCalculation.PcMinuteRevenue;
            // Example: a version 12 save with a saved weightedScore of 0 falls back to the
            // recalculated score and revenue, as does any save below version 12.
            if (saveVersion >= 12
                && HasValidPositivePerformance(restoredCalculation)
                && IsFinitePositive(data.weightedScore)
                && IsValidPositiveBigDouble(data.pcMinuteRevenue))
            {
                weightedScore = data.weightedScore;
                pcMinuteRevenue = data.pcMinuteRevenue.ToBigDouble();
            }

            return PcRuntime.Restore(
                data.pcId,
                data.pcName,
                restoredCalculation.IsComplete,
                weightedScore,
                pcMinuteRevenue,
                ToBigDouble(data.totalManualRevenue),
                ToBigDouble(data.totalCustomerRevenue),
                components,
                data.overclocked);
        }

        /// <summary>
        /// Complete, with a positive finite score and positive minute revenue.
        /// </summary>
        private static bool HasValidPositivePerformance(PcRevenueCalculation calculation)
        {
            return calculation.IsComplete
                && IsFinitePositive(calculation.WeightedScore)
                && calculation.PcMinuteRevenue > BigDouble.Zero;
        }

        /// <summary>
        /// Rejects zero, negative, NaN and infinite values.
        /// </summary>
        private static bool IsFinitePositive(double value)
        {
            return value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Requires a non-null entry with a positive finite mantissa and a converted value above
        /// zero.
        /// </summary>
        private static bool IsValidPositiveBigDouble(BigDoubleSaveData data)
        {
            return data != null
                && IsFinitePositive(data.mantissa)
                && data.ToBigDouble() > BigDouble.Zero;
        }

        /// <summary>
        /// Rebuilds component definitions in saved order, skipping null entries and non-gameplay
        /// types; a null list gives an empty list.
        /// </summary>
        private static List<PcComponentDefinition> RestoreComponents(List<PcComponentSaveData> data)
        {
            List<PcComponentDefinition> components = new List<PcComponentDefinition>();
            if (data == null)
            {
                return components;
            }

            for (int i = 0; i < data.Count; i++)
            {
                PcComponentSaveData item = data[i];
                if (item == null || !PcComponentRules.IsGameplayComponentType(item.componentType))
                {
                    continue;
                }

                components.Add(new PcComponentDefinition(
                    item.id,
                    item.displayName,
                    item.componentType,
                    item.qualityScore,
                    ToBigDouble(item.basePrice),
                    item.tier,
                    item.requiredResearchId,
                    item.alwaysUnlocked,
                    item.storeTag));
            }

            return components;
        }

        /// <summary>
        /// Drops null entries, negative slot indices and arrivals with no remaining time; the two
        /// durations are passed in the same order CaptureCustomerArrivals wrote them.
        /// </summary>
        private static List<CustomerArrivalRuntime> RestoreCustomerArrivals(List<CustomerArrivalSaveData> data)
        {
            List<CustomerArrivalRuntime> arrivals = new List<CustomerArrivalRuntime>();
            if (data == null)
            {
                return arrivals;
            }

            for (int i = 0; i < data.Count; i++)
            {
                CustomerArrivalSaveData item = data[i];
                if (item == null || item.slotIndex < 0 || item.remainingArrivalSeconds <= 0f)
                {
                    continue;
                }

                arrivals.Add(CustomerArrivalRuntime.Restore(
                    item.customerId,
                    item.slotIndex,
                    item.durationSeconds,
                    item.arrivalSeconds,
                    item.remainingArrivalSeconds));
            }

            return arrivals;
        }

        /// <summary>
        /// Drops null entries, negative slot indices and finished sessions. For saves below version
        /// 5, the immersion snapshot is recomputed from the PC now in the session's slot, and
        /// qualifying recurring income starts at zero.
        /// </summary>
        private static List<CustomerSessionRuntime> RestoreCustomerSessions(List<CustomerSessionSaveData> data, InternetCafeGameContext context, int saveVersion)
        {
            List<CustomerSessionRuntime> sessions = new List<CustomerSessionRuntime>();
            if (data == null)
            {
                return sessions;
            }

            for (int i = 0; i < data.Count; i++)
            {
                CustomerSessionSaveData item = data[i];
                if (item == null || item.slotIndex < 0 || item.remainingSeconds <= 0f)
                {
                    continue;
                }

                float immersionBaseRateSnapshot = item.immersionBaseRateSnapshot;
                PcSlotRuntime sessionSlot;
                // The recompute needs the trait service and a PC in the slot; otherwise the saved
                // snapshot is used as is.
                if (saveVersion < 5
                    && context != null
                    && context.ComponentTraits != null
                    && context.Pcs.TryGetSlot(item.slotIndex, out sessionSlot)
                    && sessionSlot != null
                    && sessionSlot.Pc != null)
                {
                    immersionBaseRateSnapshot = context.ComponentTraits.GetBaseRate(sessionSlot.Pc, PcTraitType.Immersion);
                }

                sessions.Add(CustomerSessionRuntime.Restore(
                    item.customerId,
                    item.slotIndex,
                    item.durationSeconds,
                    item.remainingSeconds,
                    ToBigDouble(item.earnedThisSession),
                    item.incomeTickAccumulatorSeconds,
                    saveVersion >= 5 ? ToBigDouble(item.qualifyingRecurringIncome) : BigDouble.Zero,
                    immersionBaseRateSnapshot));
            }

            return sessions;
        }

        /// <summary>
        /// Drops null entries, negative slot indices and departures with no remaining time.
        /// </summary>
        private static List<CustomerDepartureRuntime> RestoreCustomerDepartures(List<CustomerDepartureSaveData> data)
        {
            List<CustomerDepartureRuntime> departures = new List<CustomerDepartureRuntime>();
            if (data == null)
            {
                return departures;
            }

            for (int i = 0; i < data.Count; i++)
            {
                CustomerDepartureSaveData item = data[i];
                if (item == null || item.slotIndex < 0 || item.remainingDepartureSeconds <= 0f)
                {
                    continue;
                }

                departures.Add(CustomerDepartureRuntime.Restore(
                    item.customerId,
                    item.slotIndex,
                    item.departureSeconds,
                    item.remainingDepartureSeconds));
            }

            return departures;
        }

        /// <summary>
        /// A missing market section leaves the service in its new-game state.
        /// </summary>
        private static void RestoreMarket(MarketService service, MarketSaveData data)
        {
            if (service == null || data == null)
            {
                return;
            }

            service.Restore(data.freeManualRefreshCharges, data.currentGenerationIndex);
        }

        /// <summary>
        /// A missing ready PC section leaves the store in its new-game state.
        /// </summary>
        private static void RestoreReadyPcs(ReadyPcOfferStore store, ReadyPcStoreSaveData data)
        {
            if (store == null || data == null)
            {
                return;
            }

            store.Restore(
                RestoreReadyPcOffers(data.currentOffers),
                data.currentGenerationIndex,
                data.hasGenerated,
                data.generationSignature);
        }

        /// <summary>
        /// A null data object restores default intro values. The reconcile flag is passed through
        /// unchanged, and panel tutorials are restored after the main flags.
        /// </summary>
        private static void RestoreIntro(IntroProgressionService service, IntroProgressionSaveData data, bool reconcileExistingRuntimeTruth)
        {
            if (service == null)
            {
                return;
            }

            IntroProgressionSaveData safeData = data ?? new IntroProgressionSaveData();
            service.Restore(
                safeData.introOverviewAcknowledged,
                safeData.hasBoughtStarterPc,
                safeData.firstMoneyGoalCompleted,
                safeData.firstTutorialPartInstalled,
                safeData.cafeViewUnlocked,
                safeData.openingReadinessCompleted,
                safeData.cafeOpened,
                safeData.researchUnlocked,
                safeData.introTutorialCompleted,
                ToBigDouble(safeData.firstMoneyGoalEarned),
                ToBigDouble(safeData.openingReadinessEarned),
                safeData.starterPcSlotIndex,
                safeData.starterPcId,
                safeData.firstTutorialPartId,
                reconcileExistingRuntimeTruth);
            service.State.RestorePanelTutorialsSeen(safeData.panelTutorialsSeen);
        }

        /// <summary>
        /// Rebuilds offers and drops any whose restored components do not form a complete PC.
        /// Missing or non-positive saved values are derived from the components: parts cost from
        /// the summed base prices, minute revenue and quality from the recalculation, class from
        /// the quality, and fingerprint from the component ids.
        /// </summary>
        private static List<ReadyPcOffer> RestoreReadyPcOffers(List<ReadyPcOfferSaveData> data)
        {
            List<ReadyPcOffer> offers = new List<ReadyPcOffer>();
            if (data == null)
            {
                return offers;
            }

            for (int i = 0; i < data.Count; i++)
            {
                ReadyPcOfferSaveData item = data[i];
                if (item == null)
                {
                    continue;
                }

                List<PcComponentDefinition> components = RestoreComponents(item.components);
                PcRevenueCalculation calculation = new PcRevenueCalculator(RuntimeDefaultPcData.CreateStarterComponents()).Calculate(components);
                if (!calculation.IsComplete)
                {
                    continue;
                }

                // Example: a saved parts cost of 0 with components priced 40 and 60 becomes 100.
                BigDouble savedPartsCost = ToBigDouble(item.basePartsCost);
                BigDouble basePartsCost = savedPartsCost > BigDouble.Zero
                    ? savedPartsCost
                    : CalculateTotalPartValue(components);
                // The price is used as saved, with no fallback, even when it is zero.
                BigDouble savedPrice = ToBigDouble(item.price);
                BigDouble savedPcRevenue = ToBigDouble(item.pcMinuteRevenue);
                BigDouble pcMinuteRevenue = savedPcRevenue > BigDouble.Zero ? savedPcRevenue : calculation.PcMinuteRevenue;
                int overallQuality = item.overallQuality > 0
                    ? item.overallQuality
                    : PcQualityClassifier.NormalizeOverallQuality(calculation.WeightedScore);
                string pcClass = string.IsNullOrWhiteSpace(item.pcClass)
                    ? PcQualityClassifier.GetClass(overallQuality)
                    : item.pcClass;
                string fingerprint = string.IsNullOrWhiteSpace(item.fingerprint)
                    ? BuildComponentFingerprint(components)
                    : item.fingerprint;

                // The third constructor argument is always null for restored offers.
                offers.Add(new ReadyPcOffer(
                    item.offerId,
                    item.displayName,
                    null,
                    components,
                    overallQuality,
                    pcClass,
                    pcMinuteRevenue,
                    basePartsCost,
                    savedPrice,
                    item.markupBasisPoints,
                    fingerprint,
                    item.isPinnedStarter,
                    item.isSold,
                    item.discountPercent));
            }

            return offers;
        }

        /// <summary>
        /// Sums BasePrice over non-null components; an empty list gives zero.
        /// </summary>
        private static BigDouble CalculateTotalPartValue(IReadOnlyList<PcComponentDefinition> components)
        {
            BigDouble total = BigDouble.Zero;
            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null)
                {
                    total += component.BasePrice;
                }
            }

            return total;
        }

        /// <summary>
        /// Builds one segment per required component type, in
        /// PcComponentRules.RequiredComponentTypes order, joined by '|'. Each segment is the id of
        /// the first component of that type, or empty if none matches. Example with three required
        /// types where only the first and third are present: 'idA||idC'.
        /// </summary>
        private static string BuildComponentFingerprint(IReadOnlyList<PcComponentDefinition> components)
        {
            string value = string.Empty;
            IReadOnlyList<PcComponentType> slots = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < slots.Count; i++)
            {
                if (i > 0)
                {
                    value += "|";
                }

                for (int j = 0; j < components.Count; j++)
                {
                    PcComponentDefinition component = components[j];
                    if (component != null && component.ComponentType == slots[i])
                    {
                        value += component.Id;
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Drops blank ids and removed keys and normalizes the rest, keeping order. Duplicates are
        /// not removed: 'ClickReceipts' and 'ClickBuffering' both come out as 'DoubleClickDriver'.
        /// </summary>
        private static List<string> FilterLegacyResearchIds(IEnumerable<string> values)
        {
            List<string> result = new List<string>();
            if (values == null)
            {
                return result;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value) && !IsRemovedResearchKey(value))
                {
                    result.Add(NormalizeLegacyResearchId(value));
                }
            }

            return result;
        }

        /// <summary>
        /// Blank values and legacy cooling keys count as removed, as does anything that normalizes
        /// to 'OpenCafePermit' or starts with 'OpenCafePermit:'. The 'OpenInternetCafe:' prefix is
        /// tested on the raw value, because normalization maps only the exact 'OpenInternetCafe'
        /// string.
        /// </summary>
        private static bool IsRemovedResearchKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsLegacyCoolingKey(value))
            {
                return true;
            }

            string normalized = NormalizeLegacyResearchId(value);
            return string.Equals(normalized, "OpenCafePermit", StringComparison.Ordinal)
                || normalized.StartsWith("OpenCafePermit:", StringComparison.Ordinal)
                || value.StartsWith("OpenInternetCafe:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps legacy research ids to their current names by exact, case-sensitive match; any
        /// unlisted value, including null, is returned unchanged. Some entries map an id to itself,
        /// which leaves it the same.
        /// </summary>
        private static string NormalizeLegacyResearchId(string value)
        {
            switch (value)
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
                    return value;
            }
        }

        /// <summary>
        /// Renames legacy choice ids for three research ids and otherwise returns the choice
        /// unchanged. The research id must already be normalized, as RestoreSelectedResearchChoices
        /// passes it.
        /// </summary>
        private static string NormalizeLegacyChoiceId(string researchId, string choiceId)
        {
            if (researchId == "CafeWorkPattern")
            {
                if (choiceId == "ActiveHands")
                {
                    return "ActiveDesk";
                }

                if (choiceId == "SeatTime")
                {
                    return "SeatFocus";
                }
            }

            if (researchId == "ResearchWorkflow")
            {
                if (choiceId == "FasterScan")
                {
                    return "FastNotes";
                }

                if (choiceId == "FasterDecode")
                {
                    return "CheapNotes";
                }
            }

            if (researchId == "BuyingStrategy"
                && choiceId == "ReliableSuppliers")
            {
                return "TradeInReceipts";
            }

            return choiceId;
        }

        /// <summary>
        /// Treats any id containing 'cooler' or 'cooling' in any letter case as a legacy cooling
        /// key. VaporPhaseCooler and WaterCooler, exactly or with a ':' suffix, are excluded by a
        /// case-sensitive check. Example: 'WaterCooler:2' is kept, but 'watercooler' is treated as
        /// removed.
        /// </summary>
        private static bool IsLegacyCoolingKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(value, "VaporPhaseCooler", StringComparison.Ordinal)
                || value.StartsWith("VaporPhaseCooler:", StringComparison.Ordinal))
            {
                return false;
            }

            if (string.Equals(value, "WaterCooler", StringComparison.Ordinal)
                || value.StartsWith("WaterCooler:", StringComparison.Ordinal))
            {
                return false;
            }

            return value.IndexOf("cooler", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("cooling", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A missing value becomes zero, so absent money fields restore as zero.
        /// </summary>
        private static BigDouble ToBigDouble(BigDoubleSaveData data)
        {
            if (data == null)
            {
                return BigDouble.Zero;
            }

            return data.ToBigDouble();
        }

        /// <summary>
        /// Rejects zero as well as negatives, returning the default.
        /// </summary>
        private static int GetPositiveOrDefault(int value, int defaultValue)
        {
            if (value <= 0)
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Returns the default instead of the nearest bound when the value is outside the inclusive
        /// range.
        /// </summary>
        private static int Clamp(int value, int min, int max, int defaultValue)
        {
            if (value < min || value > max)
            {
                return defaultValue;
            }

            return value;
        }
    }
}
