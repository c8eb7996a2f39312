/*
 * Drives one dashboard PC slot button in the Unity UI: it shows or hides the slot from a view
 * model, chooses its normal, pressed and hover visuals, sends clicks, repeated hold clicks and
 * hover auto-clicks to the owning panel, and plays short feedback animations on the PC icon.
 * Render copies slot state from the model into flags, and the pointer handlers set isPointerInside
 * and isPointerDown. Each frame, Update advances three timers: the selected-click pulse, the
 * manual hold repeat and the hover click. UpdateButtonVisuals rebuilds the visible roots from
 * these flags after each change. All owner callbacks are skipped while owner is null, so Bind must
 * run before clicks have any effect.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class DashboardPcButtonView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Header("Button Feel")]
        [SerializeField, Min(0.01f), Tooltip("When an already selected PC is clicked again, how long it briefly returns to normal visual.")]
        private float selectedClickNormalFlashSeconds = 0.055f;
        [SerializeField, Min(0.01f), Tooltip("When an already selected PC is clicked again, how long it confirms back into pressed visual.")]
        private float selectedClickPressedConfirmSeconds = 0.08f;
        [Header("Manual Use Feedback")]
        [SerializeField, Min(1f), Tooltip("Peak scale multiplier applied to PC_IMG after a successful manual-use click.")]
        private float manualUseScaleMultiplier = 1.10f;
        [SerializeField, Min(0f), Tooltip("Peak left/right rotation applied to PC_IMG after a successful manual-use click.")]
        private float manualUseRotationDegrees = 4f;
        [SerializeField, Min(0.01f), Tooltip("Seconds for PC_IMG to reach the peak manual-use pose.")]
        private float manualUsePunchSeconds = 0.06f;
        [SerializeField, Min(0.01f), Tooltip("Seconds for PC_IMG to smoothly return to its original pose.")]
        private float manualUseReturnSeconds = 0.12f;
        [SerializeField, Range(0f, 1f), Tooltip("How much the cross axis is squeezed while the stretch axis bulges. 0 keeps uniform scale, 1 squashes hard.")]
        private float manualUseSquashFactor = 0.35f;
        [SerializeField, Tooltip("When enabled the stretch axis is vertical (taller bulge); when disabled the bulge is horizontal.")]
        private bool manualUseStretchVertical = true;
        [SerializeField, Tooltip("Runtime PC slot index represented by this Dashboard button.")] private int slotIndex;
        [SerializeField, Tooltip("UGUI button used to select or manually click this slot.")] private Button button;
        [SerializeField, Tooltip("Normal window button visual root.")] private GameObject Win_BTN;
        [SerializeField, Tooltip("Pressed window button visual root.")] private GameObject Win_BTN_Pressed;
        [SerializeField, Tooltip("Optional hover visual root.")] private GameObject Hover_IMG;
        [SerializeField, Tooltip("Selected slot visual root.")] private GameObject Selected_IMG;
        [SerializeField, Tooltip("Selected slot stripe visual root.")] private GameObject Selected_Stripe;
        [SerializeField, Tooltip("Class triangle shown for this PC in both normal and selected states. Its color is set from the class palette.")]
        private Image classTriangleNormal;
        [SerializeField, Tooltip("Optional PC icon image.")] private Image PC_IMG;
        [SerializeField, Tooltip("TextMeshPro label for this PC slot.")] private TMP_Text PCName_TXT;
        [SerializeField, Tooltip("Optional visual root shown when this PC has a currently affordable component upgrade.")] private GameObject upgradeAvailableVisual;

        /// <summary>
        /// Panel that receives click, hold and hover callbacks; it is set only by Bind and is
        /// cleared by PrepareRuntimeClone.
        /// </summary>
        private DashboardPanelView owner;
        private ScrollRect parentScrollRect;
        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// Running manual-use coroutine, kept so a new click or a reset can stop it before the icon
        /// pose is restored.
        /// </summary>
        private Coroutine manualUseAnimation;
        private RectTransform pcImageRectTransform;
        /// <summary>
        /// Baseline pose captured once per icon RectTransform; every animation starts from it and
        /// returns to it.
        /// </summary>
        private Vector3 pcImageOriginalScale;
        private Quaternion pcImageOriginalRotation;
        private Color pcImageOriginalColor = Color.white;
        /// <summary>
        /// Flipped before each manual-use animation, so successive clicks tilt the icon left and
        /// right in turn, with the first click tilting by a negative angle.
        /// </summary>
        private int manualUseRotationDirection = 1;
        /// <summary>
        /// Seconds spent in the current pulse phase, counted with unscaled time.
        /// </summary>
        private float selectedClickPulseTimer;
        /// <summary>
        /// Countdown in unscaled seconds to the next repeated hold action; it goes negative by the
        /// frame overshoot before it is refilled.
        /// </summary>
        private float manualHoldTimer;
        private float hoverClickTimer;
        private bool warnedMissingButton;
        private bool isSelected;
        private bool isPointerInside;
        private bool isPointerDown;
        private bool isInteractable = true;
        private bool manualHoldActive;
        /// <summary>
        /// Set when a hold fires an action, so HandleClicked can swallow the Button click that the
        /// release would otherwise add.
        /// </summary>
        private bool manualHoldTriggered;
        private bool hoverClickActive;
        private Button clickButton;
        /// <summary>
        /// Cache for the last formatted label and the inputs that produced it, so Render avoids
        /// formatting the label again when nothing has changed.
        /// </summary>
        private string cachedPcLabel;
        private int cachedPcLabelSlotIndex = -1;
        private string cachedPcLabelTemplate;
        private string cachedDeskLabelTemplate;
        private string cachedPcLabelText;
        private SelectedClickPulseMode selectedClickPulseMode = SelectedClickPulseMode.None;
        /// <summary>
        /// Starts as empty, so a button that has not been rendered shows no class triangle and
        /// ignores use and hover clicks.
        /// </summary>
        private bool isEmptySlot = true;
        private bool isCompletePc;
        private bool hasActiveCustomer;
        private PcComponentClass visualClass;

        public int SlotIndex => slotIndex;
        /// <summary>
        /// Returns null if this object has no RectTransform.
        /// </summary>
        public RectTransform FeedbackOrigin => transform as RectTransform;

        /// <summary>
        /// The order matters: the button must be resolved before the listener is added, and the
        /// icon baseline must be cached before any animation can run.
        /// </summary>
        private void Awake()
        {
            ResolveButton();
            ResolveParentScrollRect();
            CachePcImageTransform();
            DisableDecorativeRaycasts();
            SetUpgradeAvailable(false);
            AddButtonListener();
            UpdateTriangleVisuals();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// Unity stops coroutines when the object is disabled, so the icon pose is restored here
        /// and the pointer and hold flags are cleared; otherwise the icon could stay frozen
        /// mid-animation and stale hold state could fire after re-enabling.
        /// </summary>
        private void OnDisable()
        {
            isPointerDown = false;
            manualHoldActive = false;
            manualHoldTriggered = false;
            StopHoverClick();
            ResetManualUseAnimation();
            SetUpgradeAvailable(false);
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void Update()
        {
            UpdateSelectedClickPulse();
            UpdateManualHold();
            UpdateHoverClick();
        }

        /// <summary>
        /// Safe to call more than once: AddButtonListener registers HandleClicked only once per
        /// Button.
        /// </summary>
        public void Bind(int slotIndex, DashboardPanelView owner)
        {
            this.slotIndex = slotIndex;
            this.owner = owner;

            AddButtonListener();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// Prepares a copied instance for its own use. It drops the owner and the cached scroll
        /// view, removes every onClick listener and forgets clickButton, so AddButtonListener
        /// registers HandleClicked for this instance afresh. The clone does nothing until Bind.
        /// </summary>
        public void PrepareRuntimeClone()
        {
            owner = null;
            parentScrollRect = null;
            warnedMissingButton = false;

            if (ResolveButton())
            {
                button.onClick.RemoveAllListeners();
                clickButton = null;
            }

            AddButtonListener();
            DisableDecorativeRaycasts();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// A null model or a slot hidden by network capacity fully resets the button and
        /// deactivates its GameObject. The GameObject is activated first because
        /// UpdateTriangleVisuals, which SetSelected calls, checks activeSelf. The triangle color is
        /// applied before SetSelected so that it is already set when the triangle is shown.
        /// </summary>
        public void Render(DashboardPcSlotViewModel model, bool selected)
        {
            if (model == null || !model.IsVisibleByNetworkCapacity)
            {
                isEmptySlot = true;
                isCompletePc = false;
                hasActiveCustomer = false;
                visualClass = PcComponentClass.Basic;
                ResetManualUseAnimation();
                isPointerInside = false;
                isPointerDown = false;
                StopHoverClick();
                SetSelected(false);
                SetUpgradeAvailable(false);
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            slotIndex = model.SlotIndex;
            isEmptySlot = model.IsEmpty;
            isCompletePc = model.IsComplete;
            hasActiveCustomer = model.HasActiveCustomer;
            visualClass = model.VisualClass;
            SetUpgradeAvailable(!isEmptySlot && model.HasAffordableUpgrade);
            if (!isEmptySlot)
            {
                ApplyClassTriangleColor();
            }
            SetInteractable(true);
            SetSelected(selected);

            if (isEmptySlot)
            {
                ResetManualUseAnimation();
                StopHoverClick();
                // Empty slots show the empty icon and text; they also stop any animation and hover
                // clicking, since no use action exists for them.
                SetPcName(BuildPcLabel(Loc.Get("common.empty")));
                SetPcVisual(GetPcSlotIcon(false));
                return;
            }

            if (!isCompletePc)
            {
                ResetManualUseAnimation();
                StopHoverClick();
                SetPcName(BuildPcLabel(Loc.Get("dashboard.selected_pc.status.incomplete")));
                // An incomplete PC gets the has-PC icon, but the occupied variant is turned off
                // even when a customer is active.
                SetPcVisual(GetPcSlotIcon(true, false));
                return;
            }

            SetPcVisual(GetPcSlotIcon(true));
            SetPcName(BuildPcLabel(model.PcDisplayName));
        }

        /// <summary>
        /// Rebuilds the label only when the slot index, either template instance or the PC text has
        /// changed. Templates are compared by reference, so a different string instance with the
        /// same text still causes a rebuild.
        /// </summary>
        private string BuildPcLabel(string pcText)
        {
            string labelTemplate = Loc.Get("dashboard.pc_button.label");
            string deskLabelTemplate = Loc.Get("common.desk_label");
            if (cachedPcLabel == null
                || cachedPcLabelSlotIndex != slotIndex
                || !ReferenceEquals(cachedPcLabelTemplate, labelTemplate)
                || !ReferenceEquals(cachedDeskLabelTemplate, deskLabelTemplate)
                || !string.Equals(cachedPcLabelText, pcText, StringComparison.Ordinal))
            {
                cachedPcLabel = Loc.Format("dashboard.pc_button.label", GetDeskLabel(slotIndex), pcText);
                cachedPcLabelSlotIndex = slotIndex;
                cachedPcLabelTemplate = labelTemplate;
                cachedDeskLabelTemplate = deskLabelTemplate;
                cachedPcLabelText = pcText;
            }

            return cachedPcLabel;
        }

        /// <summary>
        /// Runs only for a complete PC on an active, enabled button; it reuses the two-phase click
        /// pulse.
        /// </summary>
        public void PlayUsePulse()
        {
            if (isEmptySlot || !isCompletePc || !isActiveAndEnabled)
            {
                return;
            }

            StartSelectedClickPulse();
        }

        /// <summary>
        /// The icon is restored before a new animation starts, so rapid clicks always begin from
        /// the original pose instead of a partly animated one.
        /// </summary>
        public void PlayManualFeedback()
        {
            if (isEmptySlot || !isCompletePc || !isActiveAndEnabled)
            {
                return;
            }

            CachePcImageTransform();
            if (pcImageRectTransform == null)
            {
                return;
            }

            ResetManualUseAnimation();
            manualUseRotationDirection *= -1;
            manualUseAnimation = StartCoroutine(AnimateManualUse(manualUseRotationDirection));
        }

        /// <summary>
        /// Deselecting cancels any running click pulse. While the slot is selected, its hover sound
        /// is suppressed.
        /// </summary>
        public void SetSelected(bool selected)
        {
            isSelected = selected;
            UpdateHoverSfxSuppression();
            if (!selected)
            {
                selectedClickPulseMode = SelectedClickPulseMode.None;
                selectedClickPulseTimer = 0f;
            }

            SetActive(Selected_IMG, selected);
            SetActive(Selected_Stripe, selected);
            UpdateTriangleVisuals();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// Turns off raycast hits on the decorative overlays so they don't catch pointer events
        /// meant for the button.
        /// </summary>
        public void DisableDecorativeRaycasts()
        {
            SetImageRaycastTarget(classTriangleNormal, false);
            SetGraphicRaycastTargets(Hover_IMG, false);
            SetGraphicRaycastTargets(Selected_IMG, false);
            SetGraphicRaycastTargets(Selected_Stripe, false);
            SetGraphicRaycastTargets(upgradeAvailableVisual, false);
        }

        /// <summary>
        /// Sets the hover timer to zero, so the first hover click can fire on the next frame in
        /// which hover clicking is allowed.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            hoverClickActive = false;
            hoverClickTimer = 0f;
            UpdateButtonVisuals();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            StopHoverClick();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// A hold repeat is armed only when the slot is already selected and the owner supplies an
        /// interval; that interval becomes the first delay before the first repeat.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!isInteractable)
            {
                return;
            }

            isPointerDown = true;
            manualHoldTriggered = false;
            StopHoverClick();
            manualHoldActive = isSelected
                && owner != null
                && owner.TryGetManualHoldInterval(slotIndex, out manualHoldTimer);
            UpdateButtonVisuals();
        }

        /// <summary>
        /// The hover timer is set to a full interval so that a hover click does not fire right
        /// after the release.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            isPointerDown = false;
            manualHoldActive = false;
            DelayHoverClickIfAvailable();
            UpdateButtonVisuals();
        }

        /// <summary>
        /// These drag handlers catch drag events on the button, so each one passes the event to the
        /// enclosing ScrollRect to keep the list scrollable when a drag starts over a button.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (ResolveParentScrollRect())
            {
                parentScrollRect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (ResolveParentScrollRect())
            {
                parentScrollRect.OnDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (ResolveParentScrollRect())
            {
                parentScrollRect.OnEndDrag(eventData);
            }
        }

        /// <summary>
        /// When a hold has already acted, it swallows exactly one click. The selection state is
        /// read before the owner call, so a selection change made during that call doesn't affect
        /// it, and the pulse plays only when the slot was selected before this click.
        /// </summary>
        private void HandleClicked()
        {
            if (manualHoldTriggered)
            {
                manualHoldTriggered = false;
                return;
            }

            bool wasSelectedBeforeClick = isSelected;
            owner?.HandleSlotClicked(slotIndex);

            if (wasSelectedBeforeClick && !isEmptySlot)
            {
                StartSelectedClickPulse();
            }
        }

        /// <summary>
        /// Fires the hold action each time the countdown reaches zero. The interval is added to the
        /// timer rather than assigned, so the overshoot carries over: with an interval of 0.25 and
        /// a timer at -0.05 after a frame, the timer becomes 0.2. The hold stops when the owner
        /// rejects the action or stops offering an interval.
        /// </summary>
        private void UpdateManualHold()
        {
            if (!manualHoldActive || !isPointerDown || owner == null)
            {
                return;
            }

            manualHoldTimer -= Time.unscaledDeltaTime;
            if (manualHoldTimer > 0f)
            {
                return;
            }

            if (!owner.HandleSlotHeld(slotIndex) || !owner.TryGetManualHoldInterval(slotIndex, out float holdInterval))
            {
                manualHoldActive = false;
                return;
            }

            manualHoldTriggered = true;
            manualHoldTimer += holdInterval;
            StartSelectedClickPulse();
        }

        /// <summary>
        /// Conditions and the interval are checked again every frame, so leaving the slot, pressing
        /// down or the owner withdrawing its interval stops hover clicking at once.
        /// </summary>
        private void UpdateHoverClick()
        {
            if (!CanRunHoverClick())
            {
                StopHoverClick();
                return;
            }

            if (!owner.TryGetHoverClickInterval(slotIndex, out float hoverInterval))
            {
                StopHoverClick();
                return;
            }

            if (!hoverClickActive)
            {
                hoverClickActive = true;
            }

            hoverClickTimer -= Time.unscaledDeltaTime;
            if (hoverClickTimer > 0f)
            {
                return;
            }

            if (!owner.HandleSlotHoverClicked(slotIndex))
            {
                StopHoverClick();
                return;
            }

            // After an accepted hover click, the conditions are checked again, and the timer is
            // then set to a fresh interval of at least 0.01 seconds, so no overshoot carries over,
            // unlike the hold repeat.
            hoverClickTimer += hoverInterval;
            if (!CanRunHoverClick() || !owner.TryGetHoverClickInterval(slotIndex, out hoverInterval))
            {
                StopHoverClick();
                return;
            }

            hoverClickTimer = Mathf.Max(0.01f, hoverInterval);
        }

        private bool CanRunHoverClick()
        {
            return isActiveAndEnabled
                && isInteractable
                && isPointerInside
                && !isPointerDown
                && owner != null
                && !isEmptySlot
                && isCompletePc;
        }

        private void StopHoverClick()
        {
            hoverClickActive = false;
            hoverClickTimer = 0f;
        }

        private void DelayHoverClickIfAvailable()
        {
            hoverClickActive = false;
            if (owner != null && owner.TryGetHoverClickInterval(slotIndex, out float hoverInterval))
            {
                hoverClickTimer = Mathf.Max(0.01f, hoverInterval);
            }
            else
            {
                hoverClickTimer = 0f;
            }
        }

        /// <summary>
        /// Starts the two-phase pulse from its first phase; calling it during a pulse restarts it.
        /// </summary>
        private void StartSelectedClickPulse()
        {
            selectedClickPulseMode = SelectedClickPulseMode.NormalFlash;
            selectedClickPulseTimer = 0f;
            UpdateButtonVisuals();
        }

        /// <summary>
        /// Steps through NormalFlash, then PressedConfirm, then None. With the defaults, the normal
        /// visual shows for 0.055 s, the pressed visual for 0.08 s, and then the selected state's
        /// pressed visual returns.
        /// </summary>
        private void UpdateSelectedClickPulse()
        {
            if (selectedClickPulseMode == SelectedClickPulseMode.None)
            {
                return;
            }

            selectedClickPulseTimer += Time.unscaledDeltaTime;
            if (selectedClickPulseMode == SelectedClickPulseMode.NormalFlash)
            {
                if (selectedClickPulseTimer < selectedClickNormalFlashSeconds)
                {
                    return;
                }

                selectedClickPulseMode = SelectedClickPulseMode.PressedConfirm;
                selectedClickPulseTimer = 0f;
                UpdateButtonVisuals();
                return;
            }

            if (selectedClickPulseMode == SelectedClickPulseMode.PressedConfirm)
            {
                if (selectedClickPulseTimer < selectedClickPressedConfirmSeconds)
                {
                    return;
                }

                selectedClickPulseMode = SelectedClickPulseMode.None;
                selectedClickPulseTimer = 0f;
                UpdateButtonVisuals();
            }
        }

        /// <summary>
        /// While interactable, exactly one of the normal and pressed roots is shown; when not
        /// interactable, all three roots are hidden. NormalFlash forces the normal visual even on a
        /// selected slot, and PressedConfirm forces the pressed one. Hover shows only when the slot
        /// is unselected, not pressed and has no running pulse.
        /// </summary>
        private void UpdateButtonVisuals()
        {
            bool normalFlash = selectedClickPulseMode == SelectedClickPulseMode.NormalFlash;
            bool pressedConfirm = selectedClickPulseMode == SelectedClickPulseMode.PressedConfirm;
            bool showPressedVisual = isInteractable
                && !normalFlash
                && ((isSelected || isPointerDown) || pressedConfirm);
            bool showNormalButton = isInteractable && !showPressedVisual;
            bool showHover = isInteractable
                && isPointerInside
                && !isPointerDown
                && !isSelected
                && selectedClickPulseMode == SelectedClickPulseMode.None;

            SetActive(Win_BTN, showNormalButton);
            SetActive(Win_BTN_Pressed, showPressedVisual);
            SetActive(Hover_IMG, showHover);
        }

        private void UpdateHoverSfxSuppression()
        {
            if (ResolveButton())
            {
                ButtonClickSfx.SetHoverSfxSuppressed(button, isSelected);
            }
        }

        /// <summary>
        /// Making the button non-interactable also clears the pointer flags and the pulse, so it
        /// can't keep a stale pressed or hover look.
        /// </summary>
        private void SetInteractable(bool interactable)
        {
            isInteractable = interactable;

            if (ResolveButton())
            {
                button.interactable = interactable;
            }

            if (!interactable)
            {
                isPointerInside = false;
                isPointerDown = false;
                selectedClickPulseMode = SelectedClickPulseMode.None;
                selectedClickPulseTimer = 0f;
            }

            UpdateButtonVisuals();
        }

        /// <summary>
        /// Builds a squash-and-stretch peak. With a multiplier of 1.10 and a squash of 0.35, the
        /// stretch axis scales by 1.10 and the cross axis by 1 - 0.35 * 0.10 = 0.965, clamped to at
        /// least 0.01. The icon eases out to the peak and then back with overshoot, after which the
        /// pose is restored exactly.
        /// </summary>
        private IEnumerator AnimateManualUse(int rotationDirection)
        {
            if (PC_IMG != null)
            {
                pcImageOriginalColor = PC_IMG.color;
            }

            Vector3 peakLarge = pcImageOriginalScale * manualUseScaleMultiplier;
            float shrinkFactor = 1f - manualUseSquashFactor * (manualUseScaleMultiplier - 1f);
            Vector3 peakSmall = pcImageOriginalScale * Mathf.Max(0.01f, shrinkFactor);
            Vector3 peakScale;
            if (manualUseStretchVertical)
            {
                peakScale = new Vector3(peakSmall.x, peakLarge.y, peakLarge.z);
            }
            else
            {
                peakScale = new Vector3(peakLarge.x, peakSmall.y, peakSmall.z);
            }
            Quaternion peakRotation = pcImageOriginalRotation
                * Quaternion.Euler(0f, 0f, manualUseRotationDegrees * rotationDirection);

            yield return AnimatePcImagePose(
                pcImageOriginalScale,
                peakScale,
                pcImageOriginalRotation,
                peakRotation,
                pcImageOriginalColor,
                pcImageOriginalColor,
                manualUsePunchSeconds,
                EaseOutCubic);

            yield return AnimatePcImagePose(
                peakScale,
                pcImageOriginalScale,
                peakRotation,
                pcImageOriginalRotation,
                pcImageOriginalColor,
                pcImageOriginalColor,
                manualUseReturnSeconds,
                EaseOutBack);

            RestorePcImageTransform();
            manualUseAnimation = null;
        }

        /// <summary>
        /// Interpolates with unscaled time, so the motion plays even when the time scale is zero.
        /// The eased value is applied unclamped, so an easing that overshoots carries the scale and
        /// rotation past the end pose. On the final frame the normalized time reaches 1.
        /// </summary>
        private IEnumerator AnimatePcImagePose(
            Vector3 startScale,
            Vector3 endScale,
            Quaternion startRotation,
            Quaternion endRotation,
            Color startColor,
            Color endColor,
            float durationSeconds,
            Func<float, float> easing)
        {
            float elapsedSeconds = 0f;
            while (elapsedSeconds < durationSeconds)
            {
                elapsedSeconds += Time.unscaledDeltaTime;
                float normalized = Mathf.Clamp01(elapsedSeconds / durationSeconds);
                float eased = easing(normalized);

                pcImageRectTransform.localScale = Vector3.LerpUnclamped(startScale, endScale, eased);
                pcImageRectTransform.localRotation = Quaternion.SlerpUnclamped(startRotation, endRotation, eased);
                if (PC_IMG != null)
                {
                    PC_IMG.color = Color.Lerp(startColor, endColor, Mathf.Clamp01(eased) * 0.5f);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Fast at the start and slow near the end: 0.5 maps to 0.875.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            float clamped = Mathf.Clamp01(value);
            float inverse = 1f - clamped;
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, but rises above 1 in between: at 0.8 it gives about 1.046. The
        /// return motion therefore goes slightly past the original pose before it settles.
        /// </summary>
        private static float EaseOutBack(float value)
        {
            float clamped = Mathf.Clamp01(value);
            float inverse = clamped - 1f;
            return 1f + 2.70158f * inverse * inverse * inverse + 1.70158f * inverse * inverse;
        }

        /// <summary>
        /// Records the baseline only when the icon's RectTransform differs from the cached one, so
        /// later calls never replace the original pose with a pose taken mid-animation.
        /// </summary>
        private void CachePcImageTransform()
        {
            RectTransform targetRect = PC_IMG != null ? PC_IMG.rectTransform : null;
            if (targetRect == null || targetRect == pcImageRectTransform)
            {
                return;
            }

            pcImageRectTransform = targetRect;
            pcImageOriginalScale = targetRect.localScale;
            pcImageOriginalRotation = targetRect.localRotation;
            if (PC_IMG != null)
            {
                pcImageOriginalColor = PC_IMG.color;
            }
        }

        private void ResetManualUseAnimation()
        {
            if (manualUseAnimation != null)
            {
                StopCoroutine(manualUseAnimation);
                manualUseAnimation = null;
            }

            RestorePcImageTransform();
        }

        private void RestorePcImageTransform()
        {
            if (pcImageRectTransform == null)
            {
                return;
            }

            pcImageRectTransform.localScale = pcImageOriginalScale;
            pcImageRectTransform.localRotation = pcImageOriginalRotation;
            if (PC_IMG != null)
            {
                PC_IMG.color = pcImageOriginalColor;
            }
        }

        /// <summary>
        /// The triangle shows for any non-empty slot on an active object, including incomplete PCs.
        /// </summary>
        private void UpdateTriangleVisuals()
        {
            bool hasCompletePc = !isEmptySlot && gameObject.activeSelf;
            SetImageActive(classTriangleNormal, hasCompletePc);
        }

        /// <summary>
        /// When the palette has no entry for the class, the triangle's color cycling is stopped and
        /// the triangle's color is left as it is.
        /// </summary>
        private void ApplyClassTriangleColor()
        {
            PcVisualDefaults defaults = VisualDefaults;
            PcComponentClassPalette palette = defaults != null ? defaults.ClassPalette : null;
            if (palette == null || !palette.TryGetClassEntry(visualClass, out PcComponentClassEntry entry))
            {
                ClassColorCycleAnimator.Stop(classTriangleNormal);
                return;
            }

            ClassColorCycleAnimator.Bind(classTriangleNormal, entry.Color, entry.CycleColors);
        }

        private Sprite GetPcSlotIcon(bool hasPc, bool allowOccupiedIcon = true)
        {
            return PcIconVisualResolver.ResolveDashboardPcSlotIcon(
                VisualDefaults,
                hasPc,
                visualClass,
                allowOccupiedIcon && hasActiveCustomer);
        }

        /// <summary>
        /// The provider field is passed by reference, so the resolver can fill it and reuse it on
        /// later calls.
        /// </summary>
        private PcVisualDefaults VisualDefaults =>
            PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);

        private void SetPcVisual(Sprite icon)
        {
            PcIconVisualResolver.ApplyIcon(PC_IMG, icon);
        }

        private void SetPcName(string value)
        {
            if (PCName_TXT != null)
            {
                PCName_TXT.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Converts a zero-based index to a one-based number with at least two digits: 0 gives
        /// "01", 9 gives "10" and 99 gives "100".
        /// </summary>
        private static string FormatDeskNumber(int index)
        {
            return (index + 1).ToString("00");
        }

        private static string GetDeskLabel(int index)
        {
            return Loc.Format("common.desk_label", FormatDeskNumber(index));
        }

        /// <summary>
        /// Looks on this object first, then in its children, including inactive ones. The
        /// missing-button warning is logged only once per instance, until PrepareRuntimeClone
        /// resets the flag.
        /// </summary>
        private bool ResolveButton()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                button = GetComponentInChildren<Button>(true);
            }

            if (button == null && !warnedMissingButton)
            {
                warnedMissingButton = true;
                Debug.LogWarning("DashboardPcButtonView could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }

        private bool ResolveParentScrollRect()
        {
            if (parentScrollRect == null)
            {
                parentScrollRect = GetComponentInParent<ScrollRect>(true);
            }

            return parentScrollRect != null;
        }

        /// <summary>
        /// The clickButton guard makes repeated calls do nothing. Removing the listener before
        /// adding it keeps HandleClicked registered once, even if it was already attached.
        /// </summary>
        private void AddButtonListener()
        {
            if (!ResolveButton())
            {
                return;
            }

            if (clickButton == button)
            {
                return;
            }

            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
            clickButton = button;
        }

        private void SetUpgradeAvailable(bool available)
        {
            SetActive(upgradeAvailableVisual, available);
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetImageRaycastTarget(Image image, bool raycastTarget)
        {
            if (image != null)
            {
                image.raycastTarget = raycastTarget;
            }
        }

        private static void SetImageActive(Image image, bool active)
        {
            if (image != null)
            {
                image.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Includes inactive children, so graphics that appear later also stay out of raycasts.
        /// </summary>
        private static void SetGraphicRaycastTargets(GameObject root, bool raycastTarget)
        {
            if (root == null)
            {
                return;
            }

            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = raycastTarget;
            }
        }

        private enum SelectedClickPulseMode
        {
            None,
            NormalFlash,
            PressedConfirm
        }
    }
}
