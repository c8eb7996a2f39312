/*
 * Runs the auto builder window. It reads an AutoBuilderService through an AutoBuilderUiBinding,
 * shows its status, budget, rules, upgrade cards and Recent Work list, and sends every button or
 * option click back to the service. Binding callbacks drive the full redraw: HandleChanged calls
 * RenderAll and HandleJobFinished starts the install effects. Each frame, Update runs
 * TickStatusBlink and then RenderLive, which handle the job bar, timer, headline dots, pip and row
 * animations, a throttled recheck of the next job and the eased money counters. A finished install
 * sets statusDeferred, which freezes the status area until the icon blink ends. The window closes
 * itself whenever the service is missing or locked.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Root script of PF_AutoBuilderWindow -- the auto builder management window.
    // Two clone templates live in the prefab, both inactive:
    //   the tray icon template  -> TaskbarView clones it next to the clock
    //   the store button template -> PCStoreTabsView clones it into its tab row
    public sealed class AutoBuilderWindowView : MonoBehaviour
    {
        /// <summary>
        /// Path under a Resources folder, without extension; LoadPrefab loads the window component
        /// from it.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/PF_AutoBuilderWindow";
        /// <summary>
        /// ShareMin and ShareMax only decide when RenderAll greys the share arrows. The click
        /// handlers add or subtract ShareStep and hand the result to the service.
        /// </summary>
        private const int ShareMin = 5;
        private const int ShareMax = 50;
        private const int ShareStep = 5;
        /// <summary>
        /// Interval for the throttled block in RenderLive: next job cost, upgrade card buyability
        /// and the status recheck. RenderAll zeroes moneyTimer so that block runs at once.
        /// </summary>
        private const float MoneyRefreshSeconds = 0.25f;
        // How long a freshly installed row stays fully highlighted before its
        // highlight fades.
        private const float NewRowSeconds = 3f;
        /// <summary>
        /// Passed to Win98BlockProgressBar.Create in Awake to build capMeter inside tierPipsRoot.
        /// </summary>
        public static readonly Win98BlockProgressBar.Layout CapMeterLayout = new Win98BlockProgressBar.Layout(10, 6, 2, 14, 2f);
        /// <summary>
        /// Canvas-unit gap that RenderTier keeps between the right edge of the pips root and the
        /// left edge of the tier value's text.
        /// </summary>
        private const float TierPipsGap = 19.2f;
        // Money eases toward the service's numbers instead of jumping.
        private const float CountSmoothSeconds = 0.1225f;
        /// <summary>
        /// Minimum time between repaints of the cash and receives texts while their counters are
        /// still moving.
        /// </summary>
        private const float CountTextSeconds = 0.05f;
        /// <summary>
        /// Count snaps a counter to its target once it is within max(0.005, |target| × 1e-6). For a
        /// target of 1,000,000 the threshold is 1; for a target of 100 it is 0.005.
        /// </summary>
        private const double CountSettleFraction = 1e-06;
        private const double CountSettleMinimum = 0.005;
        /// <summary>
        /// The blink runs IconBlinkSteps steps of 0.12 s each, so it lasts 4 × 0.12 = 0.48 s before
        /// the status area is released.
        /// </summary>
        private const float IconBlinkStepSeconds = 0.12f;
        private const int IconBlinkSteps = 4;
        /// <summary>
        /// After the cap rises, one more pip lights every 0.12 s until the meter reaches the new
        /// cap.
        /// </summary>
        private const float PipStepSeconds = 0.12f;
        /// <summary>
        /// A new row slides in over 3 steps of 0.06 s each, 0.18 s in all. Step 3 is the resting
        /// position.
        /// </summary>
        private const float RowSlideStepSeconds = 0.06f;
        private const int RowSlideSteps = 3;
        /// <summary>
        /// Once NewRowSeconds has passed, the top row's highlight drops through steps 2, 1 and 0,
        /// each step lasting 0.2 s.
        /// </summary>
        private const float HighlightFadeStepSeconds = 0.2f;

        [Header("Window")]
        [SerializeField]
        [Tooltip("The window frame inside this full-screen layer; dragging the title bar moves it.")]
        private RectTransform window;

        /// <summary>
        /// ClampWindow adds this to the lowest allowed window centre, so the window's bottom edge
        /// stays this far above the layer's bottom edge.
        /// </summary>
        [Tooltip("Canvas units kept free at the bottom of the screen for the taskbar while the window is dragged.")]
        [SerializeField]
        private float bottomReserve = 110f;

        [Tooltip("Title bar close button (X).")]
        [SerializeField]
        private Button closeButton;

        [Header("Status")]
        [Tooltip("Status tile icon: the gear, the part being installed or saved for; blinks old > new part when a job finishes, dimmed while paused or idle.")]
        [SerializeField]
        private Image statusIcon;

        [Tooltip("Pixel effects on the status icon: colour rising while it saves up for a part, a shine sweep while it installs. Optional.")]
        [SerializeField]
        private AutoBuilderStatusIconFx statusIconFx;

        [Tooltip("Played once when a job installs while the window is open (the Defrag drive-complete clip). Optional.")]
        [SerializeField]
        private AudioClip jobDoneClip;

        [Tooltip("Status headline, for example Installing Memory.")]
        [SerializeField]
        private TMP_Text statusTitleText;

        [Tooltip("Status detail line, for example Desk-07 · old part > new part.")]
        [SerializeField]
        private TMP_Text statusDetailText;

        [Tooltip("Segmented bar of the running job.")]
        [SerializeField]
        private Win98SegmentedProgressBar jobBar;

        [Tooltip("Time left of the running job.")]
        [SerializeField]
        private TMP_Text jobTimeText;

        [Tooltip("Pause / Resume button.")]
        [SerializeField]
        private Button pauseButton;

        [Tooltip("Pause / Resume button label.")]
        [SerializeField]
        private TMP_Text pauseLabel;

        [Header("Budget")]
        [Tooltip("Lowers the income share by one step.")]
        [SerializeField]
        private Button shareDownButton;

        [Tooltip("Arrow on the lower-share button; greyed with the button.")]
        [SerializeField]
        private Image shareDownArrow;

        [Tooltip("Raises the income share by one step.")]
        [SerializeField]
        private Button shareUpButton;

        [Tooltip("Arrow on the raise-share button; greyed with the button.")]
        [SerializeField]
        private Image shareUpArrow;

        [Tooltip("Income share field, for example 20%.")]
        [SerializeField]
        private TMP_Text shareValueText;

        [Tooltip("What the builder takes from income now, for example +$518/s.")]
        [SerializeField]
        private TMP_Text receivesValueText;

        [Tooltip("The builder's own cash.")]
        [SerializeField]
        private TMP_Text cashValueText;

        [Tooltip("Builder cash against the cost of the next job.")]
        [SerializeField]
        private Win98SegmentedProgressBar cashBar;

        [Tooltip("Cost of the job it saves for.")]
        [SerializeField]
        private TMP_Text nextJobValueText;

        [Header("Rules")]
        [Tooltip("Order radio: Weakest PC first.")]
        [SerializeField]
        private AutoBuilderOptionView weakestOption;

        [Tooltip("Order radio: Cheapest part first.")]
        [SerializeField]
        private AutoBuilderOptionView cheapestOption;

        [Tooltip("Check box: Upgrade parts.")]
        [SerializeField]
        private AutoBuilderOptionView upgradePartsOption;

        [Tooltip("Check box: Set up empty desks (locked until its research).")]
        [SerializeField]
        private AutoBuilderOptionView emptyDesksOption;

        [Tooltip("Part limit value, for example Tier 3. Right-aligned; the cap meter sits left of its text.")]
        [SerializeField]
        private TMP_Text tierText;

        // Where the right edge of TierText's rect sits; kept so the pips root can
        // slide left as the value's width changes.
        private float tierTextRight;

        [Tooltip("Holder of the part-limit meter, sized to CapMeterLayout (pivot on its right edge); the Win98 block bar is built inside it.")]
        [SerializeField]
        private RectTransform tierPipsRoot;

        // The run-time meter inside tierPipsRoot; newly reached pips light up one
        // by one (see TickPips).
        private Win98BlockProgressBar capMeter;

        [Header("Upgrades")]
        [Tooltip("Work Speed upgrade card.")]
        [SerializeField]
        private AutoBuilderUpgradeCardView speedCard;

        [Tooltip("Extra Hands upgrade card.")]
        [SerializeField]
        private AutoBuilderUpgradeCardView handsCard;

        [Header("Recent Work")]
        [Tooltip("Rows of the Recent Work list, newest first.")]
        [SerializeField]
        private AutoBuilderRecentRowView[] recentRows;

        // Each row's resting anchored position, captured in Awake.
        private Vector2[] recentRowRest;

        [Tooltip("Line shown while nothing was installed yet.")]
        [SerializeField]
        private GameObject recentEmpty;

        [Header("Entry Points")]
        [Tooltip("Inactive tray icon template; TaskbarView clones it next to the clock.")]
        [SerializeField]
        private AutoBuilderTrayIconView trayIconTemplate;

        [Tooltip("Inactive PC Store button template; PCStoreTabsView clones it into its tab row.")]
        [SerializeField]
        private AutoBuilderStoreButtonView storeButtonTemplate;

        /// <summary>
        /// Created in Awake and enabled or disabled with this component. It supplies Service and
        /// Context, and it calls HandleChanged and HandleJobFinished.
        /// </summary>
        private AutoBuilderUiBinding binding;
        /// <summary>
        /// The status icon's sprite as set in the prefab. ResolveStatusSprite falls back to it, and
        /// it is the blink's new sprite for jobs that are not part upgrades.
        /// </summary>
        private Sprite statusGearSprite;
        /// <summary>
        /// Pointer and window position recorded when a drag begins. DragWindow adds the total
        /// pointer offset to these values instead of adding up per-event deltas.
        /// </summary>
        private Vector2 dragStartPointer;
        private Vector2 dragStartPosition;
        /// <summary>
        /// Counts down with unscaled time; at zero or below, RenderLive runs its throttled block
        /// and resets it to MoneyRefreshSeconds.
        /// </summary>
        private float moneyTimer;
        /// <summary>
        /// Counts down between counter text repaints; TickCounters resets it to CountTextSeconds on
        /// each repaint.
        /// </summary>
        private float countTextTimer;
        /// <summary>
        /// Unscaled time of the last install, which drives the row slide and highlight. It is -1
        /// when the rows have settled.
        /// </summary>
        private float newRowTime = -1f;
        /// <summary>
        /// The whole second last written to jobTimeText; -1 means no job. int.MinValue never
        /// matches a real value, so setting it forces the next repaint.
        /// </summary>
        private int shownTimerSecond = int.MinValue;
        /// <summary>
        /// IsWorking as it was at the last RenderStatus. RenderLive compares it with the live value
        /// to catch a status change that came without an event.
        /// </summary>
        private bool installing;

        // While a working headline ending in "..." is shown, its dots are revealed
        // one by one through maxVisibleCharacters; -1 otherwise.
        private int headlineDotsBase = -1;
        /// <summary>
        /// Dot count last applied to maxVisibleCharacters. -1 forces RenderLive to apply the next
        /// count.
        /// </summary>
        private int shownDots = -1;

        // The icon blinks between the old and new part for a few steps after a job
        // installs -- -1 while it sits still. statusDeferred holds the status area
        // until the blink ends.
        private float iconBlinkStart = -1f;
        private bool statusDeferred;

        /// <summary>
        /// Snapshot of the next job as of the last RenderStatus. IsShownStatusJob compares the live
        /// next job against these fields.
        /// </summary>
        private bool shownStatusHasNext;
        private AutoBuilderJobKind shownStatusKind;
        private int shownStatusSlot;
        private string shownStatusPartId;
        /// <summary>
        /// Buyability as of the last RenderCards. RenderLive redraws the cards when either value
        /// changes between events.
        /// </summary>
        private bool shownCanBuySpeed;
        private bool shownCanBuyHands;
        /// <summary>
        /// -1 until the first RenderTier, which makes the first display snap the pips instead of
        /// animating them.
        /// </summary>
        private int shownTier = -1;

        // Number the pip strip is lit to while it eases toward the actual cap.
        private int pipsLit;
        /// <summary>
        /// Start time and starting lit count of the current pip fill. TickPips counts steps from
        /// these values.
        /// </summary>
        private float pipStart;
        private int pipFrom;
        /// <summary>
        /// Last applied slide and highlight steps. -1 forces TickRecentMotion to apply the steps
        /// again.
        /// </summary>
        private int shownSlideStep = -1;
        private int shownHighlightStep = -1;
        /// <summary>
        /// Next job cost last written to nextJobValueText. shownNext is also the divisor for the
        /// cash bar fill in TickCounters.
        /// </summary>
        private bool nextShown;
        private BigDouble shownNext;

        // The counters behind CashValueText/ReceivesValueText; velocities for the
        // smoothing, written values for throttled formatting.
        private bool countersSeeded;
        /// <summary>
        /// The context the counters were seeded from. A different context re-seeds them, so the
        /// counters jump to the new values instead of easing from the old ones.
        /// </summary>
        private InternetCafeGameContext seededContext;
        private BigDouble countCash;
        private BigDouble countCashVelocity;
        private BigDouble countTaken;
        private BigDouble countTakenVelocity;
        /// <summary>
        /// Values last written to the two counter texts. The Written flags being false forces a
        /// rewrite even when the values are equal.
        /// </summary>
        private BigDouble writtenCash;
        private BigDouble writtenTaken;
        private bool cashWritten;
        private bool takenWritten;
        /// <summary>
        /// Sprites alternated by TickStatusBlink. A null old sprite means the even steps hide the
        /// icon.
        /// </summary>
        private Sprite blinkOldSprite;
        private Sprite blinkNewSprite;

        public bool IsVisible
        {
            // Uses activeSelf, so this reads true even while a parent object is inactive.
            get { return gameObject.activeSelf; }
        }

        public AutoBuilderTrayIconView TrayIconTemplate
        {
            get { return trayIconTemplate; }
        }

        public AutoBuilderStoreButtonView StoreButtonTemplate
        {
            get { return storeButtonTemplate; }
        }

        // Loads the window prefab from Resources; null when it is missing.
        public static AutoBuilderWindowView LoadPrefab()
        {
            return Resources.Load<AutoBuilderWindowView>(ResourcePath);
        }

        // Instantiates the prefab under parent at siblingIndex, inactive.
        public static AutoBuilderWindowView Create(Transform parent, int siblingIndex)
        {
            // A null parent returns null without loading anything.
            AutoBuilderWindowView prefab = parent != null ? LoadPrefab() : null;

            if (prefab == null)
            {
                return null;
            }

            AutoBuilderWindowView view = Object.Instantiate(prefab, parent, false);
            // The new instance starts hidden; Open shows it.
            view.gameObject.SetActive(false);
            // Clamps into the parent's child range, which now includes the new view. A negative
            // index goes first and an index that is too large goes last.
            view.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
            return view;
        }

        public void Open()
        {
            // Activating runs OnEnable, which enables the binding and re-seeds the counters.
            // ClampWindow then fits any earlier dragged position to the current layer size.
            gameObject.SetActive(true);
            ClampWindow();
        }

        public void Close()
        {
            // Deactivating runs OnDisable, which disables the binding and clears the blink and row
            // animations.
            gameObject.SetActive(false);
        }

        // Closing window, not game: Escape is this layer's to consume.
        public void HandleEscape()
        {
            Close();
        }

        /// <summary>
        /// Acts only on a sibling under the same parent. It moves this layer to the other layer's
        /// index only when this layer is on the wrong side. For example, with this layer at 2, the
        /// other at 5 and inFront true, SetSiblingIndex(5) puts this layer at 5 and shifts the
        /// other down to 4.
        /// </summary>
        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            if (otherLayer == null || otherLayer.parent != transform.parent)
            {
                return;
            }

            int otherIndex = otherLayer.GetSiblingIndex();
            int index = transform.GetSiblingIndex();

            // && binds tighter than ||, so each side of the || is one complete case.
            if (inFront && index < otherIndex || !inFront && index > otherIndex)
            {
                transform.SetSiblingIndex(otherIndex);
            }
        }

        public bool IsInFrontOf(Transform otherLayer)
        {
            // A later sibling index draws on top in Unity UI, so a higher index means this layer
            // is in front.
            return otherLayer != null
                && otherLayer.parent == transform.parent
                && transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();
        }

        public void BeginWindowDrag(PointerEventData eventData)
        {
            if (window == null)
            {
                return;
            }

            // Both points are in the layer's local space, the same space as anchoredPosition, so
            // their difference moves the window directly.
            TryGetLayerPoint(eventData, out dragStartPointer);
            dragStartPosition = window.anchoredPosition;
        }

        public void DragWindow(PointerEventData eventData)
        {
            Vector2 point;

            if (window == null || !TryGetLayerPoint(eventData, out point))
            {
                return;
            }

            // Example: the drag starts with the pointer at (100, 50) and the window at (0, 0); the
            // pointer now at (130, 40) puts the window at (30, -10) before clamping.
            window.anchoredPosition = dragStartPosition + (point - dragStartPointer);
            ClampWindow();
        }

        private void Awake()
        {
            // The binding calls back into this view when the service changes and when a job
            // finishes.
            binding = new AutoBuilderUiBinding(HandleChanged, HandleJobFinished);

            if (statusIcon != null)
            {
                // Saved before any render replaces the icon's sprite.
                statusGearSprite = statusIcon.sprite;
            }

            if (recentRows != null)
            {
                // Rest positions are captured before any slide offset is applied. ApplyRowSlide
                // always offsets from these values.
                recentRowRest = new Vector2[recentRows.Length];

                for (int i = 0; i < recentRows.Length; i++)
                {
                    recentRowRest[i] = recentRows[i] != null
                        ? ((RectTransform)recentRows[i].transform).anchoredPosition
                        : Vector2.zero;
                }
            }

            if (tierText != null)
            {
                RectTransform tierTextRect = tierText.rectTransform;
                // Right edge = x + width × (1 − pivot.x). Example: x 200, width 120, pivot 0.5
                // gives 260. It uses sizeDelta as the width.
                tierTextRight = tierTextRect.anchoredPosition.x + tierTextRect.sizeDelta.x
                    * (1f - tierTextRect.pivot.x);
            }

            if (tierPipsRoot != null)
            {
                // The meter is built at run time inside the holder; RenderTier later moves the
                // holder.
                capMeter = Win98BlockProgressBar.Create(tierPipsRoot, Vector2.zero, CapMeterLayout);
            }

            AddListener(closeButton, Close);
            AddListener(pauseButton, HandlePauseClicked);
            AddListener(shareDownButton, HandleShareDown);
            AddListener(shareUpButton, HandleShareUp);
            AutoBuilderPointerRelay.EnsureRepeat(shareDownButton);
            AutoBuilderPointerRelay.EnsureRepeat(shareUpButton);
            ButtonClickSfx.Ensure(closeButton);
            ButtonClickSfx.Ensure(pauseButton);
            ButtonClickSfx.Ensure(shareDownButton);
            ButtonClickSfx.Ensure(shareUpButton);

            // Each option callback reads Service at click time and does nothing without one. The
            // radios set a fixed order, while the check boxes flip the service's current value
            // rather than a value stored in the UI.
            if (weakestOption != null)
            {
                weakestOption.Initialize(delegate
                {
                    if (Service != null)
                    {
                        Service.SetOrder(AutoBuilderOrder.WeakestPcFirst);
                    }
                });
            }

            if (cheapestOption != null)
            {
                cheapestOption.Initialize(delegate
                {
                    if (Service != null)
                    {
                        Service.SetOrder(AutoBuilderOrder.CheapestPartFirst);
                    }
                });
            }

            if (upgradePartsOption != null)
            {
                upgradePartsOption.Initialize(delegate
                {
                    AutoBuilderService service = Service;

                    if (service != null)
                    {
                        service.SetUpgradePartsEnabled(!service.UpgradePartsEnabled);
                    }
                });
            }

            if (emptyDesksOption != null)
            {
                emptyDesksOption.Initialize(delegate
                {
                    AutoBuilderService service = Service;

                    if (service != null)
                    {
                        service.SetEmptyDesksEnabled(!service.EmptyDesksEnabled);
                    }
                });
            }

            if (speedCard != null)
            {
                // The card only asks the service to buy; the service decides whether the purchase
                // happens.
                speedCard.Initialize(delegate
                {
                    if (Service != null)
                    {
                        Service.TryBuySpeedUpgrade();
                    }
                });
            }

            if (handsCard != null)
            {
                handsCard.Initialize(delegate
                {
                    if (Service != null)
                    {
                        Service.TryBuyHandsUpgrade();
                    }
                });
            }
        }

        private void OnEnable()
        {
            // Re-seeding makes a reopened window show the current cash at once instead of easing
            // from the amount shown when it last closed.
            countersSeeded = false;

            if (binding != null)
            {
                binding.Enable();
            }
        }

        private void OnDisable()
        {
            if (binding != null)
            {
                binding.Disable();
            }

            // Clears any half-run blink and slide so a reopened window starts clean.
            // ApplyRowSlide(RowSlideSteps) returns every row to its rest position.
            iconBlinkStart = -1f;
            statusDeferred = false;
            newRowTime = -1f;
            ApplyRowSlide(RowSlideSteps);
        }

        private void OnDestroy()
        {
            // Unhooks the four buttons hooked up in Awake.
            RemoveListener(closeButton, Close);
            RemoveListener(pauseButton, HandlePauseClicked);
            RemoveListener(shareDownButton, HandleShareDown);
            RemoveListener(shareUpButton, HandleShareUp);
        }

        private void Update()
        {
            AutoBuilderService service = Service;

            // Closing deactivates the object, so Update stops running until Open is called again.
            if (service == null || !service.IsUnlocked)
            {
                Close();
                return;
            }

            // Blink steps run before RenderLive so a blink that just ended
            // restores the status before this frame's live render.
            TickStatusBlink(service);
            RenderLive(service, false);
        }

        private AutoBuilderService Service
        {
            get { return binding != null ? binding.Service : null; }
        }

        /// <summary>
        /// A service change triggers a full redraw, but only while the service is unlocked; Update
        /// closes the window otherwise.
        /// </summary>
        private void HandleChanged()
        {
            AutoBuilderService service = Service;

            if (service == null || !service.IsUnlocked)
            {
                return;
            }

            RenderAll(service);
        }

        private void HandleJobFinished(AutoBuilderJobFinished finished)
        {
            // Jobs that finished without installing get no effects.
            if (!finished.Installed)
            {
                return;
            }

            // Restarts the row slide and highlight. The -1 values make the next TickRecentMotion
            // apply the new steps.
            newRowTime = Time.unscaledTime;
            shownSlideStep = -1;
            shownHighlightStep = -1;

            UiSfxService uiSfxService = UiSfxService.Instance;

            // The clip plays only while the window frame itself is active.
            if (jobDoneClip != null && uiSfxService != null
                && window != null && window.gameObject.activeSelf)
            {
                uiSfxService.PlayButtonClick(jobDoneClip);
            }

            if (statusIcon == null)
            {
                return;
            }

            // Blink old part > new part; jobs other than a part upgrade blink the
            // gear against a blank icon.
            blinkNewSprite = statusGearSprite;
            blinkOldSprite = null;

            InternetCafeUiRoot root = InternetCafeUiRoot.Instance;

            // The two icon lookups are independent. If only the new part's icon is found,
            // blinkOldSprite stays null and the even steps hide the icon.
            if (finished.Job.Kind == AutoBuilderJobKind.Part && root != null)
            {
                Sprite newSprite;

                if (root.TryGetPcComponentIcon(finished.Job.ToComponentId, out newSprite) && newSprite != null)
                {
                    blinkNewSprite = newSprite;
                }

                Sprite oldSprite;

                if (root.TryGetPcComponentIcon(finished.Job.FromComponentId, out oldSprite) && oldSprite != null)
                {
                    blinkOldSprite = oldSprite;
                }
            }

            // Freezes the status area. The FX look is cleared, the tint reset, the bar filled and
            // the timer set to 0, so the finished job reads as complete during the blink.
            iconBlinkStart = Time.unscaledTime;
            statusDeferred = true;

            if (statusIconFx != null)
            {
                statusIconFx.Apply(AutoBuilderStatusIconFx.Look.None, null);
            }

            statusIcon.color = Color.white;

            if (jobBar != null)
            {
                jobBar.SetNormalizedValue(1f);
            }

            SetText(jobTimeText, AutoBuilderUiText.Timer(0));
            // Recorded as shown, so after the blink RenderLive repaints the timer as soon as the
            // live second differs from 0.
            shownTimerSecond = 0;
        }

        // Steps the blink toggles (old, new, old, new), then releases the status
        // area and renders the current status.
        private void TickStatusBlink(AutoBuilderService service)
        {
            if (iconBlinkStart < 0f || statusIcon == null)
            {
                return;
            }

            // Example: 0.30 s after the install, step = floor(0.30 / 0.12) = 2, an old-part step.
            int step = Mathf.FloorToInt((Time.unscaledTime - iconBlinkStart) / IconBlinkStepSeconds);

            if (step >= IconBlinkSteps)
            {
                iconBlinkStart = -1f;
                statusIcon.enabled = true;
                statusDeferred = false;
                // The status is released and rendered here, and Update then calls RenderLive in
                // the same frame.
                RenderStatus(service);
                return;
            }

            // Steps 0 to 3 show old, new, old, new. Without an old sprite, the even steps keep the
            // new sprite but hide the icon.
            bool isNewToggle = (step & 1) == 1;
            Sprite sprite = isNewToggle ? blinkNewSprite
                : blinkOldSprite != null ? blinkOldSprite : blinkNewSprite;
            bool shown = isNewToggle || blinkOldSprite != null;

            if (statusIcon.sprite != sprite)
            {
                statusIcon.sprite = sprite;
            }

            if (statusIcon.enabled != shown)
            {
                statusIcon.enabled = shown;
            }
        }

        private void HandlePauseClicked()
        {
            AutoBuilderService service = Service;

            if (service != null)
            {
                service.SetPaused(!service.IsPaused);
            }
        }

        private void HandleShareDown()
        {
            AutoBuilderService service = Service;

            if (service != null)
            {
                // Example: a share of 20 asks for 15. Limiting the value is left to
                // SetSharePercent.
                service.SetSharePercent(service.SharePercent - ShareStep);
            }
        }

        private void HandleShareUp()
        {
            AutoBuilderService service = Service;

            if (service != null)
            {
                service.SetSharePercent(service.SharePercent + ShareStep);
            }
        }

        // The part being worked on -- installing, or saved up for -- as its
        // game picture; falls back to the sprite captured in Awake.
        private Sprite ResolveStatusSprite(AutoBuilderService service)
        {
            // While installing, the first active job's target part is used. Otherwise the part is
            // used only when the service is saving up for a next job that is a part upgrade.
            string componentId = null;

            if (installing)
            {
                IReadOnlyList<AutoBuilderJobInfo> jobs = service.ActiveJobs;

                if (jobs.Count > 0 && jobs[0].Kind == AutoBuilderJobKind.Part)
                {
                    componentId = jobs[0].ToComponentId;
                }
            }
            else
            {
                AutoBuilderJobInfo next;

                if (service.Status == AutoBuilderStatus.SavingUp
                    && service.TryGetNextJob(out next)
                    && next.Kind == AutoBuilderJobKind.Part)
                {
                    componentId = next.ToComponentId;
                }
            }

            Sprite sprite;

            if (!string.IsNullOrEmpty(componentId)
                && InternetCafeUiRoot.Instance != null
                && InternetCafeUiRoot.Instance.TryGetPcComponentIcon(componentId, out sprite)
                && sprite != null)
            {
                return sprite;
            }

            return statusGearSprite;
        }

        private void RenderStatus(AutoBuilderService service)
        {
            // Updated even while deferred, so RenderLive compares against the current value.
            installing = AutoBuilderUiText.IsWorking(service);

            // The finished job's blink plays out first (HandleJobFinished); the
            // next headline shows once the blink is over.
            if (statusDeferred)
            {
                return;
            }

            string title = AutoBuilderUiText.Headline(service);

            // Reset on every render; only a working headline ending in "..." sets it again.
            headlineDotsBase = -1;

            if (installing)
            {
                string working = AutoBuilderUiText.WorkingHeadline(title);

                // A working headline ending in "..." reveals its dots one by one
                // instead of showing them all at once.
                if (working.EndsWith("...", System.StringComparison.Ordinal))
                {
                    // The base is the index of the first dot. Example: "Installing..." has length
                    // 13, so the base is 10 and maxVisibleCharacters runs from 10 up to 10 plus
                    // the dot count.
                    headlineDotsBase = working.Length - 3;
                }

                title = working;
            }

            SetText(statusTitleText, title);

            // Forces RenderLive to apply the first dot count for this headline.
            shownDots = -1;

            if (statusTitleText != null && headlineDotsBase < 0)
            {
                // Lifts the character limit left behind by an earlier dotted headline.
                statusTitleText.maxVisibleCharacters = 99999;
            }

            AutoBuilderJobInfo nextJob;

            // The out value is recorded even when there is no next job. IsShownStatusJob ignores
            // those fields when hasNext is false.
            shownStatusHasNext = service.TryGetNextJob(out nextJob);
            shownStatusKind = nextJob.Kind;
            shownStatusSlot = nextJob.SlotIndex;
            shownStatusPartId = nextJob.ToComponentId;
            SetText(statusDetailText, AutoBuilderUiText.Detail(service));

            if (statusIcon != null)
            {
                // The finished job's blink may have left it disabled or off-colour.
                statusIcon.enabled = true;
                // The icon is dimmed whenever IsDimmed reports true.
                statusIcon.color = AutoBuilderUiText.IsDimmed(service)
                    ? AutoBuilderUiText.DimmedTint : Color.white;

                Sprite partSprite = ResolveStatusSprite(service);

                statusIcon.sprite = partSprite;

                if (statusIconFx != null)
                {
                    // Installing gets the installing look. Saving up gets the saving look only
                    // with a next job; every other case gets none. The effect receives the same
                    // sprite as the icon.
                    statusIconFx.Apply(installing
                        ? AutoBuilderStatusIconFx.Look.Installing
                        : service.Status == AutoBuilderStatus.SavingUp && shownStatusHasNext
                            ? AutoBuilderStatusIconFx.Look.Saving
                            : AutoBuilderStatusIconFx.Look.None, partSprite);
                }
            }
        }

        // Whether the next job still matches the one the status shows.
        private bool IsShownStatusJob(bool hasNext, AutoBuilderJobInfo next)
        {
            // Matches when both have no next job, or when both have one with the same kind, desk
            // slot and target part id. A change in any of these makes RenderLive redraw the
            // status.
            return hasNext == shownStatusHasNext
                && (!hasNext || next.Kind == shownStatusKind
                    && next.SlotIndex == shownStatusSlot
                    && string.Equals(next.ToComponentId, shownStatusPartId, System.StringComparison.Ordinal));
        }

        private void RenderAll(AutoBuilderService service)
        {
            RenderStatus(service);
            // The label names the action the button will take, so it reads resume while the
            // service is paused.
            SetText(pauseLabel, Loc.Get(service.IsPaused
                ? "autobuilder.status.resume" : "autobuilder.status.pause"));

            int share = service.SharePercent;

            SetText(shareValueText, RegionalFormat.FormatPercent(share, 0, 0));
            // Example: at a share of 5 the down arrow is greyed and disabled; at 50 the up arrow
            // is.
            SetArrow(shareDownButton, shareDownArrow, share > ShareMin);
            SetArrow(shareUpButton, shareUpArrow, share < ShareMax);

            if (weakestOption != null)
            {
                weakestOption.Render(service.Order == AutoBuilderOrder.WeakestPcFirst, false);
            }

            if (cheapestOption != null)
            {
                cheapestOption.Render(service.Order == AutoBuilderOrder.CheapestPartFirst, false);
            }

            if (upgradePartsOption != null)
            {
                upgradePartsOption.Render(service.UpgradePartsEnabled, false);
            }

            if (emptyDesksOption != null)
            {
                bool unlocked = service.EmptyDesksUnlocked;

                // While locked, the box shows unchecked and the second argument is true, and the
                // tooltip gives the locked text. Once unlocked, both tooltip strings are empty.
                emptyDesksOption.Render(unlocked && service.EmptyDesksEnabled, !unlocked);
                emptyDesksOption.SetTooltip(unlocked ? string.Empty : Loc.Get("autobuilder.rules.empty_desks"),
                    unlocked ? string.Empty : AutoBuilderUiText.EmptyDesksLocked());
            }

            RenderTier(service);
            RenderCards(service);
            RenderRecent(service);

            // Force the throttled readouts to repaint in the RenderLive below.
            moneyTimer = 0f;

            // While deferred, the timer stays at the 0 written by HandleJobFinished.
            if (!statusDeferred)
            {
                // Repaint the timer even if the same second is still shown.
                shownTimerSecond = int.MinValue;
            }

            // Clearing these flags makes the cash, receives and next cost texts rewrite even if
            // their values have not changed.
            cashWritten = false;
            takenWritten = false;
            nextShown = false;
            RenderLive(service, true);
        }

        private void RenderTier(AutoBuilderService service)
        {
            int tier = service.TierLimit;

            SetText(tierText, Loc.Format("autobuilder.rules.tier",
                new object[] { RegionalFormat.FormatInteger(tier, true) }));

            // When the cap rises, the fill starts from the pips already lit. Example: 3 lit and a
            // new tier of 5 gives 4 lit at once and 5 lit 0.12 s later in TickPips.
            if (tier > shownTier && shownTier >= 0)
            {
                // The cap rose: keep the lit pips, let the new ones fill in step by step.
                pipFrom = pipsLit;
                pipStart = Time.unscaledTime;
            }
            else if (tier != shownTier)
            {
                // First show or a downgrade: pips snap to the cap.
                pipFrom = tier;
                SetPipsLit(tier);
            }

            shownTier = tier;

            // Keep the pips a fixed gap to the left of the value, whatever its width.
            if (tierText != null && tierPipsRoot != null)
            {
                // The preferred width of the current text. Example: a right edge of 260 and a text
                // width of 60 put the pips root at x = 260 − 60 − 19.2 = 180.8.
                float tierTextPreferred = tierText.GetPreferredValues(tierText.text).x;

                tierPipsRoot.anchoredPosition = new Vector2(
                    tierTextRight - tierTextPreferred - TierPipsGap,
                    tierPipsRoot.anchoredPosition.y);
            }
        }

        private void RenderCards(AutoBuilderService service)
        {
            // Cached so RenderLive can tell when affordability changes between service events.
            shownCanBuySpeed = service.CanBuySpeedUpgrade;
            shownCanBuyHands = service.CanBuyHandsUpgrade;

            if (speedCard != null)
            {
                int speed = service.SpeedLevel;
                // At max level the card shows the current seconds per job; otherwise it shows the
                // next level's value.
                bool speedMaxed = speed >= service.MaxSpeedLevel;

                speedCard.Render(speed, service.MaxSpeedLevel, service.NextSpeedCost,
                    shownCanBuySpeed,
                    speedMaxed
                        ? Loc.Format("autobuilder.upgrade.speed.now",
                            new object[] { AutoBuilderUiText.Seconds(service.SecondsPerJob) })
                        : Loc.Format("autobuilder.upgrade.speed.next",
                            new object[] { AutoBuilderUiText.Seconds(service.GetSecondsPerJob(speed + 1)) }));
                speedCard.SetTooltip(Loc.Get("autobuilder.upgrade.speed.name"),
                    AutoBuilderUiText.SpeedTooltip(service));
            }

            if (handsCard != null)
            {
                int hands = service.HandsLevel;
                bool handsMaxed = hands >= service.MaxHandsLevel;
                int handsNow = service.JobsAtOnce;

                // Below max the text offers one more job at once; at max it uses a singular string
                // for exactly one job and a numbered string otherwise.
                string handsDetail = !handsMaxed
                    ? Loc.Format("autobuilder.upgrade.hands.next",
                        new object[] { RegionalFormat.FormatInteger(handsNow + 1, true) })
                    : handsNow == 1
                        ? Loc.Get("autobuilder.upgrade.hands.now_one")
                        : Loc.Format("autobuilder.upgrade.hands.now",
                            new object[] { RegionalFormat.FormatInteger(handsNow, true) });

                handsCard.Render(hands, service.MaxHandsLevel, service.NextHandsCost,
                    shownCanBuyHands, handsDetail);
                handsCard.SetTooltip(Loc.Get("autobuilder.upgrade.hands.name"),
                    AutoBuilderUiText.HandsTooltip(service));
            }
        }

        private void RenderRecent(AutoBuilderService service)
        {
            IReadOnlyList<AutoBuilderRecentEntry> entries = service.RecentWork;
            // A null list counts as empty. Rows past the entry count are hidden.
            int count = entries != null ? entries.Count : 0;

            for (int i = 0; recentRows != null && i < recentRows.Length; i++)
            {
                AutoBuilderRecentRowView row = recentRows[i];

                if (row == null)
                {
                    continue;
                }

                if (i >= count)
                {
                    row.Hide();
                    continue;
                }

                AutoBuilderRecentEntry entry = entries[i];

                row.Render(RegionalFormat.FormatGameTime(entry.GameTime),
                    PCStoreTargetDisplayFormatter.FormatDeskName(entry.SlotIndex),
                    AutoBuilderUiText.RecentWork(entry),
                    Loc.Format("autobuilder.recent.cost",
                        new object[] { BigDoubleFormatter.FormatMoneyCost(entry.Cost) }));
            }

            // The empty line shows only when there are no entries, and it is toggled only when its
            // state must change.
            if (recentEmpty != null && recentEmpty.activeSelf != (count == 0))
            {
                recentEmpty.SetActive(count == 0);
            }

            // A fresh list: every row shows its resting spot again.
            shownSlideStep = -1;
            shownHighlightStep = -1;
            TickRecentMotion();
        }

        // Newest row slides into place over a few steps, stays highlighted until
        // NewRowSeconds is up, then fades; called from RenderRecent and RenderLive.
        private void TickRecentMotion()
        {
            // Without a fresh install, every row rests and no row is highlighted.
            int slideStep = RowSlideSteps;
            int highlightStep = 0;

            if (newRowTime >= 0f)
            {
                float age = Time.unscaledTime - newRowTime;

                // Example: a row 0.07 s old is at step floor(0.07 / 0.06) = 1, still two thirds of
                // its height above rest.
                slideStep = Mathf.Min(RowSlideSteps, Mathf.FloorToInt(age / RowSlideStepSeconds));

                float highlightAge = age - NewRowSeconds;

                // Full highlight until NewRowSeconds, then the fade steps down
                // until the highlight is gone.
                highlightStep = highlightAge < 0f
                    ? RowSlideSteps
                    : 2 - Mathf.FloorToInt(highlightAge / HighlightFadeStepSeconds);

                if (highlightStep <= 0)
                {
                    highlightStep = 0;
                    newRowTime = -1f; // settled
                }
            }

            if (slideStep != shownSlideStep)
            {
                shownSlideStep = slideStep;
                ApplyRowSlide(slideStep);
            }

            if (highlightStep != shownHighlightStep)
            {
                shownHighlightStep = highlightStep;

                for (int i = 0; recentRows != null && i < recentRows.Length; i++)
                {
                    if (recentRows[i] != null)
                    {
                        // Only the top row, the newest one, gets the highlight.
                        recentRows[i].SetHighlightStep(i == 0 ? highlightStep : 0);
                    }
                }
            }
        }

        // Offsets every row above its resting spot by the part of its height not
        // yet slid; at step RowSlideSteps every row is at rest.
        private void ApplyRowSlide(int step)
        {
            for (int i = 0; recentRows != null && recentRowRest != null
                && i < recentRows.Length && i < recentRowRest.Length; i++)
            {
                if (recentRows[i] == null)
                {
                    continue;
                }

                RectTransform rect = (RectTransform)recentRows[i].transform;
                // Float arithmetic. Example: a row 24 units high at step 1 sits 24 × 2 / 3 = 16
                // units above rest; at step 3 the gap is 0.
                float gap = rect.rect.height * (RowSlideSteps - step) / RowSlideSteps;

                rect.anchoredPosition = recentRowRest[i] + new Vector2(0f, gap);
            }
        }

        private void SetPipsLit(int count)
        {
            // pipsLit is tracked even without a meter, because TickPips and RenderTier rely on it.
            pipsLit = count;

            if (capMeter != null)
            {
                capMeter.SetBlocks(count);
            }
        }

        // Newly added pips light up one by one.
        private void TickPips()
        {
            // Only rising fills are animated. The method does nothing once every pip is lit or
            // before any tier has been shown.
            if (pipsLit >= shownTier || shownTier < 0)
            {
                return;
            }

            // Capped at the tier, so late frames cannot overshoot. pipFrom + 1 lights the first
            // new pip right away.
            int target = Mathf.Min(shownTier,
                pipFrom + 1 + Mathf.FloorToInt((Time.unscaledTime - pipStart) / PipStepSeconds));

            if (target != pipsLit)
            {
                SetPipsLit(target);
            }
        }

        private void RenderLive(AutoBuilderService service, bool force)
        {
            // A finished job's blink owns the status area until it ends.
            if (!statusDeferred)
            {
                // Only the first active job drives the bar and timer.
                IReadOnlyList<AutoBuilderJobInfo> jobs = service.ActiveJobs;
                bool hasJob = jobs != null && jobs.Count > 0;
                AutoBuilderJobInfo job = hasJob ? jobs[0] : default(AutoBuilderJobInfo);

                if (jobBar != null)
                {
                    jobBar.SetNormalizedValue(hasJob ? job.Progress01 : 0f);
                }

                // Rounded up, so 2.1 s remaining shows as 3. -1 stands for no job and clears the
                // text.
                int second = hasJob ? Mathf.CeilToInt(job.RemainingSeconds) : -1;

                if (second != shownTimerSecond)
                {
                    shownTimerSecond = second;
                    SetText(jobTimeText, hasJob ? AutoBuilderUiText.Timer(second) : string.Empty);
                }

                // Reveal the headline's dots one by one.
                if (headlineDotsBase >= 0 && statusTitleText != null)
                {
                    // The current dot count, added to the base to set how many characters show.
                    int dots = AutoBuilderUiText.EllipsisDots();

                    if (dots != shownDots)
                    {
                        shownDots = dots;
                        statusTitleText.maxVisibleCharacters = headlineDotsBase + dots;
                    }
                }
            }

            // Pips and rows keep animating even while a blink holds the status area.
            TickPips();
            TickRecentMotion();

            // Unscaled time, so the window's timing does not depend on Time.timeScale.
            moneyTimer -= Time.unscaledDeltaTime;

            if (force || moneyTimer <= 0f)
            {
                moneyTimer = MoneyRefreshSeconds;

                AutoBuilderJobInfo next;
                bool hasNext = service.TryGetNextJob(out next);

                // Catches a status change that came without an event; a running
                // blink is left to play out.
                if (!statusDeferred)
                {
                    // Redraws when the working state flipped, or when idle and the next job
                    // differs from the one shown.
                    if (AutoBuilderUiText.IsWorking(service) != installing
                        || (!installing && !IsShownStatusJob(hasNext, next)))
                    {
                        RenderStatus(service);
                    }
                }

                // Cost of the next job, or a placeholder when there is none.
                BigDouble nextCost = hasNext ? next.Cost : BigDouble.Zero;

                if (!nextShown || nextCost != shownNext)
                {
                    nextShown = true;
                    shownNext = nextCost;
                    SetText(nextJobValueText, hasNext
                        ? BigDoubleFormatter.FormatMoneyCost(nextCost)
                        : Loc.Get("autobuilder.budget.next_none"));
                }

                // Redraws the cards only when either buy button's availability changed.
                if (service.CanBuySpeedUpgrade != shownCanBuySpeed
                    || service.CanBuyHandsUpgrade != shownCanBuyHands)
                {
                    RenderCards(service);
                }
            }

            TickCounters(service, force);
        }

        // The budget counters ease toward the service's cash and taken per second
        // instead of snapping; the text repaints on a throttled cadence, or at once
        // when forced or when both counters have settled.
        private void TickCounters(AutoBuilderService service, bool force)
        {
            BigDouble cashTarget = service.Cash;
            BigDouble takenTarget = service.TakenPerSecond;
            InternetCafeGameContext context = binding.Context;

            // Seeds the counters on the first tick after enabling, and again whenever the
            // binding's context changes.
            if (!countersSeeded || !ReferenceEquals(context, seededContext))
            {
                countersSeeded = true;
                seededContext = context;
                countCash = cashTarget;
                countTaken = takenTarget;
                countCashVelocity = BigDouble.Zero;
                countTakenVelocity = BigDouble.Zero;
            }

            float deltaTime = Time.unscaledDeltaTime;
            bool cashMoving = Count(ref countCash, ref countCashVelocity, cashTarget, deltaTime);
            bool takenMoving = Count(ref countTaken, ref countTakenVelocity, takenTarget, deltaTime);

            countTextTimer -= deltaTime;

            // Repaints when forced, when the timer runs out, or once both counters have settled,
            // so the final value shows without waiting.
            if (force || countTextTimer <= 0f || (!cashMoving && !takenMoving))
            {
                countTextTimer = CountTextSeconds;

                if (!cashWritten || countCash != writtenCash)
                {
                    cashWritten = true;
                    writtenCash = countCash;
                    SetText(cashValueText, BigDoubleFormatter.FormatMoneyFixed(countCash, 2));
                }

                if (!takenWritten || countTaken != writtenTaken)
                {
                    takenWritten = true;
                    writtenTaken = countTaken;
                    // A positive rate shows as "+" plus the amount with two decimals and "/s".
                    // Zero or a negative rate goes through FormatSignedMoneyPerSecond.
                    SetText(receivesValueText, countTaken > BigDouble.Zero
                        ? "+" + BigDoubleFormatter.FormatMoneyFixed(countTaken, 2) + "/s"
                        : BigDoubleFormatter.FormatSignedMoneyPerSecond(countTaken));
                }
            }

            if (cashBar != null)
            {
                // Fill = eased cash / next cost, clamped to 0–1. Example: 300 against a cost of
                // 1,200 gives 0.25. With no next job the fill is 0.
                float fill = shownNext > BigDouble.Zero
                    ? (float)(countCash / shownNext).ToDoubleClamped(0d, 1d) : 0f;

                cashBar.SetNormalizedValue(fill);

                // The status tile binds the same fraction for its colour gauge.
                if (statusIconFx != null)
                {
                    statusIconFx.SetFill(fill);
                }
            }
        }

        // One eased step towards target; snaps (and stops) once closer than the
        // settle threshold, so the text holds still instead of flickering.
        private static bool Count(ref BigDouble shown, ref BigDouble velocity, BigDouble target,
            float deltaTime)
        {
            // Already on target: nothing moves, and the caller counts this counter as settled.
            if (shown == target)
            {
                return false;
            }

            shown = StatisticsAnimationController.SmoothDampMoney(shown, target,
                ref velocity, CountSmoothSeconds, deltaTime);

            // The settle threshold scales with the target's size but never drops below 0.005.
            // Snapping to the target also zeroes the velocity, so no leftover motion carries into
            // the next change.
            BigDouble settle = BigDouble.Max(
                new BigDouble(CountSettleMinimum),
                BigDouble.Abs(target) * CountSettleFraction);

            if (BigDouble.Abs(target - shown) <= settle)
            {
                shown = target;
                velocity = BigDouble.Zero;
                return false;
            }

            return true;
        }

        private void ClampWindow()
        {
            RectTransform parentRect = transform as RectTransform;

            if (window == null || parentRect == null)
            {
                return;
            }

            // The limits treat anchoredPosition as the window's centre relative to the layer's
            // centre. Example: with a 1920×1080 layer, an 800×600 window and a reserve of 110, x
            // stays in −560…560 and y in −130…240.
            Rect bounds = parentRect.rect;
            Vector2 size = window.rect.size;
            Vector2 position = window.anchoredPosition;

            position.x = ClampAxis(position.x,
                -bounds.width * 0.5f + size.x * 0.5f,
                bounds.width * 0.5f - size.x * 0.5f);
            position.y = ClampAxis(position.y,
                -bounds.height * 0.5f + bottomReserve + size.y * 0.5f,
                bounds.height * 0.5f - size.y * 0.5f);
            window.anchoredPosition = position;
        }

        private static float ClampAxis(float value, float min, float max)
        {
            // When the window is larger than the space available, min exceeds max and the window
            // is centred between them. Example: min 70 and max 40 give 55.
            return min > max ? (min + max) * 0.5f : Mathf.Clamp(value, min, max);
        }

        private bool TryGetLayerPoint(PointerEventData eventData, out Vector2 point)
        {
            point = Vector2.zero;
            RectTransform parentRect = transform as RectTransform;

            // Converts with the camera that saw the press. It returns false when there is no
            // RectTransform or event, or when the point cannot be mapped.
            return parentRect != null && eventData != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect,
                    eventData.position, eventData.pressEventCamera, out point);
        }

        private static void SetArrow(Button button, Image arrow, bool enabled)
        {
            if (button != null)
            {
                button.interactable = enabled;
            }

            if (arrow != null)
            {
                // Disabled arrows take the same dim tint as the dimmed status icon.
                arrow.color = enabled ? Color.white : AutoBuilderUiText.DimmedTint;
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // Writes only on change, so unchanged frames do not re-set the text. A null value is
            // written as an empty string.
            if (text != null && text.text != value)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void AddListener(Button button, UnityAction action)
        {
            if (button != null)
            {
                // Removing first keeps one subscription per action even if this runs more than
                // once.
                button.onClick.RemoveListener(action);
                button.onClick.AddListener(action);
            }
        }

        private static void RemoveListener(Button button, UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }
    }
}
