/*
 * Drives the Statistics panel text on an unscaled local clock. Bind resolves the text targets,
 * records their starting colors, subscribes to runtime events and paints every value once; after
 * that, Update counts down a timer per value and re-reads wallet, machine and status data whenever
 * a timer runs out. Cash is the one value that animates: a rise sets a target that a BigDouble
 * smooth-damp chases each frame under a green tint, while a drop or an ordinary spend snaps the
 * display to the real balance. Each temporary color (In Use highlight, machines icon flash, status
 * blink, market blink) keeps its own timer and returns to the color captured before the first
 * flash. Unbind and OnDisable dispose the subscriptions, and Unbind also drops the context, so
 * Update then runs only the flash, blink and marker timers.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// UI-only Statistics panel motion. Ticks on a local clock, reads the latest runtime values,
    /// and repaints text on timer boundaries. The simulation clock stays hidden from view.
    /// </summary>
    public sealed class StatisticsAnimationController : MonoBehaviour
    {
        /// <summary>
        /// GetMarketRefreshSeconds falls back to this when marketRefreshSeconds is not positive.
        /// </summary>
        private const float DefaultMarketRefreshSeconds = 300f;
        /// <summary>
        /// Turns the configured count-up seconds into the smooth-damp time, e.g. 0.35 s * 0.35 =
        /// 0.1225 s.
        /// </summary>
        private const float MoneyAnimationSmoothTimeMultiplier = 0.35f;
        /// <summary>
        /// Settle distance used while the exact Cash number shows cents, so the last visible digit
        /// has already caught up when the display snaps.
        /// </summary>
        private const double MoneyAnimationExactSettleThreshold = 0.005d;
        /// <summary>
        /// Settle distance for exact Cash values shown without cents.
        /// </summary>
        private const double MoneyAnimationWholeSettleThreshold = 0.05d;
        /// <summary>
        /// Settle distance for abbreviated Cash values, as a share of the target, e.g. a target of
        /// 2,000,000,000 settles within 2,000.
        /// </summary>
        private const double MoneyAnimationLargeValueSettleFraction = 0.000001d;
        /// <summary>
        /// Bounds of the green tint blend weight. The minimum shows while earnings are still
        /// arriving and the maximum shows at full count-up speed.
        /// </summary>
        private const float MoneyIncreaseGlowMinimum = 0.08f;
        private const float MoneyIncreaseGlowMaximum = 0.26f;
        /// <summary>
        /// Count-up speed, in target-sized units per second, that maps to full tint. Speeds above
        /// this are clamped.
        /// </summary>
        private const double MoneyIncreaseGlowSpeedReference = 8d;

        [Header("Cadence")]
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How often the current money display reconciles with the latest wallet value.")]
        private float moneyUpdateIntervalSeconds = 1f;

        /// <summary>
        /// Also serves as the divisor in the rate calculation, so the shown rate is the money delta
        /// per configured interval, not per measured elapsed time.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How often the rate display snaps to a rolling money delta.")]
        private float rateUpdateIntervalSeconds = 2f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How often machine counts snap to the latest runtime values.")]
        private float machinesUpdateIntervalSeconds = 1f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How often the market refresh timer text snaps to the latest remaining time.")]
        private float marketTimerUpdateIntervalSeconds = 1f;

        /// <summary>
        /// Not a fixed duration: TickMoneyAnimation scales it by MoneyAnimationSmoothTimeMultiplier
        /// to get the smooth-damp time, so the count-up eases out rather than ending at an exact
        /// moment.
        /// </summary>
        [Header("Cash Animation")]
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Cash value count-up duration after earned money.")]
        private float moneyIncreaseAnimationSeconds = 0.35f;

        /// <summary>
        /// While the last target change is within this window, the count-up will neither settle nor
        /// snap, even when it has reached its target.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Keeps the cash count-up motor alive across rapid earned-money bursts.")]
        private float moneyContinuousEarnHoldSeconds = 0.12f;

        /// <summary>
        /// Seconds for the tint intensity to move one full unit downward. moneyHighlightSeconds is
        /// the matching upward rate.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("How quickly the green Cash tint fades when earned money slows down.")]
        private float moneyIncreaseGlowFadeSeconds = 0.35f;

        [Header("Flash Timing")]
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("How quickly the green Cash tint responds to earned money.")]
        private float moneyHighlightSeconds = 0.12f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("How long changed In Use values use the highlight color.")]
        private float inUseHighlightSeconds = 0.12f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("How long the optional Machines icon flash stays visible.")]
        private float machinesIconFlashSeconds = 0.12f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How long the rate up/down marker stays visible.")]
        private float rateMarkerVisibleSeconds = 1.25f;

        /// <summary>
        /// StartStatusBlink doubles this into individual color toggles.
        /// </summary>
        [Header("Status Blink")]
        [SerializeField]
        [Min(1)]
        [Tooltip("How many finite status blink cycles play after Open/Closed changes.")]
        private int statusBlinkCycles = 3;

        [SerializeField]
        [Min(0.03f)]
        [Tooltip("Seconds between each status blink repaint.")]
        private float statusBlinkIntervalSeconds = 0.12f;

        [Header("Market Timer")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Local Statistics panel market refresh countdown length in seconds.")]
        private float marketRefreshSeconds = 300f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Remaining seconds at which the market timer starts blinking.")]
        private float marketFinalBlinkWindowSeconds = 10f;

        [SerializeField]
        [Min(0.03f)]
        [Tooltip("Seconds between each market timer blink repaint.")]
        private float marketBlinkIntervalSeconds = 0.25f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("How long the market timer shows Updating... when the local countdown reaches zero.")]
        private float marketUpdatingSeconds = 1f;

        [Header("Colors")]
        [SerializeField]
        [Tooltip("Win98-style temporary value highlight color.")]
        private Color valueHighlightColor = new Color32(255, 255, 0, 255);

        [SerializeField]
        [Tooltip("Green tint used while the Cash value is actively counting upward.")]
        private Color moneyIncreaseGlowColor = new Color32(90, 220, 100, 255);

        [SerializeField]
        [Tooltip("Win98-style status blink color.")]
        private Color statusBlinkColor = new Color32(255, 255, 0, 255);

        [SerializeField]
        [Tooltip("Win98-style icon/timer blink color.")]
        private Color iconFlashColor = new Color32(255, 255, 0, 255);

        [SerializeField]
        [Tooltip("Text marker shown when the displayed rate increases.")]
        private string rateUpMarker = "^";

        [SerializeField]
        [Tooltip("Text marker shown when the displayed rate decreases.")]
        private string rateDownMarker = "v";

        [Header("Text Bindings")]
        [SerializeField]
        [Tooltip("Statistics HUD status value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text statusValueText;

        [SerializeField]
        [Tooltip("Statistics HUD current money value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text moneyValueText;

        [SerializeField]
        [Tooltip("Statistics HUD rate value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text rateValueText;

        [SerializeField]
        [Tooltip("Optional separate marker text for rate increase/decrease. When empty, rate value stays uncluttered.")]
        private TMP_Text rateMarkerText;

        [SerializeField]
        [Tooltip("Statistics HUD active PCs value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text activePcsValueText;

        [SerializeField]
        [Tooltip("Statistics HUD In Use value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text inUseValueText;

        [SerializeField]
        [Tooltip("Statistics HUD market refresh timer value text. Uses StatisticsHudView binding when empty.")]
        private TMP_Text marketRefreshValueText;

        /// <summary>
        /// FormatCashDisplay and GetMoneyAnimationSettleThreshold both use 10 to the power of this
        /// as the cap for the exact format, e.g. 6 gives 1,000,000.
        /// </summary>
        [Header("Cash Display")]
        [SerializeField]
        [Range(1, 15)]
        [Tooltip("Show the exact grouped number while it has at most this many digits (6 -> under $1,000,000). Above this, Cash uses the abbreviated suffix format.")]
        private int cashFullMaxDigits = 6;

        /// <summary>
        /// Compared with the value after it has been clamped to the range zero to the exact cap.
        /// </summary>
        [SerializeField]
        [Min(0)]
        [Tooltip("Show cents (2 decimals) for the exact Cash number while it is below this value. 0 disables cents.")]
        private int cashCentsBelow = 10_000;

        [SerializeField]
        [Range(0, 4)]
        [Tooltip("Decimal places for the abbreviated Cash format, always padded (e.g. 3 -> $12.240M).")]
        private int cashAbbreviatedDecimals = 3;

        /// <summary>
        /// Passed straight to BigDoubleFormatter.FormatMoneyFullBalance as the separator argument.
        /// </summary>
        [SerializeField]
        [Tooltip("Legacy fallback group separator used only if the detected system culture has no group separator.")]
        private string cashGroupSeparator = ",";

        [Header("Optional Graphics")]
        [SerializeField]
        [Tooltip("Optional Machines icon graphic flashed once when In Use changes.")]
        private Graphic machinesIconGraphic;

        [SerializeField]
        [Tooltip("Optional Market icon graphic blinked during the final refresh seconds.")]
        private Graphic marketIconGraphic;

        /// <summary>
        /// Handles from Subscribe calls. ClearSubscriptions disposes and empties them before any
        /// rebind.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        private InternetCafeGameContext context;
        /// <summary>
        /// Cash now on screen. During a count-up it trails moneyAnimationTarget, and
        /// moneyAnimationVelocity is the smooth-damp state carried between frames.
        /// </summary>
        private BigDouble displayedMoney;
        private BigDouble moneyAnimationTarget;
        private BigDouble moneyAnimationVelocity;
        /// <summary>
        /// Wallet balance at the previous rate sample. The next sample's delta is measured from it.
        /// </summary>
        private BigDouble lastRateSampleMoney;
        private BigDouble displayedRate;
        private CafeStatus displayedStatus;
        /// <summary>
        /// Countdown timers for the snapped refreshes. A refresh runs when its timer reaches zero
        /// or below, and the timer then restarts at the full interval.
        /// </summary>
        private float moneyUpdateTimerSeconds;
        private float rateUpdateTimerSeconds;
        private float machinesUpdateTimerSeconds;
        private float marketTimerTextUpdateSeconds;
        private float marketRemainingSeconds;
        private float marketUpdatingTimerSeconds;
        private float marketBlinkTimerSeconds;
        private float inUseHighlightTimerSeconds;
        private float machinesIconFlashTimerSeconds;
        private float rateMarkerTimerSeconds;
        private float statusBlinkTimerSeconds;
        /// <summary>
        /// Unscaled time of the last raised Cash target. SnapMoneyValue resets it to zero.
        /// </summary>
        private float moneyLastEarnUnscaledTimeSeconds;
        private float moneyIncreaseGlowIntensity;
        /// <summary>
        /// -1 means no In Use value has been shown, so the first refresh cannot count as a change.
        /// </summary>
        private int displayedInUse = -1;
        /// <summary>
        /// Counts single color toggles, not whole on/off cycles.
        /// </summary>
        private int statusBlinkTogglesRemaining;
        private string activeRateMarker = string.Empty;
        private bool moneyAnimationActive;
        private bool hasDisplayedMoney;
        private bool hasRateSample;
        private bool hasDisplayedRate;
        private bool hasDisplayedStatus;
        private bool hasBoundContext;
        private bool isMarketUpdating;
        private bool marketBlinkOn;
        private bool statusBlinkOn;
        /// <summary>
        /// Each flag is set on the first capture and never cleared, so a default color is recorded
        /// only once per slot.
        /// </summary>
        private bool hasMoneyDefaultColor;
        private bool hasInUseDefaultColor;
        private bool hasMachinesIconDefaultColor;
        private bool hasMarketTextDefaultColor;
        private bool hasMarketIconDefaultColor;
        private bool hasStatusDefaultColor;
        private Color moneyDefaultColor;
        private Color inUseDefaultColor;
        private Color machinesIconDefaultColor;
        private Color marketTextDefaultColor;
        private Color marketIconDefaultColor;
        private Color statusDefaultColor;

        private void OnDisable()
        {
            ClearSubscriptions();
        }

        /// <summary>
        /// Unscaled delta keeps the panel moving when the game time scale is zero or changed.
        /// </summary>
        private void Update()
        {
            float deltaTime = Time.unscaledDeltaTime;
            // These three run before the context check so a highlight, blink or marker that was
            // started before Unbind still expires and restores its color.
            TickFlashTimers(deltaTime);
            TickStatusBlink(deltaTime);
            TickRateMarker(deltaTime);

            if (context == null)
            {
                return;
            }

            // The animation steps before the money refresh, so a target raised by this frame's
            // refresh begins to move on the next frame.
            TickMoneyAnimation(deltaTime);
            TickSnappedRefresh(ref moneyUpdateTimerSeconds, moneyUpdateIntervalSeconds, deltaTime, RefreshMoneyValue);
            TickSnappedRefresh(ref rateUpdateTimerSeconds, rateUpdateIntervalSeconds, deltaTime, RefreshRateValue);
            TickSnappedRefresh(ref machinesUpdateTimerSeconds, machinesUpdateIntervalSeconds, deltaTime, RefreshMachineValues);
        }

        /// <summary>
        /// References and default colors are refreshed on every call, but runtime state resets only
        /// when the context differs. Rebinding the same context keeps the running animation and
        /// timers.
        /// </summary>
        public void Bind(InternetCafeGameContext runtimeContext, StatisticsHudReferences references)
        {
            ApplyReferences(references);
            CaptureDefaultColors();

            if (hasBoundContext && ReferenceEquals(context, runtimeContext))
            {
                return;
            }

            // Old subscriptions go first so events from a previous context cannot reach the
            // freshly reset state.
            ClearSubscriptions();
            context = runtimeContext;
            hasBoundContext = true;
            // The reset must follow the context assignment because the market countdown reads the
            // bound market's adjusted refresh time.
            ResetRuntimeState();
            SubscribeToRuntimeEvents();
            RefreshAllImmediate();
        }

        public void Unbind()
        {
            ClearSubscriptions();
            context = null;
            hasBoundContext = false;
        }

        private void ApplyReferences(StatisticsHudReferences references)
        {
            // A text assigned in the inspector wins, and the references are only a fallback.
            statusValueText = Resolve(statusValueText, references.StatusValueText);
            moneyValueText = Resolve(moneyValueText, references.MoneyValueText);
            rateValueText = Resolve(rateValueText, references.RateValueText);
            activePcsValueText = Resolve(activePcsValueText, references.ActivePcsValueText);
            inUseValueText = Resolve(inUseValueText, references.InUseValueText);
            marketRefreshValueText = null;

            if (marketIconGraphic != null)
            {
                marketIconGraphic.gameObject.SetActive(false);
            }
        }

        private void ResetRuntimeState()
        {
            displayedMoney = BigDouble.Zero;
            moneyAnimationTarget = BigDouble.Zero;
            moneyAnimationVelocity = BigDouble.Zero;
            lastRateSampleMoney = BigDouble.Zero;
            displayedRate = BigDouble.Zero;
            // Back to the no-In-Use-shown marker, so the first machine refresh does not highlight.
            displayedInUse = -1;
            displayedStatus = CafeStatus.Closed;
            moneyUpdateTimerSeconds = 0f;
            rateUpdateTimerSeconds = 0f;
            machinesUpdateTimerSeconds = 0f;
            marketTimerTextUpdateSeconds = 0f;
            marketRemainingSeconds = GetMarketRefreshSeconds();
            marketUpdatingTimerSeconds = 0f;
            marketBlinkTimerSeconds = 0f;
            inUseHighlightTimerSeconds = 0f;
            machinesIconFlashTimerSeconds = 0f;
            rateMarkerTimerSeconds = 0f;
            statusBlinkTimerSeconds = 0f;
            moneyLastEarnUnscaledTimeSeconds = 0f;
            moneyIncreaseGlowIntensity = 0f;
            statusBlinkTogglesRemaining = 0;
            activeRateMarker = string.Empty;
            moneyAnimationActive = false;
            hasDisplayedMoney = false;
            hasRateSample = false;
            hasDisplayedRate = false;
            hasDisplayedStatus = false;
            isMarketUpdating = false;
            marketBlinkOn = false;
            statusBlinkOn = false;
            // Puts back any flash or blink color left over from the previous binding.
            RestoreTemporaryColors();
        }

        /// <summary>
        /// Paints every value at once without highlights, blinks or markers. With no context it
        /// writes fixed placeholder values.
        /// </summary>
        private void RefreshAllImmediate()
        {
            if (context == null)
            {
                SetText(statusValueText, Loc.Get("common.closed"));
                SetText(moneyValueText, FormatCashDisplay(BigDouble.Zero));
                SetText(rateValueText, BigDoubleFormatter.FormatMoneyPerSecond(BigDouble.Zero));
                SetText(activePcsValueText, "0");
                SetText(inUseValueText, "0");
                SetText(marketRefreshValueText, "--:--");
                SetText(rateMarkerText, string.Empty);
                return;
            }

            RefreshStatusValue(blinkOnChange: false);
            RefreshMoneyValue(highlightOnChange: false);
            // On a fresh state this only records the first rate sample and shows zero.
            RefreshRateValue(markerOnChange: false);
            RefreshMachineValues(highlightOnInUseChange: false);
            RefreshMarketTimerText();

            // The timers start at a full interval so the snapped refreshes do not run again on the
            // next frame. The 0.05 floor matches the one in TickSnappedRefresh.
            moneyUpdateTimerSeconds = Mathf.Max(0.05f, moneyUpdateIntervalSeconds);
            rateUpdateTimerSeconds = Mathf.Max(0.05f, rateUpdateIntervalSeconds);
            machinesUpdateTimerSeconds = Mathf.Max(0.05f, machinesUpdateIntervalSeconds);
            marketTimerTextUpdateSeconds = Mathf.Max(0.05f, marketTimerUpdateIntervalSeconds);
        }

        private void SubscribeToRuntimeEvents()
        {
            if (context == null)
            {
                return;
            }

            subscriptions.Add(context.Events.Subscribe<CafeStatusChanged>(HandleCafeStatusChanged));
            subscriptions.Add(context.Events.Subscribe<MoneySpent>(HandleMoneySpent));
            // Seat and leave events refresh the machine counts at once, with highlight, outside
            // the one-second cadence.
            subscriptions.Add(context.Events.Subscribe<CustomerSeated>(_ => RefreshMachineValues(highlightOnInUseChange: true)));
            subscriptions.Add(context.Events.Subscribe<CustomerLeft>(_ => RefreshMachineValues(highlightOnInUseChange: true)));

            // Language changes arrive on the application event bus, which is subscribed only when
            // the game root exists.
            if (InternetCafeGameRoot.HasInstance)
            {
                subscriptions.Add(InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedText()));
            }
        }

        private void ClearSubscriptions()
        {
            for (int i = 0; i < subscriptions.Count; i++)
            {
                // Null handles are skipped, and the list is always emptied afterwards.
                subscriptions[i]?.Dispose();
            }

            subscriptions.Clear();
        }

        private void HandleCafeStatusChanged(CafeStatusChanged statusChanged)
        {
            RefreshStatusValue(blinkOnChange: true);
        }

        /// <summary>
        /// Spends with this exact reason keep the count-up alive. When nothing is animating the
        /// balance is reconciled as usual, and during an animation only the target moves, with the
        /// display pulled down if it is already past the new target. Any other spend snaps Cash and
        /// clears the tint.
        /// </summary>
        private void HandleMoneySpent(MoneySpent moneySpent)
        {
            if (moneySpent.Reason == "Auto Builder budget")
            {
                if (!moneyAnimationActive)
                {
                    ReconcileMoneyValue(moneySpent.CurrentMoney, highlightOnIncrease: true);
                    return;
                }

                moneyAnimationTarget = moneySpent.CurrentMoney;
                // E.g. display at 120 while counting toward 150, then a spend leaves 100: the
                // display drops to 100 and the velocity resets, so it does not keep rising.
                if (displayedMoney > moneyAnimationTarget)
                {
                    displayedMoney = moneyAnimationTarget;
                    moneyAnimationVelocity = BigDouble.Zero;
                    SetText(moneyValueText, FormatCashDisplay(displayedMoney));
                }

                return;
            }

            SnapMoneyValue(moneySpent.CurrentMoney, clearGlow: true);
        }

        /// <summary>
        /// Only the status word and the Updating label are localized strings. The other values are
        /// numbers and need no repaint.
        /// </summary>
        private void RefreshLocalizedText()
        {
            if (context == null)
            {
                SetText(statusValueText, Loc.Get("common.closed"));
            }
            else
            {
                RefreshStatusValue(blinkOnChange: false);
            }

            if (isMarketUpdating)
            {
                SetText(marketRefreshValueText, Loc.Get("dashboard.statistics.updating"));
            }
        }

        private void RefreshStatusValue(bool blinkOnChange)
        {
            if (context == null)
            {
                return;
            }

            CafeStatus status = context.State.CafeStatus;
            // A change counts only after a first value has been shown, so the first refresh after
            // a reset never blinks.
            bool changed = hasDisplayedStatus && displayedStatus != status;
            displayedStatus = status;
            hasDisplayedStatus = true;
            SetText(statusValueText, GetCafeStatusText(status));

            if (blinkOnChange && changed)
            {
                StartStatusBlink();
            }
        }

        /// <summary>
        /// Parameterless form so it can be passed as the Action in TickSnappedRefresh, and it
        /// always highlights increases.
        /// </summary>
        private void RefreshMoneyValue()
        {
            RefreshMoneyValue(highlightOnChange: true);
        }

        private void RefreshMoneyValue(bool highlightOnChange)
        {
            if (context == null)
            {
                return;
            }

            BigDouble currentMoney = context.Wallet.CurrentMoney;
            ReconcileMoneyValue(currentMoney, highlightOnChange);
        }

        /// <summary>
        /// The cases are checked in order. Example: display 100, counting toward 150. A wallet of
        /// 140 is below the target and snaps to 140. A wallet of 150 leaves the animation alone. A
        /// wallet of 200 raises the target to 200. When nothing is animating and the display is
        /// 100, a wallet of 90 snaps.
        /// </summary>
        private void ReconcileMoneyValue(BigDouble currentMoney, bool highlightOnIncrease)
        {
            if (!hasDisplayedMoney)
            {
                SnapMoneyValue(currentMoney, clearGlow: true);
                return;
            }

            if (moneyAnimationActive && currentMoney < moneyAnimationTarget)
            {
                SnapMoneyValue(currentMoney, clearGlow: true);
                return;
            }

            if (currentMoney <= displayedMoney)
            {
                SnapMoneyValue(currentMoney, clearGlow: true);
                return;
            }

            // The check above has already handled values below the target, so this matches only an
            // unchanged target and leaves the running animation alone.
            if (moneyAnimationActive && currentMoney <= moneyAnimationTarget)
            {
                return;
            }

            SetMoneyAnimationTarget(currentMoney, highlightOnIncrease);
        }

        /// <summary>
        /// Stamping the time restarts the hold window that keeps the count-up and the tint alive.
        /// </summary>
        private void SetMoneyAnimationTarget(BigDouble targetMoney, bool highlightOnIncrease)
        {
            moneyAnimationTarget = targetMoney;
            moneyLastEarnUnscaledTimeSeconds = Time.unscaledTime;
            moneyAnimationActive = true;

            if (highlightOnIncrease)
            {
                StartMoneyHighlight();
            }
        }

        private void RefreshRateValue()
        {
            RefreshRateValue(markerOnChange: true);
        }

        /// <summary>
        /// Rate is the wallet delta over the configured interval. E.g. samples of 1,000 and then
        /// 1,300 with a 2 s interval give 150 per second.
        /// </summary>
        private void RefreshRateValue(bool markerOnChange)
        {
            if (context == null)
            {
                return;
            }

            BigDouble currentMoney = context.Wallet.CurrentMoney;
            // The first sample has nothing to compare against, so the rate shows zero and no
            // marker appears.
            if (!hasRateSample)
            {
                lastRateSampleMoney = currentMoney;
                displayedRate = BigDouble.Zero;
                hasRateSample = true;
                hasDisplayedRate = true;
                RenderRateValue();
                return;
            }

            BigDouble previous = displayedRate;
            displayedRate = (currentMoney - lastRateSampleMoney) / Mathf.Max(0.05f, rateUpdateIntervalSeconds);
            lastRateSampleMoney = currentMoney;

            // An equal rate shows no marker and leaves any marker that is already showing on its
            // timer.
            if (markerOnChange && hasDisplayedRate)
            {
                if (displayedRate > previous)
                {
                    ShowRateMarker(rateUpMarker);
                }
                else if (displayedRate < previous)
                {
                    ShowRateMarker(rateDownMarker);
                }
            }

            hasDisplayedRate = true;
            RenderRateValue();
        }

        private void RefreshMachineValues()
        {
            RefreshMachineValues(highlightOnInUseChange: true);
        }

        private void RefreshMachineValues(bool highlightOnInUseChange)
        {
            if (context == null)
            {
                return;
            }

            int activePcs = CountActivePcs(context);
            SetText(activePcsValueText, RegionalFormat.FormatInteger(activePcs));

            // A missing customer system or state counts as zero sessions in use.
            int inUse = context.Customers != null && context.Customers.State != null
                ? context.Customers.State.ActiveSessions.Count
                : 0;
            bool changed = displayedInUse >= 0 && displayedInUse != inUse;
            displayedInUse = inUse;
            SetText(inUseValueText, RegionalFormat.FormatInteger(inUse));

            if (highlightOnInUseChange && changed)
            {
                StartInUseHighlight();
                StartMachinesIconFlash();
            }
        }

        /// <summary>
        /// After firing, the timer resets to the full interval instead of carrying the overshoot,
        /// so a long frame runs one refresh at most. E.g. interval 1 s and a 3 s frame give a
        /// single refresh.
        /// </summary>
        private void TickSnappedRefresh(ref float timerSeconds, float intervalSeconds, float deltaTime, Action refreshAction)
        {
            timerSeconds -= deltaTime;
            if (timerSeconds > 0f)
            {
                return;
            }

            timerSeconds = Mathf.Max(0.05f, intervalSeconds);
            refreshAction?.Invoke();
        }

        private void TickMoneyAnimation(float deltaTime)
        {
            if (!moneyAnimationActive)
            {
                return;
            }

            // When the display has reached the target, it holds there while earnings are still
            // arriving. It snaps only after the hold window ends, keeping the tint so it can fade.
            if (moneyAnimationTarget - displayedMoney <= BigDouble.Zero)
            {
                displayedMoney = moneyAnimationTarget;
                moneyAnimationVelocity = BigDouble.Zero;
                SetText(moneyValueText, FormatCashDisplay(displayedMoney));
                if (!HasRecentMoneyEarn())
                {
                    SnapMoneyValue(moneyAnimationTarget, clearGlow: false);
                }

                return;
            }

            BigDouble previous = displayedMoney;
            // E.g. the defaults give 0.35 * 0.35 = 0.1225 s. The floor of 0.01 keeps the
            // smooth-damp rate finite.
            float animationSmoothTime = Mathf.Max(0.01f, moneyIncreaseAnimationSeconds * MoneyAnimationSmoothTimeMultiplier);
            displayedMoney = SmoothDampMoney(
                displayedMoney,
                moneyAnimationTarget,
                ref moneyAnimationVelocity,
                animationSmoothTime,
                deltaTime);
            // Cash never counts down during a count-up, even if the spring would pull it back.
            if (displayedMoney < previous)
            {
                displayedMoney = previous;
                moneyAnimationVelocity = BigDouble.Zero;
            }

            // SmoothDampMoney has no overshoot guard, so the result is clamped to the target here.
            if (displayedMoney >= moneyAnimationTarget)
            {
                displayedMoney = moneyAnimationTarget;
                moneyAnimationVelocity = BigDouble.Zero;
            }

            hasDisplayedMoney = true;
            // Settling waits until both the hold window has passed and the remaining distance is
            // within the precision the display can show.
            if (!HasRecentMoneyEarn() && moneyAnimationTarget - displayedMoney <= GetMoneyAnimationSettleThreshold())
            {
                SnapMoneyValue(moneyAnimationTarget, clearGlow: false);
                return;
            }

            SetText(moneyValueText, FormatCashDisplay(displayedMoney));
        }

        /// <summary>
        /// Ends any count-up at the given value. With clearGlow false the tint is left to
        /// TickMoneyIncreaseGlow, which fades it because the glow target drops to zero once nothing
        /// is animating.
        /// </summary>
        private void SnapMoneyValue(BigDouble money, bool clearGlow = true)
        {
            displayedMoney = money;
            moneyAnimationTarget = money;
            moneyAnimationVelocity = BigDouble.Zero;
            moneyLastEarnUnscaledTimeSeconds = 0f;
            moneyAnimationActive = false;
            if (clearGlow)
            {
                ClearMoneyIncreaseGlow();
            }

            hasDisplayedMoney = true;
            SetText(moneyValueText, FormatCashDisplay(money));
        }

        private bool HasRecentMoneyEarn()
        {
            return Time.unscaledTime - moneyLastEarnUnscaledTimeSeconds <= Mathf.Max(0f, moneyContinuousEarnHoldSeconds);
        }

        /// <summary>
        /// Matches the settle distance to the shown precision. E.g. with the defaults (cap
        /// 1,000,000, cents below 10,000): a target of 5,000 settles within 0.005, 50,000 within
        /// 0.05, and 2,000,000,000 within max(0.05, 2,000) = 2,000. The clamp pins any value at or
        /// above the cap to the cap, which sends it to the proportional branch.
        /// </summary>
        private BigDouble GetMoneyAnimationSettleThreshold()
        {
            int maxFullDigits = Mathf.Clamp(cashFullMaxDigits, 1, 15);
            double exactCap = Math.Pow(10d, maxFullDigits);
            double targetDouble = moneyAnimationTarget.ToDoubleClamped(0d, exactCap);

            if (targetDouble < exactCap)
            {
                return cashCentsBelow > 0 && targetDouble < cashCentsBelow
                    ? new BigDouble(MoneyAnimationExactSettleThreshold)
                    : new BigDouble(MoneyAnimationWholeSettleThreshold);
            }

            return BigDouble.Max(
                new BigDouble(MoneyAnimationWholeSettleThreshold),
                BigDouble.Abs(moneyAnimationTarget) * MoneyAnimationLargeValueSettleFraction);
        }

        private void TickFlashTimers(float deltaTime)
        {
            TickMoneyIncreaseGlow(deltaTime);
            TickGraphicFlash(inUseValueText, inUseDefaultColor, ref inUseHighlightTimerSeconds, deltaTime);
            TickGraphicFlash(machinesIconGraphic, machinesIconDefaultColor, ref machinesIconFlashTimerSeconds, deltaTime);
        }

        private void TickMoneyIncreaseGlow(float deltaTime)
        {
            if (moneyValueText == null)
            {
                return;
            }

            // Rising uses moneyHighlightSeconds and falling uses moneyIncreaseGlowFadeSeconds,
            // each as seconds per full unit. E.g. at 60 fps with 0.12 s, a step is about 0.139, so
            // the tint goes from 0 to 0.26 in two frames.
            float target = GetMoneyIncreaseGlowTarget();
            float rate = target > moneyIncreaseGlowIntensity ? moneyHighlightSeconds : moneyIncreaseGlowFadeSeconds;
            moneyIncreaseGlowIntensity = Mathf.MoveTowards(
                moneyIncreaseGlowIntensity,
                target,
                deltaTime / Mathf.Max(0.01f, rate));

            // Intensities at or below 0.001 count as off and restore the captured color, if one
            // was captured.
            if (moneyIncreaseGlowIntensity > 0.001f)
            {
                moneyValueText.color = Color.Lerp(
                    GetMoneyDefaultColor(),
                    moneyIncreaseGlowColor,
                    Mathf.Clamp01(moneyIncreaseGlowIntensity));
            }
            else if (hasMoneyDefaultColor)
            {
                moneyValueText.color = moneyDefaultColor;
            }
        }

        /// <summary>
        /// No animation gives no tint. Holding at the target inside the hold window gives the
        /// minimum. Counting up blends from minimum to maximum by the current speed.
        /// </summary>
        private float GetMoneyIncreaseGlowTarget()
        {
            if (!moneyAnimationActive)
            {
                return 0f;
            }

            bool increasing = moneyAnimationTarget > displayedMoney;
            if (!increasing && !HasRecentMoneyEarn())
            {
                return 0f;
            }

            if (!increasing)
            {
                return MoneyIncreaseGlowMinimum;
            }

            return Mathf.Lerp(MoneyIncreaseGlowMinimum, MoneyIncreaseGlowMaximum, GetMoneyIncreaseGlowSpeed());
        }

        /// <summary>
        /// Speed is the velocity relative to the target size. E.g. a target of 1,000 moving at
        /// 4,000 per second gives 4, or 0.5 after dividing by 8, which produces a tint weight of
        /// 0.08 + 0.5 * 0.18 = 0.17.
        /// </summary>
        private float GetMoneyIncreaseGlowSpeed()
        {
            BigDouble scale = BigDouble.Max(BigDouble.Abs(moneyAnimationTarget), BigDouble.One);
            BigDouble normalizedSpeed = BigDouble.Divide(BigDouble.Abs(moneyAnimationVelocity), scale);
            return Mathf.Clamp01((float)(normalizedSpeed.ToDoubleClamped(0d, MoneyIncreaseGlowSpeedReference) / MoneyIncreaseGlowSpeedReference));
        }

        /// <summary>
        /// Does nothing once the timer has run out, so the default color is written exactly once
        /// per flash.
        /// </summary>
        private void TickGraphicFlash(Graphic graphic, Color defaultColor, ref float timerSeconds, float deltaTime)
        {
            if (graphic == null || timerSeconds <= 0f)
            {
                return;
            }

            timerSeconds -= deltaTime;
            if (timerSeconds <= 0f)
            {
                graphic.color = defaultColor;
            }
        }

        /// <summary>
        /// Each interval flips the color once. With 3 cycles there are 6 toggles starting from on:
        /// off, on, off, on, off, and the sixth is forced to the default color, so three
        /// highlighted phases show in total.
        /// </summary>
        private void TickStatusBlink(float deltaTime)
        {
            if (statusBlinkTogglesRemaining <= 0 || statusValueText == null)
            {
                return;
            }

            statusBlinkTimerSeconds -= deltaTime;
            if (statusBlinkTimerSeconds > 0f)
            {
                return;
            }

            statusBlinkOn = !statusBlinkOn;
            statusValueText.color = statusBlinkOn ? statusBlinkColor : statusDefaultColor;
            statusBlinkTogglesRemaining--;
            statusBlinkTimerSeconds = Mathf.Max(0.03f, statusBlinkIntervalSeconds);

            if (statusBlinkTogglesRemaining <= 0)
            {
                statusBlinkOn = false;
                statusValueText.color = statusDefaultColor;
            }
        }

        /// <summary>
        /// When the marker expires, the marker text is cleared and the rate value is repainted.
        /// </summary>
        private void TickRateMarker(float deltaTime)
        {
            if (rateMarkerTimerSeconds <= 0f)
            {
                return;
            }

            rateMarkerTimerSeconds -= deltaTime;
            if (rateMarkerTimerSeconds > 0f)
            {
                return;
            }

            activeRateMarker = string.Empty;
            SetText(rateMarkerText, string.Empty);
            RenderRateValue();
        }

        /// <summary>
        /// Has two phases. While Updating, it waits marketUpdatingSeconds and then restarts the
        /// countdown at the adjusted refresh time. Otherwise it counts down, switches to Updating
        /// at zero, blinks during the final window and repaints the text on its own cadence.
        /// </summary>
        private void TickMarket(float deltaTime)
        {
            if (context == null)
            {
                return;
            }

            if (isMarketUpdating)
            {
                marketUpdatingTimerSeconds -= deltaTime;
                if (marketUpdatingTimerSeconds > 0f)
                {
                    return;
                }

                isMarketUpdating = false;
                marketRemainingSeconds = GetMarketRefreshSeconds();
                // Zero makes the next countdown tick repaint as well, on top of the direct repaint
                // below.
                marketTimerTextUpdateSeconds = 0f;
                RestoreMarketBlink();
                RefreshMarketTimerText();
                return;
            }

            marketRemainingSeconds -= deltaTime;
            if (marketRemainingSeconds <= 0f)
            {
                BeginMarketUpdating();
                return;
            }

            TickMarketBlink(deltaTime);
            marketTimerTextUpdateSeconds -= deltaTime;
            if (marketTimerTextUpdateSeconds <= 0f)
            {
                marketTimerTextUpdateSeconds = Mathf.Max(0.05f, marketTimerUpdateIntervalSeconds);
                RefreshMarketTimerText();
            }
        }

        /// <summary>
        /// Above the final window every tick restores the default colors. Inside it, the icon
        /// blinks if one is assigned and the timer text blinks otherwise.
        /// </summary>
        private void TickMarketBlink(float deltaTime)
        {
            if (marketRemainingSeconds > marketFinalBlinkWindowSeconds)
            {
                RestoreMarketBlink();
                return;
            }

            marketBlinkTimerSeconds -= deltaTime;
            if (marketBlinkTimerSeconds > 0f)
            {
                return;
            }

            marketBlinkOn = !marketBlinkOn;
            marketBlinkTimerSeconds = Mathf.Max(0.03f, marketBlinkIntervalSeconds);
            Graphic blinkGraphic = marketIconGraphic != null ? marketIconGraphic : marketRefreshValueText;
            if (blinkGraphic != null)
            {
                blinkGraphic.color = marketBlinkOn ? iconFlashColor : GetMarketBlinkDefaultColor(blinkGraphic);
            }
        }

        /// <summary>
        /// The countdown is pinned to zero and the blink cleared so the Updating label shows in its
        /// normal color.
        /// </summary>
        private void BeginMarketUpdating()
        {
            isMarketUpdating = true;
            marketUpdatingTimerSeconds = Mathf.Max(0.05f, marketUpdatingSeconds);
            marketRemainingSeconds = 0f;
            marketTimerTextUpdateSeconds = Mathf.Max(0.05f, marketTimerUpdateIntervalSeconds);
            RestoreMarketBlink();
            SetText(marketRefreshValueText, Loc.Get("dashboard.statistics.updating"));
        }

        private void RefreshMarketTimerText()
        {
            SetText(marketRefreshValueText, FormatSeconds(marketRemainingSeconds));
        }

        /// <summary>
        /// Each new marker restarts the visibility timer, so back-to-back rate changes keep a
        /// marker showing.
        /// </summary>
        private void ShowRateMarker(string marker)
        {
            activeRateMarker = marker ?? string.Empty;
            rateMarkerTimerSeconds = Mathf.Max(0.05f, rateMarkerVisibleSeconds);
            SetText(rateMarkerText, activeRateMarker);
        }

        private void RenderRateValue()
        {
            SetText(rateValueText, FormatSignedPerSecond(displayedRate));
        }

        /// <summary>
        /// Only raises the intensity floor. TickMoneyIncreaseGlow applies the color.
        /// </summary>
        private void StartMoneyHighlight()
        {
            if (moneyValueText == null)
            {
                return;
            }

            // Money pops green while it counts up, then fades back to default when the count
            // catches up. The tint itself is driven by TickMoneyIncreaseGlow.
            moneyIncreaseGlowIntensity = Mathf.Max(moneyIncreaseGlowIntensity, MoneyIncreaseGlowMinimum);
        }

        private void ClearMoneyIncreaseGlow()
        {
            moneyIncreaseGlowIntensity = 0f;
            if (moneyValueText != null && hasMoneyDefaultColor)
            {
                moneyValueText.color = moneyDefaultColor;
            }
        }

        /// <summary>
        /// White stands in when no default was captured because the money text was missing at Bind.
        /// </summary>
        private Color GetMoneyDefaultColor()
        {
            return hasMoneyDefaultColor ? moneyDefaultColor : Color.white;
        }

        private void StartInUseHighlight()
        {
            if (inUseValueText == null)
            {
                return;
            }

            inUseValueText.color = valueHighlightColor;
            inUseHighlightTimerSeconds = Mathf.Max(0.01f, inUseHighlightSeconds);
        }

        private void StartMachinesIconFlash()
        {
            if (machinesIconGraphic == null)
            {
                return;
            }

            machinesIconGraphic.color = iconFlashColor;
            machinesIconFlashTimerSeconds = Mathf.Max(0.01f, machinesIconFlashSeconds);
        }

        private void StartStatusBlink()
        {
            if (statusValueText == null || statusBlinkCycles <= 0)
            {
                return;
            }

            statusBlinkOn = true;
            statusValueText.color = statusBlinkColor;
            // Doubled because each cycle is one toggle on and one toggle off.
            statusBlinkTogglesRemaining = Mathf.Max(1, statusBlinkCycles) * 2;
            statusBlinkTimerSeconds = Mathf.Max(0.03f, statusBlinkIntervalSeconds);
        }

        private void RestoreTemporaryColors()
        {
            if (moneyValueText != null && hasMoneyDefaultColor)
            {
                moneyValueText.color = moneyDefaultColor;
            }

            if (inUseValueText != null && hasInUseDefaultColor)
            {
                inUseValueText.color = inUseDefaultColor;
            }

            if (machinesIconGraphic != null && hasMachinesIconDefaultColor)
            {
                machinesIconGraphic.color = machinesIconDefaultColor;
            }

            if (marketRefreshValueText != null && hasMarketTextDefaultColor)
            {
                marketRefreshValueText.color = marketTextDefaultColor;
            }

            if (marketIconGraphic != null && hasMarketIconDefaultColor)
            {
                marketIconGraphic.color = marketIconDefaultColor;
            }

            if (statusValueText != null && hasStatusDefaultColor)
            {
                statusValueText.color = statusDefaultColor;
            }
        }

        private void RestoreMarketBlink()
        {
            marketBlinkOn = false;
            if (marketRefreshValueText != null && hasMarketTextDefaultColor)
            {
                marketRefreshValueText.color = marketTextDefaultColor;
            }

            if (marketIconGraphic != null && hasMarketIconDefaultColor)
            {
                marketIconGraphic.color = marketIconDefaultColor;
            }
        }

        /// <summary>
        /// Bind calls this every time, and the per-slot flags keep the first captured color, so a
        /// rebind during a flash cannot record a highlight color as the default.
        /// </summary>
        private void CaptureDefaultColors()
        {
            CaptureDefaultColor(moneyValueText, ref moneyDefaultColor, ref hasMoneyDefaultColor);
            CaptureDefaultColor(inUseValueText, ref inUseDefaultColor, ref hasInUseDefaultColor);
            CaptureDefaultColor(machinesIconGraphic, ref machinesIconDefaultColor, ref hasMachinesIconDefaultColor);
            CaptureDefaultColor(marketRefreshValueText, ref marketTextDefaultColor, ref hasMarketTextDefaultColor);
            CaptureDefaultColor(marketIconGraphic, ref marketIconDefaultColor, ref hasMarketIconDefaultColor);
            CaptureDefaultColor(statusValueText, ref statusDefaultColor, ref hasStatusDefaultColor);
        }

        private static void CaptureDefaultColor(Graphic graphic, ref Color color, ref bool hasColor)
        {
            if (graphic == null || hasColor)
            {
                return;
            }

            color = graphic.color;
            hasColor = true;
        }

        /// <summary>
        /// The icon's own default is used only when the icon is the blinking graphic. The text
        /// default, or white, covers every other case.
        /// </summary>
        private Color GetMarketBlinkDefaultColor(Graphic graphic)
        {
            if (graphic == marketIconGraphic && hasMarketIconDefaultColor)
            {
                return marketIconDefaultColor;
            }

            return hasMarketTextDefaultColor ? marketTextDefaultColor : Color.white;
        }

        /// <summary>
        /// The bound market, when present, adjusts the base time. Without a context the base is
        /// used as it is.
        /// </summary>
        private float GetMarketRefreshSeconds()
        {
            float baseSeconds = marketRefreshSeconds > 0f ? marketRefreshSeconds : DefaultMarketRefreshSeconds;
            return context != null && context.Market != null
                ? context.Market.GetAdjustedRefreshSeconds(baseSeconds)
                : baseSeconds;
        }

        /// <summary>
        /// Null slots count as inactive, and a missing context, PC system or slot list counts as
        /// zero.
        /// </summary>
        private static int CountActivePcs(InternetCafeGameContext runtimeContext)
        {
            if (runtimeContext == null || runtimeContext.Pcs == null || runtimeContext.Pcs.Slots == null)
            {
                return 0;
            }

            int activeCount = 0;
            IReadOnlyList<PcSlotRuntime> slots = runtimeContext.Pcs.Slots;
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

        private static string GetCafeStatusText(CafeStatus status)
        {
            return status == CafeStatus.Open
                ? Loc.Get("common.open")
                : Loc.Get("common.closed");
        }

        /// <summary>
        /// With the defaults: 9,999.50 shows two decimals, 250,000 shows whole units, and
        /// 12,240,000 reaches the cap and uses the abbreviated fixed format with three decimals.
        /// The clamp sends negative values to the exact branch as zero for the comparisons, while
        /// the formatter still receives the original value.
        /// </summary>
        private string FormatCashDisplay(BigDouble value)
        {
            int maxFullDigits = Mathf.Clamp(cashFullMaxDigits, 1, 15);
            double exactCap = Math.Pow(10d, maxFullDigits);
            double valueDouble = value.ToDoubleClamped(0d, exactCap);

            if (valueDouble < exactCap)
            {
                return valueDouble < cashCentsBelow
                    ? BigDoubleFormatter.FormatMoneyFullBalance(value, 2, cashGroupSeparator)
                    : BigDoubleFormatter.FormatMoneyFullBalance(value, 0, cashGroupSeparator);
            }

            return BigDoubleFormatter.FormatMoneyFixed(value, Mathf.Max(0, cashAbbreviatedDecimals));
        }

        private static string FormatSignedPerSecond(BigDouble value)
        {
            return BigDoubleFormatter.FormatSignedMoneyPerSecond(value);
        }

        /// <summary>
        /// Rounds up, so the clock reads 00:00 only at zero. E.g. 61.2 s gives 62, shown as 01:02.
        /// Negative input shows 00:00.
        /// </summary>
        private static string FormatSeconds(float seconds)
        {
            int totalSeconds = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int minutes = totalSeconds / 60;
            int remainder = totalSeconds % 60;
            return minutes.ToString("00") + ":" + remainder.ToString("00");
        }

        /// <summary>
        /// Critically damped spring step using the same update as Unity's Mathf.SmoothDamp, but in
        /// BigDouble so very large balances keep their precision. It has no max-speed or overshoot
        /// clamp, and callers clamp the result themselves.
        /// </summary>
        internal static BigDouble SmoothDampMoney(
            BigDouble current,
            BigDouble target,
            ref BigDouble currentVelocity,
            float smoothTimeSeconds,
            float deltaTime)
        {
            // A zero or negative step returns the current value and leaves the velocity unchanged.
            if (deltaTime <= 0f)
            {
                return current;
            }

            double safeSmoothTime = Math.Max(0.0001d, smoothTimeSeconds);
            double omega = 2d / safeSmoothTime;
            double x = deltaTime;
            double exp = omega * x;
            // Polynomial approximation of e to the power of minus omega times the step, the decay
            // factor of the spring.
            double s = 1d / (1d + exp + 0.48d * exp * exp + 0.235d * exp * exp * exp);
            BigDouble diff = current - target;
            BigDouble temp = (currentVelocity + diff * omega) * x;
            currentVelocity = (currentVelocity - temp * omega) * s;
            return target + (diff + temp) * s;
        }

        private static TMP_Text Resolve(TMP_Text current, TMP_Text fallback)
        {
            return current != null ? current : fallback;
        }

        /// <summary>
        /// Missing texts are skipped and null values are written as empty strings, so unbound
        /// fields never throw.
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
