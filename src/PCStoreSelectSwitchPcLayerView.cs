/*
 * Runs a modal layer for picking a target PC slot. Open stores a callback, shows the root and
 * calls Refresh. Refresh reads the game context, works out affordable upgrade summaries for the
 * physical slot count, and redraws the left list and the right preview. The preview's select
 * button calls ConfirmSelection, which closes the layer and then passes the chosen slot to the
 * stored callback. While the layer is open, game events call Refresh. Money changes are only
 * queued and are applied from LateUpdate, no sooner than a quarter second after the previous
 * refresh.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCStoreSelectSwitchPcLayerView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the Select/Switch PC layer. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Optional title label for the Select/Switch PC layer.")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("Left-side target PC list view.")]
        private PCStoreTargetPcListView pcListView;

        [SerializeField]
        [Tooltip("Right-side target preview view.")]
        private PCStoreTargetPreviewView previewView;

        [SerializeField]
        [Tooltip("Optional close button. Leave empty when the hierarchy has no close button.")]
        private Button closeButton;

        /// <summary>
        /// Holds the disposables from event-bus subscriptions; they are disposed together. When the
        /// list is empty, BindContext knows it must subscribe again.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        private Action<int> targetSelected;
        private InternetCafeGameContext context;
        private IReadOnlyList<PcAffordableUpgradeSummary> affordableUpgradeSummaries;
        /// <summary>
        /// -1 means no slot is selected; any other value is checked against the list snapshot
        /// before use.
        /// </summary>
        private int selectedSlotIndex = -1;
        /// <summary>
        /// Set only by Open and cleared by Close. Open activating the root can trigger the first
        /// Awake, and this flag stops that Awake from closing the layer at once; it also controls
        /// whether OnEnable refreshes.
        /// </summary>
        private bool openedExplicitly;
        private float secondsSinceRefresh = WalletRefreshIntervalSeconds;
        private const float WalletRefreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Set by the MoneyChanged handler instead of refreshing at once, so a burst of money
        /// changes causes only one throttled refresh. Cleared by Refresh and OnDisable.
        /// </summary>
        private bool walletRefreshQueued;

        public bool IsOpen
        {
            get
            {
                GameObject target = root != null ? root : gameObject;
                return target.activeInHierarchy;
            }
        }

        private void Awake()
        {
            if (root == null)
            {
                root = gameObject;
            }

            // BindListeners removes each handler before adding it, so calling it again here and in
            // OnEnable never adds a duplicate.
            BindListeners();
            if (!openedExplicitly)
            {
                Close();
            }
        }

        private void OnEnable()
        {
            BindListeners();
            if (openedExplicitly)
            {
                Refresh();
            }
        }

        private void OnDisable()
        {
            // After the subscriptions are disposed, the next Refresh finds the list empty and
            // subscribes again, even if the context is unchanged.
            ClearSubscriptions();
            walletRefreshQueued = false;
        }

        private void LateUpdate()
        {
            // Uses unscaled time, so the throttle still advances when the game's time scale is
            // changed or paused.
            secondsSinceRefresh += Time.unscaledDeltaTime;
            // Example: if MoneyChanged fires 0.1s after a refresh, the refresh waits until the
            // timer reaches 0.25s. Further money changes before then merge into that one refresh.
            if (walletRefreshQueued && secondsSinceRefresh >= WalletRefreshIntervalSeconds)
            {
                Refresh();
            }
        }

        private void OnDestroy()
        {
            ClearSubscriptions();
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(Close);
            }

            if (previewView != null)
            {
                previewView.SelectTargetClicked -= ConfirmSelection;
            }
        }

        public void Open(Action<int> onTargetSelected)
        {
            openedExplicitly = true;
            targetSelected = onTargetSelected;
            // Each Open starts with no selection, so a slot chosen in an earlier session is not
            // kept.
            selectedSlotIndex = -1;

            if (root == null)
            {
                root = gameObject;
            }

            if (pcListView != null)
            {
                pcListView.Initialize(this);
            }

            SetText(titleText, Loc.Get("pcstore.target_selection.title"));
            // The root must be active before Refresh, because Refresh and RenderSelection return
            // early while IsOpen is false.
            root.SetActive(true);
            ConfigureRootCanvasGroup(true);
            Refresh();
        }

        public void Close()
        {
            if (root == null)
            {
                root = gameObject;
            }

            openedExplicitly = false;
            // Clearing the context, summaries and callback means a later ConfirmSelection cannot
            // call the previous caller's callback with old data.
            ClearSubscriptions();
            context = null;
            affordableUpgradeSummaries = null;
            selectedSlotIndex = -1;
            targetSelected = null;
            root.SetActive(false);
        }

        public void SelectSlot(int slotIndex)
        {
            // The index is not checked here; RenderSelection resets it to -1 if the list has no
            // snapshot for it.
            selectedSlotIndex = slotIndex;
            RenderSelection();
        }

        public void Refresh()
        {
            // The queue and timer are reset even when the layer is closed, so a pending wallet
            // refresh is dropped.
            walletRefreshQueued = false;
            secondsSinceRefresh = 0f;
            if (!IsOpen)
            {
                return;
            }

            SetText(titleText, Loc.Get("pcstore.target_selection.title"));

            InternetCafeGameContext runtimeContext;
            // The result of TryGetContext is ignored. With no context, BindContext stores null,
            // only the language subscription is made, and the capacity below becomes 0.
            InternetCafeGameRoot.TryGetContext(out runtimeContext);
            BindContext(runtimeContext);
            // Clamped to 0, so a missing state or a negative slot count gives the analyzer a
            // capacity of 0.
            int capacity = context != null && context.State != null ? Math.Max(0, context.State.PhysicalPcSlotCount) : 0;
            affordableUpgradeSummaries = PCStoreUpgradeAvailabilityAnalyzer.AnalyzeAffordableUpgrades(
                context,
                context != null ? context.ComponentCatalog : null,
                capacity);
            RenderSelection();
        }

        private void RenderSelection()
        {
            if (!IsOpen)
            {
                return;
            }

            if (pcListView != null)
            {
                pcListView.Render(selectedSlotIndex, affordableUpgradeSummaries);
            }

            // The list is rendered before the lookup, so the snapshot reflects the latest data. A
            // selected index that no longer maps to a snapshot is reset to -1.
            PCStoreTargetSlotSnapshot snapshot = pcListView != null ? pcListView.GetSnapshot(selectedSlotIndex) : null;
            if (selectedSlotIndex >= 0 && snapshot == null)
            {
                selectedSlotIndex = -1;
            }

            if (previewView == null)
            {
                return;
            }

            if (snapshot != null)
            {
                // The summary is looked up by the snapshot's own slot index, not by
                // selectedSlotIndex.
                previewView.RenderTarget(snapshot, GetAffordableUpgradeSummary(snapshot.SlotIndex));
                return;
            }

            previewView.RenderNoSelection();
        }

        public void ConfirmSelection()
        {
            // Checks the selection again against the current list, because events may have changed
            // the list since the slot was selected.
            if (selectedSlotIndex < 0 || pcListView == null || pcListView.GetSnapshot(selectedSlotIndex) == null)
            {
                selectedSlotIndex = -1;
                RenderSelection();
                return;
            }

            // The callback and index are copied before Close, because Close sets both to null. The
            // callback then runs with the layer already closed.
            Action<int> callback = targetSelected;
            int confirmedSlotIndex = selectedSlotIndex;
            Close();
            callback?.Invoke(confirmedSlotIndex);
        }

        private void BindListeners()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(Close);
                closeButton.onClick.AddListener(Close);
            }

            if (previewView != null)
            {
                previewView.SelectTargetClicked -= ConfirmSelection;
                previewView.SelectTargetClicked += ConfirmSelection;
            }
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // For the same context, subscriptions are recreated only if they were cleared, for
            // example by OnDisable, which avoids subscribing twice.
            if (ReferenceEquals(context, runtimeContext))
            {
                if (subscriptions.Count == 0)
                {
                    SubscribeToRuntimeEvents();
                }
                return;
            }

            ClearSubscriptions();
            context = runtimeContext;
            SubscribeToRuntimeEvents();
        }

        private void SubscribeToRuntimeEvents()
        {
            if (InternetCafeGameRoot.HasInstance)
            {
                // The language subscription is on the application event bus, so it is made even
                // when no game context exists.
                subscriptions.Add(InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                    _ => Refresh()));
            }

            if (context == null || context.Events == null)
            {
                return;
            }

            subscriptions.Add(context.Events.Subscribe<PcPurchased>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<PcComponentInstalled>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<PcComponentReplaced>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcInstalled>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<ReadyPcReplaced>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<BuildPcInstalled>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<BuildPcReplaced>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<GameplayModifiersChanged>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<HardwareUnlockChanged>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<PcStoreTagsChanged>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<ResearchEffectsChanged>(_ => Refresh()));
            subscriptions.Add(context.Events.Subscribe<MarketOffersRefreshed>(_ => Refresh()));
            // Money changes only set the queue flag; LateUpdate applies them with the throttle.
            subscriptions.Add(context.Events.Subscribe<MoneyChanged>(_ => walletRefreshQueued = true));
            subscriptions.Add(context.Events.Subscribe<CurrentNetworkChanged>(_ => Refresh()));
        }

        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        private PcAffordableUpgradeSummary GetAffordableUpgradeSummary(int slotIndex)
        {
            // The summary list is indexed by slot. Example: with 2 summaries, slot 2 is out of
            // range and the method returns null.
            if (affordableUpgradeSummaries == null
                || slotIndex < 0
                || slotIndex >= affordableUpgradeSummaries.Count)
            {
                return null;
            }

            PcAffordableUpgradeSummary summary = affordableUpgradeSummaries[slotIndex];
            // An entry counts only if its own SlotIndex equals the requested slot; otherwise the
            // method returns null.
            if (summary == null || summary.SlotIndex != slotIndex)
            {
                return null;
            }

            return summary;
        }

        private void ConfigureRootCanvasGroup(bool interactable)
        {
            GameObject target = root != null ? root : gameObject;
            // The CanvasGroup is optional; without one, the method does nothing.
            CanvasGroup group = target != null ? target.GetComponent<CanvasGroup>() : null;
            if (group == null)
            {
                return;
            }

            group.interactable = interactable;
            group.blocksRaycasts = interactable;
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                // A null value is shown as an empty string.
                text.text = value ?? string.Empty;
            }
        }
    }
}
