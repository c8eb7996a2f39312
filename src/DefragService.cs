/*
 * Tracks junk on each machine's disk and the space reclaimed by cleaning it. Customer sessions and
 * packet storms add junk, up to a cap set by disk capacity and research. Cleaning happens by hand
 * through CleanJunk or by automation in Tick. Each clean adds to a per-desk lifetime total, which
 * sets the desk boost, and to a shared reclaimed-space wallet that buys upgrades. Research
 * modifiers are read live through the ResearchService given to SetResearchService; until one is
 * set, each modifier uses its neutral default.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>Per-machine Defrag memory: reclaimable junk under the species capacity cap, reclaimed-space wallet.</summary>
    public sealed class DefragService
    {
        /// <summary>
        /// Per-slot record. It is created by GetOrCreateDesk on the first junk add or ghost-floor
        /// raise, or by Restore when a saved value is positive.
        /// </summary>
        private sealed class DeskState
        {
            /// <summary>
            /// AddJunk and CleanJunk keep this between zero and the slot's junk cap, and Restore
            /// clamps it to the cap as well.
            /// </summary>
            public BigDouble JunkMegabytes = BigDouble.Zero;
            /// <summary>
            /// Only ever increased, by reward-weighted cleaned amounts or a ghost-floor raise;
            /// GetDeskBoost turns it into the desk boost.
            /// </summary>
            public BigDouble LifetimeCleanedMegabytes = BigDouble.Zero;
        }

        private readonly PcService pcs;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Keyed by slot index; a missing key reads as zero junk and zero lifetime everywhere.
        /// </summary>
        private readonly Dictionary<int, DeskState> desks = new Dictionary<int, DeskState>();
        /// <summary>
        /// Indexed by the cast DefragUpgradeType, so enum values outside 0..3 count as unknown
        /// upgrades.
        /// </summary>
        private readonly int[] upgradeLevels = new int[4];
        private readonly HashSet<string> foundFileIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Snapshot of slot indices taken by StartAllDrivesPass and consumed by
        /// PickNextAutomationSlot below automation stage 2.
        /// </summary>
        private readonly Queue<int> allDrivesQueue = new Queue<int>();
        /// <summary>
        /// Drives automation is cleaning right now, at most ParallelDrives of them.
        /// ActiveAutomationSlot reports the first entry.
        /// </summary>
        private readonly List<int> activeAutomationSlots = new List<int>();
        /// <summary>
        /// Slots that earned income while a packet storm was running; OnLagSurchargeEnded adds junk
        /// to each of them.
        /// </summary>
        private readonly HashSet<int> lagSurchargeSlots = new HashSet<int>();
        private readonly Random random = new Random();
        /// <summary>
        /// Slot set by SetVisualDrive, -1 for none. Tick does not clean it but still finishes it
        /// once its junk reaches zero.
        /// </summary>
        private int visualSlotIndex = -1;
        private bool lagSurchargeRunning;
        private ResearchService research;
        private int debugAutomationStage;
        /// <summary>
        /// Last ghost-floor share seen, so OnResearchEffectsChanged acts only when the share rises.
        /// </summary>
        private float seenGhostFloorShare;
        /// <summary>
        /// Slots known to hold a PC. A slot is added only once, so repeated PC events do not
        /// reapply the ghost floor; Restore rebuilds it from the current slots.
        /// </summary>
        private readonly HashSet<int> occupiedPcSlots = new HashSet<int>();

        public bool IsUnlockedForDebug { get; private set; }
        public int ActiveAutomationSlot => activeAutomationSlots.Count > 0 ? activeAutomationSlots[0] : -1;
        /// <summary>
        /// Never below 1, even if research reports zero or a negative count.
        /// </summary>
        public int ParallelDrives => research == null || research.Modifiers == null ? 1 : Math.Max(1, research.Modifiers.DefragParallelDrives);
        public bool IsAllDrivesPassRunning { get; private set; }

        public int FoundFileCount => foundFileIds.Count;

        /// <summary>
        /// pcs is required but events may be null; with no dispatcher nothing subscribes or
        /// publishes, so junk is never added by sessions or storms.
        /// </summary>
        public DefragService(PcService pcs, RuntimeEventDispatcher events)
        {
            this.pcs = pcs ?? throw new ArgumentNullException(nameof(pcs));
            this.events = events;
            events?.Subscribe<CustomerSeated>(OnCustomerSeated);
            // A new machine installs onto fresh hardware, so its disk starts clean.
            events?.Subscribe<PcPurchased>(replaced => ClearJunk(replaced.SlotIndex));
            // Only a disk drive install or replacement clears junk; other components leave it as
            // it is.
            events?.Subscribe<PcComponentInstalled>(installed => ClearJunkIfDisk(installed.SlotIndex, installed.ComponentType));
            events?.Subscribe<PcComponentReplaced>(replaced => ClearJunkIfDisk(replaced.SlotIndex, replaced.ComponentType));
            events?.Subscribe<PacketStormStarted>(_ => OnLagSurchargeStarted());
            events?.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned);
            events?.Subscribe<PacketStormEnded>(_ => OnLagSurchargeEnded());
            // PcPurchased and PcComponentInstalled each have a second handler here. OnDeskGotPc
            // acts at most once per slot, guarded by occupiedPcSlots.
            events?.Subscribe<PcPurchased>(purchased => OnDeskGotPc(purchased.SlotIndex));
            events?.Subscribe<PcComponentInstalled>(installed => OnDeskGotPc(installed.SlotIndex));
            events?.Subscribe<PcBecameComplete>(complete => OnDeskGotPc(complete.SlotIndex));
            events?.Subscribe<ResearchEffectsChanged>(OnResearchEffectsChanged);
        }

        /// <summary>
        /// Null is allowed; every research read null-checks and falls back to neutral values.
        /// </summary>
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        /// <summary>
        /// Returns 0 for a slot that is unknown, null or without a PC.
        /// </summary>
        public int GetDiskCapacityGb(int slotIndex)
        {
            if (!pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null || !slot.HasPc)
            {
                return 0;
            }

            return DefragDiskCatalog.GetCapacityGb(slot.Pc);
        }

        public BigDouble GetJunkCapMegabytes(int slotIndex)
        {
            // The research multiplier is floored at 1, so it can only enlarge the cap: 0.5 is
            // treated as 1, while 1.5 makes the cap 1.5 times larger.
            float researchMultiplier = research == null || research.Modifiers == null ? 1f : research.Modifiers.DefragJunkCapMultiplier;
            return DefragBalance.GetJunkCapMegabytes(GetDiskCapacityGb(slotIndex)) * (double)Math.Max(1f, researchMultiplier);
        }

        public BigDouble GetJunkMegabytes(int slotIndex)
        {
            return desks.TryGetValue(slotIndex, out DeskState desk) ? desk.JunkMegabytes : BigDouble.Zero;
        }

        /// <summary>
        /// Junk divided by cap, clamped to 0..1; a zero cap or zero junk gives 0. For example, 30
        /// MB junk on a 120 MB cap gives 0.25, exactly the NeedsCleaning threshold.
        /// </summary>
        public float GetJunkFill01(int slotIndex)
        {
            BigDouble cap = GetJunkCapMegabytes(slotIndex);
            BigDouble junk = GetJunkMegabytes(slotIndex);
            if (cap <= BigDouble.Zero || junk <= BigDouble.Zero)
            {
                return 0f;
            }

            return junk >= cap ? 1f : (float)Math.Min(1.0, Math.Max(0.0, (junk / cap).ToDouble()));
        }

        /// <summary>
        /// False whenever the cap is zero or negative, whatever junk is stored.
        /// </summary>
        public bool IsFull(int slotIndex)
        {
            BigDouble cap = GetJunkCapMegabytes(slotIndex);
            return cap > BigDouble.Zero && GetJunkMegabytes(slotIndex) >= cap;
        }

        public BigDouble GetLifetimeCleanedMegabytes(int slotIndex)
        {
            return desks.TryGetValue(slotIndex, out DeskState desk) ? desk.LifetimeCleanedMegabytes : BigDouble.Zero;
        }

        public float GetDeskBoost(int slotIndex)
        {
            return (float)DefragBalance.GetBoost(GetLifetimeCleanedMegabytes(slotIndex));
        }

        /// <summary>Removes up to <paramref name="megabytes"/> of junk; returns the cleaned amount weighted by the reward multiplier.</summary>
        public BigDouble CleanJunk(int slotIndex, BigDouble megabytes, float rewardMultiplier)
        {
            // Returns zero and publishes nothing when the request is not positive, the desk does
            // not exist, or it has no junk.
            if (megabytes <= BigDouble.Zero || !desks.TryGetValue(slotIndex, out DeskState desk) || desk.JunkMegabytes <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            // Cleaning never goes past the junk present: asking for 100 MB on 40 MB of junk cleans
            // 40 and leaves 0.
            BigDouble cleaned = BigDouble.Min(megabytes, desk.JunkMegabytes);
            desk.JunkMegabytes = BigDouble.Max(BigDouble.Zero, desk.JunkMegabytes - cleaned);
            // A NaN or infinite multiplier is treated as 1 and a negative one as 0, in which case
            // junk is still removed but nothing is earned.
            float safeReward = float.IsNaN(rewardMultiplier) || float.IsInfinity(rewardMultiplier) ? 1f : Math.Max(0f, rewardMultiplier);
            BigDouble earned = cleaned * (double)safeReward;
            // The research reclaimed multiplier applies only to the wallet. With 40 MB earned and
            // a multiplier of 2, lifetime grows by 40 and the wallet by 80.
            float reclaimedMultiplier = research == null || research.Modifiers == null ? 1f : Math.Max(1f, research.Modifiers.DefragReclaimedMultiplier);
            desk.LifetimeCleanedMegabytes += earned;
            ReclaimedMegabytes += earned * (double)reclaimedMultiplier;
            events?.Publish(new DefragDeskChanged(slotIndex));
            return earned;
        }

        /// <summary>
        /// Wallet raised by CleanJunk and TryRecoverLostCluster and lowered by TryPurchaseUpgrade,
        /// which never lets it go below zero.
        /// </summary>
        public BigDouble ReclaimedMegabytes { get; private set; } = BigDouble.Zero;

        /// <summary>
        /// Idempotent: the unlock event is published only on the first call.
        /// </summary>
        public RuntimeActionResult UnlockForDebug()
        {
            if (!IsUnlockedForDebug)
            {
                IsUnlockedForDebug = true;
                events?.Publish(default(DefragUnlockedForDebug));
            }

            return RuntimeActionResult.Success();
        }

        public int GetUpgradeLevel(DefragUpgradeType type)
        {
            int index = (int)type;
            // A stored level above the current maximum is reported as the maximum; unknown indices
            // report 0.
            return index < 0 || index >= upgradeLevels.Length ? 0 : Math.Min(upgradeLevels[index], MaxUpgradeLevel);
        }

        /// <summary>
        /// The base maximum is 4, and research can add at most one more level: a bonus of 0 gives
        /// 4, and a bonus of 3 gives 5.
        /// </summary>
        public int MaxUpgradeLevel => Math.Min(5, 4 + Math.Max(0, research == null || research.Modifiers == null ? 0 : research.Modifiers.DefragUpgradeLevelBonus));
        public bool IsUpgradeMaxed(DefragUpgradeType type) => GetUpgradeLevel(type) >= MaxUpgradeLevel;
        /// <summary>
        /// Cost of the next level at the current clamped level, or zero once maxed.
        /// </summary>
        public BigDouble GetUpgradeCost(DefragUpgradeType type) => IsUpgradeMaxed(type) ? BigDouble.Zero : DefragUpgrades.GetCostMegabytes(type, GetUpgradeLevel(type));
        public bool CanAffordUpgrade(DefragUpgradeType type) => !IsUpgradeMaxed(type) && ReclaimedMegabytes >= GetUpgradeCost(type);

        public RuntimeActionResult TryPurchaseUpgrade(DefragUpgradeType type)
        {
            int index = (int)type;
            // The explicit range check matters because IsUpgradeMaxed reports an unknown index as
            // level 0, not maxed.
            if (index < 0 || index >= upgradeLevels.Length || IsUpgradeMaxed(type))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "Defrag upgrade is maxed or unknown.");
            }

            BigDouble cost = GetUpgradeCost(type);
            if (ReclaimedMegabytes < cost)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InsufficientFunds, "Not enough reclaimed space.");
            }

            // The wallet is charged before the level rises, and the event carries the new level.
            ReclaimedMegabytes = BigDouble.Max(BigDouble.Zero, ReclaimedMegabytes - cost);
            upgradeLevels[index]++;
            events?.Publish(new DefragUpgradePurchased(type, upgradeLevels[index]));
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// These derived stats use the clamped level from GetUpgradeLevel, so they track research
        /// changes to the maximum.
        /// </summary>
        public float SecondsPerAverageFile => DefragUpgrades.GetSecondsPerAverageFile(GetUpgradeLevel(DefragUpgradeType.SpindleSpeed));
        public float SeekSeconds => DefragUpgrades.GetSeekSeconds(GetUpgradeLevel(DefragUpgradeType.SeekTime));
        public int CacheFiles => DefragUpgrades.GetCacheFiles(GetUpgradeLevel(DefragUpgradeType.ReadAheadCache));
        public float CleanupMultiplier => DefragUpgrades.GetCleanupMultiplier(GetUpgradeLevel(DefragUpgradeType.DiskCleanup));
        /// <summary>
        /// Hand moves earn at least 1.5 times; research can raise this but never lower it.
        /// </summary>
        public float HandMoveRewardMultiplier => research == null || research.Modifiers == null ? 1.5f : Math.Max(1.5f, research.Modifiers.DefragHandMoveRewardMultiplier);
        public float AutomationRewardMultiplier => research == null || research.Modifiers == null ? 1f : Math.Max(1f, research.Modifiers.DefragAutomationRewardMultiplier);
        public float GetMapMoveRewardMultiplier(int slotIndex, bool isHand)
        {
            if (!isHand)
            {
                // Non-hand moves get the automation multiplier only while their slot is in the
                // active automation set.
                return IsAutomationCleaning(slotIndex) ? AutomationRewardMultiplier : 1f;
            }
            return HandMoveRewardMultiplier;
        }
        /// <summary>
        /// The higher of the research stage and the debug stage. Stage 1 unlocks the all-drives
        /// pass. At stage 2 or above, automation keeps picking the fullest drive.
        /// </summary>
        public int AutomationStage => Math.Max(research == null || research.Modifiers == null ? 0 : research.Modifiers.DefragAutomationStage, debugAutomationStage);
        /// <summary>
        /// Active slots count toward the remaining total only while a pass is running.
        /// </summary>
        public int AllDrivesRemaining => allDrivesQueue.Count + (IsAllDrivesPassRunning ? activeAutomationSlots.Count : 0);
        public bool IsAutomationCleaning(int slotIndex) => activeAutomationSlots.Contains(slotIndex);

        public RuntimeActionResult CycleAutomationStageForDebug()
        {
            // Cycles 0, 1, 2, then back to 0, and clears any running automation so the new stage
            // starts from nothing.
            debugAutomationStage = (debugAutomationStage + 1) % 3;
            StopAutomation();
            events?.Publish(default(DefragAutomationChanged));
            return RuntimeActionResult.Success();
        }

        /// <summary>
        /// A drive needs cleaning once its junk reaches a quarter of its cap.
        /// </summary>
        public bool NeedsCleaning(int slotIndex) => GetJunkFill01(slotIndex) >= 0.25f;

        public int CountDrivesNeedingCleaning()
        {
            int count = 0;
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++) if (slots[i] != null && slots[i].HasPc && NeedsCleaning(slots[i].SlotIndex)) count++;
            return count;
        }

        public RuntimeActionResult StartAllDrivesPass()
        {
            if (AutomationStage < 1)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.UnsupportedAction, "All Hard Drives is locked.");
            }
            // Calling again while a pass runs is a successful no-op, so the queue is not rebuilt
            // mid-pass.
            if (IsAllDrivesPassRunning)
            {
                return RuntimeActionResult.Success();
            }

            allDrivesQueue.Clear();
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].HasPc && NeedsCleaning(slots[i].SlotIndex)) allDrivesQueue.Enqueue(slots[i].SlotIndex);
            }
            // If no drive needs cleaning, the pass does not start, but the change event is still
            // published.
            IsAllDrivesPassRunning = allDrivesQueue.Count > 0;
            events?.Publish(default(DefragAutomationChanged));
            return RuntimeActionResult.Success();
        }

        public void SetVisualDrive(int slotIndex) { visualSlotIndex = slotIndex; }

        public BigDouble GetAutomationMegabytesPerSecond(int slotIndex)
        {
            // Time per drive step is seek plus file time, floored at 0.01 s to avoid dividing by
            // zero.
            double drivePeriod = Math.Max(0.01, SeekSeconds + SecondsPerAverageFile);
            // Rate is cap × CacheFiles / (24 × period), so a full drive empties in 24 × period /
            // CacheFiles seconds. For example, a 2400 MB cap with 2 cache files and a 2 s period
            // cleans 100 MB/s, emptying in 24 s.
            return GetJunkCapMegabytes(slotIndex) * (CacheFiles / (24d * drivePeriod));
        }

        public void Tick(float deltaTime)
        {
            // The negated comparison also rejects NaN deltas, and nothing runs while automation is
            // locked.
            if (!(deltaTime > 0f) || AutomationStage <= 0) return;
            // Automation owns only its own slots: character hand-move progress is not touched.
            FillAutomationSlots();
            // Iterates backwards because FinishAutomationDrive removes entries by index.
            for (int i = activeAutomationSlots.Count - 1; i >= 0; i--)
            {
                int slotIndex = activeAutomationSlots[i];
                // The visual drive is cleaned elsewhere; this loop only notices when it has
                // emptied.
                if (slotIndex != visualSlotIndex)
                {
                    CleanJunk(slotIndex, GetAutomationMegabytesPerSecond(slotIndex) * (double)deltaTime, CleanupMultiplier * AutomationRewardMultiplier);
                }
                if (GetJunkMegabytes(slotIndex) <= BigDouble.Zero)
                {
                    FinishAutomationDrive(i);
                }
            }
        }

        public bool TryRecoverLostCluster(int slotIndex, out string fileId, out BigDouble bonusMegabytes)
        {
            List<string> missing = new List<string>();
            // Collects the 25 catalogue ids not yet found, and picks one at random. Once all are
            // found, a random id repeats and adds nothing new to the set.
            for (int i = 0; i < 25; i++) { string id = DefragFoundFiles.GetId(i); if (!foundFileIds.Contains(id)) missing.Add(id); }
            fileId = missing.Count > 0 ? missing[random.Next(missing.Count)] : DefragFoundFiles.GetId(random.Next(25));
            foundFileIds.Add(fileId);
            // The bonus is 5% of the slot's cap and goes straight to the wallet, without the
            // research reclaimed multiplier.
            bonusMegabytes = GetJunkCapMegabytes(slotIndex) * 0.05d;
            ReclaimedMegabytes += bonusMegabytes;
            events?.Publish(new DefragFileRecovered(fileId, bonusMegabytes));
            return true;
        }
        public bool IsFileFound(string fileId) { return !string.IsNullOrEmpty(fileId) && foundFileIds.Contains(fileId); }

        /// <summary>
        /// Drops active slots that lost their PC, tops up to ParallelDrives, and publishes a single
        /// change event if anything moved.
        /// </summary>
        private void FillAutomationSlots()
        {
            bool changed = false;
            for (int i = activeAutomationSlots.Count - 1; i >= 0; i--)
            {
                int slot = activeAutomationSlots[i];
                if (!pcs.TryGetSlot(slot, out PcSlotRuntime runtime) || runtime == null || !runtime.HasPc)
                {
                    activeAutomationSlots.RemoveAt(i);
                    changed = true;
                }
            }

            while (activeAutomationSlots.Count < ParallelDrives)
            {
                int slotIndex = PickNextAutomationSlot();
                if (slotIndex < 0)
                {
                    break;
                }
                activeAutomationSlots.Add(slotIndex);
                changed = true;
            }

            // Below stage 2, a pass whose queue and active set are both empty ends here. This
            // covers queued slots that were skipped because they held no junk.
            if (IsAllDrivesPassRunning && AutomationStage < 2 && allDrivesQueue.Count == 0 && activeAutomationSlots.Count == 0)
            {
                IsAllDrivesPassRunning = false;
                changed = true;
            }
            if (changed) events?.Publish(default(DefragAutomationChanged));
        }

        private int PickNextAutomationSlot()
        {
            // From stage 2 up, picks the fullest eligible drive not already active; ties go to the
            // earlier slot because the comparison is strict.
            if (AutomationStage >= 2)
            {
                int best = -1;
                float bestFill = -1f;
                IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
                for (int i = 0; slots != null && i < slots.Count; i++)
                {
                    PcSlotRuntime runtime = slots[i];
                    if (runtime == null || !runtime.HasPc || activeAutomationSlots.Contains(runtime.SlotIndex) || !NeedsCleaning(runtime.SlotIndex)) continue;
                    float fill = GetJunkFill01(runtime.SlotIndex);
                    if (fill > bestFill) { bestFill = fill; best = runtime.SlotIndex; }
                }
                return best;
            }

            // Otherwise dequeues from the pass, discarding slots that are already active or empty,
            // and returns -1 once the queue is drained.
            while (IsAllDrivesPassRunning && allDrivesQueue.Count > 0)
            {
                int slotIndex = allDrivesQueue.Dequeue();
                if (!activeAutomationSlots.Contains(slotIndex) && GetJunkMegabytes(slotIndex) > BigDouble.Zero)
                {
                    return slotIndex;
                }
            }
            return -1;
        }

        private void FinishAutomationDrive(int activeIndex)
        {
            int slotIndex = activeAutomationSlots[activeIndex];
            activeAutomationSlots.RemoveAt(activeIndex);
            events?.Publish(new DefragDriveCleaned(slotIndex));
            // Finishing the last active drive with an empty queue ends the pass at any stage.
            if (IsAllDrivesPassRunning && allDrivesQueue.Count == 0 && activeAutomationSlots.Count == 0)
            {
                IsAllDrivesPassRunning = false;
            }
            events?.Publish(default(DefragAutomationChanged));
        }

        /// <summary>
        /// Publishes nothing; callers publish the change themselves.
        /// </summary>
        private void StopAutomation()
        {
            allDrivesQueue.Clear();
            IsAllDrivesPassRunning = false;
            activeAutomationSlots.Clear();
        }

        public DefragSaveData CaptureState()
        {
            DefragSaveData data = new DefragSaveData
            {
                reclaimedMegabytes = BigDoubleSaveData.FromBigDouble(ReclaimedMegabytes),
                unlockedForDebug = IsUnlockedForDebug,
                debugAutomationStage = debugAutomationStage,
                upgradeLevels = (int[])upgradeLevels.Clone(),
                foundFileIds = new List<string>(foundFileIds)
            };
            // File ids and desks are sorted so the same state always produces the same save data.
            data.foundFileIds.Sort(StringComparer.Ordinal);
            List<int> slots = new List<int>(desks.Keys);
            slots.Sort();
            for (int i = 0; i < slots.Count; i++)
            {
                DeskState desk = desks[slots[i]];
                data.desks.Add(new DefragDeskSaveData
                {
                    slotIndex = slots[i],
                    junkMegabytes = BigDoubleSaveData.FromBigDouble(desk.JunkMegabytes),
                    lifetimeCleanedMegabytes = BigDoubleSaveData.FromBigDouble(desk.LifetimeCleanedMegabytes)
                });
            }
            return data;
        }

        public void Restore(DefragSaveData data)
        {
            // Everything is reset first, so a null save yields a fresh state while still recording
            // which slots already hold PCs.
            desks.Clear();
            foundFileIds.Clear();
            Array.Clear(upgradeLevels, 0, upgradeLevels.Length);
            StopAutomation();
            ReclaimedMegabytes = BigDouble.Zero;
            IsUnlockedForDebug = false;
            debugAutomationStage = 0;
            occupiedPcSlots.Clear();
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++) if (slots[i] != null && slots[i].HasPc) occupiedPcSlots.Add(slots[i].SlotIndex);
            if (data == null)
            {
                return;
            }

            ReclaimedMegabytes = ToNonNegative(data.reclaimedMegabytes);
            IsUnlockedForDebug = data.unlockedForDebug;
            // Debug stage is clamped to 0..2, the range CycleAutomationStageForDebug produces.
            debugAutomationStage = Math.Max(0, Math.Min(2, data.debugAutomationStage));
            for (int i = 0; data.upgradeLevels != null && i < upgradeLevels.Length && i < data.upgradeLevels.Length; i++)
            {
                // Extra saved levels beyond the four known upgrades are ignored.
                upgradeLevels[i] = DefragUpgrades.ClampLevel(data.upgradeLevels[i]);
            }

            // Ids not known to DefragFoundFiles are dropped.
            for (int i = 0; data.foundFileIds != null && i < data.foundFileIds.Count; i++) if (DefragFoundFiles.IsKnownId(data.foundFileIds[i])) foundFileIds.Add(data.foundFileIds[i]);

            if (data.desks == null)
            {
                return;
            }

            for (int i = 0; i < data.desks.Count; i++)
            {
                DefragDeskSaveData saved = data.desks[i];
                // Null entries and negative slots are skipped, and for duplicate slots the first
                // entry wins.
                if (saved == null || saved.slotIndex < 0 || desks.ContainsKey(saved.slotIndex))
                {
                    continue;
                }

                DeskState desk = new DeskState
                {
                    // Junk stays inside the current species cap even if the disk shrank since the save.
                    JunkMegabytes = BigDouble.Min(ToNonNegative(saved.junkMegabytes), GetJunkCapMegabytes(saved.slotIndex)),
                    LifetimeCleanedMegabytes = ToNonNegative(saved.lifetimeCleanedMegabytes)
                };
                // Desks with nothing stored are not created, matching how a missing desk reads as
                // zero.
                if (desk.JunkMegabytes > BigDouble.Zero || desk.LifetimeCleanedMegabytes > BigDouble.Zero)
                {
                    desks[saved.slotIndex] = desk;
                }
            }
        }

        private void OnCustomerSeated(CustomerSeated seated)
        {
            BigDouble cap = GetJunkCapMegabytes(seated.SlotIndex);
            // Session junk depends on the slot's cap and the seated duration, and AddJunk then
            // clamps it to the cap.
            AddJunk(seated.SlotIndex, DefragBalance.GetSessionJunkMegabytes(cap, seated.DurationSeconds));
        }

        /// <summary>
        /// Returns the junk actually added. For example, with a 100 MB cap and 90 MB present,
        /// adding 25 MB stores 100 and returns 10. If stored junk exceeds a lowered cap, it is cut
        /// to the cap, the change is published and zero is returned. The desk is created even when
        /// nothing changes.
        /// </summary>
        private BigDouble AddJunk(int slotIndex, BigDouble added)
        {
            if (added <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            BigDouble cap = GetJunkCapMegabytes(slotIndex);
            DeskState desk = GetOrCreateDesk(slotIndex);
            BigDouble junk = desk.JunkMegabytes;
            BigDouble clamped = BigDouble.Min(cap, junk + added);
            if (clamped == junk)
            {
                return BigDouble.Zero;
            }

            desk.JunkMegabytes = clamped;
            events?.Publish(new DefragDeskChanged(slotIndex));
            return clamped > junk ? clamped - junk : BigDouble.Zero;
        }

        private void OnLagSurchargeStarted()
        {
            // Each storm starts with an empty set of earning slots.
            lagSurchargeSlots.Clear();
            lagSurchargeRunning = true;
        }

        private void OnCustomerIncomeEarned(CustomerIncomeEarned earned)
        {
            // Income is recorded only during a storm, and negative slot indices are ignored.
            if (lagSurchargeRunning && earned.SlotIndex >= 0)
            {
                lagSurchargeSlots.Add(earned.SlotIndex);
            }
        }

        private void OnLagSurchargeEnded()
        {
            lagSurchargeRunning = false;
            // Each slot that earned during the storm gets share × cap junk; a share of 0.1 on a
            // 500 MB cap adds 50 MB. The event counts only slots that actually received junk.
            float share = research == null || research.Modifiers == null ? 0f : research.Modifiers.DefragLagSurchargeJunkShare;
            if (share > 0f)
            {
                BigDouble added = BigDouble.Zero;
                int cafes = 0;
                foreach (int slotIndex in lagSurchargeSlots)
                {
                    BigDouble junk = AddJunk(slotIndex, GetJunkCapMegabytes(slotIndex) * (double)share);
                    if (junk > BigDouble.Zero)
                    {
                        added += junk;
                        cafes++;
                    }
                }

                if (cafes > 0) events?.Publish(new DefragLagJunkAdded(added, cafes));
            }

            lagSurchargeSlots.Clear();
        }

        private void ClearJunkIfDisk(int slotIndex, PcComponentType componentType)
        {
            if (componentType == PcComponentType.DiskDrive)
            {
                ClearJunk(slotIndex);
            }
        }

        /// <summary>
        /// Clears junk only; lifetime cleaned and the boost stay with the desk.
        /// </summary>
        private void ClearJunk(int slotIndex)
        {
            if (!desks.TryGetValue(slotIndex, out DeskState desk) || desk.JunkMegabytes <= BigDouble.Zero)
            {
                return;
            }

            desk.JunkMegabytes = BigDouble.Zero;
            events?.Publish(new DefragDeskChanged(slotIndex));
        }


        private BigDouble GetGhostFloorMegabytes()
        {
            // The floor is the lifetime needed for a boost of 1 + share × (best − 1), where best
            // is the highest desk boost but at least 1. With a share of 0.5 and a best boost of 3,
            // the target boost is 2.
            float share = research == null || research.Modifiers == null ? 0f : research.Modifiers.DefragGhostFloorShare;
            if (share <= 0f) return BigDouble.Zero;
            double best=1d; foreach(DeskState d in desks.Values) best=Math.Max(best,DefragBalance.GetBoost(d.LifetimeCleanedMegabytes)); return DefragBalance.GetLifetimeMegabytesForBoost(1d+share*(best-1d));
        }
        /// <summary>
        /// Acts only the first time a slot is seen holding a PC, raising its lifetime to the
        /// current ghost floor.
        /// </summary>
        private void OnDeskGotPc(int slotIndex) { PcSlotRuntime slot; if (pcs.TryGetSlot(slotIndex,out slot)&&slot!=null&&slot.HasPc&&occupiedPcSlots.Add(slotIndex)) RaiseDeskToGhostFloor(slotIndex,GetGhostFloorMegabytes()); }
        /// <summary>
        /// Only ever raises lifetime, and only for slots that currently hold a PC.
        /// </summary>
        private void RaiseDeskToGhostFloor(int slotIndex,BigDouble floorMegabytes) { PcSlotRuntime slot; if (floorMegabytes<=BigDouble.Zero||!pcs.TryGetSlot(slotIndex,out slot)||slot==null||!slot.HasPc||GetLifetimeCleanedMegabytes(slotIndex)>=floorMegabytes) return; GetOrCreateDesk(slotIndex).LifetimeCleanedMegabytes=floorMegabytes; events?.Publish(new DefragDeskChanged(slotIndex)); }
        /// <summary>
        /// Runs only when the ghost share rises and the change does not come from a modifier
        /// rebuild; it then raises every occupied slot to the new floor.
        /// </summary>
        private void OnResearchEffectsChanged(ResearchEffectsChanged changed) { float share=research==null||research.Modifiers==null?0f:research.Modifiers.DefragGhostFloorShare; float oldShare=seenGhostFloorShare; seenGhostFloorShare=share; if(share<=oldShare||changed.SourceId=="ResearchModifierRebuild") return; BigDouble floor=GetGhostFloorMegabytes(); IReadOnlyList<PcSlotRuntime> slots=pcs.Slots; for(int i=0;slots!=null&&i<slots.Count;i++) if(slots[i]!=null) RaiseDeskToGhostFloor(slots[i].SlotIndex,floor); }
        /// <summary>
        /// Creates and stores an empty desk on first use, so later reads see it.
        /// </summary>
        private DeskState GetOrCreateDesk(int slotIndex)
        {
            if (!desks.TryGetValue(slotIndex, out DeskState desk))
            {
                desk = new DeskState();
                desks[slotIndex] = desk;
            }

            return desk;
        }

        /// <summary>
        /// A null or non-positive saved value becomes zero.
        /// </summary>
        private static BigDouble ToNonNegative(BigDoubleSaveData data)
        {
            BigDouble value = data == null ? BigDouble.Zero : data.ToBigDouble();
            return value > BigDouble.Zero ? value : BigDouble.Zero;
        }
    }
}
