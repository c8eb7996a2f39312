/*
 * Shows a tutorial message bubble that types its text in over time and places itself either beside
 * a target RectTransform or at an exact anchor point. It can also show an optional confirm button
 * and an optional close button that offers to skip. The public Show and SetMessage calls store the
 * text in messageTargetText and size the message LayoutElement from it, then either start the
 * reveal coroutine or write the full text at once. The positioned variants then run placement and
 * hide the tooltip when placement fails. Placement converts the target into the panel parent's
 * local space, scores four candidate sides and keeps the cheapest clamped spot, and remembers the
 * target so a later resize re-runs the same placement. Showing either button raises the panel
 * layout's padding and forces a CanvasGroup interactive, saving the prior values so that hiding
 * both buttons writes them back.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// References left empty in the inspector are filled from this object and its children by
    /// ResolveReferences. The show, message, hide and button-show entry points call it first, so
    /// the view works even when they are called before Awake.
    /// </summary>
    public sealed class TutorialTooltipView : MonoBehaviour
    {
        /// <summary>
        /// Side of the target's bounds on which a candidate panel position sits. GetCandidateSide
        /// orders all four sides by preference for scoring.
        /// </summary>
        private enum PlacementSide
        {
            Right,
            Left,
            Top,
            Bottom
        }

        /// <summary>
        /// Margin kept between the panel and the parent rect's edges. It is used both for clamping
        /// and for overflow scoring, and it is subtracted twice, left and right, when capping the
        /// message width.
        /// </summary>
        private const float ParentEdgePadding = 12f;
        /// <summary>
        /// Distance between the target's edge and the panel's near edge on whichever side is
        /// chosen.
        /// </summary>
        private const float TargetGap = 18f;
        /// <summary>
        /// Flat score added to any candidate whose clamped panel still overlaps the target. It is
        /// large enough that an overlapping candidate loses unless every other side carries heavy
        /// overflow or clamp penalties.
        /// </summary>
        private const float OverlapPenalty = 100000f;
        /// <summary>
        /// Weights in the candidate score. Each unit the unclamped panel pokes past the padded
        /// parent costs 1000, each unit of clamp movement costs 10 and each square unit of overlap
        /// costs 100, while the candidate's rank adds only 0 to 3.
        /// </summary>
        private const float OverflowPenaltyMultiplier = 1000f;
        private const float ClampDistancePenaltyMultiplier = 10f;
        private const float OverlapAreaPenaltyMultiplier = 100f;
        /// <summary>
        /// Child name used to find a skip button already built under panelRect, so EnsureSkipButton
        /// reuses it instead of building a second one.
        /// </summary>
        private const string RuntimeSkipButtonName = "SkipButton (Runtime)";
        private const string RuntimeSkipButtonGlyph = "X";
        /// <summary>
        /// The runtime skip button is square, anchored to the panel's top-right corner and pulled
        /// in by the inset on both axes.
        /// </summary>
        private const float RuntimeSkipButtonSize = 34f;
        private const float RuntimeSkipButtonInset = 6f;
        private const float RuntimeSkipGlyphScale = 0.9f;
        /// <summary>
        /// Raycast padding added on every side of the runtime skip button's image, making its
        /// clickable area 34 + 2×8 = 50 units square.
        /// </summary>
        private const float RuntimeSkipHitPadding = 8f;

        /// <summary>
        /// Shown and hidden by Show and Hide. Its CanvasGroup, if it has one, is the group
        /// EnableButtonInput forces interactive.
        /// </summary>
        [SerializeField]
        [Tooltip("Root GameObject shown while the tutorial tooltip is visible. Uses this GameObject when empty.")]
        private GameObject root;
        [SerializeField]
        [Tooltip("TextMeshPro label used for the tutorial message.")]
        private TMP_Text messageText;
        /// <summary>
        /// Its parent must be a RectTransform under a Canvas for any placement to succeed.
        /// Placement writes only this rect's local x and y.
        /// </summary>
        [SerializeField]
        [Tooltip("RectTransform positioned near tutorial targets. Uses this transform when empty.")]
        private RectTransform panelRect;
        /// <summary>
        /// When left empty, ResolveReferences takes the first child Button that is not the skip
        /// button.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional button shown only for tutorial messages that require explicit confirmation.")]
        private Button actionButton;
        [SerializeField]
        [Tooltip("TextMeshPro label inside the optional tutorial action button.")]
        private TMP_Text actionButtonText;
        /// <summary>
        /// Never taken by the action-button search, and TMP labels inside it are skipped when the
        /// message label is resolved.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional close (X) button in the tooltip's top-right corner that offers to skip the tutorial. Give it a LayoutElement with Ignore Layout and anchor it to the corner; keep it inactive in the prefab. When empty, a small X button styled like the action button is built at runtime the first time a skip is requested.")]
        private Button skipButton;
        /// <summary>
        /// Lowered to the available width when the parent is narrower, so on a narrow parent the
        /// message can be narrower than this value.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Minimum width of the tutorial message area. Short messages keep this readable baseline.")]
        private float minimumMessageWidth = 400f;
        /// <summary>
        /// Treated as at least the minimum width. The parent's width minus padding can cap it
        /// further.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Maximum width of the tutorial message area. Longer messages grow horizontally up to this value before wrapping.")]
        private float maximumMessageWidth = 720f;
        [SerializeField]
        [Tooltip("Minimum layout size for the optional tutorial action button before localized text padding is applied.")]
        private Vector2 minimumActionButtonSize = new Vector2(120f, 36f);
        [SerializeField]
        [Tooltip("Padding added on each horizontal and vertical side of the localized tutorial action text.")]
        private Vector2 actionButtonTextPadding = new Vector2(18f, 7f);
        /// <summary>
        /// Rounded to whole units and added to the panel layout's right and bottom padding only
        /// while the action button is shown.
        /// </summary>
        [SerializeField]
        [Tooltip("Extra space kept between the tutorial action button and the tooltip's right and bottom edges.")]
        private Vector2 actionButtonEdgeSpacing = new Vector2(12f, 12f);
        /// <summary>
        /// Rounded and added to the layout's right padding whenever the skip button is active, on
        /// top of any action-button spacing.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra right padding kept free while the skip button is visible so the message never runs under it.")]
        private float skipButtonReservedWidth = 40f;
        /// <summary>
        /// Default offset for the overloads that take none. Its dominant axis and sign choose the
        /// preferred side, so (0, 76) prefers Top with no sideways shift.
        /// </summary>
        [SerializeField]
        [Tooltip("Local UI offset applied when positioning this tooltip near a target.")]
        private Vector2 targetOffset = new Vector2(0f, 76f);
        [SerializeField]
        [Tooltip("Whether the tutorial message should type in when shown.")]
        private bool typewriterEnabled = true;
        /// <summary>
        /// Also floored at 1 inside the coroutine. The reveal runs on unscaled time, so a zero time
        /// scale still reveals text.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Characters revealed per second while animating the tutorial message.")]
        private float charactersPerSecond = 36f;
        /// <summary>
        /// Ignored while Show itself activates the root, because suppressEnableAnimation makes
        /// OnEnable return before this is read.
        /// </summary>
        [SerializeField]
        [Tooltip("Whether the current message should type in when this view is enabled.")]
        private bool animateOnEnable = true;

        /// <summary>
        /// Running reveal coroutine, or null. StopTypewriter clears it, and so does the coroutine
        /// itself when it finishes or aborts.
        /// </summary>
        private Coroutine typewriterRoutine;
        /// <summary>
        /// Full text the label should end with. The coroutine compares against it every frame and
        /// quits once a newer message replaces it.
        /// </summary>
        private string messageTargetText = string.Empty;
        /// <summary>
        /// True only around root.SetActive(true) in Show. OnEnable then leaves the text to Show's
        /// own StartTypewriter call instead of starting a second animation.
        /// </summary>
        private bool suppressEnableAnimation;
        /// <summary>
        /// Set together with defaultLocalPosition the first time panelRect is known. Show returns
        /// the panel to that position before any new placement.
        /// </summary>
        private bool hasDefaultLocalPosition;
        private Vector3 defaultLocalPosition;
        /// <summary>
        /// Target remembered by the last placement call with remember on, so
        /// OnRectTransformDimensionsChange can redo the placement. ClearActiveTarget resets all
        /// four fields, and hasActiveTarget is false for a null or inactive target.
        /// </summary>
        private RectTransform activeTargetRect;
        private Vector2 activeTargetOffset;
        private bool hasActiveTarget;
        private bool activeTargetUsesExactAnchor;
        /// <summary>
        /// Set while a placement runs. The forced layout rebuild inside placement can resize this
        /// rect and fire OnRectTransformDimensionsChange, which must not start a nested placement.
        /// </summary>
        private bool applyingPosition;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so computing target bounds allocates no array per
        /// call.
        /// </summary>
        private readonly Vector3[] targetWorldCorners = new Vector3[4];
        /// <summary>
        /// Callback for the current action-button press. The button listener itself is added only
        /// once, and the bound flag keeps BindActionButton from adding it again.
        /// </summary>
        private Action actionButtonCallback;
        private bool actionButtonListenerBound;
        private Action skipButtonCallback;
        private bool skipButtonListenerBound;
        // Saved state of the parent CanvasGroup while a tutorial action button is shown.
        private CanvasGroup actionInputCanvasGroup;
        /// <summary>
        /// True while actionInputCanvasGroup's original interactable and blocksRaycasts values are
        /// held and not yet written back.
        /// </summary>
        private bool actionInputCanvasGroupCaptured;
        private bool actionInputDefaultInteractable;
        private bool actionInputDefaultBlocksRaycasts;
        /// <summary>
        /// LayoutElement on the message label that ApplyMessageWidth writes. It is looked up again
        /// whenever messageText points at another object.
        /// </summary>
        private LayoutElement messageLayoutElement;
        /// <summary>
        /// Layout group on panelRect whose alignment and right and bottom padding are saved before
        /// the button adjustments. They are written back exactly once both buttons are hidden.
        /// </summary>
        private VerticalLayoutGroup actionParentLayoutGroup;
        private bool actionParentLayoutCaptured;
        private TextAnchor actionParentDefaultAlignment;
        private int actionParentDefaultRightPadding;
        private int actionParentDefaultBottomPadding;

        /// <summary>
        /// True from StartCoroutine until the reveal completes, aborts or is stopped.
        /// </summary>
        public bool IsTypewriterRunning => typewriterRoutine != null;
        /// <summary>
        /// Raised when a reveal finishes on its own, including the empty-text case, or when
        /// CompleteTypewriter cuts a running reveal short. It is not raised when a reveal is
        /// stopped by StopTypewriter or replaced by a new message.
        /// </summary>
        public event Action<TutorialTooltipView> TypewriterCompleted;

        private void Awake()
        {
            ResolveReferences();
            CaptureDefaultPosition();
            // Must run before ApplyMessageFinal; otherwise the still-empty messageTargetText would
            // overwrite the label's authored text.
            CaptureCurrentMessage();
            ApplyMessageFinal();
            BindActionButton();
            BindSkipButton();
            HideActionButton();
            HideSkipButton();
        }

        /// <summary>
        /// Binds the listeners again in case the buttons were resolved after Awake. The label's
        /// text is adopted as the message only when none is stored yet.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            BindActionButton();
            BindSkipButton();
            CaptureCurrentMessage();
            // Show sets this flag while it activates the root, because Show starts its own
            // typewriter right afterwards.
            if (suppressEnableAnimation)
            {
                return;
            }

            if (animateOnEnable)
            {
                StartTypewriter(messageTargetText, true);
                return;
            }

            ApplyMessageFinal();
        }

        /// <summary>
        /// Stopping with applyTargetText true leaves the full text on the label, so the message is
        /// complete if the view is enabled again. Hiding both buttons also writes back the saved
        /// layout and CanvasGroup values.
        /// </summary>
        private void OnDisable()
        {
            StopTypewriter(true);
            HideActionButton();
            HideSkipButton();
        }

        /// <summary>
        /// Removes only listeners this view added. UnbindActionButton first writes back any
        /// still-saved CanvasGroup and layout values.
        /// </summary>
        private void OnDestroy()
        {
            StopTypewriter(true);
            UnbindActionButton();
            UnbindSkipButton();
        }

        /// <summary>
        /// Runs when this object's RectTransform changes size, for example after a new message
        /// changes the panel width. It re-places against the remembered target without overwriting
        /// it, since remember is false, and hides the tooltip if the target can no longer be
        /// placed.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!hasActiveTarget || applyingPosition || !isActiveAndEnabled)
            {
                return;
            }

            // Skipped while the root is inactive, since placement would fail and hide a tooltip
            // that is not being shown.
            if (root != null && !root.activeInHierarchy)
            {
                return;
            }

            bool positioned = activeTargetUsesExactAnchor
                ? PositionAtExactAnchor(activeTargetRect, false)
                : PositionAtTargetOrDefault(activeTargetRect, activeTargetOffset, false);
            if (!positioned)
            {
                Hide();
            }
        }

        /// <summary>
        /// The panel returns to its default position every time, so a plain Show never keeps the
        /// spot of an earlier targeted message. Only the action button is hidden here; a skip
        /// button that is already shown stays visible.
        /// </summary>
        public void Show(string message, bool animate = true)
        {
            ResolveReferences();
            HideActionButton();
            ClearActiveTarget();
            SetMessageTarget(message);
            ResetToDefaultPosition();
            // Activating the root fires OnEnable, which would start an animation of its own. The
            // flag makes OnEnable return early, so the StartTypewriter call below is the only
            // start.
            if (root != null && !root.activeSelf)
            {
                suppressEnableAnimation = true;
                root.SetActive(true);
                suppressEnableAnimation = false;
            }
            else if (root != null)
            {
                root.SetActive(true);
            }

            StartTypewriter(messageTargetText, animate);
        }

        public void ShowAt(string message, RectTransform targetRect, bool animate = true)
        {
            TryShowAt(message, targetRect, animate);
        }

        /// <summary>
        /// Placement runs after Show, so the root is active and the layout rebuild during placement
        /// can measure the panel. A failed placement hides everything and returns false; ShowAt
        /// simply ignores the result.
        /// </summary>
        public bool TryShowAt(string message, RectTransform targetRect, bool animate = true)
        {
            Show(message, animate);
            if (PositionAtTargetOrDefault(targetRect))
            {
                return true;
            }

            Hide();
            return false;
        }

        public void ShowAt(string message, RectTransform targetRect, Vector2 offset, bool animate = true)
        {
            TryShowAt(message, targetRect, offset, animate);
        }

        /// <summary>
        /// The offset's larger axis picks the preferred side. For example, (-40, 10) prefers Left
        /// and shifts the panel 10 units up.
        /// </summary>
        public bool TryShowAt(string message, RectTransform targetRect, Vector2 offset, bool animate = true)
        {
            Show(message, animate);
            if (PositionAtTargetOrDefault(targetRect, offset))
            {
                return true;
            }

            Hide();
            return false;
        }

        public void ShowAtAnchor(string message, RectTransform anchorRect, bool animate = true)
        {
            TryShowAtAnchor(message, anchorRect, animate);
        }

        /// <summary>
        /// Puts the panel at the anchor's screen point instead of beside a target; the tooltip is
        /// hidden if that point cannot be mapped into the parent.
        /// </summary>
        public bool TryShowAtAnchor(string message, RectTransform anchorRect, bool animate = true)
        {
            Show(message, animate);
            if (PositionAtExactAnchor(anchorRect))
            {
                return true;
            }

            Hide();
            return false;
        }

        /// <summary>
        /// Changes the text without activating the root, clearing the target or moving the panel,
        /// so a visible tooltip is updated in place. The action button is hidden because it belongs
        /// to the previous message.
        /// </summary>
        public void SetMessage(string message, bool animate = true)
        {
            ResolveReferences();
            HideActionButton();
            SetMessageTarget(message);
            StartTypewriter(messageTargetText, animate);
        }

        public void SetMessageAt(string message, RectTransform targetRect, bool animate = true)
        {
            TrySetMessageAt(message, targetRect, animate);
        }

        /// <summary>
        /// Unlike TryShowAt, this leaves the root's active state unchanged. If the panel is
        /// inactive, the layout rebuild is skipped and placement uses whatever size panelRect
        /// reports.
        /// </summary>
        public bool TrySetMessageAt(string message, RectTransform targetRect, bool animate = true)
        {
            SetMessage(message, animate);
            if (PositionAtTargetOrDefault(targetRect))
            {
                return true;
            }

            Hide();
            return false;
        }

        public void SetMessageAt(string message, RectTransform targetRect, Vector2 offset, bool animate = true)
        {
            TrySetMessageAt(message, targetRect, offset, animate);
        }

        /// <summary>
        /// Same as above with an explicit offset, which replaces targetOffset for choosing the side
        /// and the sideways shift.
        /// </summary>
        public bool TrySetMessageAt(string message, RectTransform targetRect, Vector2 offset, bool animate = true)
        {
            SetMessage(message, animate);
            if (PositionAtTargetOrDefault(targetRect, offset))
            {
                return true;
            }

            Hide();
            return false;
        }

        public void SetMessageAtAnchor(string message, RectTransform anchorRect, bool animate = true)
        {
            TrySetMessageAtAnchor(message, anchorRect, animate);
        }

        /// <summary>
        /// Anchor placement applied to an in-place message update; on failure the tooltip is
        /// hidden.
        /// </summary>
        public bool TrySetMessageAtAnchor(string message, RectTransform anchorRect, bool animate = true)
        {
            SetMessage(message, animate);
            if (PositionAtExactAnchor(anchorRect))
            {
                return true;
            }

            Hide();
            return false;
        }

        /// <summary>
        /// Finishes the text rather than leaving it part-typed. It hides both buttons, which writes
        /// back the saved layout and input values, and forgets the target so resize handling stops
        /// re-placing.
        /// </summary>
        public void Hide()
        {
            ResolveReferences();
            StopTypewriter(true);
            HideActionButton();
            HideSkipButton();
            ClearActiveTarget();
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// Needs a button, its label and a callback; if any is missing, the button is hidden and
        /// false is returned. The label is written before ApplyActionButtonLayout so the button is
        /// sized to the new text, and the parent padding changes before the final forced rebuild so
        /// that rebuild sees them.
        /// </summary>
        public bool TryShowActionButton(string label, Action onClick)
        {
            ResolveReferences();
            BindActionButton();
            if (actionButton == null || actionButtonText == null || onClick == null)
            {
                HideActionButton();
                return false;
            }

            // Replaces any earlier callback. A click consumes it, so each call allows one
            // confirmation.
            actionButtonCallback = onClick;
            actionButtonText.text = label ?? string.Empty;
            ApplyActionButtonLayout();
            actionButton.interactable = true;
            actionButton.gameObject.SetActive(true);
            RefreshButtonParentLayout();
            RefreshButtonInput();
            RefreshActionButtonLayout();
            return true;
        }

        /// <summary>
        /// Input is refreshed before the layout, so when the skip button is still shown,
        /// EnableButtonInput keeps the CanvasGroup interactive. Calling this with nothing shown
        /// still writes back any saved values.
        /// </summary>
        public void HideActionButton()
        {
            actionButtonCallback = null;
            if (actionButton != null)
            {
                actionButton.interactable = false;
                actionButton.gameObject.SetActive(false);
            }

            RefreshButtonInput();
            RefreshButtonParentLayout();
            RefreshActionButtonLayout();
        }

        /// <summary>
        /// EnsureSkipButton runs before BindSkipButton, so a button built at runtime gets the
        /// listener. A null callback returns false and hides the button.
        /// </summary>
        public bool TryShowSkipButton(Action onClick)
        {
            ResolveReferences();
            if (onClick != null)
            {
                EnsureSkipButton();
            }

            BindSkipButton();
            if (skipButton == null || onClick == null)
            {
                HideSkipButton();
                return false;
            }

            skipButtonCallback = onClick;
            // When the button is already visible and clickable, only the callback is swapped and
            // the layout refresh is skipped.
            if (skipButton.gameObject.activeSelf && skipButton.interactable)
            {
                return true;
            }

            skipButton.interactable = true;
            skipButton.gameObject.SetActive(true);
            RefreshButtonParentLayout();
            RefreshButtonInput();
            RefreshActionButtonLayout();
            return true;
        }

        /// <summary>
        /// Returns early if the button is already inactive, so repeat calls force no layout
        /// rebuilds. The callback is cleared either way.
        /// </summary>
        public void HideSkipButton()
        {
            skipButtonCallback = null;
            if (skipButton == null || !skipButton.gameObject.activeSelf)
            {
                return;
            }

            skipButton.interactable = false;
            skipButton.gameObject.SetActive(false);
            RefreshButtonInput();
            RefreshButtonParentLayout();
            RefreshActionButtonLayout();
        }

        /// <summary>
        /// Shows the full text at once. The completed event fires only if a reveal was actually
        /// running, so calling this while idle raises nothing.
        /// </summary>
        public void CompleteTypewriter()
        {
            bool wasRunning = typewriterRoutine != null;
            StopTypewriter(false);
            ApplyMessageFinal();
            if (wasRunning)
            {
                TypewriterCompleted?.Invoke(this);
            }
        }

        /// <summary>
        /// Any running reveal is stopped first without rewriting the text. When animation is not
        /// possible, the full text is applied and no completion event fires.
        /// </summary>
        private void StartTypewriter(string message, bool animate)
        {
            StopTypewriter(false);
            if (!CanAnimateMessage(message, animate))
            {
                ApplyMessageFinal();
                return;
            }

            typewriterRoutine = StartCoroutine(PlayTypewriter(message));
        }

        /// <summary>
        /// Sets the whole string and hides it with maxVisibleCharacters 0. ForceMeshUpdate then
        /// parses it, so characterCount counts parsed characters with rich-text tags left out, not
        /// the raw string length.
        /// </summary>
        private IEnumerator PlayTypewriter(string message)
        {
            TMP_Text targetText = messageText;
            string resolvedMessage = message ?? string.Empty;
            targetText.richText = true;
            targetText.text = resolvedMessage;
            targetText.maxVisibleCharacters = 0;
            targetText.ForceMeshUpdate();

            int characterCount = targetText.textInfo != null
                ? targetText.textInfo.characterCount
                : resolvedMessage.Length;
            // Text with no characters after parsing finishes at once and still raises the
            // completed event.
            if (characterCount <= 0)
            {
                ApplyMessageFinal();
                typewriterRoutine = null;
                TypewriterCompleted?.Invoke(this);
                yield break;
            }

            float safeCharactersPerSecond = Mathf.Max(1f, charactersPerSecond);
            float revealedCharacters = 0f;
            int visibleCharacters = 0;
            while (visibleCharacters < characterCount)
            {
                // Stops without raising the event if the label was destroyed or another message
                // has been stored since this reveal began.
                if (targetText == null || messageTargetText != resolvedMessage)
                {
                    typewriterRoutine = null;
                    yield break;
                }

                // Example at 36 characters per second with 1/60 s frames: the count grows by 0.6
                // per frame, so CeilToInt reveals 1, 2, 2, 3, 3 characters over the first five
                // frames. The clamp shows at least one character on the first frame.
                revealedCharacters += Time.unscaledDeltaTime * safeCharactersPerSecond;
                int nextVisibleCharacters = Mathf.Clamp(Mathf.CeilToInt(revealedCharacters), 1, characterCount);
                if (nextVisibleCharacters != visibleCharacters)
                {
                    visibleCharacters = nextVisibleCharacters;
                    targetText.maxVisibleCharacters = visibleCharacters;
                }

                yield return null;
            }

            // Writing the final text also lifts the maxVisibleCharacters limit and re-measures the
            // width.
            ApplyMessageFinal();
            typewriterRoutine = null;
            TypewriterCompleted?.Invoke(this);
        }

        /// <summary>
        /// Starting a coroutine on an inactive object fails, so every activity check here must pass
        /// before StartCoroutine is called. Otherwise the caller writes the text at once.
        /// </summary>
        private bool CanAnimateMessage(string message, bool animate)
        {
            return animate
                && typewriterEnabled
                && !string.IsNullOrEmpty(message)
                && charactersPerSecond > 0f
                && isActiveAndEnabled
                && gameObject.activeInHierarchy
                && root != null
                && root.activeInHierarchy
                && messageText != null
                && messageText.isActiveAndEnabled
                && messageText.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// applyTargetText decides whether the label jumps to the full text. Callers that write new
        /// text right afterwards pass false.
        /// </summary>
        private void StopTypewriter(bool applyTargetText)
        {
            if (typewriterRoutine == null)
            {
                return;
            }

            StopCoroutine(typewriterRoutine);
            typewriterRoutine = null;
            if (applyTargetText)
            {
                ApplyMessageFinal();
            }
        }

        /// <summary>
        /// Stores the new text and writes it in full at once, which also sizes the message width.
        /// Placement that follows therefore measures the final size even while a reveal later hides
        /// characters.
        /// </summary>
        private void SetMessageTarget(string message)
        {
            StopTypewriter(false);
            messageTargetText = message ?? string.Empty;
            ApplyMessageFinal();
        }

        /// <summary>
        /// Adopts the label's text only when no message is stored, so an authored label becomes the
        /// initial message without overwriting one set by a call.
        /// </summary>
        private void CaptureCurrentMessage()
        {
            if (messageText != null && string.IsNullOrEmpty(messageTargetText))
            {
                messageTargetText = messageText.text ?? string.Empty;
            }
        }

        /// <summary>
        /// Also sets the message area's width for this text through ApplyMessageWidth.
        /// </summary>
        private void ApplyMessageFinal()
        {
            if (messageText == null)
            {
                return;
            }

            messageText.richText = true;
            messageText.text = messageTargetText;
            messageText.maxVisibleCharacters = int.MaxValue;
            ApplyMessageWidth();
        }

        /// <summary>
        /// Fills only fields that are still empty, so calling it repeatedly changes nothing once
        /// every reference is found.
        /// </summary>
        private void ResolveReferences()
        {
            if (root == null)
            {
                root = gameObject;
            }

            if (panelRect == null)
            {
                panelRect = transform as RectTransform;
            }

            if (actionButton == null)
            {
                // Includes inactive children. The skip button is excluded so it is never taken as
                // the action button; any other Button found first wins.
                Button[] buttons = GetComponentsInChildren<Button>(true);
                for (int index = 0; index < buttons.Length; index++)
                {
                    if (buttons[index] == skipButton)
                    {
                        continue;
                    }

                    actionButton = buttons[index];
                    break;
                }
            }

            if (actionButtonText == null && actionButton != null)
            {
                actionButtonText = actionButton.GetComponentInChildren<TMP_Text>(true);
            }

            if (messageText == null)
            {
                // Takes the first TMP label, inactive ones included, that is neither the action
                // button's text nor inside the skip button.
                TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
                for (int index = 0; index < texts.Length; index++)
                {
                    if (texts[index] == actionButtonText)
                    {
                        continue;
                    }

                    if (skipButton != null && texts[index].transform.IsChildOf(skipButton.transform))
                    {
                        continue;
                    }

                    messageText = texts[index];
                    break;
                }
            }

            // Cached and looked up again if messageText now points at another object. It may stay
            // null, which turns off width sizing.
            if (messageText != null
                && (messageLayoutElement == null
                    || messageLayoutElement.gameObject != messageText.gameObject))
            {
                messageLayoutElement = messageText.GetComponent<LayoutElement>();
            }
        }

        /// <summary>
        /// Sizes the message by its unwrapped single-line width, clamped between the minimum and
        /// the available width. Example with minimum 400, maximum 720 and a wide parent: text
        /// measuring 250 gets 400, 560.3 gets 561, and 1500 gets 720 and wraps.
        /// </summary>
        private void ApplyMessageWidth()
        {
            if (messageText == null || messageLayoutElement == null)
            {
                return;
            }

            float availableWidth = GetAvailableMessageWidth();
            // The minimum never exceeds the available width. If the parent allows only 300, both
            // the minimum and the preferred width become 300.
            float minimumWidth = Mathf.Min(Mathf.Max(1f, minimumMessageWidth), availableWidth);
            Vector2 preferredValues = messageText.GetPreferredValues(messageTargetText ?? string.Empty, float.PositiveInfinity, float.PositiveInfinity);
            float preferredWidth = preferredValues.x;
            if (float.IsNaN(preferredWidth) || float.IsInfinity(preferredWidth))
            {
                preferredWidth = minimumWidth;
            }

            float resolvedWidth = Mathf.Ceil(Mathf.Clamp(preferredWidth, minimumWidth, availableWidth));
            messageLayoutElement.enabled = true;
            messageLayoutElement.ignoreLayout = false;
            messageLayoutElement.minWidth = minimumWidth;
            messageLayoutElement.preferredWidth = resolvedWidth;
            messageLayoutElement.flexibleWidth = 0f;
        }

        /// <summary>
        /// Example: a parent 1000 wide with 24 units of layout padding gives 1000 − 2×12 − 24 =
        /// 952, so the configured 720 wins. A parent 600 wide gives 600 − 24 − 24 = 552.
        /// </summary>
        private float GetAvailableMessageWidth()
        {
            float configuredMaximum = Mathf.Max(Mathf.Max(1f, minimumMessageWidth), maximumMessageWidth);
            RectTransform parentRect = panelRect != null ? panelRect.parent as RectTransform : null;
            // A parent with no width yet, such as one not laid out, falls back to the configured
            // maximum.
            if (parentRect == null || parentRect.rect.width <= 0f)
            {
                return configuredMaximum;
            }

            float parentMaximum = parentRect.rect.width - (ParentEdgePadding * 2f) - GetMessageLayoutHorizontalPadding();
            return Mathf.Max(1f, Mathf.Min(configuredMaximum, parentMaximum));
        }

        /// <summary>
        /// Adds the left and right padding of every LayoutGroup from the label's parent up to and
        /// including panelRect. If panelRect is not an ancestor, the walk continues to the
        /// hierarchy root.
        /// </summary>
        private float GetMessageLayoutHorizontalPadding()
        {
            if (messageText == null || panelRect == null)
            {
                return 0f;
            }

            float padding = 0f;
            Transform current = messageText.transform.parent;
            while (current != null)
            {
                LayoutGroup layoutGroup = current.GetComponent<LayoutGroup>();
                if (layoutGroup != null && layoutGroup.padding != null)
                {
                    padding += layoutGroup.padding.left + layoutGroup.padding.right;
                }

                if (current == panelRect)
                {
                    break;
                }

                current = current.parent;
            }

            return padding;
        }

        /// <summary>
        /// The bound flag keeps the listener from being added twice, since Awake, OnEnable and
        /// TryShowActionButton all call this.
        /// </summary>
        private void BindActionButton()
        {
            if (actionButton == null || actionButtonListenerBound)
            {
                return;
            }

            actionButton.onClick.AddListener(HandleActionButtonClicked);
            actionButtonListenerBound = true;
        }

        /// <summary>
        /// Writes back saved CanvasGroup and layout values before removing the listener.
        /// </summary>
        private void UnbindActionButton()
        {
            RestoreActionButtonInput();
            RestoreActionButtonParentLayout();
            if (actionButton != null && actionButtonListenerBound)
            {
                actionButton.onClick.RemoveListener(HandleActionButtonClicked);
            }

            actionButtonListenerBound = false;
            actionButtonCallback = null;
        }

        private void BindSkipButton()
        {
            if (skipButton == null || skipButtonListenerBound)
            {
                return;
            }

            skipButton.onClick.AddListener(HandleSkipButtonClicked);
            skipButtonListenerBound = true;
        }

        private void UnbindSkipButton()
        {
            if (skipButton != null && skipButtonListenerBound)
            {
                skipButton.onClick.RemoveListener(HandleSkipButtonClicked);
            }

            skipButtonListenerBound = false;
            skipButtonCallback = null;
        }

        /// <summary>
        /// Builds a skip button only when none is assigned, panelRect exists and an action button
        /// exists to copy its look from. A child already named RuntimeSkipButtonName is reused
        /// instead. The built button starts inactive until TryShowSkipButton turns it on.
        /// </summary>
        private void EnsureSkipButton()
        {
            if (skipButton != null || panelRect == null)
            {
                return;
            }

            Transform existing = panelRect.Find(RuntimeSkipButtonName);
            if (existing != null)
            {
                skipButton = existing.GetComponent<Button>();
                if (skipButton != null)
                {
                    return;
                }
            }

            // With no action button there is nothing to copy styling from, so no button is built
            // and TryShowSkipButton returns false.
            if (actionButton == null)
            {
                return;
            }

            Image actionImage = actionButton.targetGraphic as Image;
            if (actionImage == null)
            {
                actionImage = actionButton.GetComponent<Image>();
            }

            GameObject buttonObject = new GameObject(
                RuntimeSkipButtonName,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
            buttonObject.layer = panelRect.gameObject.layer;
            RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.SetParent(panelRect, false);
            // The anchor and pivot at the top-right corner, together with a negative anchored
            // position, place the button 6 units inside that corner.
            buttonRect.anchorMin = Vector2.one;
            buttonRect.anchorMax = Vector2.one;
            buttonRect.pivot = Vector2.one;
            buttonRect.sizeDelta = new Vector2(RuntimeSkipButtonSize, RuntimeSkipButtonSize);
            buttonRect.anchoredPosition = new Vector2(-RuntimeSkipButtonInset, -RuntimeSkipButtonInset);

            LayoutElement buttonLayout = buttonObject.GetComponent<LayoutElement>();
            // Ignoring layout keeps the panel's layout group from stacking the button with the
            // message. The reserved right padding keeps the text from running under it.
            buttonLayout.ignoreLayout = true;

            Image buttonImage = buttonObject.GetComponent<Image>();
            if (actionImage != null)
            {
                buttonImage.sprite = actionImage.sprite;
                buttonImage.type = actionImage.type;
                buttonImage.color = actionImage.color;
                buttonImage.pixelsPerUnitMultiplier = actionImage.pixelsPerUnitMultiplier;
            }

            Button runtimeButton = buttonObject.GetComponent<Button>();
            runtimeButton.targetGraphic = buttonImage;
            runtimeButton.transition = actionButton.transition;
            runtimeButton.colors = actionButton.colors;
            runtimeButton.spriteState = actionButton.spriteState;
            // With navigation set to none, keyboard or gamepad focus does not move onto the close
            // button.
            runtimeButton.navigation = new Navigation { mode = Navigation.Mode.None };
            // Give the runtime-built skip button a click sound.
            ButtonClickSfx.Ensure(runtimeButton);

            // Grow the clickable region past the small visual circle on every side.
            buttonImage.raycastPadding = new Vector4(
                -RuntimeSkipHitPadding,
                -RuntimeSkipHitPadding,
                -RuntimeSkipHitPadding,
                -RuntimeSkipHitPadding);

            // The glyph fills the button and is not a raycast target, so clicks reach the button's
            // padded image.
            GameObject glyphObject = new GameObject(
                "Text (TMP)",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
            {
                layer = buttonObject.layer
            };
            RectTransform glyphRect = glyphObject.GetComponent<RectTransform>();
            glyphRect.SetParent(buttonRect, false);
            glyphRect.anchorMin = Vector2.zero;
            glyphRect.anchorMax = Vector2.one;
            glyphRect.offsetMin = Vector2.zero;
            glyphRect.offsetMax = Vector2.zero;

            TextMeshProUGUI glyph = glyphObject.GetComponent<TextMeshProUGUI>();
            if (actionButtonText != null)
            {
                glyph.font = actionButtonText.font;
                glyph.fontSharedMaterial = actionButtonText.fontSharedMaterial;
                glyph.fontStyle = actionButtonText.fontStyle;
                glyph.color = actionButtonText.color;
            }

            // Scaled to 90% of the action label's size, or left at the default when there is no
            // action label.
            glyph.fontSize = actionButtonText != null
                ? actionButtonText.fontSize * RuntimeSkipGlyphScale
                : glyph.fontSize;
            glyph.alignment = TextAlignmentOptions.Center;
            glyph.textWrappingMode = TextWrappingModes.NoWrap;
            glyph.overflowMode = TextOverflowModes.Overflow;
            glyph.richText = false;
            glyph.raycastTarget = false;
            glyph.text = RuntimeSkipButtonGlyph;

            buttonObject.SetActive(false);
            skipButton = runtimeButton;
        }

        /// <summary>
        /// Does not clear the callback, so repeated clicks call it again until HideSkipButton or a
        /// new TryShowSkipButton replaces it.
        /// </summary>
        private void HandleSkipButtonClicked()
        {
            skipButtonCallback?.Invoke();
        }

        /// <summary>
        /// A click during a reveal only completes the text. A later click consumes the callback and
        /// disables the button before calling it, so a double click fires it once and the callback
        /// can call TryShowActionButton to set up the next confirmation.
        /// </summary>
        private void HandleActionButtonClicked()
        {
            if (IsTypewriterRunning)
            {
                CompleteTypewriter();
                return;
            }

            Action pendingCallback = actionButtonCallback;
            actionButtonCallback = null;
            if (actionButton != null)
            {
                actionButton.interactable = false;
            }

            if (pendingCallback == null)
            {
                return;
            }

            pendingCallback();
        }

        /// <summary>
        /// Width and height are the label's preferred size plus padding on both sides, floored at
        /// the minimum. Example with padding (18, 7): text 80×20 gives max(120, 116) = 120 by
        /// max(36, 34) = 36, and text 150×20 gives 186 by 36.
        /// </summary>
        private void ApplyActionButtonLayout()
        {
            if (actionButton == null)
            {
                return;
            }

            LayoutElement layoutElement = actionButton.GetComponent<LayoutElement>();
            if (layoutElement == null)
            {
                layoutElement = actionButton.gameObject.AddComponent<LayoutElement>();
            }

            Vector2 textPreferredSize = actionButtonText != null
                ? actionButtonText.GetPreferredValues(actionButtonText.text ?? string.Empty)
                : Vector2.zero;
            float width = Mathf.Ceil(Mathf.Max(
                minimumActionButtonSize.x,
                textPreferredSize.x + actionButtonTextPadding.x * 2f));
            float height = Mathf.Ceil(Mathf.Max(
                minimumActionButtonSize.y,
                textPreferredSize.y + actionButtonTextPadding.y * 2f));

            layoutElement.enabled = true;
            layoutElement.ignoreLayout = false;
            layoutElement.minWidth = width;
            layoutElement.minHeight = height;
            layoutElement.preferredWidth = width;
            layoutElement.preferredHeight = height;
            layoutElement.flexibleWidth = 0f;
            layoutElement.flexibleHeight = 0f;
        }

        /// <summary>
        /// Runs a canvas update, an immediate rebuild of the panel and another canvas update, so
        /// sizes read right afterwards reflect the new button state. It is skipped while the panel
        /// is inactive.
        /// </summary>
        private void RefreshActionButtonLayout()
        {
            if (panelRect == null || !panelRect.gameObject.activeInHierarchy)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);
            Canvas.ForceUpdateCanvases();
        }

        private bool IsActionButtonShown()
        {
            return actionButton != null && actionButton.gameObject.activeSelf;
        }

        private bool IsSkipButtonShown()
        {
            return skipButton != null && skipButton.gameObject.activeSelf;
        }

        /// <summary>
        /// Saves the VerticalLayoutGroup's alignment and padding on panelRect once, then always
        /// derives the new values from the saved ones, so repeated calls never add spacing twice.
        /// Example with a saved right padding of 20: action and skip shown gives 20 + 12 + 40 = 72,
        /// and skip alone gives 60.
        /// </summary>
        private void RefreshButtonParentLayout()
        {
            bool actionShown = IsActionButtonShown();
            bool skipShown = IsSkipButtonShown();
            if (!actionShown && !skipShown)
            {
                RestoreActionButtonParentLayout();
                return;
            }

            if (panelRect == null)
            {
                return;
            }

            VerticalLayoutGroup parentLayout = panelRect.GetComponent<VerticalLayoutGroup>();
            if (parentLayout == null)
            {
                return;
            }

            if (!actionParentLayoutCaptured || actionParentLayoutGroup != parentLayout)
            {
                actionParentLayoutGroup = parentLayout;
                actionParentDefaultAlignment = parentLayout.childAlignment;
                actionParentDefaultRightPadding = parentLayout.padding.right;
                actionParentDefaultBottomPadding = parentLayout.padding.bottom;
                actionParentLayoutCaptured = true;
            }

            // Upper-right alignment applies only while the action button shows; with the skip
            // button alone, the saved alignment stays.
            parentLayout.childAlignment = actionShown
                ? TextAnchor.UpperRight
                : actionParentDefaultAlignment;
            parentLayout.padding.right = actionParentDefaultRightPadding
                + (actionShown ? Mathf.RoundToInt(actionButtonEdgeSpacing.x) : 0)
                + (skipShown ? Mathf.RoundToInt(skipButtonReservedWidth) : 0);
            parentLayout.padding.bottom = actionParentDefaultBottomPadding
                + (actionShown ? Mathf.RoundToInt(actionButtonEdgeSpacing.y) : 0);
        }

        /// <summary>
        /// Writes the saved values back and forgets them, so the next time a button shows, fresh
        /// defaults are captured.
        /// </summary>
        private void RestoreActionButtonParentLayout()
        {
            if (!actionParentLayoutCaptured)
            {
                return;
            }

            if (actionParentLayoutGroup != null)
            {
                actionParentLayoutGroup.childAlignment = actionParentDefaultAlignment;
                actionParentLayoutGroup.padding.right = actionParentDefaultRightPadding;
                actionParentLayoutGroup.padding.bottom = actionParentDefaultBottomPadding;
            }

            actionParentLayoutGroup = null;
            actionParentLayoutCaptured = false;
        }

        /// <summary>
        /// Input is forced on while either button is active and restored once neither is.
        /// </summary>
        private void RefreshButtonInput()
        {
            if (IsActionButtonShown() || IsSkipButtonShown())
            {
                EnableButtonInput();
            }
            else
            {
                RestoreActionButtonInput();
            }
        }

        /// <summary>
        /// Uses the root's CanvasGroup when a root is set, otherwise the nearest CanvasGroup above
        /// the button. The group's original interactable and blocksRaycasts values are saved once
        /// per group before both are forced on.
        /// </summary>
        private void EnableButtonInput()
        {
            Button inputButton = actionButton != null ? actionButton : skipButton;
            if (inputButton == null)
            {
                return;
            }

            CanvasGroup canvasGroup = root != null
                ? root.GetComponent<CanvasGroup>()
                : inputButton.GetComponentInParent<CanvasGroup>();
            if (canvasGroup == null)
            {
                return;
            }

            if (!actionInputCanvasGroupCaptured || actionInputCanvasGroup != canvasGroup)
            {
                actionInputCanvasGroup = canvasGroup;
                actionInputDefaultInteractable = canvasGroup.interactable;
                actionInputDefaultBlocksRaycasts = canvasGroup.blocksRaycasts;
                actionInputCanvasGroupCaptured = true;
            }

            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Does nothing unless values were saved. Afterwards it forgets the group, so a later show
        /// captures its current state again.
        /// </summary>
        private void RestoreActionButtonInput()
        {
            if (!actionInputCanvasGroupCaptured || actionInputCanvasGroup == null)
            {
                return;
            }

            actionInputCanvasGroup.interactable = actionInputDefaultInteractable;
            actionInputCanvasGroup.blocksRaycasts = actionInputDefaultBlocksRaycasts;
            actionInputCanvasGroup = null;
            actionInputCanvasGroupCaptured = false;
        }

        /// <summary>
        /// Records only the first known position, so later moves made by placement never overwrite
        /// the default.
        /// </summary>
        private void CaptureDefaultPosition()
        {
            if (panelRect == null || hasDefaultLocalPosition)
            {
                return;
            }

            defaultLocalPosition = panelRect.localPosition;
            hasDefaultLocalPosition = true;
        }

        private bool PositionAtTargetOrDefault(RectTransform targetRect)
        {
            return PositionAtTargetOrDefault(targetRect, targetOffset);
        }

        private bool PositionAtTargetOrDefault(RectTransform targetRect, Vector2 offset)
        {
            return PositionAtTargetOrDefault(targetRect, offset, true);
        }

        /// <summary>
        /// On failure the panel is left where it is, the target is cleared and false is returned;
        /// the public Try methods then hide the tooltip. rememberTarget is false only for the
        /// resize re-placement.
        /// </summary>
        private bool PositionAtTargetOrDefault(RectTransform targetRect, Vector2 offset, bool rememberTarget)
        {
            ResolveReferences();
            CaptureDefaultPosition();
            if (rememberTarget)
            {
                activeTargetRect = targetRect;
                activeTargetOffset = offset;
                hasActiveTarget = targetRect != null && targetRect.gameObject.activeInHierarchy;
                activeTargetUsesExactAnchor = false;
            }

            // The flag is reset in finally, so an exception in layout code cannot leave resize
            // handling blocked.
            applyingPosition = true;
            try
            {
                // Layout is rebuilt first so that the panel size used for the candidates matches
                // the current message and buttons.
                RefreshLayoutForPlacement();

                RectTransform parentRect = panelRect != null ? panelRect.parent as RectTransform : null;
                Canvas parentCanvas = panelRect != null ? panelRect.GetComponentInParent<Canvas>() : null;
                if (panelRect == null || parentRect == null || parentCanvas == null || targetRect == null
                    || !targetRect.gameObject.activeInHierarchy
                    || !TryGetTargetLocalBounds(targetRect, parentRect, parentCanvas, out Rect targetBounds)
                    || !TryGetBestLocalPosition(parentRect, targetBounds, offset, out Vector2 clampedPosition))
                {
                    ClearActiveTarget();
                    return false;
                }

                // Only x and y are written; z keeps its current value.
                panelRect.localPosition = new Vector3(clampedPosition.x, clampedPosition.y, panelRect.localPosition.z);
                return true;
            }
            finally
            {
                applyingPosition = false;
            }
        }

        private bool PositionAtExactAnchor(RectTransform anchorRect)
        {
            return PositionAtExactAnchor(anchorRect, true);
        }

        /// <summary>
        /// Converts the anchor's position to screen space with its own canvas's camera, then into
        /// the panel parent's local space with the parent canvas's camera. This lets the anchor and
        /// the tooltip sit on different canvases.
        /// </summary>
        private bool PositionAtExactAnchor(RectTransform anchorRect, bool rememberAnchor)
        {
            ResolveReferences();
            CaptureDefaultPosition();
            if (rememberAnchor)
            {
                activeTargetRect = anchorRect;
                activeTargetOffset = Vector2.zero;
                hasActiveTarget = anchorRect != null && anchorRect.gameObject.activeInHierarchy;
                activeTargetUsesExactAnchor = true;
            }

            applyingPosition = true;
            try
            {
                RefreshLayoutForPlacement();

                RectTransform parentRect = panelRect != null ? panelRect.parent as RectTransform : null;
                Canvas parentCanvas = panelRect != null ? panelRect.GetComponentInParent<Canvas>() : null;
                Canvas anchorCanvas = anchorRect != null ? anchorRect.GetComponentInParent<Canvas>() : null;
                if (panelRect == null || parentRect == null || parentCanvas == null || anchorCanvas == null
                    || anchorRect == null || !anchorRect.gameObject.activeInHierarchy)
                {
                    ClearActiveTarget();
                    return false;
                }

                Camera anchorCamera = anchorCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : anchorCanvas.worldCamera;
                Camera parentCamera = parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : parentCanvas.worldCamera;
                Vector2 anchorScreen = RectTransformUtility.WorldToScreenPoint(
                    anchorCamera,
                    anchorRect.position);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        parentRect,
                        anchorScreen,
                        parentCamera,
                        out Vector2 anchorLocal))
                {
                    ClearActiveTarget();
                    return false;
                }

                Vector2 panelSize = GetResolvedPanelSize();
                Vector2 pivot = panelRect.pivot;
                // The candidate puts the panel's bottom-center on the anchor: x shifts by the
                // pivot's distance from center, and y by pivot.y times the height. Example: a
                // 400×120 panel with pivot (0.5, 0) puts its pivot exactly on the anchor, while
                // pivot (0.5, 0.5) gives y = anchor + 60.
                Vector2 candidatePosition = new Vector2(
                    anchorLocal.x + panelSize.x * (pivot.x - 0.5f),
                    anchorLocal.y + panelSize.y * pivot.y);
                // If the panel is wider than the padded parent, x snaps to the parent's center.
                Vector2 resolvedPosition = ClampToParent(parentRect, candidatePosition, ParentEdgePadding);
                // The exact dialog anchor intentionally keeps its authored baseline. Only horizontal space is bounded.
                resolvedPosition.y = candidatePosition.y;
                panelRect.localPosition = new Vector3(
                    resolvedPosition.x,
                    resolvedPosition.y,
                    panelRect.localPosition.z);
                return true;
            }
            finally
            {
                applyingPosition = false;
            }
        }

        /// <summary>
        /// Maps each world corner through the parent canvas's camera to screen space and back into
        /// parentRect's local space, then takes the axis-aligned box around the four points. A
        /// rotated or scaled target therefore still yields an enclosing rectangle. A zero-width or
        /// zero-height result counts as failure.
        /// </summary>
        private bool TryGetTargetLocalBounds(
            RectTransform targetRect,
            RectTransform parentRect,
            Canvas parentCanvas,
            out Rect localBounds)
        {
            localBounds = default;
            targetRect.GetWorldCorners(targetWorldCorners);

            Camera parentCamera = parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : parentCanvas.worldCamera;
            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;

            for (int index = 0; index < targetWorldCorners.Length; index++)
            {
                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(parentCamera, targetWorldCorners[index]);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        parentRect,
                        screenPoint,
                        parentCamera,
                        out Vector2 localPoint))
                {
                    return false;
                }

                minX = Mathf.Min(minX, localPoint.x);
                minY = Mathf.Min(minY, localPoint.y);
                maxX = Mathf.Max(maxX, localPoint.x);
                maxY = Mathf.Max(maxY, localPoint.y);
            }

            localBounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return localBounds.width > 0f && localBounds.height > 0f;
        }

        /// <summary>
        /// Tries the preferred side, its opposite, then the two remaining sides, scoring each by
        /// its rank plus penalties for overflow before clamping, clamp distance and overlap with
        /// the target after clamping. The lowest-scoring clamped position wins, and on a tie the
        /// earlier side is kept.
        /// </summary>
        private bool TryGetBestLocalPosition(
            RectTransform parentRect,
            Rect targetBounds,
            Vector2 offset,
            out Vector2 localPosition)
        {
            localPosition = Vector2.zero;
            Vector2 panelSize = GetResolvedPanelSize();
            // A panel with no measurable size cannot be placed, and the caller treats that as
            // failure.
            if (panelSize.x <= 0f || panelSize.y <= 0f)
            {
                return false;
            }

            PlacementSide preferredSide = GetPreferredSide(offset);
            Vector2 pivot = panelRect.pivot;
            Rect parentBounds = parentRect.rect;
            float bestScore = float.PositiveInfinity;
            bool hasCandidate = false;

            for (int index = 0; index < 4; index++)
            {
                PlacementSide candidateSide = GetCandidateSide(preferredSide, index);
                Vector2 rawPosition = GetCandidatePosition(
                    targetBounds,
                    panelSize,
                    pivot,
                    offset,
                    preferredSide,
                    candidateSide);
                float overflow = GetOverflow(
                    GetPanelLocalBounds(rawPosition, panelSize, pivot),
                    parentBounds,
                    ParentEdgePadding);
                Vector2 clampedPosition = ClampToParent(parentRect, rawPosition, ParentEdgePadding);
                float overlap = GetOverlapArea(GetPanelLocalBounds(clampedPosition, panelSize, pivot), targetBounds);
                float clampDistance = Vector2.Distance(rawPosition, clampedPosition);

                // Preferred side wins unless it would need a significant clamp or overlap the target.
                float score = index
                    + overflow * OverflowPenaltyMultiplier
                    + clampDistance * ClampDistancePenaltyMultiplier
                    + overlap * OverlapAreaPenaltyMultiplier
                    + (overlap > 0f ? OverlapPenalty : 0f);
                // Example: a preferred Top candidate that overflows the top by 30 units and is
                // clamped down 30 scores 0 + 30000 + 300 = 30300 if it does not overlap. A Bottom
                // candidate at index 1 that fits scores 1, so Bottom wins.
                if (!hasCandidate || score < bestScore)
                {
                    hasCandidate = true;
                    bestScore = score;
                    localPosition = clampedPosition;
                }
            }

            return hasCandidate;
        }

        private Vector2 ClampToParent(RectTransform parentRect, Vector2 localPosition)
        {
            return ClampToParent(parentRect, localPosition, 0f);
        }

        /// <summary>
        /// Turns the padded parent rect into the range the pivot may occupy. Example: parent x from
        /// −500 to 500, padding 12 and a 400-wide panel with pivot.x 0.5 clamp x to −288 through
        /// 288. A panel wider than 976 would instead put x at the parent's center.
        /// </summary>
        private Vector2 ClampToParent(RectTransform parentRect, Vector2 localPosition, float padding)
        {
            Rect parentBounds = parentRect.rect;
            Vector2 panelSize = GetResolvedPanelSize();
            Vector2 pivot = panelRect.pivot;
            float minX = parentBounds.xMin + padding + panelSize.x * pivot.x;
            float maxX = parentBounds.xMax - padding - panelSize.x * (1f - pivot.x);
            float minY = parentBounds.yMin + padding + panelSize.y * pivot.y;
            float maxY = parentBounds.yMax - padding - panelSize.y * (1f - pivot.y);

            if (minX <= maxX)
            {
                localPosition.x = Mathf.Clamp(localPosition.x, minX, maxX);
            }
            else
            {
                localPosition.x = parentBounds.center.x;
            }

            if (minY <= maxY)
            {
                localPosition.y = Mathf.Clamp(localPosition.y, minY, maxY);
            }
            else
            {
                localPosition.y = parentBounds.center.y;
            }

            return localPosition;
        }

        /// <summary>
        /// Same as RefreshActionButtonLayout, but it first re-applies the message width, which
        /// depends on the parent's current width.
        /// </summary>
        private void RefreshLayoutForPlacement()
        {
            if (panelRect == null || !panelRect.gameObject.activeInHierarchy)
            {
                return;
            }

            ApplyMessageWidth();
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Uses the rect size, falling back per axis to the largest of preferred size, minimum size
        /// and absolute sizeDelta when the rect has no size yet. The result is never negative.
        /// </summary>
        private Vector2 GetResolvedPanelSize()
        {
            if (panelRect == null)
            {
                return Vector2.zero;
            }

            Rect rect = panelRect.rect;
            float width = rect.width;
            float height = rect.height;
            if (width <= 0f)
            {
                width = Mathf.Max(
                    LayoutUtility.GetPreferredWidth(panelRect),
                    LayoutUtility.GetMinWidth(panelRect),
                    Mathf.Abs(panelRect.sizeDelta.x));
            }

            if (height <= 0f)
            {
                height = Mathf.Max(
                    LayoutUtility.GetPreferredHeight(panelRect),
                    LayoutUtility.GetMinHeight(panelRect),
                    Mathf.Abs(panelRect.sizeDelta.y));
            }

            return new Vector2(Mathf.Max(0f, width), Mathf.Max(0f, height));
        }

        /// <summary>
        /// The larger axis of the offset wins and ties go to vertical. So (0, 76), (10, 10) and (0,
        /// 0) all give Top, and (0, −5) gives Bottom.
        /// </summary>
        private static PlacementSide GetPreferredSide(Vector2 offset)
        {
            if (Mathf.Abs(offset.x) > Mathf.Abs(offset.y))
            {
                return offset.x < 0f ? PlacementSide.Left : PlacementSide.Right;
            }

            return offset.y < 0f ? PlacementSide.Bottom : PlacementSide.Top;
        }

        /// <summary>
        /// The order is preferred, opposite, Top, Bottom for a horizontal preference, and
        /// preferred, opposite, Right, Left for a vertical one. Indexes 0 to 3 thus cover each side
        /// once.
        /// </summary>
        private static PlacementSide GetCandidateSide(PlacementSide preferredSide, int index)
        {
            if (index == 0)
            {
                return preferredSide;
            }

            if (index == 1)
            {
                return GetOppositeSide(preferredSide);
            }

            bool preferredHorizontal = IsHorizontal(preferredSide);
            if (index == 2)
            {
                return preferredHorizontal ? PlacementSide.Top : PlacementSide.Right;
            }

            return preferredHorizontal ? PlacementSide.Bottom : PlacementSide.Left;
        }

        private static PlacementSide GetOppositeSide(PlacementSide side)
        {
            switch (side)
            {
                case PlacementSide.Right:
                    return PlacementSide.Left;
                case PlacementSide.Left:
                    return PlacementSide.Right;
                case PlacementSide.Top:
                    return PlacementSide.Bottom;
                // Bottom is the only value that reaches the default case.
                default:
                    return PlacementSide.Top;
            }
        }

        /// <summary>
        /// Places the panel's near edge TargetGap beyond the target's edge, converted to a pivot
        /// position. Example: target xMax 100 and a 400-wide panel with pivot.x 0.5 give Right x =
        /// 100 + 18 + 200 = 318, centered on the target vertically plus any cross offset.
        /// </summary>
        private static Vector2 GetCandidatePosition(
            Rect targetBounds,
            Vector2 panelSize,
            Vector2 pivot,
            Vector2 offset,
            PlacementSide preferredSide,
            PlacementSide side)
        {
            float crossOffset = GetCrossOffset(offset, preferredSide, side);
            switch (side)
            {
                case PlacementSide.Right:
                    return new Vector2(
                        targetBounds.xMax + TargetGap + panelSize.x * pivot.x,
                        targetBounds.center.y + crossOffset);
                case PlacementSide.Left:
                    return new Vector2(
                        targetBounds.xMin - TargetGap - panelSize.x * (1f - pivot.x),
                        targetBounds.center.y + crossOffset);
                case PlacementSide.Bottom:
                    return new Vector2(
                        targetBounds.center.x + crossOffset,
                        targetBounds.yMin - TargetGap - panelSize.y * (1f - pivot.y));
                // Top is handled by the default case.
                default:
                    return new Vector2(
                        targetBounds.center.x + crossOffset,
                        targetBounds.yMax + TargetGap + panelSize.y * pivot.y);
            }
        }

        /// <summary>
        /// The offset's dominant component only picks the side; its size is not used, since the gap
        /// comes from TargetGap. The minor component shifts the panel along the side only for
        /// candidates running the same way as the preferred side. Example: offset (30, 76) shifts
        /// Top and Bottom by 30 in x, while Right and Left get no shift.
        /// </summary>
        private static float GetCrossOffset(Vector2 offset, PlacementSide preferredSide, PlacementSide side)
        {
            bool preferredHorizontal = IsHorizontal(preferredSide);
            if (IsHorizontal(side))
            {
                return preferredHorizontal ? offset.y : 0f;
            }

            return preferredHorizontal ? 0f : offset.x;
        }

        private static bool IsHorizontal(PlacementSide side)
        {
            return side == PlacementSide.Right || side == PlacementSide.Left;
        }

        /// <summary>
        /// The bottom-left corner comes from subtracting the pivot's share of the size.
        /// </summary>
        private static Rect GetPanelLocalBounds(Vector2 localPosition, Vector2 panelSize, Vector2 pivot)
        {
            float x = localPosition.x - panelSize.x * pivot.x;
            float y = localPosition.y - panelSize.y * pivot.y;
            return new Rect(x, y, panelSize.x, panelSize.y);
        }

        /// <summary>
        /// Sums how far each edge passes the matching padded parent edge. For example, a panel 30
        /// past the top and 5 past the left gives 35.
        /// </summary>
        private static float GetOverflow(Rect bounds, Rect parentBounds, float padding)
        {
            float overflow = 0f;
            overflow += Mathf.Max(0f, parentBounds.xMin + padding - bounds.xMin);
            overflow += Mathf.Max(0f, bounds.xMax - (parentBounds.xMax - padding));
            overflow += Mathf.Max(0f, parentBounds.yMin + padding - bounds.yMin);
            overflow += Mathf.Max(0f, bounds.yMax - (parentBounds.yMax - padding));
            return overflow;
        }

        /// <summary>
        /// Area of intersection, or zero when the rects only touch or lie apart. Two rects sharing
        /// a 10×20 region give 200.
        /// </summary>
        private static float GetOverlapArea(Rect a, Rect b)
        {
            float overlapWidth = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float overlapHeight = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            if (overlapWidth <= 0f || overlapHeight <= 0f)
            {
                return 0f;
            }

            return overlapWidth * overlapHeight;
        }

        private void ClearActiveTarget()
        {
            activeTargetRect = null;
            activeTargetOffset = Vector2.zero;
            hasActiveTarget = false;
            activeTargetUsesExactAnchor = false;
        }

        /// <summary>
        /// Does nothing until a default position has been captured.
        /// </summary>
        private void ResetToDefaultPosition()
        {
            ResolveReferences();
            CaptureDefaultPosition();
            if (panelRect != null && hasDefaultLocalPosition)
            {
                panelRect.localPosition = defaultLocalPosition;
            }
        }
    }
}
