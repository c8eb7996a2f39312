/*
 * Fills the selected-PC dashboard panel from a DashboardSelectedPcSnapshot built for the chosen
 * slot, or from an empty snapshot when nothing is selected. The Refresh overloads and RenderSlot
 * decide which snapshot to build, taking the context from the caller or from InternetCafeGameRoot,
 * and Render passes it to every assigned subview. Render also shows the Buy PC button for empty
 * selected slots, creates and positions an overclock button priced from the slot's income, and
 * forwards the slot to the cafe preview. While the panel is enabled, a language-change
 * subscription bumps tooltipEpoch and re-renders. An affordable-upgrade summary is kept only while
 * it belongs to the selected slot.
 */
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Binds the selected PC panel while delegating panel areas to focused subviews.
    /// </summary>
    public sealed class DashboardSelectedPcView : MonoBehaviour
    {
        /// <summary>
        /// Fallback path under this transform, used when the Buy PC button is not assigned in the
        /// inspector.
        /// </summary>
        private const string BuyPcButtonPath = "SelectedPcRoot/GoToPCStore";

        [SerializeField]
        [Tooltip("Header area view for the selected PC panel.")]
        private SelectedPcHeaderView headerView;

        [SerializeField]
        [Tooltip("Earnings area view for the selected PC panel.")]
        private SelectedPcEarningsView earningsView;

        [SerializeField]
        [Tooltip("Session area view for the selected PC panel.")]
        private SelectedPcSessionView sessionView;

        [SerializeField]
        [Tooltip("Condition area view for the selected PC panel.")]
        private SelectedPcConditionView conditionView;

        [SerializeField]
        [Tooltip("Included parts area view for the selected PC panel.")]
        private SelectedPcIncludedPartsView includedPartsView;

        [SerializeField]
        [Tooltip("Rating area view for the selected PC panel.")]
        private SelectedPcRatingView ratingView;

        [SerializeField]
        [Tooltip("Modify PC area view for the selected PC panel.")]
        private SelectedPcModifyPcView modifyPcView;

        [SerializeField]
        [Tooltip("Cafe View preview area for the currently selected dashboard PC.")]
        private DashboardSelectedPcCafeView cafeView;

        [SerializeField]
        [Tooltip("Button shown only for an empty selected slot. Opens Ready PCs with that slot selected.")]
        private Button buyPcButton;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the Buy PC button.")]
        private TMP_Text buyPcButtonLabel;

        // --- Overclock button: hand-instantiated copy of the Buy PC button.
        //     Placed just below the RatingView with a 10px gap; labelled
        //     with the cost of the next overclock.

        private const float OverclockButtonGap = 10f;
        /// <summary>
        /// Smallest horizontal space reserved around the overclock label text when the button is
        /// resized.
        /// </summary>
        private const float OverclockLabelMinPadding = 40f;

        /// <summary>
        /// The overclock fields stay null until EnsureOverclockButton clones the Buy PC button.
        /// </summary>
        private Button overclockButton;
        private TMP_Text overclockButtonLabel;
        private TooltipTriggerView overclockTooltip;
        /// <summary>
        /// Width of the cloned button at creation; label-driven resizing never goes below it.
        /// </summary>
        private float overclockButtonBaseWidth;
        /// <summary>
        /// The last label text and font applied, so SetOverclockLabel can skip re-measuring when
        /// neither has changed.
        /// </summary>
        private string overclockLabelText;
        private TMP_FontAsset overclockLabelFont;

        private InternetCafeGameContext context;
        /// <summary>
        /// Dropped whenever the selected slot differs from the summary's slot.
        /// </summary>
        private PcAffordableUpgradeSummary affordableUpgradeSummary;
        private System.IDisposable languageChangedSubscription;
        private int selectedSlotIndex = -1;
        /// <summary>
        /// A counter raised on every enable and every language change, and handed to the included
        /// parts view with each render.
        /// </summary>
        private int tooltipEpoch = 1;

        internal bool TryGetIncludedPartsTutorialTarget(out RectTransform target)
        {
            target = null;
            return includedPartsView != null && includedPartsView.TryGetTutorialTarget(out target);
        }

        /// <summary>
        /// The Buy PC listener is added once here and removed in OnDestroy.
        /// </summary>
        private void Awake()
        {
            ResolveBuyPcButton();

            if (buyPcButton != null)
            {
                buyPcButton.onClick.AddListener(HandleBuyPcClicked);
            }
        }

        private void OnEnable()
        {
            tooltipEpoch++;
            BindLanguageChangedEvent();
            Refresh();
        }

        private void OnDisable()
        {
            ClearLanguageChangedEvent();
        }

        private void OnDestroy()
        {
            if (buyPcButton != null)
            {
                buyPcButton.onClick.RemoveListener(HandleBuyPcClicked);
            }

            if (overclockButton != null)
            {
                overclockButton.onClick.RemoveListener(HandleOverclockClicked);
            }

            ClearLanguageChangedEvent();
        }

        public void RenderNoSelection()
        {
            selectedSlotIndex = -1;
            affordableUpgradeSummary = null;
            Render(DashboardSelectedPcSnapshot.NoSelection());
        }

        /// <summary>
        /// A summary left over from another slot is cleared before rendering. A null context is
        /// left to the snapshot factory.
        /// </summary>
        public void RenderSlot(int slotIndex)
        {
            selectedSlotIndex = slotIndex;
            if (affordableUpgradeSummary != null && affordableUpgradeSummary.SlotIndex != selectedSlotIndex)
            {
                affordableUpgradeSummary = null;
            }
            EnsureContext();
            Render(DashboardSelectedPcSnapshot.FromContext(context, selectedSlotIndex));
        }

        /// <summary>
        /// Re-renders the stored slot; the language handler and both click handlers call it.
        /// </summary>
        public void Refresh()
        {
            BindLanguageChangedEvent();
            EnsureContext();
            if (context == null || selectedSlotIndex < 0)
            {
                RenderNoSelection();
                return;
            }

            RenderSlot(selectedSlotIndex);
        }

        public void Refresh(InternetCafeGameContext runtimeContext, int slotIndex)
        {
            Refresh(runtimeContext, slotIndex, null);
        }

        /// <summary>
        /// The summary is accepted only when its SlotIndex matches slotIndex. A null context or
        /// negative slot renders the empty state, which also forgets the slot.
        /// </summary>
        public void Refresh(
            InternetCafeGameContext runtimeContext,
            int slotIndex,
            PcAffordableUpgradeSummary upgradeSummary)
        {
            context = runtimeContext;
            affordableUpgradeSummary = upgradeSummary != null && upgradeSummary.SlotIndex == slotIndex
                ? upgradeSummary
                : null;
            if (context == null || slotIndex < 0)
            {
                RenderNoSelection();
                return;
            }

            RenderSlot(slotIndex);
        }

        /// <summary>
        /// Only fills a missing context, so one passed to Refresh is never replaced by the root's.
        /// </summary>
        private void EnsureContext()
        {
            if (context == null &&
                InternetCafeGameRoot.HasInstance &&
                InternetCafeGameRoot.Instance.HasContext)
            {
                InternetCafeGameRoot.TryGetContext(out context);
            }
        }

        /// <summary>
        /// Called from several render paths so that a game root which appears after OnEnable is
        /// still subscribed to on the next render. It is skipped while the panel is inactive or
        /// already subscribed.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            if (!isActiveAndEnabled ||
                languageChangedSubscription != null ||
                !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ =>
            {
                tooltipEpoch++;
                Refresh();
            });
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// Earnings and rating views are hidden and not rendered without a PC. The other subviews
        /// receive the snapshot in every case. The Buy PC label is reapplied on each render so it
        /// follows the current language.
        /// </summary>
        private void Render(DashboardSelectedPcSnapshot snapshot)
        {
            BindLanguageChangedEvent();
            var hasPc = snapshot != null && snapshot.HasPc;
            var showBuyPcButton = snapshot != null && snapshot.HasSelection && snapshot.IsEmpty;
            ResolveBuyPcButton();
            if (buyPcButton != null)
            {
                buyPcButton.gameObject.SetActive(showBuyPcButton);
            }
            SetText(buyPcButtonLabel, Loc.Get("dashboard.selected_pc.buy_pc"));
            if (headerView != null)
            {
                headerView.Render(snapshot);
            }

            if (earningsView != null)
            {
                earningsView.gameObject.SetActive(hasPc);
                if (hasPc)
                {
                    earningsView.Render(snapshot);
                }
            }

            if (sessionView != null)
            {
                sessionView.Render(snapshot);
            }

            if (conditionView != null)
            {
                conditionView.Render(snapshot);
            }

            if (includedPartsView != null)
            {
                includedPartsView.Render(snapshot, affordableUpgradeSummary, tooltipEpoch);
            }

            if (ratingView != null)
            {
                ratingView.gameObject.SetActive(hasPc);
                if (hasPc)
                {
                    ratingView.Render(snapshot);
                }
            }

            if (modifyPcView != null)
            {
                modifyPcView.Render(snapshot);
            }

            RenderOverclockButton(snapshot);

            if (cafeView != null)
            {
                // The cafe preview gets -1 for no selection and decides for itself whether the
                // slot can show the cafe view.
                var cafeSlotIndex = snapshot != null && snapshot.HasSelection ? snapshot.SlotIndex : -1;
                cafeView.Refresh(context, cafeSlotIndex);
            }
        }

        /// <summary>
        /// Rechecks the slot at click time because it may have been filled, locked or emptied since
        /// the last render. On a mismatch the panel re-renders instead of opening the store.
        /// </summary>
        private void HandleBuyPcClicked()
        {
            EnsureContext();
            if (context == null ||
                selectedSlotIndex < 0 ||
                !context.Pcs.TryGetSlot(selectedSlotIndex, out var slot) ||
                slot == null ||
                slot.IsLockedByCapacity ||
                !slot.IsEmpty)
            {
                Refresh();
                return;
            }

            InternetCafeUiRoot.Instance?.OpenPcStoreForReadyPcPurchase(selectedSlotIndex);
        }

        /// <summary>
        /// The button needs the rating view because it is placed beneath it. Its fee comes from the
        /// slot's income per second, and it is clickable only when the fee is above zero and the
        /// wallet can afford it.
        /// </summary>
        private void RenderOverclockButton(DashboardSelectedPcSnapshot snapshot)
        {
            if (context == null ||
                snapshot == null ||
                !snapshot.HasPc ||
                ratingView == null ||
                !context.Pcs.CanOfferOverclock(snapshot.SlotIndex))
            {
                if (overclockButton != null && overclockButton.gameObject.activeSelf)
                {
                    overclockButton.gameObject.SetActive(false);
                }
                return;
            }

            EnsureOverclockButton();
            if (overclockButton == null)
            {
                return;
            }

            var fee = context.Pcs.GetOverclockFee(context.Customers.GetIncomePerSecond(snapshot.SlotIndex));
            if (!overclockButton.gameObject.activeSelf)
            {
                overclockButton.gameObject.SetActive(true);
            }

            PlaceOverclockButton();
            overclockButton.interactable = fee > BigDouble.Zero && context.Wallet.CanAfford(fee);
            SetOverclockLabel(Loc.Format(
                "dashboard.selected_pc.overclock.button",
                BigDoubleFormatter.FormatMoneyCost(fee)));
            if (overclockTooltip != null)
            {
                overclockTooltip.SetTooltipContent(
                    Loc.Get("dashboard.selected_pc.overclock.title"),
                    Loc.Format("dashboard.selected_pc.overclock.tooltip", RegionalFormat.FormatInteger(3L, true, null)));
            }
        }

        /// <summary>
        /// Clones the Buy PC button into the same parent. Replacing onClick with a new event drops
        /// listeners serialized on the original, so the copy runs only the overclock handler.
        /// NoWrap keeps the label on one line so its preferred width can be measured.
        /// </summary>
        private void EnsureOverclockButton()
        {
            ResolveBuyPcButton();
            if (overclockButton != null || buyPcButton == null)
            {
                return;
            }

            var buttonObject = Instantiate(buyPcButton.gameObject, buyPcButton.transform.parent, false);
            buttonObject.name = "OverclockPc";
            overclockButton = buttonObject.GetComponent<Button>();
            overclockButton.onClick = new Button.ButtonClickedEvent();
            overclockButton.onClick.AddListener(HandleOverclockClicked);
            overclockButtonLabel = buttonObject.GetComponentInChildren<TMP_Text>(true);
            if (overclockButtonLabel != null)
            {
                overclockButtonLabel.textWrappingMode = TextWrappingModes.NoWrap;
            }
            var rect = buttonObject.transform as RectTransform;
            overclockButtonBaseWidth = rect != null ? rect.rect.width : 0f;

            overclockTooltip = buttonObject.GetComponent<TooltipTriggerView>();
            if (overclockTooltip == null)
            {
                overclockTooltip = buttonObject.AddComponent<TooltipTriggerView>();
            }
        }

        /// <summary>
        /// Shared buffer for GetWorldCorners, which orders corners bottom-left, top-left,
        /// top-right, bottom-right, so index 3 is bottom-right.
        /// </summary>
        private static readonly Vector3[] OverclockCorners = new Vector3[4];

        private void PlaceOverclockButton()
        {
            var buttonRect = overclockButton.transform as RectTransform;
            var parentRect = buttonRect != null ? buttonRect.parent as RectTransform : null;
            var ratingRect = ratingView.transform as RectTransform;
            if (buttonRect == null || parentRect == null || ratingRect == null)
            {
                return;
            }

            // Bottom-right corner of the RatingView mapped into the button's
            // parent space; the button's top-right corner is pinned there,
            // moved down by the gap.
            ratingRect.GetWorldCorners(OverclockCorners);
            var bottomRight = (Vector2)parentRect.InverseTransformPoint(OverclockCorners[3]);
            var center = new Vector2(0.5f, 0.5f);
            // With both anchors at the centre, anchoredPosition is an offset from the parent
            // rect's centre, which is why rect.center is subtracted from the local corner point.
            buttonRect.anchorMin = center;
            buttonRect.anchorMax = center;
            buttonRect.pivot = new Vector2(1f, 1f);
            buttonRect.anchoredPosition = bottomRight - parentRect.rect.center
                + new Vector2(0f, -OverclockButtonGap);
        }

        /// <summary>
        /// Example: button 160 wide, label rect 100 wide, so padding is max(40, 60) = 60. With
        /// preferred text width 123, (123 + 60) / 2 = 91.5 rounds up to 92, giving 184. That
        /// exceeds the base width of 160, and the result is capped at the rating view's width when
        /// that width is positive.
        /// </summary>
        private void SetOverclockLabel(string value)
        {
            if (overclockButtonLabel == null ||
                (overclockLabelFont == overclockButtonLabel.font &&
                    string.Equals(overclockLabelText, value, System.StringComparison.Ordinal)))
            {
                return;
            }

            overclockLabelText = value;
            overclockLabelFont = overclockButtonLabel.font;
            SetText(overclockButtonLabel, value);

            var buttonRect = overclockButton.transform as RectTransform;
            var ratingRect = ratingView != null ? ratingView.transform as RectTransform : null;
            if (buttonRect == null || overclockButtonBaseWidth <= 0f)
            {
                return;
            }

            var ownPadding = Mathf.Max(OverclockLabelMinPadding,
                buttonRect.rect.width - overclockButtonLabel.rectTransform.rect.width);
            var preferred = overclockButtonLabel.GetPreferredValues(value, Mathf.Infinity, Mathf.Infinity).x;
            var width = Mathf.Max(overclockButtonBaseWidth, Mathf.Ceil((preferred + ownPadding) * 0.5f) * 2f);
            if (ratingRect != null && ratingRect.rect.width > 0f)
            {
                width = Mathf.Min(width, ratingRect.rect.width);
            }

            buttonRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        /// <summary>
        /// A save is requested only after a successful overclock. Both outcomes re-render so the
        /// fee, affordability and visibility reflect the new state.
        /// </summary>
        private void HandleOverclockClicked()
        {
            EnsureContext();
            if (context == null || selectedSlotIndex < 0)
            {
                Refresh();
                return;
            }

            var result = context.Pcs.TryOverclockPc(
                selectedSlotIndex,
                context.Customers.GetIncomePerSecond(selectedSlotIndex));
            if (result.Failed)
            {
                Debug.LogWarning($"Overclock failed: {result.FailureReason} {result.Message}", this);
            }
            else if (InternetCafeGameRoot.HasInstance)
            {
                InternetCafeGameRoot.Instance.RequestSave();
            }

            Refresh();
        }

        /// <summary>
        /// The label is searched among the button's children, including inactive ones, and only
        /// when not assigned.
        /// </summary>
        private void ResolveBuyPcButton()
        {
            if (buyPcButton == null)
            {
                var buttonTransform = transform.Find(BuyPcButtonPath);
                if (buttonTransform != null)
                {
                    buyPcButton = buttonTransform.GetComponent<Button>();
                }
            }

            if (buyPcButtonLabel == null && buyPcButton != null)
            {
                buyPcButtonLabel = buyPcButton.GetComponentInChildren<TMP_Text>(true);
            }
        }

        /// <summary>
        /// A null value becomes an empty string; a null label is ignored.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
