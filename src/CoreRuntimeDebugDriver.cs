/*
 * Adds Inspector context-menu commands for debugging the running game: resetting or loading a
 * game, buying a starter PC, clicking a PC slot, revealing research, hiring a researcher,
 * advancing time, saving and deleting the save. Every command first looks up the game through the
 * static InternetCafeGameRoot and, if that fails, logs a warning and changes nothing.
 * State-changing commands log their RuntimeActionResult and then, when logSnapshots is on, a full
 * snapshot from one shared DebugSnapshotService. Fast-forward commands split the requested time
 * into slices of at most one second and tick selected services in a fixed order.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class CoreRuntimeDebugDriver : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Number of manual clicks executed by the repeated click debug action.")]
        private int clickRepeatCount = 25;

        /// <summary>
        /// OnValidate keeps this at zero or above. Whether the slot actually exists is left to
        /// ClickPc, and a failure there is logged as a warning.
        /// </summary>
        [SerializeField]
        [Tooltip("PC slot index used by click debug actions.")]
        private int defaultSlotIndex;

        /// <summary>
        /// Shared by all three fast-forward commands. A value of zero makes them log the advance
        /// without ticking anything, because TickServices returns early for non-positive durations.
        /// </summary>
        [SerializeField]
        [Tooltip("Real seconds advanced by fast-forward debug actions.")]
        private float fastForwardSeconds = 60f;

        [SerializeField]
        [Tooltip("Prints a runtime snapshot after successful debug actions.")]
        private bool logSnapshots = true;

        /// <summary>
        /// Applied only after Reset New Game and Load Or Create, and only to the customer service's
        /// random source.
        /// </summary>
        [SerializeField]
        [Tooltip("Reseeds customer simulation random source after reset/load for repeatable debug runs.")]
        private bool useDeterministicRandom = true;

        [SerializeField]
        [Tooltip("Seed used when deterministic customer random is enabled.")]
        private int debugRandomSeed = 1998;

        /// <summary>
        /// One capture service, reused for every snapshot this component logs.
        /// </summary>
        private readonly DebugSnapshotService snapshots = new();

        [ContextMenu("Reset New Game")]
        public void ResetNewGame()
        {
            if (!TryGetRoot(out InternetCafeGameRoot root))
            {
                return;
            }

            // The seed is applied after InitializeNewGame returns, so it targets whatever context
            // that call left in root.Context. It is applied even when the result reports failure,
            // as long as a context exists.
            RuntimeActionResult result = root.InitializeNewGame(RuntimeDefaults.StartingCafeName);
            ApplyDeterministicRandom(root.Context);
            LogResult("Reset New Game", result);
            LogSnapshotIfEnabled(root.Context);
        }

        [ContextMenu("Print Snapshot")]
        public void PrintSnapshot()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            Debug.Log(snapshots.Capture(context).ToLogString(), this);
        }

        [ContextMenu("Buy Starter PC")]
        public void BuyStarterPc()
        {
            // Unlike the other commands, buying requires Play Mode and an initialized root
            // context. It also logs the compact slot-0 line before the full snapshot.
            if (!TryGetPlayingContext("Buy Starter PC", out InternetCafeGameContext context))
            {
                return;
            }

            RuntimeActionResult result = context.Pcs.PurchaseStarterPc();
            LogResult("Buy Starter PC", result);
            LogCompactSlotSnapshot(context);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Click Default Slot Once")]
        public void ClickDefaultSlotOnce()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            RuntimeActionResult result = context.ManualClick.ClickPc(defaultSlotIndex);
            LogResult("Click Default Slot Once", result);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Click Default Slot Many Times")]
        public void ClickDefaultSlotManyTimes()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            // Counts successful clicks. The loop stops at the first failure, so with 25 requested
            // and the fourth click failing, the log reads "(3/25)" and reports that failure.
            int successfulClicks = 0;
            // Seeded with a success so there is always a result to log. When no click fails, the
            // last successful click's result is the one reported.
            RuntimeActionResult lastResult = RuntimeActionResult.Success();
            for (int i = 0; i < clickRepeatCount; i++)
            {
                lastResult = context.ManualClick.ClickPc(defaultSlotIndex);
                if (lastResult.Failed)
                {
                    break;
                }

                successfulClicks++;
            }

            LogResult(
                $"Click Default Slot Many Times ({successfulClicks}/{clickRepeatCount})",
                lastResult);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Reveal Research For Debug")]
        public void RevealResearchForDebug()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            RuntimeActionResult result = context.Research.RevealResearchForDebug();
            LogResult("Reveal Research For Debug", result);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Hire Researcher")]
        public void HireResearcher()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            RuntimeActionResult result = context.Research.TryHireResearcher();
            LogResult("Hire Researcher", result);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Fast Forward Research")]
        public void FastForwardResearch()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            // Advances research only; the clock is not ticked. The income debug tracker still
            // ticks inside TickServices.
            TickServices(context, fastForwardSeconds, false, true, false);
            Debug.Log($"Fast Forward Research advanced {fastForwardSeconds} seconds.", this);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Fast Forward Customers")]
        public void FastForwardCustomers()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            // Advances the packet storm and customers without ticking the clock or research.
            TickServices(context, fastForwardSeconds, false, false, true);
            Debug.Log($"Fast Forward Customers advanced {fastForwardSeconds} seconds.", this);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Fast Forward Seconds")]
        public void FastForwardSeconds()
        {
            if (!TryGetContext(out InternetCafeGameContext context))
            {
                return;
            }

            // Advances the clock, research, packet storm and customers together.
            TickServices(context, fastForwardSeconds, true, true, true);
            Debug.Log($"Fast Forward Seconds advanced {fastForwardSeconds} seconds.", this);
            LogSnapshotIfEnabled(context);
        }

        [ContextMenu("Save Now")]
        public void SaveNow()
        {
            if (!TryGetRoot(out InternetCafeGameRoot root))
            {
                return;
            }

            RuntimeActionResult result = root.SaveNow();
            LogResult("Save Now", result);
            LogSnapshotIfEnabled(root.Context);
        }

        [ContextMenu("Load Or Create")]
        public void LoadOrCreate()
        {
            if (!TryGetRoot(out InternetCafeGameRoot root))
            {
                return;
            }

            RuntimeActionResult result = root.LoadOrCreateNewGame();
            ApplyDeterministicRandom(root.Context);
            LogResult("Load Or Create", result);
            LogSnapshotIfEnabled(root.Context);
        }

        [ContextMenu("Delete Save For Debug")]
        public void DeleteSaveForDebug()
        {
            if (!TryGetRoot(out InternetCafeGameRoot root))
            {
                return;
            }

            // DeleteSaveForDebug returns no result, so completion is logged whether or not a save
            // file existed.
            root.DeleteSaveForDebug();
            Debug.Log("Delete Save For Debug completed.", this);
        }

        /// <summary>
        /// Clamps inspector edits: the slot index to zero or above, the repeat count to at least
        /// one, and fast-forward seconds to zero or above.
        /// </summary>
        private void OnValidate()
        {
            if (defaultSlotIndex < 0)
            {
                defaultSlotIndex = 0;
            }

            if (clickRepeatCount < 1)
            {
                clickRepeatCount = 1;
            }

            if (fastForwardSeconds < 0f)
            {
                fastForwardSeconds = 0f;
            }
        }

        /// <summary>
        /// Advances services in slices of at most one second, so 2.5 seconds runs as steps of 1, 1
        /// and 0.5. Within each slice the order is clock, research, packet storm, customers, then
        /// the income debug tracker. The tracker ticks on every slice regardless of the flags. A
        /// null context or a non-positive duration returns without ticking.
        /// </summary>
        private static void TickServices(
            InternetCafeGameContext context,
            float seconds,
            bool tickClock,
            bool tickResearch,
            bool tickCustomers)
        {
            if (context == null || seconds <= 0f)
            {
                return;
            }

            float remaining = seconds;
            while (remaining > 0f)
            {
                float step = remaining > 1f ? 1f : remaining;
                if (tickClock)
                {
                    context.Clock.Tick(step);
                }

                if (tickResearch)
                {
                    context.Research.TickResearch(step);
                }

                if (tickCustomers)
                {
                    context.PacketStorm.Tick(step);
                    context.Customers.Tick(step);
                }

                context.IncomeBalanceDebug.Tick(step);
                remaining -= step;
            }
        }

        private void ApplyDeterministicRandom(InternetCafeGameContext context)
        {
            if (useDeterministicRandom && context != null)
            {
                context.Customers.SetRandomSeed(debugRandomSeed);
            }
        }

        /// <summary>
        /// Checks only that the root instance exists, not that it has a context. Save Now can
        /// therefore pass a null root.Context on to the snapshot logger, which skips null.
        /// </summary>
        private bool TryGetRoot(out InternetCafeGameRoot root)
        {
            root = InternetCafeGameRoot.Instance;
            if (root != null)
            {
                return true;
            }

            Debug.LogWarning(
                "CoreRuntimeDebugDriver requires an active InternetCafeGameRoot.Instance.",
                this);
            return false;
        }

        /// <summary>
        /// Runs three checks in order (Play Mode, root present, root has a context), each logging
        /// its own warning. A missing root produces two warnings, because TryGetRoot logs one as
        /// well.
        /// </summary>
        private bool TryGetPlayingContext(string actionName, out InternetCafeGameContext context)
        {
            context = null;
            if (!Application.isPlaying)
            {
                Debug.LogWarning(
                    $"{actionName} requires Play Mode. No runtime state was changed.",
                    this);
                return false;
            }

            if (!TryGetRoot(out InternetCafeGameRoot root))
            {
                Debug.LogWarning($"{actionName} failed because InternetCafeGameRoot.Instance is missing.", this);
                return false;
            }

            if (!root.HasContext)
            {
                Debug.LogWarning(
                    $"{actionName} failed because InternetCafeGameRoot has no initialized context.",
                    this);
                return false;
            }

            context = root.Context;
            // Returns false without any extra warning if HasContext is true but Context is still
            // null.
            return context != null;
        }

        private bool TryGetContext(out InternetCafeGameContext context)
        {
            if (InternetCafeGameRoot.TryGetContext(out context))
            {
                return true;
            }

            Debug.LogWarning(
                "CoreRuntimeDebugDriver could not access an initialized runtime context.",
                this);
            return false;
        }

        /// <summary>
        /// A failure log puts the failure reason and the message side by side, separated by one
        /// space.
        /// </summary>
        private void LogResult(string actionName, RuntimeActionResult result)
        {
            if (result.Succeeded)
            {
                Debug.Log($"{actionName} succeeded.", this);
                return;
            }

            Debug.LogWarning(
                $"{actionName} failed: {result.FailureReason} {result.Message}",
                this);
        }

        private void LogSnapshotIfEnabled(InternetCafeGameContext context)
        {
            if (logSnapshots && context != null)
            {
                Debug.Log(snapshots.Capture(context).ToLogString(), this);
            }
        }

        /// <summary>
        /// Always reports slot 0, regardless of defaultSlotIndex. The PC name stays "(none)" when
        /// the slot lookup fails, the slot is null or the slot holds no PC.
        /// </summary>
        private void LogCompactSlotSnapshot(InternetCafeGameContext context)
        {
            if (context == null)
            {
                Debug.LogWarning("Debug slot snapshot unavailable: context is null.", this);
                return;
            }

            bool slotZeroHasPc = false;
            string slotZeroPcName = "(none)";
            if (context.Pcs.TryGetSlot(0, out PcSlotRuntime slotZero) &&
                slotZero != null &&
                slotZero.HasPc)
            {
                slotZeroHasPc = true;
                slotZeroPcName = slotZero.Pc.PcName;
            }

            Debug.Log(
                $"Debug Slot Snapshot | Money: {BigDoubleFormatter.FormatMoney(context.Wallet.CurrentMoney)} | Active PCs: {CountActivePcs(context)} | Slot 0 has PC: {slotZeroHasPc} | Slot 0 PC: {slotZeroPcName} | Network: {context.State.NetworkCapacity}",
                this);
        }

        /// <summary>
        /// Counts only non-null slots whose IsActive is true. A null context, Pcs service or slot
        /// list yields 0.
        /// </summary>
        private static int CountActivePcs(InternetCafeGameContext context)
        {
            if (context == null || context.Pcs == null || context.Pcs.Slots == null)
            {
                return 0;
            }

            int activeCount = 0;
            IReadOnlyList<PcSlotRuntime> slots = context.Pcs.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsActive)
                {
                    activeCount++;
                }
            }

            return activeCount;
        }
    }
}
