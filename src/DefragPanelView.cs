/*
 * Keeps the Defrag panel in step with the running game by redrawing every child view from the
 * defrag service, never by patching single widgets. OnEnable binds to the current context and
 * draws once. After that, Update rebinds whenever the root reports a different context, and
 * redraws when a subscribed event has set refreshQueued or the timer runs out. Refresh rebuilds
 * the list of desks that own a PC, keeps the selection valid, grows the card pool, and then
 * renders the optional automation row, the desk cards, the status block, the map, the upgrades and
 * the Reclaimed label, in that order. Card clicks come back through SelectDrive, which changes the
 * selection or starts an all-drives pass and then redraws at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Root component of the Defrag panel. It rebuilds the whole panel from the
    // defrag service on a short timer and on events, so nothing needs to be
    // wired per frame.
    public sealed class DefragPanelView : MonoBehaviour
    {
        // Slot index value marking the automation start row pinned at the top of the drive list.
        private const int AutomationRowId = -2;

        [SerializeField, Tooltip("Content root of the Drives scroll list. Drive cards are created here, one per desk with a PC.")]
        private RectTransform driveListContent;
        [SerializeField, Tooltip("Drive card used as the template for every desk. The first desk reuses it.")]
        private DefragDriveSlotView driveSlotTemplate;
        [SerializeField, Tooltip("Status block for the selected drive.")]
        private DefragStatusView statusView;
        [SerializeField, Tooltip("Reclaimed balance label in the Upgrades title row.")]
        private TMPro.TMP_Text reclaimedText;
        [SerializeField, Tooltip("Cluster map for the selected drive.")]
        private DefragMapView mapView;
        [SerializeField, Tooltip("Upgrade cards bought with Reclaimed space.")]
        private DefragUpgradesView upgradesView;
        [SerializeField, Tooltip("Status button that shows or hides the map Legend.")]
        private UnityEngine.UI.Button legendButton;
        [SerializeField, Min(0.1f), Tooltip("Seconds between refreshes while the panel is open. Defrag events also refresh it right away.")]
        private float refreshIntervalSeconds = 0.5f;

        /// <summary>
        /// Pool of drive cards. Entry 0 is the scene template itself. Cards are never destroyed;
        /// spare ones are hidden. While the automation row is shown, entry 0 serves as that row and
        /// desk cards start at entry 1.
        /// </summary>
        private readonly List<DefragDriveSlotView> driveSlots = new();
        /// <summary>
        /// Slot indices of the desks that have a PC, in Pcs.Slots order, rebuilt on every refresh.
        /// Position p in this list is drawn by card p + automationRowCount.
        /// </summary>
        private readonly List<int> deskSlotIndices = new();
        /// <summary>
        /// Event tokens from Bind, disposed on rebind and on disable so handlers never outlive the
        /// context they were attached to.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new();
        private InternetCafeGameContext context;
        /// <summary>
        /// -1 means no drive is selected, and the status view then shows its empty state.
        /// </summary>
        private int selectedSlotIndex = -1;
        /// <summary>
        /// Set by event handlers and consumed by the next Update, so several events in one frame
        /// still cause a single rebuild.
        /// </summary>
        private bool refreshQueued;
        /// <summary>
        /// Counts unscaled time, so the periodic refresh keeps running while the game's timeScale
        /// is 0. Refresh resets it to 0.
        /// </summary>
        private float refreshTimerSeconds;

        // Tutorial highlight targets.
        internal RectTransform TutorialDrivesTarget => driveListContent != null
            ? driveListContent.GetComponentInParent<ScrollRect>() is { } scrollRect
                ? scrollRect.transform as RectTransform
                : driveListContent
            : null;

        internal RectTransform TutorialMapTarget => mapView == null ? null : mapView.transform as RectTransform;

        internal RectTransform TutorialStatusTarget => statusView == null ? null : statusView.transform as RectTransform;

        internal RectTransform TutorialUpgradesTarget => upgradesView == null ? null : upgradesView.transform as RectTransform;

        /// <summary>
        /// Binds before drawing so the first Refresh already sees the current context and its data.
        /// </summary>
        private void OnEnable()
        {
            if (legendButton != null)
            {
                // Re-add on every show; the button outlives enable/disable cycles of the panel.
                legendButton.onClick.RemoveListener(ToggleLegend);
                legendButton.onClick.AddListener(ToggleLegend);
            }
            BindToCurrentContext();
            Refresh();
        }

        /// <summary>
        /// Drops the event subscriptions while hidden, so events stop queueing refreshes. OnEnable
        /// binds again anyway.
        /// </summary>
        private void OnDisable()
        {
            if (legendButton != null)
            {
                legendButton.onClick.RemoveListener(ToggleLegend);
            }
            ClearSubscriptions();
            context = null;
        }

        private void ToggleLegend()
        {
            if (mapView != null)
            {
                mapView.ToggleLegend();
            }
        }

        /// <summary>
        /// Polls the root each frame because the context can appear or be replaced after the panel
        /// opened. A rebind queues a refresh, so the new context is drawn in the same frame.
        /// </summary>
        private void Update()
        {
            InternetCafeGameContext runtimeContext =
                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext ctx) ? ctx : null;
            if (!ReferenceEquals(runtimeContext, context))
            {
                Bind(runtimeContext);
                refreshQueued = true;
            }

            // Time.unscaledDeltaTime ignores timeScale. For example, with the 0.5 s default the
            // panel still redraws about twice a second while paused.
            refreshTimerSeconds += Time.unscaledDeltaTime;
            if (refreshQueued || refreshTimerSeconds >= refreshIntervalSeconds)
            {
                Refresh();
            }
        }

        private void BindToCurrentContext()
        {
            Bind(InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext ctx) ? ctx : null);
        }

        /// <summary>
        /// Clears the old tokens first, so switching contexts never leaves handlers on the old
        /// event bus. A null context leaves the panel unbound, and Refresh then draws the empty
        /// state.
        /// </summary>
        private void Bind(InternetCafeGameContext runtimeContext)
        {
            ClearSubscriptions();
            context = runtimeContext;
            if (context == null)
            {
                return;
            }

            // Handlers only raise the flag; the actual redraw is deferred to Update.
            subscriptions.Add(context.Events.Subscribe<DefragDeskChanged>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<DefragAutomationChanged>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<DefragUpgradePurchased>(_ => refreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<DefragFileRecovered>(_ => refreshQueued = true));
        }

        /// <summary>
        /// Order matters here: desks are collected before the selection is checked, and the pool is
        /// sized before any card is rendered.
        /// </summary>
        private void Refresh()
        {
            // Reset at the start, so a direct call from SelectDrive or OnEnable also restarts the
            // timer.
            refreshQueued = false;
            refreshTimerSeconds = 0f;

            DefragService defrag = context?.Defrag;

            CollectDeskSlots();
            // Falls back to the first desk when the selection is gone or unset. For example, desks
            // [3, 5] with 7 selected gives 3, and no desks gives -1.
            if (!deskSlotIndices.Contains(selectedSlotIndex))
            {
                selectedSlotIndex = deskSlotIndices.Count > 0 ? deskSlotIndices[0] : -1;
            }

            // Slot 0 is the automation row once automation is unlocked.
            int automationRowCount = defrag != null && defrag.AutomationStage >= 1 ? 1 : 0;
            EnsureDriveSlotCount(deskSlotIndices.Count + automationRowCount);

            if (automationRowCount > 0)
            {
                RenderAutomationRow(driveSlots[0], defrag);
            }

            // Walks the whole pool, so surplus cards are hidden. For example, with a pool of 5,
            // the automation row and 2 desks, cards 1 and 2 show desks at positions 0 and 1, and
            // cards 3 and 4 are hidden. With no service, every desk card is hidden.
            for (int i = automationRowCount; i < driveSlots.Count; i++)
            {
                DefragDriveSlotView card = driveSlots[i];
                int position = i - automationRowCount;
                bool active = position < deskSlotIndices.Count && defrag != null;
                // Calls SetActive only on a change, so steady refreshes do not toggle objects
                // needlessly.
                if (card.gameObject.activeSelf != active)
                {
                    card.gameObject.SetActive(active);
                }
                if (!active)
                {
                    continue;
                }

                int slotIndex = deskSlotIndices[position];
                card.Render(
                    slotIndex,
                    PCStoreTargetDisplayFormatter.FormatDeskName(slotIndex),
                    defrag.GetJunkFill01(slotIndex),
                    defrag.IsFull(slotIndex),
                    DefragDisplayFormat.FormatBoost(defrag.GetDeskBoost(slotIndex)),
                    slotIndex == selectedSlotIndex);
            }

            // These views also receive a null service or a -1 selection and draw their own empty
            // states from it.
            if (statusView != null)
            {
                statusView.Render(defrag, selectedSlotIndex);
            }
            if (mapView != null)
            {
                mapView.SetDrive(defrag, selectedSlotIndex);
            }
            if (upgradesView != null)
            {
                upgradesView.Render(defrag);
            }
            if (reclaimedText != null)
            {
                reclaimedText.text = defrag != null
                    ? Loc.Format("defrag.upgrades.reclaimed",
                        DefragDisplayFormat.FormatDataSize(defrag.ReclaimedMegabytes))
                    : string.Empty;
            }
        }

        /// <summary>
        /// Stores each slot's own SlotIndex rather than its list position, so desk numbers can have
        /// gaps. A null context or Pcs leaves the list empty.
        /// </summary>
        private void CollectDeskSlots()
        {
            deskSlotIndices.Clear();
            IReadOnlyList<PcSlotRuntime> slots = context?.Pcs != null ? context.Pcs.Slots : null;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.HasPc)
                {
                    deskSlotIndices.Add(slot.SlotIndex);
                }
            }
        }

        /// <summary>
        /// The pool only grows. The template becomes entry 0 on first use. Copies go under
        /// driveListContent, or under the template's parent when that is unset, and every card
        /// reports clicks to SelectDrive.
        /// </summary>
        private void EnsureDriveSlotCount(int count)
        {
            if (driveSlotTemplate == null)
            {
                return;
            }

            if (driveSlots.Count == 0)
            {
                driveSlotTemplate.Initialize(SelectDrive);
                driveSlots.Add(driveSlotTemplate);
            }

            Transform parent = driveListContent != null ? driveListContent : driveSlotTemplate.transform.parent;
            while (driveSlots.Count < count)
            {
                DefragDriveSlotView copy = Instantiate(driveSlotTemplate, parent);
                // The two-digit suffix is the pool index, for example "_01" for the first copy.
                // Indices of 100 or more print three digits.
                copy.name = driveSlotTemplate.name + "_" + driveSlots.Count.ToString("00", CultureInfo.InvariantCulture);
                copy.Initialize(SelectDrive);
                driveSlots.Add(copy);
            }
        }

        /// <summary>
        /// The automation row reports AutomationRowId instead of a desk slot index.
        /// </summary>
        private void SelectDrive(int slotIndex)
        {
            DefragService defrag = context?.Defrag;
            if (slotIndex == AutomationRowId)
            {
                if (defrag == null)
                {
                    return;
                }
                // Only stage 1 starts a pass on press. At stage 2 and above, a press just jumps
                // the selection to the drive being worked on.
                if (defrag.AutomationStage == 1)
                {
                    // Manual start row: press once, it walks through every drive.
                    defrag.StartAllDrivesPass();
                }
                // Follows the drive the automation is currently cleaning, if there is one.
                if (defrag.ActiveAutomationSlot >= 0)
                {
                    selectedSlotIndex = defrag.ActiveAutomationSlot;
                }
                Refresh();
                return;
            }

            // Clicking the already selected desk skips the redraw.
            if (selectedSlotIndex == slotIndex)
            {
                return;
            }
            selectedSlotIndex = slotIndex;
            Refresh();
        }

        /// <summary>
        /// Pinned as first sibling so the row sits above the desk cards even after the pooled card
        /// has served as a desk card. The bar shows how clean the active drive is. For example, a
        /// junk fill of 0.3 gives a bar of 0.7, and no active drive gives 0.
        /// </summary>
        private void RenderAutomationRow(DefragDriveSlotView row, DefragService defrag)
        {
            if (!row.gameObject.activeSelf)
            {
                row.gameObject.SetActive(true);
            }
            row.transform.SetAsFirstSibling();

            int activeSlot = defrag.ActiveAutomationSlot;
            float fill = activeSlot >= 0 ? 1f - defrag.GetJunkFill01(activeSlot) : 0f;

            // With no active drive, the wizard row shows a full bar rather than an empty one.
            if (defrag.AutomationStage >= 2)
            {
                // Disk Wizard: the wizard drives the cycle on its own.
                row.RenderAutomation(
                    AutomationRowId,
                    Loc.Get("defrag.drives.wizard"),
                    activeSlot >= 0 ? fill : 1f,
                    Loc.Get("defrag.drives.wizard.on"),
                    Loc.Get("defrag.drives.wizard.tooltip"));
                return;
            }

            // Stage 1 row: the bar moves only during a pass. The caption shows the drives left
            // while a pass runs, and otherwise how many drives need cleaning.
            row.RenderAutomation(
                AutomationRowId,
                Loc.Get("defrag.drives.all"),
                defrag.IsAllDrivesPassRunning ? fill : 0f,
                defrag.IsAllDrivesPassRunning
                    ? Loc.Format("defrag.drives.all.left", RegionalFormat.FormatInteger(defrag.AllDrivesRemaining))
                    : Loc.Format("defrag.drives.all.need", RegionalFormat.FormatInteger(defrag.CountDrivesNeedingCleaning())),
                Loc.Get("defrag.drives.all.tooltip"));
        }

        /// <summary>
        /// Skips null tokens and empties the list, so a second call does nothing.
        /// </summary>
        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                subscriptions[i]?.Dispose();
            }
            subscriptions.Clear();
        }
    }
}
