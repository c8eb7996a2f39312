/*
 * Shows one research entry as a UI card, switching between a Decoding, Single, Double and
 * Completed panel according to the research status and choice mode. RefreshDefinition is the main
 * binding path: it stores the service, definition, status and callbacks, picks the panel, fills
 * titles, images, progress bars, buttons and tooltips, and resizes the card root to the shown
 * panel's height. RefreshInteraction and RefreshProgress then update only buttons, tooltips and
 * percentages, and return false when the live status or the visible panel no longer matches the
 * binding, so the caller can rebind. Every click listener is added through SetButton, which
 * records it in a bound* field and removes the previous one first. Decoding titles can be typed
 * out by a coroutine, which is deferred until OnEnable while the view is inactive. Completed A/B
 * research can offer a paid switch of choice that needs two clicks.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ResearchItemView : MonoBehaviour
    {
        /// <summary>
        /// Speed of the title reveal, in unscaled time: a 12-character title is fully shown after
        /// 0.5 seconds.
        /// </summary>
        private const float DecodingTitleTypewriterCharactersPerSecond = 24f;
        /// <summary>
        /// Added on each side of the pin-next label, so FitPinNextButtonToLabel doubles it: 32
        /// units of padding in total.
        /// </summary>
        private const float PinNextButtonLabelPadding = 16f;
        /// <summary>
        /// EnsureRuntimeTooltipHitTarget looks the child up by this name before creating it, so
        /// repeated tooltip resolves reuse one hit target instead of adding another each time.
        /// </summary>
        private const string RuntimeTooltipHitTargetName = "RuntimeTooltipHitTarget";
        /// <summary>
        /// Length of the armed window that starts with the first switch click; a second click
        /// inside it, after the short delay below, performs the switch.
        /// </summary>
        private const float SwitchChoiceConfirmSeconds = 4f;
        private const float SwitchChoiceConfirmDelaySeconds = 0.3f;
        // Double-click/back-to-back click protection: after the first confirm click, ignore
        // duplicate clicks for SwitchChoiceConfirmDelaySeconds, then accept confirmation while
        // the armed window is still open.

        [Header("Panels")]
        [SerializeField]
        [Tooltip("Panel shown while research is unknown, locked, available, or decoding.")]
        private RectTransform Decoding;
        [SerializeField]
        [Tooltip("Panel shown for decoded single-option research and as the completed fallback when Completed is empty.")]
        private RectTransform Single;
        [SerializeField]
        [Tooltip("Panel shown for decoded A/B research and as the completed fallback when Completed is empty.")]
        private RectTransform Double;
        [SerializeField]
        [Tooltip("Optional panel shown for completed research. Falls back to Single or Double when empty.")]
        private RectTransform Completed;

        [Header("Decoding")]
        [SerializeField]
        [Tooltip("Optional image in the Decoding panel.")]
        private Image Decoding_IMG;
        /// <summary>
        /// EnsurePinNextControls also clones this text object to build the pinned "next" label, so
        /// that label inherits its font and styling.
        /// </summary>
        [SerializeField]
        [Tooltip("Title text in the Decoding panel.")]
        private TMP_Text Decoding_Title;
        /// <summary>
        /// Rewritten only when the rounded percentage changes (see UpdateDecodingProgress), not on
        /// every progress tick.
        /// </summary>
        [SerializeField]
        [Tooltip("Percent text in the Decoding panel.")]
        private TMP_Text DecodingPercentage;
        [SerializeField]
        [Tooltip("Progress bar in the Decoding panel.")]
        private Win98ProgressBar DecodingProgressBar;

        [Header("Single")]
        [SerializeField]
        [Tooltip("Optional image in the Single panel.")]
        private Image Single_IMG;
        [SerializeField]
        [Tooltip("Title text in the Single panel.")]
        private TMP_Text Single_Title;
        [SerializeField]
        [Tooltip("Progress bar in the Single panel.")]
        private Win98ProgressBar SingleProgressBar;
        /// <summary>
        /// Also the template that EnsurePinNextControls clones for the decode-next button. When
        /// Completed is empty, SetCompletedButton turns this button into the paid-amount or
        /// switch-choice button.
        /// </summary>
        [SerializeField]
        [Tooltip("Primary option button in the Single panel.")]
        private Button Single_OptA;

        [Header("Double")]
        [SerializeField]
        [Tooltip("Optional image in the Double panel.")]
        private Image Double_IMG;
        [SerializeField]
        [Tooltip("Title text in the Double panel.")]
        private TMP_Text Double_Title;
        [SerializeField]
        [Tooltip("Progress bar in the Double panel.")]
        private Win98ProgressBar DoubleProgressBar;
        [SerializeField]
        [Tooltip("Option A button in the Double panel.")]
        private Button Double_OptA;
        [SerializeField]
        [Tooltip("Option B button in the Double panel.")]
        private Button Double_OptB;

        [Header("Completed")]
        [SerializeField]
        [Tooltip("Optional image in the Completed panel.")]
        private Image Completed_IMG;
        [SerializeField]
        [Tooltip("Title text in the Completed panel.")]
        private TMP_Text Completed_Title;
        [SerializeField]
        [Tooltip("Progress bar in the Completed panel.")]
        private Win98ProgressBar CompletedProgressBar;
        /// <summary>
        /// SetCompletedButton makes this the switch-choice button when the service offers a switch
        /// quote, and interactable when the switch is allowed; otherwise it shows the paid amount
        /// and stays non-interactable.
        /// </summary>
        [SerializeField]
        [Tooltip("Disabled button in the Completed panel that displays the amount paid for the research.")]
        private Button Completed_OptA;

        /// <summary>
        /// When left empty, ResolveItemTooltipTrigger finds or adds a trigger on this object, which
        /// also makes it create a transparent hit target covering the card.
        /// </summary>
        [Header("Tooltips")]
        [SerializeField]
        [Tooltip("Optional tooltip trigger for the research item card.")]
        private TooltipTriggerView itemTooltip;
        /// <summary>
        /// Whenever the matching button exists, ResolveButtonTooltipTrigger overwrites this with
        /// the trigger on the button itself, adding one if needed.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional tooltip trigger for the single research option button.")]
        private TooltipTriggerView singleOptionTooltip;
        [SerializeField]
        [Tooltip("Optional tooltip trigger for research option A.")]
        private TooltipTriggerView doubleOptionATooltip;
        [SerializeField]
        [Tooltip("Optional tooltip trigger for research option B.")]
        private TooltipTriggerView doubleOptionBTooltip;

        /// <summary>
        /// When this is null, SetProgress clears the runtime fill material on every bar it touches,
        /// completed or not.
        /// </summary>
        [Header("Completed Progress")]
        [SerializeField]
        [Tooltip("Optional material applied only to completed research progress bars.")]
        private Material completedProgressFillMaterial;

        /// <summary>
        /// Found lazily by CacheRootLayout; MatchRootHeight writes the active panel's height into
        /// both.
        /// </summary>
        private RectTransform rootRect;
        private LayoutElement rootLayoutElement;

        /// <summary>
        /// The listener each option button currently carries from this view. SetButton compares
        /// against it to remove the old listener before adding a new one, and ClearButton removes
        /// it.
        /// </summary>
        private UnityAction boundSingleAction;
        private UnityAction boundDoubleAAction;
        private UnityAction boundDoubleBAction;
        private UnityAction boundCompletedAction;
        /// <summary>
        /// Created once and reused, so the same delegate instance is passed to SetButton on every
        /// refresh and the recorded bound action keeps matching.
        /// </summary>
        private UnityAction cachedDoubleAButtonAction;
        private UnityAction cachedDoubleBButtonAction;
        private UnityAction cachedSwitchChoiceAction;
        /// <summary>
        /// Callbacks from the last RefreshDefinition. RefreshLocalizedContent, RefreshInteraction
        /// and the A/B click handlers reuse them without being passed them again.
        /// </summary>
        private Action<string> currentChoiceAction;
        private UnityAction currentSingleChoiceAction;
        /// <summary>
        /// While this is null, RefreshPinNextControls hides the pin-next controls even for queued
        /// research.
        /// </summary>
        private UnityAction currentPinNextAction;
        private UnityAction boundPinNextAction;
        /// <summary>
        /// Built lazily by EnsurePinNextControls as children of the Decoding panel and kept for the
        /// view's lifetime.
        /// </summary>
        private Button pinNextButton;
        private TooltipTriggerView pinNextTooltip;
        private TMP_Text pinNextLabel;
        /// <summary>
        /// Captured from the cloned button once. FitPinNextButtonToLabel widens the button leftward
        /// from this right edge and never below this base width.
        /// </summary>
        private float pinNextButtonBaseWidth;
        private float pinNextButtonRightEdge;
        /// <summary>
        /// -1 means not armed. Otherwise it is the unscaled time up to which a second switch click
        /// confirms.
        /// </summary>
        private float switchChoiceArmedUntil = -1f;
        /// <summary>
        /// The queued state at the last RefreshDefinition. RefreshInteraction returns false when it
        /// changes, because being queued also changes the Decoding panel's height and title.
        /// </summary>
        private bool boundQueued;
        /// <summary>
        /// The authored Decoding size and position, captured on the first SetQueuedDecodingLayout
        /// call so that each later call starts from them rather than from an already grown rect.
        /// </summary>
        private bool decodingLayoutCached;
        private Vector2 decodingBaseSize;
        private Vector2 decodingBasePosition;
        /// <summary>
        /// The binding compared by HasMatchingBoundState against the service's live status.
        /// </summary>
        private ResearchDefinition boundDefinition;
        private ResearchService boundResearch;
        private ResearchStatus boundStatus;
        /// <summary>
        /// Read by the A/B click handlers; an empty id makes the handler do nothing.
        /// </summary>
        private string boundChoiceAId = string.Empty;
        private string boundChoiceBId = string.Empty;
        /// <summary>
        /// Starts below the 0–100 range so the first UpdateDecodingProgress always writes the
        /// percentage text.
        /// </summary>
        private int lastDecodingPercentage = -1;
        /// <summary>
        /// Held only while enabled: OnDisable disposes it and OnEnable subscribes again.
        /// </summary>
        private IDisposable languageChangedSubscription;

        /// <summary>
        /// The panel SetActivePanel last switched to; it stays null until the first show, which
        /// forces the first layout.
        /// </summary>
        private RectTransform activePanel;
        /// <summary>
        /// Makes the next SetActivePanel recompute the root height even when the panel is
        /// unchanged. Refresh, RefreshDefinition on a changed binding, and a changed queued layout
        /// all set it.
        /// </summary>
        private bool forceNextPanelLayout;
        /// <summary>
        /// The running reveal coroutine, the title it is revealing, and whether a reveal was
        /// requested while inactive and should start in OnEnable.
        /// </summary>
        private Coroutine decodingTitleTypewriterRoutine;
        private string decodingTitleTypewriterTarget = string.Empty;
        private bool pendingDecodingTitleTypewriter;

        /// <summary>
        /// Lower autosize bound for a completed title that names a choice: an authored font size of
        /// 20 lets the text shrink to 12.
        /// </summary>
        private const float CompletedChoiceTitleMinScale = 0.6f;
        /// <summary>
        /// Authored Completed_Title sizing, captured once so the plain completed title can restore
        /// it after a choice title turned autosizing on.
        /// </summary>
        private bool completedTitleSizeCached;
        private bool completedTitleAutoSize;
        private float completedTitleFontSize;
        private float completedTitleFontSizeMin;
        private float completedTitleFontSizeMax;

        /// <summary>
        /// The order matters: the root layout and tooltip triggers are found and the cached A/B
        /// delegates are created before any refresh can use them.
        /// </summary>
        private void Awake()
        {
            CacheRootLayout();
            ResolveTooltipTriggers();
            EnsureChoiceButtonActions();
            PinInstallClickSound();
        }

        /// <summary>
        /// Runs in Awake, before EnsurePinNextControls can clone Single_OptA; that clone then has
        /// its click-sound override cleared and disabled.
        /// </summary>
        private void PinInstallClickSound()
        {
            PinInstallClickSound(Single_OptA);
            PinInstallClickSound(Double_OptA);
            PinInstallClickSound(Double_OptB);
            PinInstallClickSound(Completed_OptA);
        }

        /// <summary>
        /// A null button, or one without a ButtonClickSfx component, is skipped.
        /// </summary>
        private static void PinInstallClickSound(Button button)
        {
            ButtonClickSfx clickSfx = button != null ? button.GetComponent<ButtonClickSfx>() : null;
            if (clickSfx != null)
            {
                clickSfx.PinFirstClickOverrideClip();
            }
        }

        /// <summary>
        /// Subscribes first, then rebuilds from the stored binding so text picks up a language
        /// change missed while disabled, and then starts any title reveal that was deferred while
        /// inactive.
        /// </summary>
        private void OnEnable()
        {
            BindLanguageChangedEvent();
            RefreshLocalizedContent();
            PlayPendingDecodingTitleTypewriter();
        }

        /// <summary>
        /// Drops the subscription, cancels any deferred reveal, shows the full title in place of a
        /// partial one, and disarms the switch so a re-enabled card never opens on the confirm
        /// label.
        /// </summary>
        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            pendingDecodingTitleTypewriter = false;
            StopDecodingTitleTypewriter(showFinalTitle: true);
            switchChoiceArmedUntil = -1f;
        }

        /// <summary>
        /// Removes this view's listeners from the four option buttons and leaves the decoding title
        /// fully shown.
        /// </summary>
        private void OnDestroy()
        {
            StopDecodingTitleTypewriter(showFinalTitle: true);
            ClearButton(Single_OptA, ref boundSingleAction);
            ClearButton(Double_OptA, ref boundDoubleAAction);
            ClearButton(Double_OptB, ref boundDoubleBAction);
            ClearButton(Completed_OptA, ref boundCompletedAction);
        }

        /// <summary>
        /// Disposes any earlier subscription first so repeated enables never stack handlers.
        /// Without a game root instance there is no subscription, so language changes go unnoticed
        /// until the next enable.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
            }
        }

        /// <summary>
        /// Nothing bound yet means nothing to redraw. With a service, the status is re-read live,
        /// so a language change also picks up a status change that happened meanwhile.
        /// </summary>
        private void RefreshLocalizedContent()
        {
            if (boundDefinition == null)
            {
                return;
            }

            ResearchStatus status = boundResearch != null
                ? boundResearch.GetResearchStatus(boundDefinition.ResearchId)
                : boundStatus;

            RefreshDefinition(
                boundResearch,
                boundDefinition,
                status,
                currentSingleChoiceAction,
                currentChoiceAction,
                currentPinNextAction);
        }

        /// <summary>
        /// Snapshot-based display that takes text and one action directly. It leaves the bound
        /// definition, status and callbacks stored by RefreshDefinition unchanged.
        /// </summary>
        public void Refresh(
            string title,
            ResearchUiSnapshot snapshot,
            string actionText,
            bool actionInteractable,
            UnityAction onActionClicked)
        {
            // Every snapshot refresh recomputes the root height, even if the same panel stays
            // visible.
            forceNextPanelLayout = true;

            ResolveTooltipTriggers();
            ClearTooltipContent();
            // Only the single option's tooltip gets content here, and only a title.
            SetTooltipContent(singleOptionTooltip, title, string.Empty);
            SetQueuedDecodingLayout(false);
            HidePinNextControls();

            // Discovered or complete entries use the Single panel. Complete forces a full bar and
            // the completed fill material, and an empty action text falls back to the
            // "research.action.buy" key.
            if (snapshot.IsDiscovered || snapshot.IsComplete)
            {
                ShowSinglePanel(
                    title,
                    snapshot.IsComplete ? 1f : snapshot.Progress01,
                    string.IsNullOrWhiteSpace(actionText) ? Loc.Get("research.action.buy") : actionText,
                    actionInteractable,
                    onActionClicked,
                    null,
                    snapshot.IsComplete);
                return;
            }

            // Anything else shows the Decoding panel. The title types out only while the snapshot
            // is decoding and has a real title; a blank title shows the placeholder file name.
            ShowDecodingPanel(
                string.IsNullOrWhiteSpace(title) ? "unknown_research.exe" : title,
                snapshot.Progress01,
                null,
                animateTitle: snapshot.IsDecoding && !string.IsNullOrWhiteSpace(title));
        }

        /// <summary>
        /// Main binding entry. It stores the callbacks and binding, configures tooltips, and then
        /// shows exactly one panel chosen from the status and choice mode.
        /// </summary>
        public void RefreshDefinition(
            ResearchService research,
            ResearchDefinition definition,
            ResearchStatus status,
            UnityAction onSingleChoiceAction,
            Action<string> onChoiceAction,
            UnityAction onPinNextAction = null)
        {
            // Set before any branch runs, because RefreshPinNextControls later in this call reads
            // it.
            currentPinNextAction = onPinNextAction;
            // Queued is computed before the binding changes; RefreshInteraction later compares it
            // with a fresh value.
            boundQueued = IsQueuedForDecode(research, definition, status);
            ResolveTooltipTriggers();
            EnsureChoiceButtonActions();
            // Computed before the bound fields are overwritten, so it compares the new arguments
            // with the previous binding. Re-binding the same definition and status skips the
            // height rebuild unless the panel state contradicts.
            forceNextPanelLayout = activePanel == null
                || boundDefinition != definition
                || boundStatus != status;
            boundResearch = research;
            boundDefinition = definition;
            boundStatus = status;
            currentSingleChoiceAction = onSingleChoiceAction;
            currentChoiceAction = onChoiceAction;

            // Without a definition the card shows the placeholder decoding state, with tooltips,
            // option buttons and pin-next controls cleared.
            if (definition == null)
            {
                ClearTooltipContent();
                SetQueuedDecodingLayout(false);
                ShowDecodingPanel("unknown_research.exe", 0f, null, animateTitle: false);
                HidePinNextControls();
                return;
            }

            // Progress is read up front but only used by the decoding branch at the end.
            bool completed = status == ResearchStatus.Completed;
            bool decoded = status == ResearchStatus.Decoded;
            float decodingProgress01 = research != null
                ? research.GetResearchProgress01(definition.ResearchId)
                : 0f;

            ConfigureTooltipContent(research, definition, status);

            if (completed)
            {
                if (Completed != null)
                {
                    ShowCompletedPanel(research, definition);
                }
                else
                {
                    // Fallback when no Completed panel is assigned: the Single panel with a full
                    // bar and the paid amount. SetCompletedButton then replaces that button with
                    // the switch-choice button when a switch is offered.
                    ShowSinglePanel(
                        definition.DisplayName,
                        1f,
                        FormatCompletedResearchCost(research, definition),
                        false,
                        null,
                        definition.CompletedImage,
                        useCompletedProgressMaterial: true);
                    SetCompletedButton(Single_OptA, ref boundSingleAction, research, definition);
                }

                return;
            }

            // Decoded A/B research lets the player pick one of two options on the Double panel.
            if (decoded && definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
            {
                ShowDoublePanel(
                    research,
                    definition,
                    completed: false,
                    onChoiceAction,
                    definition.CompletedImage);
                return;
            }

            // Decoded single-option research. The buy button is interactable only when the service
            // allows completion and a callback was given, because SetButton also requires a
            // non-null action.
            if (decoded && definition.ChoiceMode == ResearchChoiceMode.Single)
            {
                bool purchaseInteractable = research != null && research.CanCompleteResearch(definition.ResearchId);
                ShowSinglePanel(
                    definition.DisplayName,
                    1f,
                    FormatResearchCost(research, definition),
                    purchaseInteractable,
                    onSingleChoiceAction,
                    definition.CompletedImage);
                return;
            }

            // Every remaining status ends on the Decoding panel. The real name appears only while
            // active or queued, the decoding image only while active, and the reveal animation
            // only while active.
            bool active = status == ResearchStatus.Active;
            bool queued = boundQueued;
            bool showDecodingTitle = active || queued;
            string decodingTitle = showDecodingTitle ? definition.DisplayName : "unknown_research.exe";
            Sprite decodingImage = active ? definition.DecodingImage : definition.DefaultDecodingImage;
            // Runs before ShowDecodingPanel so a height change sets forceNextPanelLayout in time
            // for SetActivePanel to resize the card root.
            SetQueuedDecodingLayout(queued);
            ShowDecodingPanel(decodingTitle, decodingProgress01, decodingImage, animateTitle: active);
            RefreshPinNextControls(research, definition, queued);
        }

        /// <summary>
        /// Only Available research can count as queued; an active entry is never reported as queued
        /// here.
        /// </summary>
        private static bool IsQueuedForDecode(
            ResearchService research,
            ResearchDefinition definition,
            ResearchStatus status)
        {
            return status == ResearchStatus.Available
                && research != null
                && definition != null
                && research.IsResearchQueuedForDecode(definition.ResearchId);
        }

        /// <summary>
        /// A missing Decoding panel leaves nothing to resize.
        /// </summary>
        private void SetQueuedDecodingLayout(bool queued)
        {
            if (Decoding == null)
            {
                return;
            }

            // The loose module trio is shorter than the labelled Single height template. Capture the
            // authored trio size once and temporarily grow it to Single's height while queued so
            // queued rows align with non-queued rows in parity columns.
            if (!decodingLayoutCached)
            {
                decodingLayoutCached = true;
                decodingBaseSize = Decoding.sizeDelta;
                decodingBasePosition = Decoding.anchoredPosition;
            }

            Vector2 size = decodingBaseSize;
            Vector2 position = decodingBasePosition;

            float singleHeight = Single != null ? Mathf.Abs(Single.sizeDelta.y) : 0f;
            // Example with pivot y 0.5, base height 60 and a Single height of 100: position.y
            // moves by 0.5 × (60 − 100) = −20. The top edge stays at 0 + 0.5 × 60 = 30 before and
            // −20 + 0.5 × 100 = 30 after.
            if (queued && singleHeight > size.y)
            {
                // Template anchors live at top center, so grow only from the top edge.
                position.y += (1f - Decoding.pivot.y) * (size.y - singleHeight);
                size.y = singleHeight;
            }

            // Writes only on a real change. The forced relayout then keeps the card root height in
            // step with the grown or restored panel.
            if (Decoding.sizeDelta != size || Decoding.anchoredPosition != position)
            {
                Decoding.sizeDelta = size;
                Decoding.anchoredPosition = position;
                forceNextPanelLayout = true;
            }
        }

        /// <summary>
        /// Shows either the decode-next button or, once pinned, a "next" label in its place. The
        /// service is non-null here, because queued is true only when a service exists.
        /// </summary>
        private void RefreshPinNextControls(ResearchService research, ResearchDefinition definition, bool queued)
        {
            if (!queued || currentPinNextAction == null)
            {
                HidePinNextControls();
                return;
            }

            EnsurePinNextControls();
            bool pinned = research.IsResearchPinnedNext(definition.ResearchId);

            if (pinNextButton != null)
            {
                SetPanelActive(pinNextButton, !pinned);
                // A pinned entry needs no button, so its listener and tooltip are cleared while it
                // is hidden.
                if (pinned)
                {
                    ClearButton(pinNextButton, ref boundPinNextAction);
                    SetTooltipContent(pinNextTooltip, string.Empty, string.Empty);
                }
                else
                {
                    SetButton(pinNextButton, ref boundPinNextAction, Loc.Get("research.sniffer.decode_next"), true, currentPinNextAction);
                    SetTooltipContent(pinNextTooltip, Loc.Get("research.sniffer.decode_next"), Loc.Get("research.sniffer.decode_next_tooltip"));
                    // Fitting happens after the label text is set, so the measured width belongs
                    // to the current language.
                    FitPinNextButtonToLabel();
                }
            }

            if (pinNextLabel != null)
            {
                SetPanelActive(pinNextLabel, pinned);
                SetText(pinNextLabel, pinned ? Loc.Get("research.sniffer.next") : string.Empty);
            }
        }

        /// <summary>
        /// Hides both pin-next controls and removes the button's listener; controls never built are
        /// skipped.
        /// </summary>
        private void HidePinNextControls()
        {
            if (pinNextButton != null)
            {
                ClearButton(pinNextButton, ref boundPinNextAction);
                SetPanelActive(pinNextButton, false);
            }

            if (pinNextLabel != null)
            {
                SetPanelActive(pinNextLabel, false);
            }
        }

        /// <summary>
        /// Sizes the decode-next button to its label, growing it leftward so its right edge stays
        /// put. It does nothing until EnsurePinNextControls has recorded a base width.
        /// </summary>
        private void FitPinNextButtonToLabel()
        {
            RectTransform buttonRect = pinNextButton != null ? pinNextButton.transform as RectTransform : null;
            TMP_Text label = pinNextButton != null ? pinNextButton.GetComponentInChildren<TMP_Text>(true) : null;
            if (buttonRect == null || label == null || Decoding == null || pinNextButtonBaseWidth <= 0f)
            {
                return;
            }

            RectTransform labelRect = label.rectTransform;
            // When the label stretches horizontally, its negative sizeDelta.x is the inset from
            // the button edges and counts as extra padding; a label that does not stretch adds
            // none.
            float labelFrameHorizontalPadding = labelRect.anchorMax.x > labelRect.anchorMin.x
                ? -labelRect.sizeDelta.x
                : 0f;
            float labelHorizontalPadding = PinNextButtonLabelPadding * 2f + label.margin.x + label.margin.z + labelFrameHorizontalPadding;
            // Upper bound for the width: the right edge minus the distance from it to the Decoding
            // panel's width. For a width of 300 and a right edge of 280, that gives 260.
            float availableWidth = pinNextButtonRightEdge - (Decoding.rect.width - pinNextButtonRightEdge);
            // Example: a preferred width of 90 plus 32 padding is 122; with a base of 100 and 260
            // available, the width is 122. A label wider than the available room is capped at that
            // room, or at the base width if the room is smaller.
            float desiredWidth = Mathf.Clamp(
                Mathf.Ceil(label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x + labelHorizontalPadding),
                pinNextButtonBaseWidth,
                Mathf.Max(pinNextButtonBaseWidth, availableWidth));

            Vector2 size = buttonRect.sizeDelta;
            Vector2 position = buttonRect.anchoredPosition;
            size.x = desiredWidth;
            // Example: pivot x 0.5, right edge 280 and width 122 give x = 280 − 61 = 219, so the
            // right edge stays at 280.
            position.x = pinNextButtonRightEdge - (1f - buttonRect.pivot.x) * desiredWidth;
            if (buttonRect.sizeDelta != size || buttonRect.anchoredPosition != position)
            {
                buttonRect.sizeDelta = size;
                buttonRect.anchoredPosition = position;
            }
        }

        /// <summary>
        /// Builds the pin-next button and label once, by cloning existing Single and Decoding
        /// children into the Decoding panel.
        /// </summary>
        private void EnsurePinNextControls()
        {
            if (Decoding == null)
            {
                return;
            }

            if (pinNextButton == null && Single_OptA != null)
            {
                GameObject clone = Instantiate(Single_OptA.gameObject, Decoding);
                clone.name = "PacketSnifferDecodeNext";
                pinNextButton = clone.GetComponent<Button>();
                // An empty click event means the clone starts with no listeners, and the record is
                // reset to match that.
                pinNextButton.onClick = new Button.ButtonClickedEvent();
                boundPinNextAction = null;

                // Route widget clicks must report the decode intent, but Install still owns
                // the first-click intro voice.
                ButtonClickSfx clonedClickSfx = clone.GetComponent<ButtonClickSfx>();
                if (clonedClickSfx != null)
                {
                    clonedClickSfx.SetOverrideClip(null);
                    clonedClickSfx.SetClickSfxOverrideEnabled(false);
                }

                pinNextTooltip = clone.GetComponent<TooltipTriggerView>();
                if (pinNextTooltip == null)
                {
                    pinNextTooltip = clone.AddComponent<TooltipTriggerView>();
                }

                if (clone.transform is RectTransform buttonRect)
                {
                    // The right edge is measured in the same anchored space
                    // FitPinNextButtonToLabel later uses to position the button.
                    pinNextButtonBaseWidth = buttonRect.sizeDelta.x;
                    pinNextButtonRightEdge = buttonRect.anchoredPosition.x + (1f - buttonRect.pivot.x) * pinNextButtonBaseWidth;
                }

                TMP_Text clonedLabel = clone.GetComponentInChildren<TMP_Text>(true);
                if (clonedLabel != null)
                {
                    // No wrapping and no autosizing, so the preferred width measured in
                    // FitPinNextButtonToLabel is the label on one line at a fixed font size.
                    clonedLabel.textWrappingMode = TextWrappingModes.NoWrap;
                    clonedLabel.enableAutoSizing = false;
                }
            }

            // The label needs the button to exist, because it copies the button's rect to sit
            // exactly where the button would be.
            if (pinNextLabel == null && Decoding_Title != null && pinNextButton != null)
            {
                GameObject clone = Instantiate(Decoding_Title.gameObject, Decoding);
                clone.name = "PacketSnifferNextLabel";
                pinNextLabel = clone.GetComponent<TMP_Text>();
                LayoutElement labelLayoutElement = clone.GetComponent<LayoutElement>();
                if (labelLayoutElement == null)
                {
                    labelLayoutElement = clone.AddComponent<LayoutElement>();
                }
                // The label ignores layout so that any layout group on the Decoding panel leaves
                // the copied position alone.
                labelLayoutElement.ignoreLayout = true;

                if (clone.transform is RectTransform labelRect
                    && pinNextButton.transform is RectTransform buttonRect)
                {
                    labelRect.anchorMin = buttonRect.anchorMin;
                    labelRect.anchorMax = buttonRect.anchorMax;
                    labelRect.pivot = buttonRect.pivot;
                    labelRect.anchoredPosition = buttonRect.anchoredPosition;
                    labelRect.sizeDelta = buttonRect.sizeDelta;
                }

                if (pinNextLabel != null)
                {
                    pinNextLabel.alignment = TextAlignmentOptions.Center;
                    // Resets the visible-character limit the cloned title might carry from a
                    // reveal in progress. The label does not catch raycasts, so it never blocks
                    // clicks.
                    pinNextLabel.maxVisibleCharacters = int.MaxValue;
                    pinNextLabel.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// Light update for buttons and tooltips without switching panels. A false return means the
        /// binding is stale and a full RefreshDefinition is needed.
        /// </summary>
        internal bool RefreshInteraction(ResearchService research)
        {
            if (!HasMatchingBoundState(research))
            {
                return false;
            }

            ConfigureTooltipContent(research, boundDefinition, boundStatus);

            if (boundStatus == ResearchStatus.Completed)
            {
                if (Completed != null)
                {
                    SetCompletedButton(Completed_OptA, ref boundCompletedAction, research, boundDefinition);
                }
                else
                {
                    SetCompletedButton(Single_OptA, ref boundSingleAction, research, boundDefinition);
                }

                return true;
            }

            // Decoded research with neither choice mode still reports success without updating any
            // button.
            if (boundStatus == ResearchStatus.Decoded)
            {
                if (boundDefinition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                {
                    RefreshDoubleInteraction(research, boundDefinition, completed: false, currentChoiceAction);
                    return true;
                }

                if (boundDefinition.ChoiceMode == ResearchChoiceMode.Single)
                {
                    bool interactable = research != null && research.CanCompleteResearch(boundDefinition.ResearchId);
                    SetButton(Single_OptA, ref boundSingleAction, FormatResearchCost(research, boundDefinition), interactable, currentSingleChoiceAction);
                    return true;
                }

                return true;
            }

            // A change in queued state changes the Decoding layout and title, which only
            // RefreshDefinition rebuilds, so this returns false instead.
            bool queued = IsQueuedForDecode(research, boundDefinition, boundStatus);
            if (queued != boundQueued)
            {
                return false;
            }
            RefreshPinNextControls(research, boundDefinition, queued);
            return true;
        }

        /// <summary>
        /// Per-tick progress update. Only active research moves its bar, and the fill material is
        /// left as it is.
        /// </summary>
        internal bool RefreshProgress(ResearchService research)
        {
            if (!HasMatchingBoundState(research))
            {
                return false;
            }

            if (boundStatus == ResearchStatus.Active)
            {
                UpdateDecodingProgress(research.GetResearchProgress01(boundDefinition.ResearchId), false);
            }

            return true;
        }

        /// <summary>
        /// Switches to Decoding and disables all four option buttons. SetDecodingTitle decides
        /// whether the title reveal starts, continues or stops.
        /// </summary>
        private void ShowDecodingPanel(string title, float progress01, Sprite image, bool animateTitle)
        {
            SetActivePanel(Decoding);
            SetDecodingTitle(title, animateTitle);
            UpdateDecodingProgress(progress01, true);
            SetImage(Decoding_IMG, image);
            ClearAllButtons();
        }

        /// <summary>
        /// Stops any reveal and leaves the full decoding title, so the hidden Decoding panel never
        /// keeps a partial title. The Double buttons are cleared, while Completed_OptA keeps its
        /// listener.
        /// </summary>
        private void ShowSinglePanel(string title, float progress01, string optionText, bool optionInteractable, UnityAction onOptionClicked, Sprite image, bool useCompletedProgressMaterial = false)
        {
            StopDecodingTitleTypewriter(showFinalTitle: true);
            SetActivePanel(Single);
            SetText(Single_Title, title);
            SetProgress(SingleProgressBar, progress01, useCompletedProgressMaterial);
            SetImage(Single_IMG, image);
            SetButton(Single_OptA, ref boundSingleAction, optionText, optionInteractable, onOptionClicked);
            ClearButton(Double_OptA, ref boundDoubleAAction);
            ClearButton(Double_OptB, ref boundDoubleBAction);
        }

        /// <summary>
        /// Fills the A/B panel. The choice ids are stored before the buttons are bound, so the
        /// cached click handlers pass the ids of this definition.
        /// </summary>
        private void ShowDoublePanel(
            ResearchService research,
            ResearchDefinition definition,
            bool completed,
            Action<string> onChoiceAction,
            Sprite image)
        {
            StopDecodingTitleTypewriter(showFinalTitle: true);
            SetActivePanel(Double);
            SetText(Double_Title, definition.DisplayName);
            SetProgress(DoubleProgressBar, 1f, completed);
            SetImage(Double_IMG, image);
            ClearButton(Single_OptA, ref boundSingleAction);

            ResearchChoiceDefinition choiceA = GetChoice(definition, 0);
            ResearchChoiceDefinition choiceB = GetChoice(definition, 1);
            string selectedChoiceId = research != null ? research.GetSelectedChoiceId(definition.ResearchId) : string.Empty;
            boundChoiceAId = choiceA != null ? choiceA.ChoiceId : string.Empty;
            boundChoiceBId = choiceB != null ? choiceB.ChoiceId : string.Empty;

            SetChoiceButton(Double_OptA, ref boundDoubleAAction, research, definition, choiceA, selectedChoiceId, completed, onChoiceAction, cachedDoubleAButtonAction);
            SetChoiceButton(Double_OptB, ref boundDoubleBAction, research, definition, choiceB, selectedChoiceId, completed, onChoiceAction, cachedDoubleBButtonAction);
        }

        /// <summary>
        /// Shows the Completed panel, clears the Single and Double buttons, and lets
        /// SetCompletedButton decide between the paid amount and the switch button.
        /// </summary>
        private void ShowCompletedPanel(ResearchService research, ResearchDefinition definition)
        {
            StopDecodingTitleTypewriter(showFinalTitle: true);
            SetActivePanel(Completed);
            SetCompletedTitle(research, definition);
            SetProgress(CompletedProgressBar, 1f, true);
            SetImage(Completed_IMG, definition.CompletedImage);
            ClearButton(Single_OptA, ref boundSingleAction);
            ClearButton(Double_OptA, ref boundDoubleAAction);
            ClearButton(Double_OptB, ref boundDoubleBAction);
            SetCompletedButton(Completed_OptA, ref boundCompletedAction, research, definition);
        }

        /// <summary>
        /// Only A/B research with a selected choice the definition knows gets the combined
        /// "completed_choice" title; a missing or unknown id shows just the display name.
        /// </summary>
        private void SetCompletedTitle(ResearchService research, ResearchDefinition definition)
        {
            string selectedChoiceId = definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB && research != null
                ? research.GetSelectedChoiceId(definition.ResearchId)
                : null;
            ResearchChoiceDefinition selectedChoice = null;
            bool hasSelectedChoice = !string.IsNullOrEmpty(selectedChoiceId)
                && definition.TryGetChoice(selectedChoiceId, out selectedChoice)
                && selectedChoice != null;
            SetText(Completed_Title, hasSelectedChoice ? Loc.Format("research.card.completed_choice", definition.DisplayName, selectedChoice.DisplayName) : definition.DisplayName);

            if (Completed_Title == null)
            {
                return;
            }

            // Captured on the first call, before any change, so these always hold the authored
            // values.
            if (!completedTitleSizeCached)
            {
                completedTitleSizeCached = true;
                completedTitleAutoSize = Completed_Title.enableAutoSizing;
                completedTitleFontSize = Completed_Title.fontSize;
                completedTitleFontSizeMin = Completed_Title.fontSizeMin;
                completedTitleFontSizeMax = Completed_Title.fontSizeMax;
            }

            // A combined title may autosize between 0.6× and 1× of the authored font size. A plain
            // title gets back its authored autosize flag and sizes.
            if (hasSelectedChoice)
            {
                Completed_Title.fontSizeMax = completedTitleFontSize;
                Completed_Title.fontSizeMin = completedTitleFontSize * CompletedChoiceTitleMinScale;
                Completed_Title.enableAutoSizing = true;
            }
            else
            {
                Completed_Title.enableAutoSizing = completedTitleAutoSize;
                Completed_Title.fontSizeMin = completedTitleFontSizeMin;
                Completed_Title.fontSizeMax = completedTitleFontSizeMax;
                Completed_Title.fontSize = completedTitleFontSize;
            }
        }

        /// <summary>
        /// Without an offered switch, this shows the paid amount and stays disabled. With one, the
        /// label shows the fee and turns into the confirm text while armed, and the button is
        /// clickable only when the quote allows the switch.
        /// </summary>
        private void SetCompletedButton(Button button, ref UnityAction boundAction, ResearchService research, ResearchDefinition definition)
        {
            ResearchChoiceSwitchQuote quote = GetChoiceSwitchQuote(research, definition);
            if (!quote.IsOffered)
            {
                SetButton(button, ref boundAction, FormatCompletedResearchCost(research, definition), false, null);
                return;
            }

            // Created on first use and reused, so SetButton keeps seeing the same listener across
            // refreshes.
            if (cachedSwitchChoiceAction == null)
            {
                cachedSwitchChoiceAction = HandleSwitchChoiceClicked;
            }

            string feeLabel = BigDoubleFormatter.FormatMoneyCost(quote.Fee);
            string label = quote.CanSwitch && IsSwitchChoiceArmed()
                ? Loc.Format("research.choice.switch.confirm", feeLabel)
                : Loc.Format("research.choice.switch.button", feeLabel);
            SetButton(button, ref boundAction, label, quote.CanSwitch, cachedSwitchChoiceAction);
        }

        /// <summary>
        /// Anything other than A/B research with a service gets a blocked quote with the
        /// NotChoiceResearch reason, so IsOffered is false for it.
        /// </summary>
        private static ResearchChoiceSwitchQuote GetChoiceSwitchQuote(ResearchService research, ResearchDefinition definition)
        {
            if (research == null || definition == null || definition.ChoiceMode != ResearchChoiceMode.ChoiceAorB)
            {
                return ResearchChoiceSwitchQuote.Blocked(definition != null ? definition.ResearchId : string.Empty, ResearchChoiceSwitchBlockReason.NotChoiceResearch);
            }

            return research.GetChoiceSwitchQuote(definition.ResearchId);
        }

        /// <summary>
        /// -1 never counts as armed; the end time itself is still inside the window.
        /// </summary>
        private bool IsSwitchChoiceArmed()
        {
            return switchChoiceArmedUntil >= 0f && Time.unscaledTime <= switchChoiceArmedUntil;
        }

        /// <summary>
        /// The first click only arms the switch and redraws the button with the confirm label; the
        /// switch happens on a later click.
        /// </summary>
        private void HandleSwitchChoiceClicked()
        {
            if (boundResearch == null || boundDefinition == null)
            {
                return;
            }

            if (!IsSwitchChoiceArmed())
            {
                switchChoiceArmedUntil = Time.unscaledTime + SwitchChoiceConfirmSeconds;
                RefreshInteraction(boundResearch);
                return;
            }

            // The window started at armedUntil − 4, so this rejects clicks within 0.3 s of arming.
            // Example: arming at 10.0 sets 14.0; a click at 10.2 is ignored, at 10.5 switches, and
            // at 14.1 arms again.
            if (Time.unscaledTime < switchChoiceArmedUntil - SwitchChoiceConfirmSeconds + SwitchChoiceConfirmDelaySeconds)
            {
                return;
            }

            // Disarmed before the call, so a failed switch never leaves the button waiting for
            // confirmation. The refresh afterwards shows the outcome either way.
            switchChoiceArmedUntil = -1f;
            RuntimeActionResult result = boundResearch.TrySwitchResearchChoice(boundDefinition.ResearchId);
            if (result.Failed)
            {
                Debug.LogWarning($"Switch research choice failed: {result.FailureReason}{" "}{result.Message}", this);
            }

            RefreshInteraction(boundResearch);
        }

        /// <summary>
        /// Toggles the four panels only when the target changed or their actual active flags
        /// disagree with it, for example after outside code toggled them.
        /// </summary>
        private void SetActivePanel(RectTransform activePanel)
        {
            // Skip the SetActive calls and the MatchRootHeight layout rebuild on repeat calls
            // for the same panel.
            bool panelChanged = this.activePanel != activePanel;
            bool stateContradicts = !HasExpectedPanelState(activePanel);
            if (!panelChanged && !stateContradicts && !forceNextPanelLayout)
            {
                return;
            }

            if (panelChanged || stateContradicts)
            {
                SetPanelActive(Decoding, activePanel == Decoding);
                SetPanelActive(Single, activePanel == Single);
                SetPanelActive(Double, activePanel == Double);
                SetPanelActive(Completed, activePanel == Completed);
                this.activePanel = activePanel;
            }

            // The root height is recomputed on any change or when forced; otherwise the early
            // return skips the costly layout rebuild.
            MatchRootHeight(activePanel);
            forceNextPanelLayout = false;
        }

        /// <summary>
        /// Copies the active panel's height onto the card root so parent layouts size the card to
        /// the visible panel.
        /// </summary>
        private void MatchRootHeight(RectTransform activePanel)
        {
            if (activePanel == null)
            {
                return;
            }

            CacheRootLayout();
            // Rebuilds immediately so the panel's rect reflects content set earlier in this call.
            LayoutRebuilder.ForceRebuildLayoutImmediate(activePanel);

            float height = activePanel.rect.height;
            // A zero rect height, for example before layout has run, falls back to the authored
            // sizeDelta height. If that is zero too, the root keeps its current height.
            if (height <= 0f)
            {
                height = Mathf.Abs(activePanel.sizeDelta.y);
            }
            if (height <= 0f)
            {
                return;
            }

            if (rootRect != null)
            {
                Vector2 size = rootRect.sizeDelta;
                size.y = height;
                rootRect.sizeDelta = size;
            }

            // Setting both the minimum and the preferred height keeps parent layout groups from
            // giving the card any other height.
            if (rootLayoutElement != null)
            {
                rootLayoutElement.preferredHeight = height;
                rootLayoutElement.minHeight = height;
            }
        }

        /// <summary>
        /// Lazy lookup, safe to repeat: each field is filled only while still null, and a missing
        /// LayoutElement is simply left null.
        /// </summary>
        private void CacheRootLayout()
        {
            if (rootRect == null)
            {
                rootRect = transform as RectTransform;
            }

            if (rootLayoutElement == null)
            {
                rootLayoutElement = GetComponent<LayoutElement>();
            }
        }

        /// <summary>
        /// Runs in Awake and on every refresh, so triggers added or replaced at runtime are picked
        /// up.
        /// </summary>
        private void ResolveTooltipTriggers()
        {
            ResolveItemTooltipTrigger();
            ResolveButtonTooltipTrigger(ref singleOptionTooltip, Single_OptA);
            ResolveButtonTooltipTrigger(ref doubleOptionATooltip, Double_OptA);
            ResolveButtonTooltipTrigger(ref doubleOptionBTooltip, Double_OptB);
        }

        /// <summary>
        /// A trigger on the card root itself needs something raycastable spanning the card, so this
        /// adds the transparent hit target; a trigger on another object does not get one.
        /// </summary>
        private void ResolveItemTooltipTrigger()
        {
            if (itemTooltip == null)
            {
                itemTooltip = GetComponent<TooltipTriggerView>();
                if (itemTooltip == null)
                {
                    itemTooltip = gameObject.AddComponent<TooltipTriggerView>();
                }
            }

            if (itemTooltip.transform == transform)
            {
                EnsureRuntimeTooltipHitTarget();
            }
        }

        /// <summary>
        /// Reuses the child found by name or creates one. It stretches to the card's full rect with
        /// zero offsets.
        /// </summary>
        private void EnsureRuntimeTooltipHitTarget()
        {
            Transform existingHitTarget = transform.Find(RuntimeTooltipHitTargetName);
            GameObject hitTargetObject = existingHitTarget != null
                ? existingHitTarget.gameObject
                : new GameObject(RuntimeTooltipHitTargetName, typeof(RectTransform), typeof(Image), typeof(LayoutElement));

            if (existingHitTarget == null)
            {
                hitTargetObject.transform.SetParent(transform, false);
            }

            if (hitTargetObject.transform is RectTransform hitTargetRect)
            {
                hitTargetRect.anchorMin = Vector2.zero;
                hitTargetRect.anchorMax = Vector2.one;
                hitTargetRect.offsetMin = Vector2.zero;
                hitTargetRect.offsetMax = Vector2.zero;
                // As the first sibling it is drawn behind every other child, so buttons drawn
                // above it still get their clicks.
                hitTargetRect.SetAsFirstSibling();
            }

            Image hitTargetImage = hitTargetObject.GetComponent<Image>();
            if (hitTargetImage != null)
            {
                // A fully transparent image that still catches raycasts, so hovering an empty part
                // of the card reaches the tooltip trigger.
                hitTargetImage.color = Color.clear;
                hitTargetImage.raycastTarget = true;
            }

            LayoutElement hitTargetLayoutElement = hitTargetObject.GetComponent<LayoutElement>();
            if (hitTargetLayoutElement != null)
            {
                hitTargetLayoutElement.ignoreLayout = true;
            }
        }

        /// <summary>
        /// A null button leaves the stored trigger as it is; otherwise the trigger on the button is
        /// used, and one is added if it lacks it.
        /// </summary>
        private static void ResolveButtonTooltipTrigger(ref TooltipTriggerView trigger, Button button)
        {
            if (button == null)
            {
                return;
            }

            TooltipTriggerView buttonTrigger = button.GetComponent<TooltipTriggerView>();
            if (buttonTrigger == null)
            {
                buttonTrigger = button.gameObject.AddComponent<TooltipTriggerView>();
            }

            trigger = buttonTrigger;
        }

        /// <summary>
        /// Binds one A/B button. A missing choice hides and clears the button; otherwise the text
        /// and clickability follow the selection and the service's checks.
        /// </summary>
        private void SetChoiceButton(
            Button button,
            ref UnityAction boundAction,
            ResearchService research,
            ResearchDefinition definition,
            ResearchChoiceDefinition choice,
            string selectedChoiceId,
            bool completed,
            Action<string> onChoiceAction,
            UnityAction buttonAction)
        {
            if (button != null && button.gameObject.activeSelf != (choice != null))
            {
                button.gameObject.SetActive(choice != null);
            }

            if (choice == null)
            {
                ClearButton(button, ref boundAction);
                return;
            }

            // A selected choice, or the unselected one once completed, shows no text. A maxed
            // choice shows the max label; every other choice shows its price.
            bool isSelected = choice.ChoiceId == selectedChoiceId;
            bool isLockedOther = completed && !isSelected;
            bool interactable = !completed && research != null && onChoiceAction != null && research.CanChooseResearchOption(definition.ResearchId, choice.ChoiceId);
            bool maxed = !completed && research != null && research.IsContractChoiceMaxed(definition.ResearchId, choice.ChoiceId);
            string buttonText = isSelected || isLockedOther
                ? string.Empty
                : maxed
                    ? Loc.Get("research.action.max")
                    : FormatResearchChoiceCost(research, definition, choice);

            // A null action is passed when the button is not interactable, so no listener stays on
            // a disabled button.
            SetButton(button, ref boundAction, buttonText, interactable, interactable ? buttonAction : null);
        }

        /// <summary>
        /// The A/B part of ShowDoublePanel without the panel switch, title, image or progress;
        /// RefreshInteraction uses it.
        /// </summary>
        private void RefreshDoubleInteraction(ResearchService research, ResearchDefinition definition, bool completed, Action<string> onChoiceAction)
        {
            ResearchChoiceDefinition choiceA = GetChoice(definition, 0);
            ResearchChoiceDefinition choiceB = GetChoice(definition, 1);
            string selectedChoiceId = research != null ? research.GetSelectedChoiceId(definition.ResearchId) : string.Empty;
            boundChoiceAId = choiceA != null ? choiceA.ChoiceId : string.Empty;
            boundChoiceBId = choiceB != null ? choiceB.ChoiceId : string.Empty;

            SetChoiceButton(Double_OptA, ref boundDoubleAAction, research, definition, choiceA, selectedChoiceId, completed, onChoiceAction, cachedDoubleAButtonAction);
            SetChoiceButton(Double_OptB, ref boundDoubleBAction, research, definition, choiceB, selectedChoiceId, completed, onChoiceAction, cachedDoubleBButtonAction);
        }

        /// <summary>
        /// True only when a service and a definition are bound, the live status equals the bound
        /// status, and the expected panel is the one shown and actually active.
        /// </summary>
        private bool HasMatchingBoundState(ResearchService research)
        {
            if (research == null || boundDefinition == null)
            {
                return false;
            }

            ResearchStatus status = research.GetResearchStatus(boundDefinition.ResearchId);
            RectTransform expectedPanel = GetExpectedPanel(boundDefinition, status);
            return status == boundStatus && activePanel == expectedPanel && HasExpectedPanelState(expectedPanel);
        }

        /// <summary>
        /// Unassigned panels are ignored; every assigned panel must be active exactly when it is
        /// the expected one.
        /// </summary>
        private bool HasExpectedPanelState(RectTransform expectedPanel)
        {
            return (Decoding == null || Decoding.gameObject.activeSelf == (expectedPanel == Decoding))
                && (Single == null || Single.gameObject.activeSelf == (expectedPanel == Single))
                && (Double == null || Double.gameObject.activeSelf == (expectedPanel == Double))
                && (Completed == null || Completed.gameObject.activeSelf == (expectedPanel == Completed));
        }

        /// <summary>
        /// Completed prefers the Completed panel and falls back to Single. Decoded uses Double for
        /// A/B and Single for any other mode; everything else uses Decoding.
        /// </summary>
        private RectTransform GetExpectedPanel(ResearchDefinition definition, ResearchStatus status)
        {
            if (status == ResearchStatus.Completed)
            {
                return Completed != null ? Completed : Single;
            }

            if (status == ResearchStatus.Decoded && definition != null)
            {
                if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                {
                    return Double;
                }

                return Single;
            }

            return Decoding;
        }

        /// <summary>
        /// Creates each A/B handler delegate only once, so the same instance reaches
        /// SetChoiceButton on every refresh.
        /// </summary>
        private void EnsureChoiceButtonActions()
        {
            if (cachedDoubleAButtonAction == null)
            {
                cachedDoubleAButtonAction = HandleDoubleAButtonClicked;
            }

            if (cachedDoubleBButtonAction == null)
            {
                cachedDoubleBButtonAction = HandleDoubleBButtonClicked;
            }
        }

        /// <summary>
        /// Forwards the stored choice id to the latest choice callback; an empty id or a missing
        /// callback does nothing.
        /// </summary>
        private void HandleDoubleAButtonClicked()
        {
            if (!string.IsNullOrWhiteSpace(boundChoiceAId))
            {
                currentChoiceAction?.Invoke(boundChoiceAId);
            }
        }

        private void HandleDoubleBButtonClicked()
        {
            if (!string.IsNullOrWhiteSpace(boundChoiceBId))
            {
                currentChoiceAction?.Invoke(boundChoiceBId);
            }
        }

        /// <summary>
        /// Returns null for a missing list or an out-of-range index. A definition with one choice
        /// gives null for index 1, which hides button B.
        /// </summary>
        private static ResearchChoiceDefinition GetChoice(ResearchDefinition definition, int index)
        {
            if (definition == null || definition.Choices == null || index < 0 || index >= definition.Choices.Count)
            {
                return null;
            }

            return definition.Choices[index];
        }

        /// <summary>
        /// Completed research has its own tooltips. Active or queued entries show only the card
        /// tooltip, without the cost. Decoded entries also fill the option tooltips, and any other
        /// status clears everything.
        /// </summary>
        private void ConfigureTooltipContent(ResearchService research, ResearchDefinition definition, ResearchStatus status)
        {
            if (status == ResearchStatus.Completed)
            {
                ConfigureCompletedTooltipContent(research, definition);
                return;
            }

            bool queuedForDecode = IsQueuedForDecode(research, definition, status);
            bool showDecodingHints = status == ResearchStatus.Active || queuedForDecode;
            string itemTooltipLines = status == ResearchStatus.Decoded || showDecodingHints
                ? BuildSingleResearchTooltipBody(definition, string.Empty)
                : string.Empty;
            string singleOptionLines = status == ResearchStatus.Decoded
                ? BuildSingleResearchTooltipBody(definition, FormatResearchCostLine(research, definition))
                : string.Empty;

            if (showDecodingHints)
            {
                SetTooltipContent(singleOptionTooltip, string.Empty, string.Empty);
                SetTooltipContent(doubleOptionATooltip, string.Empty, string.Empty);
                SetTooltipContent(doubleOptionBTooltip, string.Empty, string.Empty);
                SetTooltipContent(
                    itemTooltip,
                    definition.TooltipTitle,
                    itemTooltipLines);
                return;
            }

            if (status != ResearchStatus.Decoded)
            {
                ClearTooltipContent();
                return;
            }

            SetTooltipContent(
                itemTooltip,
                definition.TooltipTitle,
                itemTooltipLines);
            SetTooltipContent(singleOptionTooltip, definition.TooltipTitle, singleOptionLines);
            SetChoiceTooltipContent(doubleOptionATooltip, research, definition, GetChoice(definition, 0), status);
            SetChoiceTooltipContent(doubleOptionBTooltip, research, definition, GetChoice(definition, 1), status);
        }

        /// <summary>
        /// Option tooltips are emptied because completed cards show no option buttons with their
        /// own info.
        /// </summary>
        private void ConfigureCompletedTooltipContent(ResearchService research, ResearchDefinition definition)
        {
            SetTooltipContent(singleOptionTooltip, string.Empty, string.Empty);
            SetTooltipContent(doubleOptionATooltip, string.Empty, string.Empty);
            SetTooltipContent(doubleOptionBTooltip, string.Empty, string.Empty);

            if (definition == null)
            {
                SetTooltipContent(itemTooltip, string.Empty, string.Empty);
                return;
            }

            // For A/B research with a known selected choice, the card tooltip describes that
            // choice, with the switch line and the purchased tag. The choice's own tooltip title
            // wins when it has one.
            if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB
                && research != null)
            {
                string selectedChoiceId = research.GetSelectedChoiceId(definition.ResearchId);
                if (definition.TryGetChoice(selectedChoiceId, out ResearchChoiceDefinition selectedChoice))
                {
                    string choiceTitle = !string.IsNullOrWhiteSpace(selectedChoice.TooltipTitle)
                        ? selectedChoice.TooltipTitle
                        : GetCompletedTooltipTitle(definition);

                    SetTooltipContent(
                        itemTooltip,
                        choiceTitle,
                        BuildChoiceTooltipBody(selectedChoice, string.Empty, FormatChoiceSwitchLine(research, definition), GetPurchasedTooltipTag()));
                    return;
                }
            }

            // Otherwise the definition's tooltip body or decoded description is shown, followed by
            // the purchased tag.
            string description = definition.HasTooltipBody
                ? definition.TooltipBody
                : definition.DecodedDescription;
            string completedTooltipTitle = GetCompletedTooltipTitle(definition);

            SetTooltipContent(
                itemTooltip,
                completedTooltipTitle,
                BuildResearchTooltipBody(
                    description,
                    string.Empty,
                    GetPurchasedTooltipTag()));
        }

        /// <summary>
        /// An offered switch names the target choice and fee; a Locked block shows the locked text;
        /// any other block adds no line.
        /// </summary>
        private static string FormatChoiceSwitchLine(ResearchService research, ResearchDefinition definition)
        {
            ResearchChoiceSwitchQuote quote = GetChoiceSwitchQuote(research, definition);
            if (quote.IsOffered)
            {
                return Loc.Format("research.choice.switch.tooltip", quote.TargetChoiceName, BigDoubleFormatter.FormatMoneyCost(quote.Fee));
            }

            if (quote.BlockReason == ResearchChoiceSwitchBlockReason.Locked)
            {
                return Loc.Get("research.choice.switch.locked");
            }

            return string.Empty;
        }

        /// <summary>
        /// Falls back from the tooltip title to the display name, and to an empty string when there
        /// is no definition.
        /// </summary>
        private static string GetCompletedTooltipTitle(ResearchDefinition definition)
        {
            return definition != null && !string.IsNullOrWhiteSpace(definition.TooltipTitle)
                ? definition.TooltipTitle
                : definition != null
                    ? definition.DisplayName
                    : string.Empty;
        }

        /// <summary>
        /// Wraps the purchased text in TextMesh Pro rich-text color and bold tags.
        /// </summary>
        private static string GetPurchasedTooltipTag()
        {
            return $"<color=#23834B><b>{Loc.Get("research.status.purchased")}</b></color>";
        }

        /// <summary>
        /// Empties all four tooltips, including the card's.
        /// </summary>
        private void ClearTooltipContent()
        {
            SetTooltipContent(itemTooltip, string.Empty, string.Empty);
            SetTooltipContent(singleOptionTooltip, string.Empty, string.Empty);
            SetTooltipContent(doubleOptionATooltip, string.Empty, string.Empty);
            SetTooltipContent(doubleOptionBTooltip, string.Empty, string.Empty);
        }

        /// <summary>
        /// Before completion, the status line says that choosing skips the other option, or, when
        /// the service has a runtime summary, that the other route is available. After completion
        /// it says selected or locked. A runtime summary also replaces the choice description in
        /// the body.
        /// </summary>
        private static void SetChoiceTooltipContent(
            TooltipTriggerView trigger,
            ResearchService research,
            ResearchDefinition definition,
            ResearchChoiceDefinition choice,
            ResearchStatus status)
        {
            if (choice == null)
            {
                SetTooltipContent(trigger, string.Empty, string.Empty);
                return;
            }

            bool completed = status == ResearchStatus.Completed;
            string selectedChoiceId = research != null && definition != null
                ? research.GetSelectedChoiceId(definition.ResearchId)
                : string.Empty;
            string statusLine = completed
                ? choice.ChoiceId == selectedChoiceId ? Loc.Get("research.choice.selected") : Loc.Get("research.choice.locked_by_selected")
                : Loc.Get("research.choice.skips_other");
            string costLine = completed
                ? string.Empty
                : FormatResearchChoiceCostLine(research, definition, choice);
            string runtimeSummary = research != null && definition != null
                ? research.GetContractChoiceRuntimeSummary(definition.ResearchId, choice.ChoiceId)
                : string.Empty;
            if (!string.IsNullOrWhiteSpace(runtimeSummary))
            {
                statusLine = completed ? statusLine : Loc.Get("research.choice.other_route_available");
            }
            SetTooltipContent(trigger, choice.TooltipTitle, BuildChoiceTooltipBody(choice, runtimeSummary, costLine, statusLine));
        }

        /// <summary>
        /// A missing trigger is skipped silently.
        /// </summary>
        private static void SetTooltipContent(TooltipTriggerView trigger, string title, string body)
        {
            if (trigger != null)
            {
                trigger.SetTooltipContent(title, body);
            }
        }

        /// <summary>
        /// Formats zero when there is no service or definition.
        /// </summary>
        private static string FormatResearchCost(ResearchService research, ResearchDefinition definition)
        {
            return BigDoubleFormatter.FormatMoneyCost(research != null && definition != null
                ? research.GetResearchPurchaseCost(definition.ResearchId)
                : BigDouble.Zero);
        }

        /// <summary>
        /// Without a service, this falls back to the definition's MoneyCost, and to zero without a
        /// definition.
        /// </summary>
        private static string FormatCompletedResearchCost(ResearchService research, ResearchDefinition definition)
        {
            return BigDoubleFormatter.FormatMoneyCost(research != null && definition != null
                ? research.GetCompletedResearchPaidAmountOrFallback(definition.ResearchId)
                : definition != null ? definition.MoneyCost : BigDouble.Zero);
        }

        /// <summary>
        /// The cost line, followed by a blocked-install line on a new line when the service reports
        /// a missing requirement.
        /// </summary>
        private static string FormatResearchCostLine(ResearchService research, ResearchDefinition definition)
        {
            if (research == null || definition == null)
            {
                return string.Empty;
            }

            return Loc.Format("research.cost", FormatResearchCost(research, definition)) + FormatInstallBlockedLine(research, definition);
        }

        /// <summary>
        /// Empty unless the service names a blocking requirement, whose display name then appears
        /// in the "research.install.blocked" text.
        /// </summary>
        private static string FormatInstallBlockedLine(ResearchService research, ResearchDefinition definition)
        {
            if (research == null || definition == null
                || !research.TryGetInstallBlocker(definition.ResearchId, out ResearchDefinition missingRequirement))
            {
                return string.Empty;
            }

            return "\n" + Loc.Format("research.install.blocked", ResearchWaitText.GetDisplayName(missingRequirement));
        }

        private static string FormatResearchChoiceCost(ResearchService research, ResearchDefinition definition, ResearchChoiceDefinition choice)
        {
            return BigDoubleFormatter.FormatMoneyCost(research != null && definition != null && choice != null
                ? research.GetResearchChoicePurchaseCost(definition.ResearchId, choice.ChoiceId)
                : BigDouble.Zero);
        }

        private static string FormatResearchChoiceCostLine(ResearchService research, ResearchDefinition definition, ResearchChoiceDefinition choice)
        {
            if (research == null || definition == null || choice == null)
            {
                return string.Empty;
            }

            return Loc.Format("research.cost", FormatResearchChoiceCost(research, definition, choice)) + FormatInstallBlockedLine(research, definition);
        }

        /// <summary>
        /// The footer defaults to empty, which JoinTooltipLines drops.
        /// </summary>
        private static string BuildResearchTooltipBody(string description, string costLine, string footerLine = "")
        {
            return JoinTooltipLines(description, costLine, footerLine);
        }

        /// <summary>
        /// Prefers the definition's tooltip body over its decoded description.
        /// </summary>
        private static string BuildSingleResearchTooltipBody(ResearchDefinition definition, string costLine)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            string description = definition.HasTooltipBody ? definition.TooltipBody : definition.DecodedDescription;
            return BuildResearchTooltipBody(description, costLine, "");
        }

        /// <summary>
        /// A runtime summary, when present, replaces the choice description.
        /// </summary>
        private static string BuildChoiceTooltipBody(
            ResearchChoiceDefinition choice,
            string runtimeSummary,
            string costLine,
            string footerLine)
        {
            if (choice == null)
            {
                return string.Empty;
            }

            string description = choice.HasTooltipBody ? choice.TooltipBody : choice.ShortDescription;
            if (!string.IsNullOrWhiteSpace(runtimeSummary))
            {
                return JoinTooltipLines(runtimeSummary, costLine, footerLine);
            }

            return JoinTooltipLines(description, costLine, footerLine);
        }

        /// <summary>
        /// Drops null or blank entries and separates the rest with one empty line. ("desc", "",
        /// "tag") becomes "desc", two newlines, then "tag"; all-blank input gives an empty string.
        /// </summary>
        private static string JoinTooltipLines(params string[] lines)
        {
            List<string> filteredLines = new List<string>();
            for (int lineIndex = 0; lines != null && lineIndex < lines.Length; lineIndex++)
            {
                if (!string.IsNullOrWhiteSpace(lines[lineIndex]))
                {
                    filteredLines.Add(lines[lineIndex]);
                }
            }

            return string.Join(Environment.NewLine + Environment.NewLine, filteredLines);
        }

        /// <summary>
        /// The single place that adds click listeners. A null button only resets the record.
        /// Otherwise the first TMP_Text child, even an inactive one, gets the text, and the
        /// listener is swapped only when it differs.
        /// </summary>
        private void SetButton(Button button, ref UnityAction boundAction, string text, bool interactable, UnityAction onClick)
        {
            if (button == null)
            {
                boundAction = null;
                return;
            }

            SetText(button.GetComponentInChildren<TMP_Text>(true), text);

            if (boundAction != onClick)
            {
                if (boundAction != null)
                {
                    button.onClick.RemoveListener(boundAction);
                }

                boundAction = onClick;

                if (boundAction != null)
                {
                    button.onClick.AddListener(boundAction);
                }
            }

            // A button without an action is never interactable, even when asked to be.
            bool shouldBeInteractable = interactable && onClick != null;
            if (button.interactable != shouldBeInteractable)
            {
                button.interactable = shouldBeInteractable;
            }
        }

        /// <summary>
        /// Removes this view's listeners from all four option buttons and disables them.
        /// </summary>
        private void ClearAllButtons()
        {
            ClearButton(Single_OptA, ref boundSingleAction);
            ClearButton(Double_OptA, ref boundDoubleAAction);
            ClearButton(Double_OptB, ref boundDoubleBAction);
            ClearButton(Completed_OptA, ref boundCompletedAction);
        }

        /// <summary>
        /// Removes only the listener this view recorded and disables the button. The record is
        /// reset even for a null button.
        /// </summary>
        private static void ClearButton(Button button, ref UnityAction boundAction)
        {
            if (button != null)
            {
                if (boundAction != null)
                {
                    button.onClick.RemoveListener(boundAction);
                }

                if (button.interactable)
                {
                    button.interactable = false;
                }
            }

            boundAction = null;
        }

        /// <summary>
        /// With a completed material assigned, bars get it only when asked and are cleared
        /// otherwise; with none assigned, bars are always cleared.
        /// </summary>
        private void SetProgress(Win98ProgressBar progressBar, float progress01, bool useCompletedProgressMaterial)
        {
            if (progressBar != null)
            {
                if (completedProgressFillMaterial != null)
                {
                    progressBar.SetRuntimeProgressFillMaterial(useCompletedProgressMaterial ? completedProgressFillMaterial : null);
                }
                else
                {
                    progressBar.ClearRuntimeProgressFillMaterial();
                }

                progressBar.SetNormalizedValue(progress01);
            }
        }

        /// <summary>
        /// Example: 0.456 gives 46 %, and 1.3 is clamped to 100 %. The bar itself still receives
        /// the unclamped value.
        /// </summary>
        private void UpdateDecodingProgress(float progress01, bool applyProgressMaterial)
        {
            int percentage = Mathf.RoundToInt(Mathf.Clamp01(progress01) * 100f);
            if (percentage != lastDecodingPercentage)
            {
                SetText(DecodingPercentage, RegionalFormat.FormatPercent(percentage));
                lastDecodingPercentage = percentage;
            }

            // Full refreshes reapply the plain fill material; progress ticks only move the value.
            if (applyProgressMaterial)
            {
                SetProgress(DecodingProgressBar, progress01, false);
                return;
            }

            if (DecodingProgressBar != null)
            {
                DecodingProgressBar.SetNormalizedValue(progress01);
            }
        }

        /// <summary>
        /// Touches the GameObject only when its active flag actually changes.
        /// </summary>
        private static void SetPanelActive(Component target, bool active)
        {
            if (target != null && target.gameObject.activeSelf != active)
            {
                target.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Null is written as an empty string, and the text is assigned only when it differs.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            string normalizedValue = value ?? string.Empty;
            if (text != null && text.text != normalizedValue)
            {
                text.text = normalizedValue;
            }
        }

        /// <summary>
        /// Decides between showing the title at once, deferring the reveal until enabled, leaving a
        /// running or pending reveal alone, and starting a new one. Without a title object, only
        /// the target is remembered.
        /// </summary>
        private void SetDecodingTitle(string value, bool animate)
        {
            string normalizedValue = value ?? string.Empty;
            if (Decoding_Title == null)
            {
                decodingTitleTypewriterTarget = normalizedValue;
                return;
            }

            if (!animate || !CanAnimateDecodingTitle(normalizedValue))
            {
                StopDecodingTitleTypewriter(showFinalTitle: false);
                decodingTitleTypewriterTarget = normalizedValue;
                // Animation was requested but the view is inactive, so the reveal waits for
                // OnEnable to play it.
                pendingDecodingTitleTypewriter = animate && ShouldDeferDecodingTitleTypewriter(normalizedValue);
                Decoding_Title.text = normalizedValue;
                Decoding_Title.maxVisibleCharacters = int.MaxValue;
                return;
            }

            // For the same target, a running or pending reveal is left alone; otherwise the full
            // title is ensured.
            if (decodingTitleTypewriterTarget == normalizedValue)
            {
                if (decodingTitleTypewriterRoutine == null && !pendingDecodingTitleTypewriter)
                {
                    Decoding_Title.text = normalizedValue;
                    Decoding_Title.maxVisibleCharacters = int.MaxValue;
                }
                return;
            }

            StartDecodingTitleTypewriter(normalizedValue);
        }

        /// <summary>
        /// Starting a coroutine needs this component and the title to be active and enabled, and an
        /// empty title has nothing to reveal.
        /// </summary>
        private bool CanAnimateDecodingTitle(string value)
        {
            return !string.IsNullOrEmpty(value)
                && isActiveAndEnabled
                && gameObject.activeInHierarchy
                && Decoding_Title != null
                && Decoding_Title.isActiveAndEnabled
                && Decoding_Title.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Deferral applies only to a non-empty title while this component is not active and
        /// enabled.
        /// </summary>
        private bool ShouldDeferDecodingTitleTypewriter(string value)
        {
            return !string.IsNullOrEmpty(value)
                && Decoding_Title != null
                && !isActiveAndEnabled;
        }

        /// <summary>
        /// Clears the flag first so the reveal plays once. If animating is still impossible, the
        /// full title is shown instead.
        /// </summary>
        private void PlayPendingDecodingTitleTypewriter()
        {
            if (!pendingDecodingTitleTypewriter)
            {
                return;
            }

            pendingDecodingTitleTypewriter = false;
            string value = decodingTitleTypewriterTarget ?? string.Empty;
            if (CanAnimateDecodingTitle(value))
            {
                StartDecodingTitleTypewriter(value);
                return;
            }

            if (Decoding_Title != null)
            {
                Decoding_Title.text = value;
                Decoding_Title.maxVisibleCharacters = int.MaxValue;
            }
        }

        /// <summary>
        /// Sets the text with zero visible characters before starting, so no frame shows the full
        /// title before the reveal begins.
        /// </summary>
        private void StartDecodingTitleTypewriter(string targetValue)
        {
            StopDecodingTitleTypewriter(showFinalTitle: false);
            pendingDecodingTitleTypewriter = false;
            decodingTitleTypewriterTarget = targetValue;
            Decoding_Title.text = targetValue;
            Decoding_Title.maxVisibleCharacters = 0;
            decodingTitleTypewriterRoutine = StartCoroutine(PlayDecodingTitleTypewriter(targetValue));
        }

        /// <summary>
        /// Reveals the title over unscaled time, so the speed ignores the time scale. It stops
        /// early if the title object disappears or a different target replaces this one.
        /// </summary>
        private System.Collections.IEnumerator PlayDecodingTitleTypewriter(string targetValue)
        {
            if (Decoding_Title == null)
            {
                decodingTitleTypewriterRoutine = null;
                yield break;
            }

            Decoding_Title.text = targetValue;
            Decoding_Title.maxVisibleCharacters = 0;
            // The mesh update makes textInfo describe the new text before its character count is
            // read.
            Decoding_Title.ForceMeshUpdate();

            int characterCount = Decoding_Title.textInfo != null ? Decoding_Title.textInfo.characterCount : targetValue.Length;
            // A title with no countable characters is shown in full at once.
            if (characterCount <= 0)
            {
                ApplyDecodingTitleTypewriterFinal(targetValue);
                yield break;
            }

            float visibleCharacters = 0f;
            while (visibleCharacters < characterCount)
            {
                if (Decoding_Title == null || decodingTitleTypewriterTarget != targetValue)
                {
                    decodingTitleTypewriterRoutine = null;
                    yield break;
                }

                // At 24 characters per second and 60 frames per second, this adds 0.4 per frame,
                // so a new character appears about every 2.5 frames.
                visibleCharacters += DecodingTitleTypewriterCharactersPerSecond * Time.unscaledDeltaTime;
                Decoding_Title.maxVisibleCharacters = Mathf.Clamp(Mathf.FloorToInt(visibleCharacters), 0, characterCount);
                yield return null;
            }

            ApplyDecodingTitleTypewriterFinal(targetValue);
        }

        /// <summary>
        /// Passing false when another display will replace the title at once avoids a flash of the
        /// old target.
        /// </summary>
        private void StopDecodingTitleTypewriter(bool showFinalTitle)
        {
            if (decodingTitleTypewriterRoutine != null)
            {
                StopCoroutine(decodingTitleTypewriterRoutine);
                decodingTitleTypewriterRoutine = null;
            }

            if (showFinalTitle && Decoding_Title != null)
            {
                Decoding_Title.text = decodingTitleTypewriterTarget ?? string.Empty;
                Decoding_Title.maxVisibleCharacters = int.MaxValue;
            }
        }

        /// <summary>
        /// Finalizes only while this target is still current, so an outdated routine never
        /// overwrites a newer title.
        /// </summary>
        private void ApplyDecodingTitleTypewriterFinal(string targetValue)
        {
            if (Decoding_Title != null && decodingTitleTypewriterTarget == targetValue)
            {
                Decoding_Title.text = targetValue;
                Decoding_Title.maxVisibleCharacters = int.MaxValue;
            }

            decodingTitleTypewriterRoutine = null;
        }

        /// <summary>
        /// A null sprite disables the image, and images never catch raycasts, so art does not block
        /// clicks on the card.
        /// </summary>
        private static void SetImage(Image image, Sprite sprite)
        {
            if (image != null)
            {
                if (image.sprite != sprite)
                {
                    image.sprite = sprite;
                }

                bool enabled = sprite != null;
                if (image.enabled != enabled)
                {
                    image.enabled = enabled;
                }

                if (image.raycastTarget)
                {
                    image.raycastTarget = false;
                }
            }
        }
    }
}
