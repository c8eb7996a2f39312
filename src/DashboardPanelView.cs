/*
 * Pulls the current game context from InternetCafeGameRoot and feeds slot view models and
 * affordable-upgrade summaries into a PC grid view and a selected-PC details view. It keeps a
 * selection index clamped to the number of visible slots. While enabled it subscribes to the
 * context's event bus: events that change slot contents, upgrades or network state redraw at once,
 * while money, customer and game-time events only set a flag that LateUpdate honours at most every
 * 0.25 seconds of unscaled time. Direct clicks, holds and hover clicks go through
 * context.ManualClick. If a PcManualIncomeEarned event for the same slot arrives before the
 * handler continues, its amount is shown in the grid's feedback.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the Dashboard panel composite of real PC management, market upgrade visuals, and network placeholders.
    /// </summary>
    public sealed class DashboardPanelView : MonoBehaviour
    {
        /// <summary>
        /// The sub-views are optional: each use is null-checked, so a missing reference only skips
        /// that part of the refresh.
        /// </summary>
        [SerializeField]
        [Tooltip("PC grid view shown in the Dashboard panel.")]
        private DashboardPcGridView pcGridView = null;

        [SerializeField]
        [Tooltip("Selected PC details view shown in the Dashboard panel.")]
        private DashboardSelectedPcView selectedPcView = null;

        /// <summary>
        /// RefreshAll activates this root on every refresh, with or without a context. Nothing here
        /// deactivates it.
        /// </summary>
        [SerializeField]
        [Tooltip("Root GameObject for the Dashboard network panel placeholder.")]
        private GameObject dashboardNetworkPanelRoot = null;

        /// <summary>
        /// When false, OnEnable does nothing. No event subscriptions exist until RefreshAll runs by
        /// some other route, such as RefreshNow or a slot selection.
        /// </summary>
        [SerializeField]
        [Tooltip("Refreshes Dashboard runtime binding whenever this panel becomes enabled.")]
        private bool refreshOnEnable = true;

        /// <summary>
        /// Handles returned by context.Events.Subscribe. BindContext treats an empty list for the
        /// same context as a sign that subscriptions were dropped by OnDisable and must be rebuilt.
        /// </summary>
        private readonly List<System.IDisposable> subscriptions = new List<System.IDisposable>();
        /// <summary>
        /// Reused buffer handed to DashboardPcSlotViewModel.FromContext on each refresh.
        /// </summary>
        private readonly List<DashboardPcSlotViewModel> slotModelBuffer = new List<DashboardPcSlotViewModel>();

        private InternetCafeGameContext context;
        /// <summary>
        /// A value of -1 means no selection. ClampSelectedSlotToVisibleCapacity resets it to 0 when
        /// it is out of range and at least one slot is visible.
        /// </summary>
        private int selectedSlotIndex = -1;
        /// <summary>
        /// Written by HandleManualIncomeEarned. The click handlers read it only while
        /// hasPendingManualIncome is true and the slot matches. They reset it before and after each
        /// click, so an amount from an earlier event is never replayed.
        /// </summary>
        private BigDouble pendingManualIncomeAmount;
        private int pendingManualIncomeSlotIndex = -1;
        private bool hasPendingManualIncome;
        private const float FrequentRefreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Starts at the full interval, so a refresh queued before RefreshAll has ever reset the
        /// timer can fire on the first LateUpdate.
        /// </summary>
        private float secondsSinceRefresh = FrequentRefreshIntervalSeconds;
        /// <summary>
        /// Set by high-frequency events and cleared by RefreshAll and OnDisable.
        /// </summary>
        private bool frequentRefreshQueued;

        /// <summary>Current Dashboard-local selected slot index.</summary>
        public int SelectedSlotIndex
        {
            get { return selectedSlotIndex; }
        }

        /// <summary>Raised whenever a different Dashboard PC becomes selected.</summary>
        internal event System.Action SelectedPcChanged;

        /// <summary>
        /// Returns the selected PC's included-parts summary row for the PC Store tutorial.
        /// </summary>
        /// <param name="target">Included-parts RectTransform when available.</param>
        internal bool TryGetSelectedPcIncludedPartsTutorialTarget(out RectTransform target)
        {
            // Cleared first so that a false return always leaves target null, even when the check
            // short-circuits before the details view is asked.
            target = null;
            return isActiveAndEnabled && selectedPcView != null && selectedPcView.TryGetIncludedPartsTutorialTarget(out target);
        }

        private void OnEnable()
        {
            if (refreshOnEnable)
            {
                RefreshAll();
            }
        }

        private void OnDisable()
        {
            // Subscriptions are dropped while disabled. Because the list is then empty,
            // BindContext rebuilds them on the next RefreshAll, even when the context object is
            // unchanged.
            ClearSubscriptions();
            // A queued refresh is not carried across a disable.
            frequentRefreshQueued = false;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the throttle running when Time.timeScale is 0 or altered.
            secondsSinceRefresh += Time.unscaledDeltaTime;
            // Throttle example: MoneyChanged firing every frame at 60 fps yields about four
            // RefreshAll calls per second. Because every immediate refresh also resets the timer,
            // a queued refresh waits at least 0.25 s after the last redraw of any kind.
            if (frequentRefreshQueued && secondsSinceRefresh >= FrequentRefreshIntervalSeconds)
            {
                RefreshAll();
            }
        }

        /// <summary>
        /// Refreshes the Dashboard panel immediately.
        /// </summary>
        public void RefreshNow()
        {
            RefreshAll();
        }

        /// <summary>
        /// Refreshes the Dashboard panel from current runtime state.
        /// </summary>
        public void RefreshAll()
        {
            // Any full refresh satisfies a queued one.
            frequentRefreshQueued = false;
            secondsSinceRefresh = 0f;

            if (dashboardNetworkPanelRoot != null)
            {
                dashboardNetworkPanelRoot.SetActive(true);
            }

            InternetCafeGameContext runtimeContext;
            // With no root, no context, or a failed lookup, BindContext(null) releases
            // subscriptions and both views show an empty state. selectedSlotIndex is left
            // untouched and is clamped once a context returns.
            if (!InternetCafeGameRoot.HasInstance || !InternetCafeGameRoot.Instance.HasContext || !InternetCafeGameRoot.TryGetContext(out runtimeContext))
            {
                BindContext(null);
                if (pcGridView != null)
                {
                    pcGridView.Unbind();
                }

                if (selectedPcView != null)
                {
                    selectedPcView.Refresh(null, -1);
                }

                return;
            }

            BindContext(runtimeContext);
            // Clamping before analysis ensures that the grid and the details view both receive an
            // index inside the visible range.
            ClampSelectedSlotToVisibleCapacity();
            // Summaries are computed for the visible slot count only. GetUpgradeSummary then
            // accepts an entry only if its SlotIndex matches its list position.
            IReadOnlyList<PcAffordableUpgradeSummary> upgradeSummaries = PCStoreUpgradeAvailabilityAnalyzer.AnalyzeAffordableUpgrades(runtimeContext, runtimeContext.ComponentCatalog, GetVisibleSlotCount());
            if (pcGridView != null)
            {
                pcGridView.Render(DashboardPcSlotViewModel.FromContext(runtimeContext, upgradeSummaries, slotModelBuffer), selectedSlotIndex, this);
            }

            if (selectedPcView != null)
            {
                selectedPcView.Refresh(runtimeContext, selectedSlotIndex, GetUpgradeSummary(upgradeSummaries, selectedSlotIndex));
            }
        }

        /// <summary>
        /// Tries to resolve the RectTransform target for a Dashboard PC slot.
        /// </summary>
        /// <param name="slotIndex">Visible Dashboard PC slot index.</param>
        /// <param name="target">Resolved UI RectTransform when available.</param>
        public bool TryGetPcSlotTarget(int slotIndex, out RectTransform target)
        {
            // Same pattern as the tutorial target: target stays null whenever false is returned.
            target = null;
            return pcGridView != null && pcGridView.TryGetPcSlotTarget(slotIndex, out target);
        }

        /// <summary>
        /// Selects a visible PC slot without applying click income.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        public void SelectSlot(int slotIndex)
        {
            // Hidden or unknown slots are ignored, with no refresh and no event.
            if (!IsVisibleValidSlot(slotIndex))
            {
                return;
            }

            bool changed = selectedSlotIndex != slotIndex;
            selectedSlotIndex = slotIndex;
            // Refreshing before raising SelectedPcChanged means listeners run after both views
            // already show the new selection.
            RefreshAll();
            if (changed)
            {
                SelectedPcChanged?.Invoke();
            }
        }

        /// <summary>
        /// Handles a PC slot click, applying manual income only after the slot is already selected.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        public void HandleSlotClicked(int slotIndex)
        {
            if (!IsVisibleValidSlot(slotIndex))
            {
                return;
            }

            // The first click on a PC only selects it. Manual income is earned only by clicking
            // the already selected PC while its runtime is active.
            bool alreadySelected = selectedSlotIndex == slotIndex;
            selectedSlotIndex = slotIndex;
            bool playFanSpinFeedback = false;
            // Clears any stale pending income, so only an income event arriving after this point
            // can be matched to this click below.
            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;

            if (alreadySelected && context != null && context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime runtime) && runtime != null && runtime.IsActive)
            {
                RuntimeActionResult manualResult = context.ManualClick.ClickPc(slotIndex, ManualClickSource.Direct);
                if (manualResult.Failed)
                {
                    // A failed click is logged with its reason and message, and no fan-spin
                    // feedback plays. The selection and refresh still happen.
                    Debug.LogWarning("Dashboard manual PC click failed: " + manualResult.FailureReason + " " + manualResult.Message, this);
                }
                else
                {
                    playFanSpinFeedback = true;
                }
            }

            // The refresh runs after the click, so the grid reflects the click's outcome before
            // feedback plays on it.
            RefreshAll();
            if (!alreadySelected)
            {
                SelectedPcChanged?.Invoke();
            }

            if (playFanSpinFeedback && pcGridView != null)
            {
                // Feedback shows the earned amount only when a PcManualIncomeEarned event for this
                // same slot was stashed. Otherwise the amount-free variant plays.
                if (hasPendingManualIncome && pendingManualIncomeSlotIndex == slotIndex)
                {
                    pcGridView.PlayManualFeedback(slotIndex, pendingManualIncomeAmount);
                }
                else
                {
                    pcGridView.PlayManualFeedback(slotIndex);
                }
            }

            // Cleared again so that no pending amount outlives this click.
            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
        }

        /// <summary>
        /// Returns the active hold interval for a selected PC when Manual PC-Hold Control is usable.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        /// <param name="intervalSeconds">Manual click interval when hold is available.</param>
        public bool TryGetManualHoldInterval(int slotIndex, out float intervalSeconds)
        {
            intervalSeconds = 0f;
            // Hold works only on the currently selected slot, and only once the research modifiers
            // unlock it. A missing context, research service or modifiers object also yields
            // false.
            if (slotIndex != selectedSlotIndex || context == null || context.Research == null || context.Research.Modifiers == null || !context.Research.Modifiers.IsManualHoldUnlocked)
            {
                return false;
            }

            intervalSeconds = context.Research.Modifiers.ManualHoldIntervalSeconds;
            // A non-positive interval counts as unavailable: for example, an interval of 0 returns
            // false even when hold is unlocked.
            return intervalSeconds > 0f;
        }

        /// <summary>
        /// Returns the active hover interval for any clickable PC when Hover Auto-Click is usable.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        /// <param name="intervalSeconds">Hover auto-click interval when hover is available.</param>
        public bool TryGetHoverClickInterval(int slotIndex, out float intervalSeconds)
        {
            intervalSeconds = 0f;
            // Unlike hold, hover accepts any visible, valid slot, not just the selected one.
            if (!IsVisibleValidSlot(slotIndex) || context == null || context.Research == null || context.Research.Modifiers == null || !context.Research.Modifiers.IsHoverClickUnlocked)
            {
                return false;
            }

            intervalSeconds = context.Research.Modifiers.HoverClickIntervalSeconds;
            return intervalSeconds > 0f;
        }

        /// <summary>
        /// Applies one unthrottled held-click PC action for the currently selected runnable PC.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        public bool HandleSlotHeld(int slotIndex)
        {
            // TryGetManualHoldInterval returning true guarantees that context is non-null before
            // context.Pcs is read. Each call applies exactly one click; pacing by the interval is
            // left to the caller. The selection is not changed.
            if (!TryGetManualHoldInterval(slotIndex, out float _) || !context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime runtime) || runtime == null || !runtime.IsActive)
            {
                return false;
            }

            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
            RuntimeActionResult result = context.ManualClick.ClickPc(slotIndex, ManualClickSource.Hold);
            if (result.Failed)
            {
                // A failed hold click returns false silently, with no log and no refresh, unlike a
                // direct click.
                return false;
            }

            RefreshAll();
            if (pcGridView != null)
            {
                if (hasPendingManualIncome && pendingManualIncomeSlotIndex == slotIndex)
                {
                    pcGridView.PlayManualFeedback(slotIndex, pendingManualIncomeAmount);
                }
                else
                {
                    pcGridView.PlayManualFeedback(slotIndex);
                }
            }

            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
            return true;
        }

        /// <summary>
        /// Applies one hover auto-click action for any runnable PC.
        /// </summary>
        /// <param name="slotIndex">Visible PC slot index.</param>
        public bool HandleSlotHoverClicked(int slotIndex)
        {
            // Same flow as HandleSlotHeld, but gated by the hover unlock and tagged as a hover
            // click. It works on unselected slots and leaves the selection unchanged.
            if (!TryGetHoverClickInterval(slotIndex, out float _) || !context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime runtime) || runtime == null || !runtime.IsActive)
            {
                return false;
            }

            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
            RuntimeActionResult result = context.ManualClick.ClickPc(slotIndex, ManualClickSource.Hover);
            if (result.Failed)
            {
                return false;
            }

            RefreshAll();
            if (pcGridView != null)
            {
                if (hasPendingManualIncome && pendingManualIncomeSlotIndex == slotIndex)
                {
                    pcGridView.PlayManualFeedback(slotIndex, pendingManualIncomeAmount);
                }
                else
                {
                    pcGridView.PlayManualFeedback(slotIndex);
                }
            }

            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
            return true;
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // For the same context, subscriptions are rebuilt only when the list is empty, as it
            // is after OnDisable. This avoids double-subscribing on every refresh.
            if (ReferenceEquals(context, runtimeContext))
            {
                if (context != null && subscriptions.Count == 0)
                {
                    SubscribeToRuntimeEvents();
                }

                return;
            }

            // Old handles are disposed before the switch, so events from a replaced context no
            // longer reach this panel.
            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEvents();
        }

        private void SubscribeToRuntimeEvents()
        {
            // Subscribing is skipped while disabled, for example when RefreshNow is called on an
            // inactive panel. The list then stays empty, and the next enabled RefreshAll
            // subscribes.
            if (context == null || !isActiveAndEnabled)
            {
                return;
            }

            // Slot contents, installs, revenue, modifiers, unlocks, tags, research and market
            // offers all trigger an immediate full redraw.
            subscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcInstalled>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcReplaced>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcBecameComplete>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcRevenueChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcQualityFloorApplied>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<GameplayModifiersChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<HardwareUnlockChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<PcStoreTagsChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(_ => RefreshAll()));
            // Manual income is stashed for the click handlers rather than refreshed on a timer.
            subscriptions.Add(context.Events.Subscribe<PcManualIncomeEarned>(HandleManualIncomeEarned));
            // High-frequency events only queue a throttled redraw for LateUpdate.
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => QueueFrequentRefresh()));
            subscriptions.Add(context.Events.Subscribe<CustomerArriving>(_ => QueueFrequentRefresh()));
            subscriptions.Add(context.Events.Subscribe<CustomerSeated>(_ => QueueFrequentRefresh()));
            subscriptions.Add(context.Events.Subscribe<CustomerDeparting>(_ => QueueFrequentRefresh()));
            subscriptions.Add(context.Events.Subscribe<CustomerLeft>(_ => QueueFrequentRefresh()));
            subscriptions.Add(context.Events.Subscribe<CustomerDeparted>(_ => QueueFrequentRefresh()));
            // Customer income and tips play per-slot feedback immediately, while their redraw
            // waits for the throttle.
            subscriptions.Add(context.Events.Subscribe<CustomerIncomeEarned>(HandleCustomerIncomeEarned));
            subscriptions.Add(context.Events.Subscribe<CustomerTipEarned>(HandleCustomerTipEarned));
            subscriptions.Add(context.Events.Subscribe<GameTimeAdvanced>(_ => QueueFrequentRefresh()));
            // Network and cafe status changes redraw at once, as structural events do.
            subscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => RefreshAll()));
            subscriptions.Add(context.Events.Subscribe<CafeStatusChanged>(_ => RefreshAll()));
        }

        private void QueueFrequentRefresh()
        {
            frequentRefreshQueued = true;
        }

        private void HandleCustomerIncomeEarned(CustomerIncomeEarned incomeEarned)
        {
            QueueFrequentRefresh();
            if (pcGridView != null)
            {
                pcGridView.PlayCustomerFeedback(incomeEarned.SlotIndex, incomeEarned.Amount);
            }
        }

        private void HandleCustomerTipEarned(CustomerTipEarned tipEarned)
        {
            QueueFrequentRefresh();
            if (pcGridView != null)
            {
                pcGridView.PlayCustomerFeedback(tipEarned.SlotIndex, tipEarned.Amount);
            }
        }

        private void HandleManualIncomeEarned(PcManualIncomeEarned incomeEarned)
        {
            // If this fires during a click handler, the panel redraws both here and again in the
            // handler. The stashed amount then feeds that handler's feedback call.
            hasPendingManualIncome = true;
            pendingManualIncomeSlotIndex = incomeEarned.SlotIndex;
            pendingManualIncomeAmount = incomeEarned.Amount;
            RefreshAll();
        }

        private void ClearSubscriptions()
        {
            // Null handles are skipped.
            for (int index = 0; index < subscriptions.Count; index++)
            {
                subscriptions[index]?.Dispose();
            }

            subscriptions.Clear();
            // Pending income tied to the old subscriptions is discarded, along with them.
            hasPendingManualIncome = false;
            pendingManualIncomeSlotIndex = -1;
        }

        private void ClampSelectedSlotToVisibleCapacity()
        {
            int visibleCount = GetVisibleSlotCount();
            // With no visible slots, nothing can be selected.
            if (visibleCount <= 0)
            {
                selectedSlotIndex = -1;
                return;
            }

            // An out-of-range selection falls back to the first slot. For example, if index 5 was
            // selected with 4 slots visible, it becomes 0, not 3.
            if (selectedSlotIndex < 0 || selectedSlotIndex >= visibleCount)
            {
                selectedSlotIndex = 0;
            }
        }

        private bool IsVisibleValidSlot(int slotIndex)
        {
            // A slot is usable only with a context, an index inside the visible count, and a slot
            // that the runtime PC service reports.
            if (context == null || slotIndex < 0 || slotIndex >= GetVisibleSlotCount())
            {
                return false;
            }

            return context.Pcs.TryGetSlot(slotIndex, out _);
        }

        private static PcAffordableUpgradeSummary GetUpgradeSummary(IReadOnlyList<PcAffordableUpgradeSummary> summaries, int slotIndex)
        {
            // A null list or an out-of-range index yields null rather than throwing.
            if (summaries == null || slotIndex < 0 || slotIndex >= summaries.Count)
            {
                return null;
            }

            PcAffordableUpgradeSummary summary = summaries[slotIndex];
            // Position and SlotIndex must agree, so a skipped or reordered list yields null
            // instead of another PC's summary.
            return summary != null && summary.SlotIndex == slotIndex ? summary : null;
        }

        private int GetVisibleSlotCount()
        {
            // No context or state means zero visible slots, which also clears the selection on the
            // next clamp.
            if (context == null || context.State == null)
            {
                return 0;
            }

            if (context.Network == null)
            {
                // Without a network service, network capacity is capped to the physical slot
                // count. For example, capacity 8 with 6 physical slots gives 6, and a negative
                // capacity gives 0.
                return Mathf.Clamp(context.State.NetworkCapacity, 0, context.State.PhysicalPcSlotCount);
            }

            // When present, the network service alone decides how many slots are visible.
            return context.Network.GetVisiblePcSlotCount();
        }
    }
}
