/*
 * Runs an automatic builder that takes a share of qualifying income into its own cash budget and
 * spends it on prepaid part upgrades and ready-made PCs for empty desks. RefreshPlanIfDirty builds
 * an ordered plan from the current slots, the catalogue's priced components and the filtered
 * ready-PC offers, and neededCash is the sum of its costs. Tick advances running jobs, replans
 * once a second, and starts jobs when cash covers the first planned cost; finished jobs install
 * through PcService, or refund their cost to cash on failure. The set-service methods and
 * SetComponentCatalog should run before ticking, because unlocking, tier limits and the validation
 * of restored jobs depend on them. CaptureState and Restore round-trip settings, cash, running
 * jobs and recent work, and change events are published whenever the visible snapshot differs.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Holds all builder state in private lists and fields, and the one-per-second timer in Tick
    /// drives the planning, budgeting and job lifecycle.
    /// </summary>
    public sealed class AutoBuilderService
    {
        /// <summary>
        /// Required slot and install service; the constructor throws if it is null.
        /// </summary>
        private readonly PcService pcs;
        /// <summary>
        /// Required wallet; income is moved out of it into cash, and upgrades are paid from it
        /// directly.
        /// </summary>
        private readonly WalletService wallet;
        /// <summary>
        /// Optional dispatcher; every publish and subscribe is skipped when it is null.
        /// </summary>
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Optional clock; AddRecent falls back to RuntimeGameTime.StartTime() when it is null.
        /// </summary>
        private readonly GameClockService clock;
        /// <summary>
        /// Running jobs, each already paid from cash; completion removes them, and validation after
        /// a restore can also drop them.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Finished jobs with the newest at index 0, capped at three entries by AddRecent and
        /// Restore.
        /// </summary>
        private readonly List<RecentWorkItem> recent = new List<RecentWorkItem>();
        /// <summary>
        /// Reused buffer returned by ActiveJobs; every read clears and refills the same list
        /// instance.
        /// </summary>
        private readonly List<AutoBuilderJobInfo> activeJobInfos = new List<AutoBuilderJobInfo>();
        /// <summary>
        /// Reused buffer returned by RecentWork; each read overwrites what an earlier caller
        /// received.
        /// </summary>
        private readonly List<AutoBuilderRecentEntry> recentEntries = new List<AutoBuilderRecentEntry>();
        /// <summary>
        /// Jobs waiting for cash, in pick order, rebuilt only by RefreshPlanIfDirty; only plan[0]
        /// can be started.
        /// </summary>
        private readonly List<PlannedJob> plan = new List<PlannedJob>();
        /// <summary>
        /// Unsold, tier-eligible offers sorted by price, rebuilt on each plan refresh.
        /// </summary>
        private readonly List<ReadyPcOffer> readyOffers = new List<ReadyPcOffer>();
        /// <summary>
        /// Slots that are already busy during a refresh (running jobs plus jobs picked so far), so
        /// that each slot gets at most one job.
        /// </summary>
        private readonly HashSet<int> excludedSlots = new HashSet<int>();
        /// <summary>
        /// Per-second totals of income taken, at most five, which TakenPerSecond averages.
        /// </summary>
        private readonly Queue<BigDouble> takenSamples = new Queue<BigDouble>();
        /// <summary>
        /// Eligible components for each required type, sorted cheapest first; the lists are cleared
        /// and refilled on each refresh rather than removed.
        /// </summary>
        private readonly Dictionary<PcComponentType, List<PricedComponent>> pricedByType = new Dictionary<PcComponentType, List<PricedComponent>>();
        /// <summary>
        /// Catalogue assets by id, used to resolve current display names; the first asset with a
        /// given id wins.
        /// </summary>
        private readonly Dictionary<string, PcComponentDefinitionAsset> assetsById = new Dictionary<string, PcComponentDefinitionAsset>(StringComparer.Ordinal);
        /// <summary>
        /// Runtime definitions by id, used to check that a part job's component still exists.
        /// </summary>
        private readonly Dictionary<string, PcComponentDefinition> definitionsById = new Dictionary<string, PcComponentDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Ordered runtime definitions used for pricing; while this list is empty, validation of
        /// restored jobs waits.
        /// </summary>
        private readonly List<PcComponentDefinition> definitions = new List<PcComponentDefinition>();
        private ResearchService research;
        private DefragService defrag;
        private ReadyPcOfferStore readyPcs;
        private CustomerService customers;
        private bool unlockedForDebug;
        private bool paused;
        /// <summary>
        /// Percentage of each qualifying income event that is diverted into cash; 35 by default and
        /// always stored clamped.
        /// </summary>
        private int sharePercent = 35;
        private AutoBuilderOrder order;
        private bool upgradePartsEnabled = true;
        private bool emptyDesksEnabled = true;
        private int speedLevel = 1;
        private int handsLevel = 1;
        /// <summary>
        /// The builder's own budget, separate from the wallet; it grows from diverted income and
        /// refunds, and shrinks when jobs start.
        /// </summary>
        private BigDouble cash = BigDouble.Zero;
        /// <summary>
        /// Income taken since the last one-second sample.
        /// </summary>
        private BigDouble takenThisInterval = BigDouble.Zero;
        /// <summary>
        /// Sum of the planned jobs' costs; income is diverted only while cash is below it.
        /// </summary>
        private BigDouble neededCash = BigDouble.Zero;
        /// <summary>
        /// Seconds accumulated toward the next once-per-second replan and sample.
        /// </summary>
        private float sampleTimer;
        /// <summary>
        /// Starts true so that the first query or tick builds a plan; any change that can alter
        /// candidates, prices or capacity sets it.
        /// </summary>
        private bool planDirty = true;
        /// <summary>
        /// Set by Restore when jobs were loaded and cleared after one check against the catalogue
        /// and offers.
        /// </summary>
        private bool restoredJobsNeedValidation;
        /// <summary>
        /// Set when validation drops restored jobs, so that the next PublishIfSnapshotChanged
        /// announces a change unconditionally.
        /// </summary>
        private bool restoredJobsDropped;
        /// <summary>
        /// Status, tier limit and empty-desk unlock as last announced, which
        /// PublishIfSnapshotChanged compares against.
        /// </summary>
        private bool hasPublishedSnapshot;
        private AutoBuilderStatus publishedStatus;
        private int publishedTierLimit;
        private bool publishedEmptyDesksUnlocked;

        /// <summary>
        /// Subscribes before any service is set; purchases, installs and research completions only
        /// mark the plan dirty, and the actual replan waits for the next refresh.
        /// </summary>
        public AutoBuilderService(PcService pcs, WalletService wallet, RuntimeEventDispatcher events, GameClockService clock)
        {
            this.pcs = pcs ?? throw new ArgumentNullException(nameof(pcs));
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            this.events = events;
            this.clock = clock;
            events?.Subscribe<MoneyEarned>(OnMoneyEarned);
            events?.Subscribe<PcPurchased>(_ => planDirty = true);
            events?.Subscribe<PcComponentInstalled>(_ => planDirty = true);
            events?.Subscribe<PcComponentReplaced>(_ => planDirty = true);
            events?.Subscribe<ResearchCompleted>(_ => planDirty = true);
        }

        /// <summary>
        /// Research drives IsUnlocked, TierLimit, EmptyDesksUnlocked and per-component unlocks, so
        /// the plan is marked dirty.
        /// </summary>
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
            planDirty = true;
        }

        public void SetDefragService(DefragService defragService)
        {
            defrag = defragService;
            planDirty = true;
        }

        /// <summary>
        /// The offer store supplies ready-PC offers and is the only place FindOffer looks; without
        /// it, no ready-PC job can be planned or validated.
        /// </summary>
        public void SetReadyPcOfferStore(ReadyPcOfferStore offerStore)
        {
            readyPcs = offerStore;
            planDirty = true;
        }

        /// <summary>
        /// Used only to settle pending slot income before an install, so it does not dirty the
        /// plan.
        /// </summary>
        public void SetCustomerService(CustomerService customerService)
        {
            customers = customerService;
        }

        /// <summary>
        /// Rebuilds all three lookups from scratch; a null catalogue leaves them empty, and then no
        /// parts are priced.
        /// </summary>
        public void SetComponentCatalog(PcComponentCatalog componentCatalog)
        {
            assetsById.Clear();
            definitionsById.Clear();
            definitions.Clear();

            IReadOnlyList<PcComponentDefinitionAsset> assets = componentCatalog != null ? componentCatalog.GetAll() : null;
            for (int i = 0; assets != null && i < assets.Count; i++)
            {
                PcComponentDefinitionAsset asset = assets[i];
                // Skips null assets, blank ids and repeated ids, so that the first asset with an
                // id is kept.
                if (asset == null || string.IsNullOrWhiteSpace(asset.Id) || assetsById.ContainsKey(asset.Id))
                {
                    continue;
                }

                // Assets whose runtime definition is null are left out of all three lookups.
                PcComponentDefinition definition = asset.ToRuntimeDefinition();
                if (definition == null)
                {
                    continue;
                }

                assetsById[asset.Id] = asset;
                definitionsById[asset.Id] = definition;
                definitions.Add(definition);
            }

            planDirty = true;
            // Restored jobs wait for a loaded catalogue, so this may be the point at which they
            // are checked.
            ValidateRestoredJobsIfReady();
        }

        public bool IsUnlocked
        {
            // The debug unlock overrides research; without research or its modifiers, the builder
            // stays locked.
            get { return unlockedForDebug || (research != null && research.Modifiers != null && research.Modifiers.AutoBuilderUnlocked); }
        }

        /// <summary>
        /// Checks in a fixed order: Locked, then Paused, then Installing, then SavingUp or
        /// NothingToDo. For example, a paused builder with two running jobs reports Paused. The
        /// plan is read as it stands and is not refreshed here.
        /// </summary>
        public AutoBuilderStatus Status
        {
            get
            {
                if (!IsUnlocked)
                {
                    return AutoBuilderStatus.Locked;
                }
                if (paused)
                {
                    return AutoBuilderStatus.Paused;
                }
                if (jobs.Count > 0)
                {
                    return AutoBuilderStatus.Installing;
                }
                return plan.Count > 0 ? AutoBuilderStatus.SavingUp : AutoBuilderStatus.NothingToDo;
            }
        }

        public bool IsPaused { get { return paused; } }
        public int SharePercent { get { return sharePercent; } }
        public AutoBuilderOrder Order { get { return order; } }
        public bool UpgradePartsEnabled { get { return upgradePartsEnabled; } }
        public bool EmptyDesksUnlocked { get { return research != null && research.Modifiers != null && research.Modifiers.AutoBuilderEmptyDesksUnlocked; } }
        public bool EmptyDesksEnabled { get { return emptyDesksEnabled; } }
        /// <summary>
        /// Falls back to 3 before the clamp when research or its modifiers are missing.
        /// </summary>
        public int TierLimit { get { return AutoBuilderBalance.ClampTierLimit(research != null && research.Modifiers != null ? research.Modifiers.AutoBuilderTierLimit : 3); } }
        public int MaxTierLimit { get { return 10; } }
        public BigDouble Cash { get { return cash; } }
        /// <summary>
        /// Averages the stored one-second samples; samples 10, 20 and 30 give 20. Returns zero
        /// whenever the builder is not currently diverting income.
        /// </summary>
        public BigDouble TakenPerSecond
        {
            get
            {
                if (!IsTaking || takenSamples.Count == 0)
                {
                    return BigDouble.Zero;
                }
                BigDouble total = BigDouble.Zero;
                foreach (BigDouble sample in takenSamples)
                {
                    total += sample;
                }
                return total / (double)takenSamples.Count;
            }
        }

        /// <summary>
        /// Progress and remaining time are computed at read time from each job's elapsed seconds.
        /// </summary>
        public IReadOnlyList<AutoBuilderJobInfo> ActiveJobs
        {
            get
            {
                activeJobInfos.Clear();
                for (int i = 0; i < jobs.Count; i++)
                {
                    activeJobInfos.Add(CreateInfo(jobs[i]));
                }
                return activeJobInfos;
            }
        }

        /// <summary>
        /// Part names are looked up in the current catalogue, with the saved text as fallback;
        /// ready-PC entries keep their stored names.
        /// </summary>
        public IReadOnlyList<AutoBuilderRecentEntry> RecentWork
        {
            get
            {
                recentEntries.Clear();
                for (int i = 0; i < recent.Count; i++)
                {
                    RecentWorkItem item = recent[i];
                    recentEntries.Add(new AutoBuilderRecentEntry(
                        item.GameTime,
                        item.Kind,
                        item.SlotIndex,
                        item.ComponentType,
                        item.Kind == AutoBuilderJobKind.Part ? ResolveComponentName(item.FromId, item.FromName) : item.FromName,
                        item.Kind == AutoBuilderJobKind.Part ? ResolveComponentName(item.ToId, item.ToName) : item.ToName,
                        item.Cost));
                }
                return recentEntries;
            }
        }

        public int SpeedLevel { get { return speedLevel; } }
        public int MaxSpeedLevel { get { return AutoBuilderBalance.MaxSpeedLevel; } }
        public int HandsLevel { get { return handsLevel; } }
        public int MaxHandsLevel { get { return AutoBuilderBalance.MaxHandsLevel; } }
        /// <summary>
        /// Depends on TierLimit as well as hands level, so research can change capacity without any
        /// upgrade being bought.
        /// </summary>
        public int JobsAtOnce { get { return AutoBuilderBalance.GetJobsAtOnce(handsLevel, TierLimit); } }
        public float SecondsPerJob { get { return GetSecondsPerJob(speedLevel); } }
        public BigDouble NextSpeedCost { get { return AutoBuilderBalance.GetNextSpeedCost(speedLevel); } }
        public BigDouble NextHandsCost { get { return AutoBuilderBalance.GetNextHandsCost(handsLevel); } }
        /// <summary>
        /// Affordability is checked against the wallet, not cash; upgrades are paid directly from
        /// wallet money.
        /// </summary>
        public bool CanBuySpeedUpgrade { get { return IsUnlocked && speedLevel < MaxSpeedLevel && wallet.CanAfford(NextSpeedCost); } }
        public bool CanBuyHandsUpgrade { get { return IsUnlocked && handsLevel < MaxHandsLevel && wallet.CanAfford(NextHandsCost); } }

        public float GetSecondsPerJob(int level)
        {
            return AutoBuilderBalance.GetSecondsPerJob(level);
        }

        /// <summary>
        /// Describes plan[0] as it would start: progress 0 and the full duration for its kind. May
        /// rebuild the plan first, and returns false when locked or the plan is empty.
        /// </summary>
        public bool TryGetNextJob(out AutoBuilderJobInfo next)
        {
            next = default(AutoBuilderJobInfo);
            if (!IsUnlocked)
            {
                return false;
            }

            RefreshPlanIfDirty();
            if (plan.Count == 0)
            {
                return false;
            }

            PlannedJob planned = plan[0];
            float duration = GetJobDuration(planned.Kind);
            next = new AutoBuilderJobInfo(
                planned.Kind,
                planned.SlotIndex,
                planned.Kind == AutoBuilderJobKind.Part && planned.Component != null ? planned.Component.ComponentType : default(PcComponentType),
                planned.Kind == AutoBuilderJobKind.Part && planned.FromComponent != null ? ResolveComponentName(planned.FromComponent.Id, planned.FromComponent.DisplayName) : string.Empty,
                planned.Kind == AutoBuilderJobKind.Part ? ResolveComponentName(planned.Component != null ? planned.Component.Id : null, planned.Component != null ? planned.Component.DisplayName : string.Empty) : (planned.Offer != null ? planned.Offer.DisplayName : string.Empty),
                planned.Cost,
                0f,
                duration,
                planned.Kind == AutoBuilderJobKind.Part && planned.Component != null ? planned.Component.Id : string.Empty,
                null);
            return true;
        }

        /// <summary>
        /// Pausing discards the intake samples, so TakenPerSecond drops to zero. Running jobs keep
        /// advancing in Tick; only starting and intake stop.
        /// </summary>
        public void SetPaused(bool value)
        {
            if (!IsUnlocked || paused == value)
            {
                return;
            }
            paused = value;
            if (paused)
            {
                ClearTaking();
            }
            PublishChanged();
        }

        public void SetSharePercent(int percent)
        {
            // The value is clamped before the equality test, so an out-of-range request that
            // clamps to the current share changes nothing.
            int next = AutoBuilderBalance.ClampSharePercent(percent);
            if (!IsUnlocked || next == sharePercent)
            {
                return;
            }
            sharePercent = next;
            PublishChanged();
        }

        public void SetOrder(AutoBuilderOrder value)
        {
            // Undefined enum values are ignored, so order always holds a defined value.
            if (!IsUnlocked || order == value || !Enum.IsDefined(typeof(AutoBuilderOrder), value))
            {
                return;
            }
            order = value;
            planDirty = true;
            PublishChanged();
        }

        public void SetUpgradePartsEnabled(bool enabled)
        {
            if (!IsUnlocked || upgradePartsEnabled == enabled)
            {
                return;
            }
            upgradePartsEnabled = enabled;
            planDirty = true;
            PublishChanged();
        }

        public void SetEmptyDesksEnabled(bool enabled)
        {
            // Also requires the research unlock, so the flag cannot be changed before that unlock.
            if (!IsUnlocked || !EmptyDesksUnlocked || emptyDesksEnabled == enabled)
            {
                return;
            }
            emptyDesksEnabled = enabled;
            planDirty = true;
            PublishChanged();
        }

        /// <summary>
        /// Checks, spends, then raises the level. Existing jobs keep the duration they started
        /// with; only new jobs use the faster time.
        /// </summary>
        public bool TryBuySpeedUpgrade()
        {
            if (!CanBuySpeedUpgrade)
            {
                return false;
            }
            // A failed spend leaves the level unchanged.
            RuntimeActionResult spend = wallet.TrySpend(NextSpeedCost, "Auto Builder upgrade");
            if (spend.Failed)
            {
                return false;
            }
            speedLevel = AutoBuilderBalance.ClampSpeedLevel(speedLevel + 1);
            PublishChanged();
            return true;
        }

        /// <summary>
        /// Hands raise JobsAtOnce and so the plan capacity, which is why the plan is marked dirty,
        /// unlike the speed upgrade.
        /// </summary>
        public bool TryBuyHandsUpgrade()
        {
            if (!CanBuyHandsUpgrade)
            {
                return false;
            }
            RuntimeActionResult spend = wallet.TrySpend(NextHandsCost, "Auto Builder upgrade");
            if (spend.Failed)
            {
                return false;
            }
            handsLevel = AutoBuilderBalance.ClampHandsLevel(handsLevel + 1);
            planDirty = true;
            PublishChanged();
            return true;
        }

        /// <summary>
        /// Idempotent; a repeated call does not republish.
        /// </summary>
        public void UnlockForDebug()
        {
            if (unlockedForDebug)
            {
                return;
            }
            unlockedForDebug = true;
            planDirty = true;
            PublishChanged();
        }

        /// <summary>
        /// Rejects zero, negative, NaN (which fails the greater-than test) and infinite deltas.
        /// Order matters: finish jobs first so freed slots and refunds count, then the
        /// once-per-second replan, then starting, then change detection.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
            {
                return;
            }

            // Cheap after the first successful check, so it is safe to call every tick until the
            // catalogue arrives.
            ValidateRestoredJobsIfReady();
            if (!IsUnlocked)
            {
                ClearTaking();
                PublishIfSnapshotChanged();
                return;
            }

            // Runs even while paused, so running jobs still finish and install.
            AdvanceJobs(deltaTime);
            sampleTimer += deltaTime;
            // The timer resets to zero rather than subtracting, so a single 2.5 second delta
            // produces one sample, not two.
            if (sampleTimer >= 1f)
            {
                sampleTimer = 0f;
                // Changed offers and stock are noticed here.
                planDirty = true;
                // Forcing the replan each second also refreshes neededCash for OnMoneyEarned.
                RefreshPlanIfDirty();
                RecordTakenSample();
            }
            // Runs after any replan, so newly freed slots and refunded cash are used in the same
            // tick.
            TryStartJobs();
            PublishIfSnapshotChanged();
        }

        /// <summary>
        /// Saves running jobs with their cost so that Restore can refund any job it cannot accept;
        /// display names are saved only for ready-PC jobs.
        /// </summary>
        public AutoBuilderSaveData CaptureState()
        {
            var data = new AutoBuilderSaveData
            {
                unlockedForDebug = unlockedForDebug,
                paused = paused,
                sharePercent = sharePercent,
                order = (int)order,
                upgradePartsEnabled = upgradePartsEnabled,
                emptyDesksEnabled = emptyDesksEnabled,
                speedLevel = speedLevel,
                handsLevel = handsLevel,
                cash = BigDoubleSaveData.FromBigDouble(cash)
            };
            for (int i = 0; i < jobs.Count; i++)
            {
                Job job = jobs[i];
                data.jobs.Add(new AutoBuilderJobSaveData
                {
                    kind = (int)job.Kind,
                    slotIndex = job.SlotIndex,
                    componentType = (int)job.ComponentType,
                    componentId = job.ComponentId ?? string.Empty,
                    fromComponentId = job.FromComponentId ?? string.Empty,
                    pcId = job.PcId ?? string.Empty,
                    offerId = job.OfferId ?? string.Empty,
                    offerFingerprint = job.OfferFingerprint ?? string.Empty,
                    offerName = job.Kind == AutoBuilderJobKind.ReadyPc ? job.ToName ?? string.Empty : string.Empty,
                    cost = BigDoubleSaveData.FromBigDouble(job.Cost),
                    durationSeconds = job.DurationSeconds,
                    elapsedSeconds = job.ElapsedSeconds
                });
            }
            for (int i = 0; i < recent.Count; i++)
            {
                RecentWorkItem item = recent[i];
                data.recentWork.Add(new AutoBuilderRecentSaveData
                {
                    year = item.GameTime.Year,
                    month = item.GameTime.Month,
                    day = item.GameTime.Day,
                    hour = item.GameTime.Hour,
                    minute = item.GameTime.Minute,
                    kind = (int)item.Kind,
                    slotIndex = item.SlotIndex,
                    componentType = (int)item.ComponentType,
                    fromId = item.FromId ?? string.Empty,
                    toId = item.ToId ?? string.Empty,
                    fromName = item.FromName ?? string.Empty,
                    toName = item.ToName ?? string.Empty,
                    cost = BigDoubleSaveData.FromBigDouble(item.Cost)
                });
            }
            return data;
        }

        /// <summary>
        /// Null data leaves the builder in its default state, locked unless research unlocks it.
        /// </summary>
        public void Restore(AutoBuilderSaveData data)
        {
            // Replace complete saved state.
            jobs.Clear();
            recent.Clear();
            plan.Clear();
            ClearTaking();
            unlockedForDebug = false;
            paused = false;
            sharePercent = 35;
            order = AutoBuilderOrder.WeakestPcFirst;
            upgradePartsEnabled = true;
            emptyDesksEnabled = true;
            speedLevel = 1;
            handsLevel = 1;
            cash = BigDouble.Zero;
            neededCash = BigDouble.Zero;
            sampleTimer = 0f;
            planDirty = true;
            restoredJobsNeedValidation = false;
            restoredJobsDropped = false;
            hasPublishedSnapshot = false;

            if (data == null)
            {
                return;
            }

            // Every loaded value is clamped or checked, and an unknown order falls back to
            // WeakestPcFirst.
            unlockedForDebug = data.unlockedForDebug;
            paused = data.paused;
            sharePercent = AutoBuilderBalance.ClampSharePercent(data.sharePercent);
            order = Enum.IsDefined(typeof(AutoBuilderOrder), data.order) ? (AutoBuilderOrder)data.order : AutoBuilderOrder.WeakestPcFirst;
            upgradePartsEnabled = data.upgradePartsEnabled;
            emptyDesksEnabled = data.emptyDesksEnabled;
            speedLevel = AutoBuilderBalance.ClampSpeedLevel(data.speedLevel);
            handsLevel = AutoBuilderBalance.ClampHandsLevel(data.handsLevel);
            cash = ToNonNegative(data.cash);

            // Only the first saved job for a slot is accepted; later ones are refunded.
            var restoredSlots = new HashSet<int>();
            for (int i = 0; data.jobs != null && i < data.jobs.Count; i++)
            {
                AutoBuilderJobSaveData saved = data.jobs[i];
                if (saved == null)
                {
                    continue;
                }
                // Negative or missing costs become zero, so a refund can never reduce cash.
                BigDouble savedCost = ToNonNegative(saved.cost);
                bool validKind = Enum.IsDefined(typeof(AutoBuilderJobKind), saved.kind);
                // Part jobs need a defined type that is also one of the required types.
                bool validType = Enum.IsDefined(typeof(PcComponentType), saved.componentType)
                    && PcComponentRules.IsRequiredComponentType((PcComponentType)saved.componentType);
                AutoBuilderJobKind kind = validKind ? (AutoBuilderJobKind)saved.kind : AutoBuilderJobKind.Part;
                // A saved job is dropped and refunded if its kind is unknown, capacity is full,
                // the slot is gone or taken, or it lacks an offer id (ready PC) or a valid type
                // and component id (part). JobsAtOnce uses TierLimit, so research should be set
                // before Restore.
                if (!validKind || jobs.Count >= JobsAtOnce || !pcs.TryGetSlot(saved.slotIndex, out _)
                    || restoredSlots.Contains(saved.slotIndex)
                    || (kind == AutoBuilderJobKind.ReadyPc
                        ? string.IsNullOrWhiteSpace(saved.offerId)
                        : !validType || string.IsNullOrWhiteSpace(saved.componentId)))
                {
                    cash += savedCost; // Reinstate money saved before the job started.
                    continue;
                }

                // The saved duration is capped at the current duration, so a save made at a lower
                // speed level cannot outlast a fresh job; for example, saved 30 with a current 20
                // gives 20.
                float duration = IsFinitePositive(saved.durationSeconds)
                    ? Math.Min(saved.durationSeconds, GetJobDuration(kind))
                    : GetJobDuration(kind);
                // Clamped to [0, duration]; a job saved as finished completes on the first tick.
                float elapsed = IsFinite(saved.elapsedSeconds) ? Math.Max(0f, Math.Min(duration, saved.elapsedSeconds)) : 0f;
                restoredSlots.Add(saved.slotIndex);
                jobs.Add(new Job
                {
                    Kind = kind,
                    SlotIndex = saved.slotIndex,
                    ComponentType = kind == AutoBuilderJobKind.Part ? (PcComponentType)saved.componentType : default(PcComponentType),
                    ComponentId = saved.componentId ?? string.Empty,
                    FromComponentId = saved.fromComponentId ?? string.Empty,
                    PcId = saved.pcId ?? string.Empty,
                    OfferId = saved.offerId ?? string.Empty,
                    OfferFingerprint = saved.offerFingerprint ?? string.Empty,
                    ToName = kind == AutoBuilderJobKind.ReadyPc ? saved.offerName ?? string.Empty : string.Empty,
                    Cost = savedCost,
                    DurationSeconds = duration,
                    ElapsedSeconds = elapsed
                });
            }
            // Catalogue and offer checks are deferred because the catalogue may not be loaded yet.
            restoredJobsNeedValidation = jobs.Count > 0;

            // Keep only the newest three well-formed entries.
            for (int i = 0; data.recentWork != null && i < data.recentWork.Count && recent.Count < 3; i++)
            {
                // Saved entries are newest first, which is the order CaptureState writes them in.
                AutoBuilderRecentSaveData saved = data.recentWork[i];
                if (saved == null || !Enum.IsDefined(typeof(AutoBuilderJobKind), saved.kind))
                {
                    continue;
                }

                recent.Add(new RecentWorkItem
                {
                    GameTime = new RuntimeGameTime(Math.Max(1, saved.year), Clamp(saved.month, 1, 12), Clamp(saved.day, 1, 31), Clamp(saved.hour, 0, 23), Clamp(saved.minute, 0, 59)),
                    Kind = (AutoBuilderJobKind)saved.kind,
                    SlotIndex = Math.Max(0, saved.slotIndex),
                    ComponentType = Enum.IsDefined(typeof(PcComponentType), saved.componentType) ? (PcComponentType)saved.componentType : default(PcComponentType),
                    FromId = saved.fromId ?? string.Empty,
                    ToId = saved.toId ?? string.Empty,
                    FromName = saved.fromName ?? string.Empty,
                    ToName = saved.toName ?? string.Empty,
                    Cost = ToNonNegative(saved.cost)
                });
            }

            // Validates immediately if the catalogue was set before Restore.
            ValidateRestoredJobsIfReady();
        }

        /// <summary>
        /// Income is diverted only while something is planned and cash is still short of the total
        /// the plan needs.
        /// </summary>
        private bool IsTaking { get { return IsUnlocked && !paused && plan.Count > 0 && cash < neededCash; } }

        /// <summary>
        /// Takes sharePercent of qualifying income, capped by wallet money and by the remaining
        /// gap. For example, 100 earned at 35% gives 35; with neededCash 50 and cash 30 the gap is
        /// 20, so 20 is taken and cash becomes exactly 50.
        /// </summary>
        private void OnMoneyEarned(MoneyEarned earned)
        {
            // Skipped while the plan is dirty, because neededCash may then be stale.
            if (planDirty || !IsTaking || !AutoBuilderBalance.IsIncomeSource(earned.Source) || !(earned.Amount > BigDouble.Zero))
            {
                return;
            }

            BigDouble available = BigDouble.Min(earned.Amount * (sharePercent * 0.01), wallet.CurrentMoney);
            BigDouble room = neededCash - cash;
            bool fillsGoal = available >= room;
            BigDouble take = fillsGoal ? room : available;
            if (!(take > BigDouble.Zero) || !wallet.CanAfford(take))
            {
                return;
            }

            BigDouble beforeCash = cash;
            // Cash is set before spending and restored if the spend fails, so it is only kept when
            // the money left the wallet.
            cash = fillsGoal ? neededCash : cash + take;
            if (wallet.TrySpend(take, "Auto Builder budget").Failed)
            {
                cash = beforeCash;
                return;
            }
            takenThisInterval += take;
        }

        /// <summary>
        /// Stops sampling when intake cannot happen, otherwise appends the interval total and keeps
        /// the last five.
        /// </summary>
        private void RecordTakenSample()
        {
            if (!IsUnlocked || paused || plan.Count == 0)
            {
                ClearTaking();
                return;
            }
            takenSamples.Enqueue(takenThisInterval);
            takenThisInterval = BigDouble.Zero;
            while (takenSamples.Count > 5)
            {
                takenSamples.Dequeue();
            }
        }

        private void ClearTaking()
        {
            takenThisInterval = BigDouble.Zero;
            takenSamples.Clear();
        }

        private void AdvanceJobs(float deltaTime)
        {
            // Collapsed time may finish several jobs; iterate by index.
            int index = 0;
            while (index < jobs.Count)
            {
                Job job = jobs[index];
                // Every job receives the full delta at the same time, since jobs run in parallel.
                job.ElapsedSeconds += deltaTime;
                if (job.ElapsedSeconds >= job.DurationSeconds)
                {
                    // Removed before completion, so events fired by CompleteJob no longer list
                    // this job.
                    jobs.RemoveAt(index);
                    CompleteJob(job);
                }
                else
                {
                    index++;
                }
            }
        }

        private void CompleteJob(Job job)
        {
            // Each install re-checks that the slot still matches at finish time, because the
            // player can change desks while a job runs.
            bool success = job.Kind == AutoBuilderJobKind.Part ? TryInstallPartJob(job) : TryInstallReadyPcJob(job);
            if (success)
            {
                AddRecent(job);
            }
            else
            {
                // A failed install returns the cost to the builder's cash, not to the wallet.
                cash += job.Cost;
            }

            planDirty = true;
            // Reported with progress 1 and no remaining time, using the catalogue's current names.
            AutoBuilderJobInfo info = new AutoBuilderJobInfo(job.Kind, job.SlotIndex, job.ComponentType, GetJobFromName(job), GetJobToName(job), job.Cost, 1f, 0f, GetJobToComponentId(job), job.Kind == AutoBuilderJobKind.Part ? job.FromComponentId : string.Empty);
            events?.Publish(new AutoBuilderJobFinished(info, success));
            PublishChanged();
        }

        private bool TryInstallPartJob(Job job)
        {
            // Fails if the component left the catalogue, the slot lost its PC or is
            // capacity-locked, the PC was swapped (PcId differs) or the prepaid quote refuses.
            if (!definitionsById.TryGetValue(job.ComponentId ?? string.Empty, out PcComponentDefinition component)
                || !pcs.TryGetSlot(job.SlotIndex, out PcSlotRuntime slot)
                || slot == null
                || !slot.HasPc
                || slot.IsLockedByCapacity
                || !string.Equals(slot.Pc.PcId, job.PcId, StringComparison.Ordinal)
                || !pcs.GetPrepaidComponentInstallQuote(job.SlotIndex, component).CanInstall)
            {
                return false;
            }
            // Pending income is settled before the hardware changes.
            customers?.SettlePendingIncomeForSlot(job.SlotIndex);
            return pcs.TryInstallPrepaidComponent(job.SlotIndex, component).Succeeded;
        }

        private bool TryInstallReadyPcJob(Job job)
        {
            // The offer must still exist with the same id and, if one was saved, the same
            // fingerprint; the desk must still be empty.
            ReadyPcOffer offer = FindOffer(job.OfferId, job.OfferFingerprint);
            if (offer == null || !pcs.TryGetSlot(job.SlotIndex, out PcSlotRuntime slot) || slot == null || !slot.IsEmpty || slot.IsLockedByCapacity
                || !pcs.GetPrepaidReadyPcOfferInstallQuote(job.SlotIndex, offer).CanInstall)
            {
                return false;
            }
            customers?.SettlePendingIncomeForSlot(job.SlotIndex);
            return pcs.TryInstallPrepaidReadyPcOffer(job.SlotIndex, offer).Succeeded;
        }

        private void TryStartJobs()
        {
            int allowed = JobsAtOnce;
            // The guard limits the loop to allowed plus one passes, so a plan head that keeps
            // failing its start check cannot loop forever.
            for (int guard = 0; guard <= allowed && !paused && jobs.Count < allowed; guard++)
            {
                RefreshPlanIfDirty();
                // The planned cost is checked first, then the live quote; both must be covered.
                if (plan.Count == 0 || cash < plan[0].Cost)
                {
                    return;
                }

                PlannedJob planned = plan[0];
                // Marked dirty before the attempt, so the next pass replans either without the
                // started job's slot or with fresh state after a failed check.
                planDirty = true;
                // The quote is fetched again because prices or the slot may have changed since
                // planning, and the job pays the live cost.
                if (TryGetStartCost(planned, out BigDouble cost) && cash >= cost)
                {
                    StartJob(planned, cost);
                }
            }
            // Leaves the plan and neededCash current for Status and income intake.
            RefreshPlanIfDirty();
        }

        /// <summary>
        /// Returns the live prepaid install cost and whether the install is still possible; a ready
        /// PC needs an empty desk, and a part needs the same PC that was planned.
        /// </summary>
        private bool TryGetStartCost(PlannedJob planned, out BigDouble cost)
        {
            cost = BigDouble.Zero;
            if (!pcs.TryGetSlot(planned.SlotIndex, out PcSlotRuntime slot) || slot == null || slot.IsLockedByCapacity)
            {
                return false;
            }
            if (planned.Kind == AutoBuilderJobKind.ReadyPc)
            {
                if (!slot.IsEmpty)
                {
                    return false;
                }
                ReadyPcInstallQuote quote = pcs.GetPrepaidReadyPcOfferInstallQuote(planned.SlotIndex, planned.Offer);
                cost = quote.FinalCost;
                return quote.CanInstall;
            }
            if (!slot.HasPc || !string.Equals(slot.Pc.PcId, planned.PcId, StringComparison.Ordinal))
            {
                return false;
            }
            PcComponentInstallQuote quoteValue = pcs.GetPrepaidComponentInstallQuote(planned.SlotIndex, planned.Component);
            cost = quoteValue.FinalCost;
            return quoteValue.CanInstall;
        }

        private void StartJob(PlannedJob planned, BigDouble cost)
        {
            // Floored at zero, although the caller has already checked that cash covers the cost.
            cash = BigDouble.Max(BigDouble.Zero, cash - cost);
            var job = new Job
            {
                Kind = planned.Kind,
                SlotIndex = planned.SlotIndex,
                Cost = cost,
                DurationSeconds = GetJobDuration(planned.Kind),
                ElapsedSeconds = 0f
            };
            // A ready-PC job keeps the offer id and fingerprint for a later lookup; a part job
            // keeps component ids, names and the PC id that completion checks.
            if (planned.Kind == AutoBuilderJobKind.ReadyPc)
            {
                job.OfferId = planned.Offer.OfferId ?? string.Empty;
                job.OfferFingerprint = planned.Offer.Fingerprint ?? string.Empty;
                job.ToName = planned.Offer.DisplayName ?? string.Empty;
            }
            else
            {
                job.ComponentType = planned.Component.ComponentType;
                job.ComponentId = planned.Component.Id ?? string.Empty;
                job.FromComponentId = planned.FromComponent == null ? string.Empty : planned.FromComponent.Id ?? string.Empty;
                job.FromName = planned.FromComponent == null ? string.Empty : planned.FromComponent.DisplayName ?? string.Empty;
                job.ToName = planned.Component.DisplayName ?? string.Empty;
                job.PcId = planned.PcId ?? string.Empty;
            }
            jobs.Add(job);
            events?.Publish(new AutoBuilderJobStarted(CreateInfo(job)));
            PublishChanged();
        }

        /// <summary>
        /// Inserts at the front and trims from the end, so the list holds the three newest jobs.
        /// </summary>
        private void AddRecent(Job job)
        {
            recent.Insert(0, new RecentWorkItem
            {
                GameTime = clock != null ? clock.CurrentTime : RuntimeGameTime.StartTime(),
                Kind = job.Kind,
                SlotIndex = job.SlotIndex,
                ComponentType = job.ComponentType,
                FromId = job.FromComponentId,
                ToId = job.ComponentId,
                FromName = GetJobFromName(job),
                ToName = GetJobToName(job),
                Cost = job.Cost
            });
            while (recent.Count > 3)
            {
                recent.RemoveAt(recent.Count - 1);
            }
        }

        private void ValidateRestoredJobsIfReady()
        {
            // Runs at most once per restore, and only after a non-empty catalogue is loaded.
            if (!restoredJobsNeedValidation || definitions.Count == 0)
            {
                return;
            }
            restoredJobsNeedValidation = false;
            // Walks backward so that RemoveAt does not skip entries.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                Job job = jobs[i];
                // A part job needs its component id in the catalogue with the same type; a
                // ready-PC job needs its offer in the current store.
                bool valid = job.Kind == AutoBuilderJobKind.Part
                    ? definitionsById.TryGetValue(job.ComponentId ?? string.Empty, out PcComponentDefinition definition) && definition.ComponentType == job.ComponentType
                    : FindOffer(job.OfferId, job.OfferFingerprint) != null;
                if (!valid)
                {
                    jobs.RemoveAt(i);
                    cash += job.Cost;
                    restoredJobsDropped = true;
                }
            }
            planDirty = true;
        }

        /// <summary>
        /// Clears and rebuilds the plan; when locked, the plan stays empty with neededCash at zero,
        /// which stops intake.
        /// </summary>
        private void RefreshPlanIfDirty()
        {
            if (!planDirty)
            {
                return;
            }
            planDirty = false;
            plan.Clear();
            neededCash = BigDouble.Zero;
            if (!IsUnlocked)
            {
                return;
            }

            // Running jobs' slots are excluded before offers are prepared, because
            // HasUsableEmptyDesk reads this set.
            excludedSlots.Clear();
            for (int i = 0; i < jobs.Count; i++)
            {
                excludedSlots.Add(jobs[i].SlotIndex);
            }
            PreparePricedComponents();
            PrepareReadyPcOffers();

            // At least one job is planned even when every hands slot is busy, so saving for the
            // next job continues. For example, JobsAtOnce 3 with one running job gives capacity 2;
            // with 3 running it gives 1.
            int capacity = Math.Max(1, JobsAtOnce - jobs.Count);
            while (plan.Count < capacity && TryPickNext(out PlannedJob next))
            {
                plan.Add(next);
                excludedSlots.Add(next.SlotIndex);
                // Each picked slot is excluded, so later picks use other desks.
                neededCash += next.Cost;
            }
        }

        /// <summary>
        /// Ready PCs come first: the first eligible empty desk in slot order gets the cheapest
        /// offer it can install. Otherwise one part per PC is chosen, and PCs are compared by cost
        /// for CheapestPartFirst or by lowest WeightedScore for every other order.
        /// </summary>
        private bool TryPickNext(out PlannedJob next)
        {
            next = default(PlannedJob);
            IReadOnlyList<PcSlotRuntime> orderedSlots = pcs.Slots;
            for (int i = 0; readyOffers.Count > 0 && orderedSlots != null && i < orderedSlots.Count; i++)
            {
                PcSlotRuntime slot = orderedSlots[i];
                if (slot == null || !slot.IsEmpty || !slot.IsAvailableByNetworkCapacity || excludedSlots.Contains(slot.SlotIndex))
                {
                    continue;
                }

                for (int offerIndex = 0; offerIndex < readyOffers.Count; offerIndex++)
                {
                    // Offers are sorted by price, so the first installable one is the cheapest for
                    // this desk.
                    ReadyPcInstallQuote quote = pcs.GetPrepaidReadyPcOfferInstallQuote(slot.SlotIndex, readyOffers[offerIndex]);
                    if (quote.CanInstall)
                    {
                        next = new PlannedJob { Kind = AutoBuilderJobKind.ReadyPc, SlotIndex = slot.SlotIndex, Offer = readyOffers[offerIndex], Cost = quote.FinalCost };
                        return true;
                    }
                }
            }

            // When part upgrades are off, only ready-PC jobs can be planned.
            if (!upgradePartsEnabled)
            {
                return false;
            }

            bool has = false;
            double bestStrength = 0;
            for (int i = 0; orderedSlots != null && i < orderedSlots.Count; i++)
            {
                PcSlotRuntime slot = orderedSlots[i];
                if (slot == null || !slot.HasPc || !slot.IsAvailableByNetworkCapacity || excludedSlots.Contains(slot.SlotIndex) || !TryPickDeskPart(slot, out PlannedJob pick))
                {
                    continue;
                }
                double strength = slot.Pc.WeightedScore;
                // Strict comparisons make the earlier slot win ties. CheapestPartFirst breaks
                // equal costs by the weaker PC.
                bool isBetter = !has
                    || (order == AutoBuilderOrder.CheapestPartFirst
                        ? pick.Cost < next.Cost || (pick.Cost == next.Cost && strength < bestStrength)
                        : strength < bestStrength);
                if (isBetter)
                {
                    next = pick;
                    bestStrength = strength;
                    has = true;
                }
            }
            return has;
        }

        /// <summary>One part for this PC: highest unlocked tier up to the limit.</summary>
        private bool TryPickDeskPart(PcSlotRuntime slot, out PlannedJob pick)
        {
            // For each required type, finds the upgrade that beats the installed part, then keeps
            // the cheapest non-disk-drive option; a disk-drive upgrade is used only when no other
            // type has one.
            pick = default(PlannedJob);
            PcRuntime pc = slot.Pc;
            // When defrag reports that this slot needs cleaning, disk-drive upgrades are not
            // considered.
            bool hasDiskDrive = defrag != null && defrag.NeedsCleaning(slot.SlotIndex);
            bool regularFound = false;
            bool diskDriveFound = false;
            PlannedJob diskDriveFallback = default(PlannedJob);
            IReadOnlyList<PcComponentType> requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int typeIndex = 0; typeIndex < requiredTypes.Count; typeIndex++)
            {
                PcComponentType type = requiredTypes[typeIndex];
                if (type == PcComponentType.DiskDrive && hasDiskDrive || !pricedByType.TryGetValue(type, out List<PricedComponent> components))
                {
                    continue;
                }

                // With nothing of this type installed, every priced candidate qualifies.
                PcComponentDefinition current = PCStoreProgressComparison.FindComponent(pc.Components, type);
                int bestIndex = -1;
                for (int i = 0; i < components.Count; i++)
                {
                    PcComponentDefinition candidate = components[i].Definition;
                    if (current != null && !PCStoreProgressComparison.IsComponentUpgrade(current, candidate))
                    {
                        continue;
                    }
                    // The list is sorted cheapest first, and a candidate replaces the best only
                    // when it is an upgrade over it, so the result is the top of the upgrade
                    // chain.
                    if (bestIndex < 0 || PCStoreProgressComparison.IsComponentUpgrade(components[bestIndex].Definition, candidate))
                    {
                        bestIndex = i;
                    }
                }
                if (bestIndex < 0)
                {
                    continue;
                }

                PlannedJob option = new PlannedJob
                {
                    Kind = AutoBuilderJobKind.Part,
                    SlotIndex = slot.SlotIndex,
                    Component = components[bestIndex].Definition,
                    FromComponent = current,
                    PcId = pc.PcId,
                    Cost = components[bestIndex].Price
                };
                // The cost here is the catalogue purchase price; TryStartJobs later pays the live
                // install quote.
                if (type == PcComponentType.DiskDrive)
                {
                    diskDriveFallback = option;
                    diskDriveFound = true;
                }
                else if (!regularFound || option.Cost < pick.Cost)
                {
                    pick = option;
                    regularFound = true;
                }
            }

            if (!regularFound && diskDriveFound)
            {
                pick = diskDriveFallback;
                regularFound = true;
            }
            // If the chosen part cannot be installed, the desk is skipped for this pick rather
            // than trying another type.
            return regularFound && pcs.GetPrepaidComponentInstallQuote(pick.SlotIndex, pick.Component).CanInstall;
        }

        // Prices are cached per refresh.
        private void PreparePricedComponents()
        {
            // Lists are emptied but kept, so a type with no eligible parts ends up with an empty
            // list and yields no option.
            foreach (KeyValuePair<PcComponentType, List<PricedComponent>> item in pricedByType)
            {
                item.Value.Clear();
            }
            int tierLimit = TierLimit;
            for (int i = 0; i < definitions.Count; i++)
            {
                PcComponentDefinition definition = definitions[i];
                // Keeps required types within the tier limit that research has unlocked; with no
                // research service, every component passes the unlock test.
                if (definition.Tier > tierLimit || !PcComponentRules.IsRequiredComponentType(definition.ComponentType)
                    || research != null && !research.IsComponentUnlocked(definition))
                {
                    continue;
                }
                if (!pricedByType.TryGetValue(definition.ComponentType, out List<PricedComponent> components))
                {
                    components = new List<PricedComponent>();
                    pricedByType[definition.ComponentType] = components;
                }
                components.Add(new PricedComponent { Definition = definition, Price = pcs.GetComponentPurchasePrice(definition) });
            }
            foreach (KeyValuePair<PcComponentType, List<PricedComponent>> item in pricedByType)
            {
                item.Value.Sort(ComparePricedComponents);
            }
        }

        private void PrepareReadyPcOffers()
        {
            readyOffers.Clear();
            // Offers are only gathered when empty desks are unlocked and enabled, a store exists,
            // and a non-excluded, capacity-available empty desk exists.
            if (!EmptyDesksUnlocked || !emptyDesksEnabled || readyPcs == null || !HasUsableEmptyDesk())
            {
                return;
            }
            // Offer generation is not requested while any ready-PC job is running.
            if (!HasRunningReadyPcJob())
            {
                readyPcs.GenerateWithKnownConfigIfNeeded();
            }
            IReadOnlyList<ReadyPcOffer> start = readyPcs.GetCurrentOffers();
            int tierLimit = TierLimit;
            for (int i = 0; start != null && i < start.Count; i++)
            {
                ReadyPcOffer offer = start[i];
                // Sold offers and offers with any component above the tier limit are left out.
                if (offer != null && !offer.IsSold && IsWithinTierLimit(offer, tierLimit))
                {
                    readyOffers.Add(offer);
                }
            }
            // Sorted by price, with offer id breaking ties.
            readyOffers.Sort(CompareOfferPrices);
        }

        private bool HasUsableEmptyDesk()
        {
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsEmpty && slot.IsAvailableByNetworkCapacity && !excludedSlots.Contains(slot.SlotIndex))
                {
                    return true;
                }
            }
            return false;
        }

        private static int CompareOfferPrices(ReadyPcOffer left, ReadyPcOffer right)
        {
            if (left.Price < right.Price)
            {
                return -1;
            }
            return left.Price > right.Price
                ? 1
                : string.CompareOrdinal(left.OfferId, right.OfferId);
        }

        private bool HasRunningReadyPcJob()
        {
            for (int i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].Kind == AutoBuilderJobKind.ReadyPc)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null component list or null entries count as within the limit.
        /// </summary>
        private static bool IsWithinTierLimit(ReadyPcOffer offer, int tierLimit)
        {
            IReadOnlyList<PcComponentDefinition> components = offer.Components;
            for (int i = 0; components != null && i < components.Count; i++)
            {
                if (components[i] != null && components[i].Tier > tierLimit)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Searches the store's current offers; an empty fingerprint matches any offer with the id.
        /// </summary>
        private ReadyPcOffer FindOffer(string offerId, string fingerprint)
        {
            IReadOnlyList<ReadyPcOffer> offers = readyPcs != null ? readyPcs.GetCurrentOffers() : null;
            for (int i = 0; offers != null && i < offers.Count; i++)
            {
                ReadyPcOffer offer = offers[i];
                if (offer != null && string.Equals(offer.OfferId, offerId, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(fingerprint) || string.Equals(offer.Fingerprint, fingerprint, StringComparison.Ordinal)))
                {
                    return offer;
                }
            }
            return null;
        }

        private float GetJobDuration(AutoBuilderJobKind kind)
        {
            float seconds = GetSecondsPerJob(speedLevel);
            // Ready PCs take twice as long; for example, 10 seconds per job gives 20 for a ready
            // PC.
            return kind == AutoBuilderJobKind.ReadyPc ? seconds * 2f : seconds;
        }

        // Runtime catalogue owns the stable IDs; resolve the current
        // localised asset name at display time instead of trusting old
        // text copied into the save.
        private AutoBuilderJobInfo CreateInfo(Job job)
        {
            // Duration is floored to avoid division by zero; progress is clamped to 0..1 and the
            // remaining time never goes below zero.
            float duration = Math.Max(0.0001f, job.DurationSeconds);
            float progress = Math.Max(0f, Math.Min(1f, job.ElapsedSeconds / duration));
            return new AutoBuilderJobInfo(job.Kind, job.SlotIndex, job.ComponentType, GetJobFromName(job), GetJobToName(job), job.Cost, progress, Math.Max(0f, job.DurationSeconds - job.ElapsedSeconds), GetJobToComponentId(job), null);
        }

        private static string GetJobToComponentId(Job job)
        {
            return job.Kind == AutoBuilderJobKind.Part ? job.ComponentId ?? string.Empty : string.Empty;
        }

        private string GetJobFromName(Job job)
        {
            return job.Kind == AutoBuilderJobKind.Part ? ResolveComponentName(job.FromComponentId, job.FromName) : string.Empty;
        }

        private string GetJobToName(Job job)
        {
            return job.Kind == AutoBuilderJobKind.Part
                ? ResolveComponentName(job.ComponentId, job.ToName)
                : job.ToName ?? string.Empty;
        }

        /// <summary>
        /// Prefers the current catalogue name and falls back to the stored text, or to an empty
        /// string.
        /// </summary>
        private string ResolveComponentName(string componentId, string fallback)
        {
            return !string.IsNullOrEmpty(componentId) && assetsById.TryGetValue(componentId, out PcComponentDefinitionAsset asset) && asset != null
                ? asset.DisplayName
                : fallback ?? string.Empty;
        }

        /// <summary>
        /// The snapshot is recorded first, so later comparisons measure against what was just
        /// announced.
        /// </summary>
        private void PublishChanged()
        {
            RememberSnapshot();
            events?.Publish(default(AutoBuilderChanged));
        }

        private void PublishIfSnapshotChanged()
        {
            // Dropped restored jobs force one announcement even if status and limits are
            // unchanged.
            if (restoredJobsDropped)
            {
                restoredJobsDropped = false;
                PublishChanged();
                return;
            }

            // The first call only records a baseline without publishing.
            if (!hasPublishedSnapshot)
            {
                RememberSnapshot();
                return;
            }

            // Catches changes that no setter announces, such as research unlocking the builder or
            // raising the tier limit.
            if (publishedStatus == Status
                && publishedTierLimit == TierLimit
                && publishedEmptyDesksUnlocked == EmptyDesksUnlocked)
            {
                return;
            }
            PublishChanged();
        }

        private void RememberSnapshot()
        {
            hasPublishedSnapshot = true;
            publishedStatus = Status;
            publishedTierLimit = TierLimit;
            publishedEmptyDesksUnlocked = EmptyDesksUnlocked;
        }

        private static BigDouble ToNonNegative(BigDoubleSaveData data)
        {
            // A null save or a value that is zero or below becomes zero.
            BigDouble value = data != null ? data.ToBigDouble() : BigDouble.Zero;
            return value > BigDouble.Zero ? value : BigDouble.Zero;
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool IsFinitePositive(float value) { return IsFinite(value) && value > 0f; }
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }

        // Cheapest first; ID order keeps equal prices deterministic.
        private static readonly Comparison<PricedComponent> ComparePricedComponents = (left, right) =>
            left.Price < right.Price ? -1 : left.Price > right.Price ? 1 : string.CompareOrdinal(left.Definition.Id, right.Definition.Id);

        /// <summary>
        /// Mutable class, so AdvanceJobs can update elapsed time in place inside the list.
        /// </summary>
        private sealed class Job
        {
            public AutoBuilderJobKind Kind;
            public int SlotIndex;
            public PcComponentType ComponentType;
            public string ComponentId = string.Empty;
            public string FromComponentId = string.Empty;
            public string FromName = string.Empty;
            public string ToName = string.Empty;
            public string PcId = string.Empty;
            public string OfferId = string.Empty;
            public string OfferFingerprint = string.Empty;
            public BigDouble Cost = BigDouble.Zero;
            public float DurationSeconds;
            public float ElapsedSeconds;
        }

        /// <summary>
        /// The stored names serve as fallbacks when catalogue ids no longer resolve.
        /// </summary>
        private sealed class RecentWorkItem
        {
            public RuntimeGameTime GameTime;
            public AutoBuilderJobKind Kind;
            public int SlotIndex;
            public PcComponentType ComponentType;
            public string FromId = string.Empty;
            public string ToId = string.Empty;
            public string FromName = string.Empty;
            public string ToName = string.Empty;
            public BigDouble Cost = BigDouble.Zero;
        }

        /// <summary>
        /// Offer is set only for ready-PC jobs; Component, FromComponent and PcId only for part
        /// jobs, and FromComponent is null when no part of that type was installed.
        /// </summary>
        private struct PlannedJob
        {
            public AutoBuilderJobKind Kind;
            public int SlotIndex;
            public PcComponentDefinition Component;
            public PcComponentDefinition FromComponent;
            public string PcId;
            public ReadyPcOffer Offer;
            public BigDouble Cost;
        }

        /// <summary>
        /// Pairs a definition with its purchase price at refresh time.
        /// </summary>
        private struct PricedComponent
        {
            public PcComponentDefinition Definition;
            public BigDouble Price;
        }
    }
}
