/*
 * Drives a pointer-following tooltip panel that shows a title, a body and an optional old-to-new
 * icon comparison row, sizing and placing every child by hand rather than through Unity layout
 * components. Show stores the target strings, measures them with TextMeshPro, resizes the panel,
 * places it beside the pointer and clamps it inside its parent. It then either types the text in
 * through a coroutine or, when one visible tooltip replaces another, goes straight to the title
 * animation. The typewriter and title-animation coroutines share the stored target text and the
 * showRequested flag, and the title animation starts only when the title holds a TextMeshPro link
 * with a specific ID. Hide and OnDisable stop both coroutines and restore the full text and the
 * original title color.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Title-and-body tooltip display. Attach to the tooltip root GameObject.
    /// </summary>
    public sealed class TooltipView : MonoBehaviour
    {
        /// <summary>
        /// Filled with this GameObject by ResolveReferences when unassigned. Show and Hide toggle
        /// its active state, and its activeInHierarchy decides whether a tooltip counts as already
        /// on screen.
        /// </summary>
        [SerializeField]
        [Tooltip("Root GameObject shown while the tooltip is visible. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro label used for the tooltip title.")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("TextMeshPro label used for the tooltip body.")]
        private TMP_Text bodyText;

        /// <summary>
        /// Falls back to this transform. ResizeToContent writes its size and UpdatePosition writes
        /// its localPosition, and both read its parent as a RectTransform.
        /// </summary>
        [SerializeField]
        [Tooltip("RectTransform positioned near the pointer. Uses this transform when empty.")]
        private RectTransform panelRect;

        /// <summary>
        /// When false, StartTooltipTypewriter applies the full text at once and goes straight to
        /// the title animation check.
        /// </summary>
        [SerializeField]
        [Tooltip("Whether tooltip title and body text should type in when shown.")]
        private bool tooltipTypewriterEnabled = true;

        /// <summary>
        /// CanAnimateTooltipTypewriter rejects values at or below zero. RevealTooltipText clamps
        /// any positive value to at least 1, so 0.5 set from code still reveals one character per
        /// second.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Characters revealed per second while animating tooltip text.")]
        private float tooltipTypewriterCharactersPerSecond = 36f;

        /// <summary>
        /// Read only through the FollowPointer property; positioning happens whenever a caller
        /// invokes UpdatePosition.
        /// </summary>
        [SerializeField]
        [Tooltip("Keeps the visible tooltip positioned near pointer movement.")]
        private bool followPointer = true;

        /// <summary>
        /// UpdatePosition treats a negative X as zero and adds Y as given, so the default -16 moves
        /// the panel 16 units down.
        /// </summary>
        [SerializeField]
        [Tooltip("Local canvas offset applied from the hovered control. X is the horizontal gap, Y is a small vertical nudge.")]
        private Vector2 pointerOffset = new Vector2(16f, -16f);

        /// <summary>
        /// ResizeToContent raises this to at least twice textPadding.x, so the padding alone always
        /// fits.
        /// </summary>
        [Header("Automatic Size")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Minimum tooltip width, including horizontal padding.")]
        private float minWidth = 220f;

        /// <summary>
        /// Raised to at least the effective minimum. A positive maxWidthOverride passed to Show
        /// replaces it, and a title wider than it can still widen the panel up to the parent's
        /// width.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Maximum tooltip width before text wraps to additional lines.")]
        private float maxWidth = 520f;

        /// <summary>
        /// Each component is applied on both sides, so the default adds 32 units of width and 24 of
        /// height. Negative components count as zero in the size.
        /// </summary>
        [SerializeField]
        [Tooltip("Horizontal and vertical padding around the tooltip text.")]
        private Vector2 textPadding = new Vector2(16f, 12f);

        /// <summary>
        /// Used between title and compare row, between compare row and body, or directly between
        /// title and body when there is no compare row. Each gap is added only when both neighbours
        /// are present.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Vertical spacing between title and body when both contain text.")]
        private float titleBodySpacing = 6f;

        /// <summary>
        /// Looked up on this GameObject when unassigned. Show sets alpha to 1, Hide sets it to 0,
        /// and ConfigureRaycasts turns off interaction and raycast blocking.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional CanvasGroup used to prevent the tooltip graphics from blocking pointer input.")]
        private CanvasGroup canvasGroup;

        /// <summary>
        /// The arrow appears only when both old and new icons are present and this sprite is set.
        /// EnsureCompareIconRow rotates its image -90 degrees about Z.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional Win98 arrow sprite used between old and new compare icons. Assign Windows_Icons_1 and rotate it at runtime.")]
        private Sprite compareArrowSprite;

        /// <summary>
        /// Bounds large enough that GetPreferredWidth gets a string's single-line width without any
        /// wrapping.
        /// </summary>
        private const float UnconstrainedMeasurementWidth = 100000f;
        private const float UnconstrainedMeasurementHeight = 100000f;
        /// <summary>
        /// Compare row geometry in canvas units. With both icons the row is 84 + 12 + 56 + 12 + 84
        /// = 248 wide, and it is always CompareIconSize tall.
        /// </summary>
        private const float CompareIconSize = 84f;
        private const float CompareIconGap = 12f;
        private const float CompareArrowSize = 56f;
        /// <summary>
        /// TextMeshPro link ID that marks the title characters to bounce. The title animation
        /// starts only when the title contains a non-empty link with exactly this ID.
        /// </summary>
        private const string AnimatedTitleDotsLinkId = "win98_loading_dots";
        /// <summary>
        /// Animation timing: the title color cycles toward teal every 3.2 seconds, reaching at most
        /// 60% of the way. The linked characters bounce up to 4 units every 1.2 seconds, and frames
        /// are redrawn every 0.05 seconds of real time.
        /// </summary>
        private const float AnimatedTitleShimmerPeriodSeconds = 3.2f;
        private const float AnimatedTitleMaxShimmerStrength = 0.6f;
        private static readonly Color32 Win98TitleTeal = new Color32(0, 128, 128, 255);
        private const float AnimatedTitleDotBouncePeriodSeconds = 1.2f;
        private const float AnimatedTitleDotBounceHeightPixels = 4f;
        private const float AnimatedTitleFrameIntervalSeconds = 0.05f;

        /// <summary>
        /// Cached by ResolveReferences. Its render mode picks the camera used to convert screen
        /// points.
        /// </summary>
        private Canvas parentCanvas;
        /// <summary>
        /// Marked ignoreLayout so a parent layout group does not override the hand-set size and
        /// position.
        /// </summary>
        private LayoutElement rootLayoutElement;
        private RectTransform titleRect;
        private RectTransform bodyRect;
        /// <summary>
        /// Parents of the title and body labels. ResizeToContent sizes and places these slots and
        /// stretches the labels to fill them.
        /// </summary>
        private RectTransform titleSlotRect;
        private RectTransform bodySlotRect;
        /// <summary>
        /// Built by EnsureCompareIconRow the first time a compare tooltip is shown, then reused.
        /// </summary>
        private RectTransform compareIconRowRect;
        private Image compareOldIconImage;
        private Image compareArrowImage;
        private Image compareNewIconImage;
        /// <summary>
        /// Collected once, including inactive children. Compare images created later turn off
        /// raycastTarget themselves.
        /// </summary>
        private Graphic[] raycastGraphics;
        private bool showRequested;
        /// <summary>
        /// Full text last applied by SetTooltipTextImmediate. The typewriter reveals it gradually,
        /// the stop paths reapply it, and IsShowingSameTooltip compares incoming content against
        /// it.
        /// </summary>
        private string tooltipTitleTargetText = string.Empty;
        private string tooltipBodyTargetText = string.Empty;
        private TooltipIconCompareContent tooltipIconCompareTarget = TooltipIconCompareContent.None;
        /// <summary>
        /// Handles of the running coroutines, null when idle. StartAnimatedTitleIfSupported uses a
        /// non-null handle to avoid starting a second animation.
        /// </summary>
        private Coroutine tooltipTypewriterRoutine;
        private Coroutine animatedTitleRoutine;
        /// <summary>
        /// Title color captured when the animation starts. The captured flag tells
        /// StopAnimatedTitle whether there is a tint to undo.
        /// </summary>
        private Color animatedTitleBaseColor;
        private bool animatedTitleBaseColorCaptured;
        /// <summary>
        /// Set by every Show call, so a call without an override clears one given earlier. Zero or
        /// a negative value means maxWidth applies.
        /// </summary>
        private float activeMaxWidthOverride;

        /// <summary>
        /// Gets a value indicating whether the tooltip should stay attached to the pointer.
        /// </summary>
        public bool FollowPointer
        {
            get { return followPointer; }
        }

        private void Awake()
        {
            // Fallbacks are resolved first because the raycast, layout and hide steps all read the
            // resolved fields.
            ResolveReferences();
            ConfigureRaycasts();
            ConfigureLayoutParticipation();
            DisableAutomaticLayoutComponents();

            // Show sets showRequested before activating root. If that activation is what runs
            // Awake, this check keeps the freshly shown tooltip from being hidden again.
            if (!showRequested)
            {
                Hide();
            }
        }

        private void OnDisable()
        {
            // Both coroutines are stopped with full text and the original title color restored, so
            // the next Show starts from complete labels.
            StopTooltipTypewriter(true);
            StopAnimatedTitle(true);
        }

        /// <summary>
        /// Shows the tooltip with title/body text near the pointer.
        /// </summary>
        /// <param name="title">Bold title text. Empty text hides the title label.</param>
        /// <param name="body">Descriptive body text. Empty text hides the body label.</param>
        /// <param name="screenPosition">Current pointer position in screen space.</param>
        /// <param name="anchorRect">Optional hovered rect used to prefer a clean placement.</param>
        public void Show(string title, string body, Vector2 screenPosition, RectTransform anchorRect)
        {
            // Forwards with no compare icons and no width override.
            Show(title, body, TooltipIconCompareContent.None, screenPosition, anchorRect);
        }

        /// <summary>
        /// Shows the tooltip with title/body text and an optional old-to-new icon comparison.
        /// </summary>
        /// <param name="title">Bold title text. Empty text hides the title label.</param>
        /// <param name="body">Descriptive body text. Empty text hides the body label.</param>
        /// <param name="iconCompareContent">Optional old and new icon sprites shown above the body.</param>
        /// <param name="screenPosition">Current pointer position in screen space.</param>
        /// <param name="anchorRect">Optional hovered rect used to prefer a clean placement.</param>
        public void Show(
            string title,
            string body,
            TooltipIconCompareContent iconCompareContent,
            Vector2 screenPosition,
            RectTransform anchorRect,
            float maxWidthOverride = 0f)
        {
            // Stored before any early return so ResizeToContent sees this call's override.
            activeMaxWidthOverride = maxWidthOverride;
            // Captured before showRequested is set, so it reflects whether a tooltip from an
            // earlier Show is on screen.
            bool wasVisible = showRequested &&
                root != null &&
                root.activeInHierarchy;

            showRequested = true;
            // References are resolved again in case Show runs before Awake.
            ResolveReferences();
            ConfigureLayoutParticipation();

            // panelRect stays null when this object has no RectTransform, and nothing can be laid
            // out then.
            if (root == null || panelRect == null)
            {
                return;
            }

            string safeTitle = title ?? string.Empty;
            string safeBody = body ?? string.Empty;
            // Compare content without icons is normalized to None so it matches the stored value
            // of a plain tooltip.
            TooltipIconCompareContent safeIconCompareContent =
                iconCompareContent.HasContent
                    ? iconCompareContent
                    : TooltipIconCompareContent.None;
            // Repeated calls with unchanged content leave a running typewriter or title animation
            // untouched and only re-measure and reposition.
            bool showingSameTooltip = IsShowingSameTooltip(safeTitle, safeBody, safeIconCompareContent);
            bool replacingVisibleTooltip = wasVisible && !showingSameTooltip;

            if (!showingSameTooltip)
            {
                // New content stops both animations without restoring text, because
                // SetTooltipTextImmediate then writes the new full strings and lifts the character
                // limit.
                StopAnimatedTitle(false);
                StopTooltipTypewriter(false);
                SetTooltipTextImmediate(safeTitle, safeBody, safeIconCompareContent);
            }

            // Wrapping is set before measuring because the preferred width and height depend on
            // it.
            ConfigureTextWrapping();
            DisableAutomaticLayoutComponents();
            // Sizing comes before UpdatePosition because placement and clamping read the panel's
            // final width and height.
            ResizeToContent(safeTitle, safeBody, safeIconCompareContent);
            root.SetActive(true);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }

            // Forces layout and mesh updates so the rects read by UpdatePosition are current in
            // this frame.
            Canvas.ForceUpdateCanvases();
            UpdatePosition(screenPosition, anchorRect);
            // Moves the panel to the end of its sibling list so it draws over the other children
            // of its parent.
            panelRect.SetAsLastSibling();

            // Switching from one visible tooltip to another skips the typewriter and shows the new
            // text at once. A tooltip appearing fresh types its text in.
            if (!showingSameTooltip)
            {
                if (replacingVisibleTooltip)
                {
                    StartAnimatedTitleIfSupported();
                }
                else
                {
                    StartTooltipTypewriter(safeTitle, safeBody);
                }
            }
        }

        /// <summary>
        /// Hides the tooltip.
        /// </summary>
        public void Hide()
        {
            // Clearing showRequested also ends a running title animation loop at its next check.
            showRequested = false;
            ResolveReferences();
            StopTooltipTypewriter(true);
            StopAnimatedTitle(true);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            if (root != null)
            {
                root.SetActive(false);
            }

            // The compare row is hidden separately; only ResizeToContent reactivates it.
            SetSlotVisible(compareIconRowRect, false);
        }

        private bool IsShowingSameTooltip(string title, string body, TooltipIconCompareContent iconCompareContent)
        {
            // Counts as the same only while root is active and the title, body and both icon
            // sprites match the stored targets. A hidden tooltip never matches, so showing it
            // again always restarts the typewriter.
            return root != null
                   && root.activeInHierarchy
                   && tooltipTitleTargetText == (title ?? string.Empty)
                   && tooltipBodyTargetText == (body ?? string.Empty)
                   && HasSameIconCompareContent(tooltipIconCompareTarget, iconCompareContent);
        }

        private void SetTooltipTextImmediate(string title, string body, TooltipIconCompareContent iconCompareContent)
        {
            // Updates the stored targets and writes the full strings with no visible-character
            // limit. The typewriter later lowers the limit to reveal them.
            tooltipTitleTargetText = title ?? string.Empty;
            tooltipBodyTargetText = body ?? string.Empty;
            tooltipIconCompareTarget = iconCompareContent;
            SetText(titleText, tooltipTitleTargetText);
            SetText(bodyText, tooltipBodyTargetText);
            SetMaxVisibleCharacters(titleText, int.MaxValue);
            SetMaxVisibleCharacters(bodyText, int.MaxValue);
        }

        private void StartTooltipTypewriter(string title, string body)
        {
            // When typing is not possible, the final text is applied and the title animation is
            // tried at once, so both paths end in the same state.
            if (!CanAnimateTooltipTypewriter(title, body))
            {
                ApplyTooltipTypewriterFinal();
                StartAnimatedTitleIfSupported();
                return;
            }

            tooltipTypewriterRoutine = StartCoroutine(PlayTooltipTypewriter(title, body));
        }

        private IEnumerator PlayTooltipTypewriter(string title, string body)
        {
            string safeTitle = title ?? string.Empty;
            string safeBody = body ?? string.Empty;
            // Non-empty labels start with no visible characters. The title is revealed fully
            // before the body starts, so the body never appears while the title is still typing.
            SetMaxVisibleCharacters(titleText, string.IsNullOrEmpty(safeTitle) ? int.MaxValue : 0);
            SetMaxVisibleCharacters(bodyText, string.IsNullOrEmpty(safeBody) ? int.MaxValue : 0);

            yield return RevealTooltipText(titleText, safeTitle);
            SetMaxVisibleCharacters(titleText, int.MaxValue);
            yield return RevealTooltipText(bodyText, safeBody);

            ApplyTooltipTypewriterFinal();
            tooltipTypewriterRoutine = null;
            // The title animation is tried only after typing ends, so the bounce starts on a fully
            // typed title.
            StartAnimatedTitleIfSupported();
        }

        private IEnumerator RevealTooltipText(TMP_Text target, string value)
        {
            // Characters are revealed by accumulated unscaled time, so typing continues when
            // timeScale is zero. At 36 characters per second with 0.016-second frames, the total
            // after one frame is 0.576, rounded up to 1 character; after ten frames it is 5.76, so
            // 6 characters show.
            if (target == null || string.IsNullOrEmpty(value))
            {
                yield break;
            }

            target.text = value;
            target.maxVisibleCharacters = 0;
            // ForceMeshUpdate fills textInfo, whose character count excludes rich-text tags and
            // matches what maxVisibleCharacters counts. The raw string length is used only when
            // textInfo is missing.
            target.ForceMeshUpdate();

            int characterCount = target.textInfo != null ? target.textInfo.characterCount : value.Length;
            if (characterCount <= 0)
            {
                target.maxVisibleCharacters = int.MaxValue;
                yield break;
            }

            float charactersPerSecond = Mathf.Max(1f, tooltipTypewriterCharactersPerSecond);
            float revealedCharacters = 0f;
            int visibleCharacters = 0;
            while (visibleCharacters < characterCount)
            {
                // The label may be destroyed between frames; the loop then exits without touching
                // it.
                if (target == null)
                {
                    yield break;
                }

                revealedCharacters += Time.unscaledDeltaTime * charactersPerSecond;
                // The lower bound of 1 shows a character on the very first frame even if little
                // time has passed.
                int nextVisibleCharacters = Mathf.Clamp(Mathf.CeilToInt(revealedCharacters), 1, characterCount);
                if (nextVisibleCharacters != visibleCharacters)
                {
                    visibleCharacters = nextVisibleCharacters;
                    target.maxVisibleCharacters = visibleCharacters;
                }

                yield return null;
            }

            // The limit is lifted entirely so later text changes are not cut off.
            target.maxVisibleCharacters = int.MaxValue;
        }

        private bool CanAnimateTooltipTypewriter(string title, string body)
        {
            string safeTitle = title ?? string.Empty;
            string safeBody = body ?? string.Empty;
            // Typing needs a positive speed, at least one non-empty string, this component and
            // root active, and an active label for each non-empty string. Unity cannot start a
            // coroutine on an inactive object.
            return tooltipTypewriterEnabled
                   && (!string.IsNullOrEmpty(safeTitle) || !string.IsNullOrEmpty(safeBody))
                   && tooltipTypewriterCharactersPerSecond > 0f
                   && isActiveAndEnabled
                   && gameObject.activeInHierarchy
                   && root != null
                   && root.activeInHierarchy
                   && CanAnimateText(titleText, safeTitle)
                   && CanAnimateText(bodyText, safeBody);
        }

        private static bool CanAnimateText(TMP_Text target, string value)
        {
            // Empty text needs no label, so a missing title label does not block typing the body.
            return string.IsNullOrEmpty(value)
                   || (target != null
                       && target.isActiveAndEnabled
                       && target.gameObject.activeInHierarchy);
        }

        private void ApplyTooltipTypewriterFinal()
        {
            // Rewrites both labels from the stored targets, not from the strings passed to the
            // typewriter.
            SetText(titleText, tooltipTitleTargetText);
            SetText(bodyText, tooltipBodyTargetText);
            SetMaxVisibleCharacters(titleText, int.MaxValue);
            SetMaxVisibleCharacters(bodyText, int.MaxValue);
        }

        private void StopTooltipTypewriter(bool applyTargetText)
        {
            // Does nothing when no typewriter is running. When applyTargetText is true, the labels
            // jump to their full text.
            if (tooltipTypewriterRoutine == null)
            {
                return;
            }

            StopCoroutine(tooltipTypewriterRoutine);
            tooltipTypewriterRoutine = null;

            if (applyTargetText)
            {
                ApplyTooltipTypewriterFinal();
            }
        }

        private void StartAnimatedTitleIfSupported()
        {
            // Starts the animation at most once per run. It scans the title's links for the first
            // one with the dots link ID and non-empty text, then passes that link's first
            // character index and length.
            if (animatedTitleRoutine != null
                || titleText == null
                || !showRequested
                || root == null
                || !root.activeInHierarchy)
            {
                return;
            }

            // Parses the current title so linkInfo reflects it.
            titleText.ForceMeshUpdate();
            TMP_TextInfo textInfo = titleText.textInfo;
            for (int index = 0; textInfo != null && index < textInfo.linkCount; index++)
            {
                TMP_LinkInfo link = textInfo.linkInfo[index];
                if (link.GetLinkID() != AnimatedTitleDotsLinkId || link.linkTextLength <= 0)
                {
                    continue;
                }

                animatedTitleRoutine = StartCoroutine(
                    PlayAnimatedTitle(link.linkTextfirstCharacterIndex, link.linkTextLength));
                return;
            }
        }

        private IEnumerator PlayAnimatedTitle(int firstDotIndex, int dotCount)
        {
            // Each frame tints the title, rebuilds its mesh, then lifts the vertices of the linked
            // characters. Because the mesh is regenerated first, the offsets never accumulate.
            TMP_Text target = titleText;
            // Captured so StopAnimatedTitle can undo the tint.
            animatedTitleBaseColor = target.color;
            animatedTitleBaseColorCaptured = true;
            float startedAt = Time.unscaledTime;
            WaitForSecondsRealtime frameDelay = new WaitForSecondsRealtime(AnimatedTitleFrameIntervalSeconds);

            // The loop ends on its own when Hide clears showRequested or root is deactivated, and
            // then clears its handle.
            while (showRequested
                   && target != null
                   && root != null
                   && root.activeInHierarchy)
            {
                float elapsed = Time.unscaledTime - startedAt;
                // A raised cosine that goes from 0 to 1 and back each period, scaled by 0.6. At 0
                // seconds the color is the base; at 1.6 seconds it is 60% of the way to teal.
                float shimmerReveal =
                    (0.5f - 0.5f
                     * Mathf.Cos(elapsed / AnimatedTitleShimmerPeriodSeconds * Mathf.PI * 2f))
                    * AnimatedTitleMaxShimmerStrength;
                target.color = Color.Lerp(
                    animatedTitleBaseColor,
                    Win98TitleTeal,
                    shimmerReveal);

                // Regenerating the mesh resets the vertices to their rest positions and applies
                // the new color.
                target.ForceMeshUpdate();
                TMP_TextInfo textInfo = target.textInfo;
                float bounceAngle = elapsed / AnimatedTitleDotBouncePeriodSeconds * Mathf.PI * 2f;
                // The characters are spread evenly over one bounce period, each lagging the one
                // before; with three characters the step is 120 degrees. Negative sine values are
                // clamped to zero, so each character rests for half the cycle.
                float dotPhaseStep = Mathf.PI * 2f / dotCount;
                for (int dotOffset = 0; dotOffset < dotCount; dotOffset++)
                {
                    TMP_CharacterInfo character = textInfo.characterInfo[firstDotIndex + dotOffset];
                    // Invisible characters such as spaces have no quad to move.
                    if (!character.isVisible)
                    {
                        continue;
                    }

                    Vector3[] vertices = textInfo.meshInfo[character.materialReferenceIndex].vertices;
                    float lift = Mathf.Max(0f, Mathf.Sin(bounceAngle - dotOffset * dotPhaseStep));
                    Vector3 offset = Vector3.up * (lift * AnimatedTitleDotBounceHeightPixels);
                    int vertexIndex = character.vertexIndex;
                    // Each visible character is one quad of four vertices starting at vertexIndex,
                    // and all four move by the same lift.
                    vertices[vertexIndex] += offset;
                    vertices[vertexIndex + 1] += offset;
                    vertices[vertexIndex + 2] += offset;
                    vertices[vertexIndex + 3] += offset;
                }

                // Pushes only the changed vertex positions to the mesh.
                target.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
                // Waits in real time, giving about 20 updates per second regardless of timeScale.
                yield return frameDelay;
            }

            animatedTitleRoutine = null;
        }

        private void StopAnimatedTitle(bool restoreText)
        {
            // Restores the captured base color even when no coroutine is running. With restoreText
            // it also rewrites the full title and rebuilds its mesh, which drops any lifted
            // characters.
            if (animatedTitleRoutine != null)
            {
                StopCoroutine(animatedTitleRoutine);
                animatedTitleRoutine = null;
            }

            if (animatedTitleBaseColorCaptured && titleText != null)
            {
                titleText.color = animatedTitleBaseColor;
                animatedTitleBaseColorCaptured = false;
            }

            if (restoreText && titleText != null)
            {
                SetText(titleText, tooltipTitleTargetText);
                SetMaxVisibleCharacters(titleText, int.MaxValue);
                titleText.ForceMeshUpdate(true);
            }
        }

        /// <summary>
        /// Repositions the tooltip while visible.
        /// </summary>
        /// <param name="screenPosition">Pointer position in screen space.</param>
        /// <param name="anchorRect">Optional hovered rect used to avoid covering it.</param>
        public void UpdatePosition(Vector2 screenPosition, RectTransform anchorRect)
        {
            // Converts the pointer into the parent's local space, prefers the right side of the
            // pointer, falls back to the left, then clamps inside the parent.
            ResolveReferences();

            if (panelRect == null || parentCanvas == null)
            {
                return;
            }

            RectTransform parentRect = panelRect.parent as RectTransform;
            if (parentRect == null)
            {
                return;
            }

            // Overlay canvases need a null camera for the conversion; other render modes use the
            // canvas's world camera.
            Camera eventCamera = parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : parentCanvas.worldCamera;

            Vector2 localPoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect,
                screenPosition,
                eventCamera,
                out localPoint))
            {
                // Leaves the panel where it is when the point cannot be projected onto the
                // parent's plane.
                return;
            }

            Rect parentBounds = parentRect.rect;
            Rect panelBounds = panelRect.rect;
            Vector2 pivot = panelRect.pivot;

            // The panel goes right if it fits there, otherwise left if it fits there. When neither
            // side fits, the side with more room wins, and ties go right.
            float offsetX = Mathf.Max(0f, pointerOffset.x);
            bool fitsRight = localPoint.x + offsetX + panelBounds.width <= parentBounds.xMax;
            bool fitsLeft = localPoint.x - offsetX - panelBounds.width >= parentBounds.xMin;
            float spaceRight = parentBounds.xMax - localPoint.x;
            float spaceLeft = localPoint.x - parentBounds.xMin;

            if (fitsRight || (!fitsLeft && spaceRight >= spaceLeft))
            {
                // Adds the pivot's share of the width so the panel's left edge sits offsetX past
                // the pointer. With pivot x 0.5, width 300 and offset 16, the pivot lands 166
                // units right of the pointer.
                localPoint.x += offsetX + panelBounds.width * pivot.x;
            }
            else
            {
                // Mirrors the right case so the panel's right edge sits offsetX left of the
                // pointer. With pivot 0.5 and width 300, the pivot lands 166 units left.
                localPoint.x -= offsetX + panelBounds.width * (1f - pivot.x);
            }

            // The vertical offset is applied as given, with no flip for either side.
            localPoint.y += pointerOffset.y;

            // Clamping runs last, so it can push a panel that is too wide for either side back
            // over the pointer.
            localPoint = ClampToParent(parentRect, localPoint);
            panelRect.localPosition = new Vector3(
                localPoint.x,
                localPoint.y,
                panelRect.localPosition.z);
        }

        private Vector2 ClampToParent(RectTransform parentRect, Vector2 localPoint)
        {
            // Keeps the whole panel inside the parent by bounding its pivot position. With the
            // parent spanning x -500 to 500, width 300 and pivot 0.5, x is held between -350 and
            // 350. When the panel is larger than the parent on an axis, min exceeds max and that
            // axis is left unclamped.
            Rect parentBounds = parentRect.rect;
            Rect panelBounds = panelRect.rect;
            Vector2 pivot = panelRect.pivot;

            float minX = parentBounds.xMin + panelBounds.width * pivot.x;
            float maxX = parentBounds.xMax - panelBounds.width * (1f - pivot.x);
            float minY = parentBounds.yMin + panelBounds.height * pivot.y;
            float maxY = parentBounds.yMax - panelBounds.height * (1f - pivot.y);

            if (minX <= maxX)
            {
                localPoint.x = Mathf.Clamp(localPoint.x, minX, maxX);
            }

            if (minY <= maxY)
            {
                localPoint.y = Mathf.Clamp(localPoint.y, minY, maxY);
            }

            return localPoint;
        }

        private void ResolveReferences()
        {
            // Fills only fields that are still null, so explicit inspector assignments are kept
            // across repeated calls. The label rects and their slot parents are recomputed on
            // every call.
            if (root == null)
            {
                root = gameObject;
            }

            if (panelRect == null)
            {
                panelRect = transform as RectTransform;
            }

            if (parentCanvas == null)
            {
                // GetComponentInParent also checks this GameObject itself.
                parentCanvas = GetComponentInParent<Canvas>();
            }

            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }

            if (rootLayoutElement == null)
            {
                rootLayoutElement = GetComponent<LayoutElement>();
            }

            if (titleText != null)
            {
                titleRect = titleText.rectTransform;
                titleSlotRect = titleRect.parent as RectTransform;
            }

            if (bodyText != null)
            {
                bodyRect = bodyText.rectTransform;
                bodySlotRect = bodyRect.parent as RectTransform;
            }
        }

        private void ConfigureRaycasts()
        {
            // Turns off raycastTarget on every graphic under the tooltip so the panel does not
            // take pointer events from the controls beneath it.
            if (raycastGraphics == null || raycastGraphics.Length == 0)
            {
                raycastGraphics = GetComponentsInChildren<Graphic>(true);
            }

            for (int index = 0; raycastGraphics != null && index < raycastGraphics.Length; index++)
            {
                if (raycastGraphics[index] != null)
                {
                    raycastGraphics[index].raycastTarget = false;
                }
            }

            if (canvasGroup == null)
            {
                return;
            }

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        private void ConfigureLayoutParticipation()
        {
            // Keeps a parent layout group from moving or resizing the panel.
            if (rootLayoutElement != null)
            {
                rootLayoutElement.ignoreLayout = true;
            }
        }

        private void DisableAutomaticLayoutComponents()
        {
            // Content size fitters on this object and layout groups on the panel, both slots and
            // the compare row are disabled, because ResizeToContent sets those sizes directly and
            // an active layout would overwrite them. Targets that do not exist yet are skipped.
            ContentSizeFitter[] selfFitters = GetComponents<ContentSizeFitter>();
            for (int index = 0; index < selfFitters.Length; index++)
            {
                selfFitters[index].enabled = false;
            }

            DisableLayoutGroup(panelRect);
            DisableLayoutGroup(titleSlotRect);
            DisableLayoutGroup(bodySlotRect);
            DisableLayoutGroup(compareIconRowRect);
        }

        private static void DisableLayoutGroup(RectTransform target)
        {
            if (target == null)
            {
                return;
            }

            LayoutGroup layoutGroup = target.GetComponent<LayoutGroup>();
            if (layoutGroup != null)
            {
                layoutGroup.enabled = false;
            }
        }

        private void ConfigureTextWrapping()
        {
            // The title stays on one line and ends in an ellipsis if it overflows; the body wraps
            // to the width chosen by ResizeToContent.
            ConfigureTextWrapping(
                titleText,
                TextWrappingModes.NoWrap,
                TextOverflowModes.Ellipsis);
            ConfigureTextWrapping(
                bodyText,
                TextWrappingModes.Normal,
                TextOverflowModes.Overflow);
        }

        private static void ConfigureTextWrapping(
            TMP_Text target,
            TextWrappingModes wrappingMode,
            TextOverflowModes overflowMode)
        {
            if (target == null)
            {
                return;
            }

            target.textWrappingMode = wrappingMode;
            target.overflowMode = overflowMode;
        }

        private void ResizeToContent(string title, string body, TooltipIconCompareContent iconCompareContent)
        {
            // Measures each part that is present, picks a panel width, then stacks title, compare
            // row and body from the top with gaps between present neighbours, and writes the size
            // of the panel and every slot.
            bool hasTitle = titleText != null && !string.IsNullOrEmpty(title);
            bool hasBody = bodyText != null && !string.IsNullOrEmpty(body);
            bool hasIconCompare = iconCompareContent.HasContent;
            if (hasIconCompare)
            {
                EnsureCompareIconRow();
            }

            // Absent parts are deactivated so empty labels take no space.
            SetTextVisible(titleText, hasTitle);
            SetTextVisible(bodyText, hasBody);
            SetSlotVisible(titleSlotRect, hasTitle);
            SetSlotVisible(bodySlotRect, hasBody);
            SetSlotVisible(compareIconRowRect, hasIconCompare);

            float horizontalPadding = Mathf.Max(0f, textPadding.x) * 2f;
            float verticalPadding = Mathf.Max(0f, textPadding.y) * 2f;
            float safeMinWidth = Mathf.Max(horizontalPadding, minWidth);
            float safeMaxWidth = Mathf.Max(safeMinWidth, maxWidth);

            // A positive override caps the width at the smaller of the override and the parent's
            // width, but never below the minimum width.
            if (activeMaxWidthOverride > 0f)
            {
                RectTransform slotParentRect = panelRect.parent as RectTransform;
                float hostInnerWidth = slotParentRect != null ? slotParentRect.rect.width : float.MaxValue;
                safeMaxWidth = Mathf.Max(safeMinWidth, Mathf.Min(activeMaxWidthOverride, hostInnerWidth));
            }

            float preferredTitleWidth =
                hasTitle ? GetPreferredWidth(titleText, title) : 0f;
            float preferredBodyWidth =
                hasBody ? GetPreferredWidth(bodyText, body) : 0f;
            float preferredCompareWidth =
                hasIconCompare ? GetCompareIconRowWidth(iconCompareContent) : 0f;
            // With default settings, a 150-unit title and a 400-unit body give 400 + 32 = 432,
            // inside the 220 to 520 range. A 100-unit body alone gives 132, which is raised to
            // 220.
            float preferredWidth = Mathf.Clamp(
                Mathf.Max(Mathf.Max(preferredTitleWidth, preferredBodyWidth), preferredCompareWidth)
                    + horizontalPadding,
                safeMinWidth,
                safeMaxWidth);

            // A title wider than the clamped width widens the panel so it fits on one line, up to
            // the parent's width. A 600-unit title gives ceil 600 + 1 + 32 = 633.
            if (hasTitle)
            {
                RectTransform slotParentRect = panelRect.parent as RectTransform;
                float hostInnerWidth = slotParentRect != null ? slotParentRect.rect.width : float.MaxValue;
                float noWrapAllowance = Mathf.Ceil(preferredTitleWidth) + 1f + horizontalPadding;
                preferredWidth = Mathf.Max(
                    preferredWidth,
                    Mathf.Min(noWrapAllowance, hostInnerWidth));
            }

            // Heights are measured at the final text width, so the body wraps exactly as it will
            // be drawn.
            float textAreaWidth = Mathf.Max(0f, preferredWidth - horizontalPadding);
            float titleHeight = hasTitle
                ? GetPreferredHeight(titleText, title, textAreaWidth)
                : 0f;
            float bodyHeight = hasBody
                ? GetPreferredHeight(bodyText, body, textAreaWidth)
                : 0f;
            // Only one arrangement of spacing applies: with a compare row the gaps sit around it,
            // and without one a single gap separates title and body.
            float titleSpacing = hasTitle && hasIconCompare
                ? Mathf.Max(0f, titleBodySpacing)
                : 0f;
            float compareBodySpacing = hasIconCompare && hasBody
                ? Mathf.Max(0f, titleBodySpacing)
                : 0f;
            float plainTitleBodySpacing = (!hasIconCompare && hasTitle && hasBody)
                ? Mathf.Max(0f, titleBodySpacing)
                : 0f;
            float compareHeight = hasIconCompare ? CompareIconSize : 0f;
            // With defaults, a 24-high title, a compare row and a 40-high body give 24 + 24 + 6 +
            // 84 + 6 + 40 = 184.
            float preferredHeight = verticalPadding
                + titleHeight
                + titleSpacing
                + compareHeight
                + compareBodySpacing
                + plainTitleBodySpacing
                + bodyHeight;

            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);

            // cursorY walks downward from the top inner edge in top-anchored coordinates. Each
            // part is placed at the cursor, and the cursor then moves past it.
            float cursorY = -textPadding.y;
            ConfigureTextSlot(titleSlotRect, titleRect, textAreaWidth, titleHeight, cursorY);
            cursorY -= titleHeight;

            if (hasIconCompare)
            {
                cursorY -= titleSpacing;
                ConfigureCompareIconRow(iconCompareContent, textAreaWidth, compareHeight, cursorY);
                cursorY -= compareHeight + compareBodySpacing;
            }
            else
            {
                cursorY -= plainTitleBodySpacing;
            }

            ConfigureTextSlot(bodySlotRect, bodyRect, textAreaWidth, bodyHeight, cursorY);
        }

        private void EnsureCompareIconRow()
        {
            // Creates the row and its three images once under the panel; afterwards they are
            // hidden, never destroyed.
            if (compareIconRowRect != null || panelRect == null)
            {
                return;
            }

            GameObject rowObject = new GameObject(
                "CompareIconRow",
                typeof(RectTransform));
            rowObject.transform.SetParent(panelRect, false);
            compareIconRowRect = rowObject.GetComponent<RectTransform>();

            compareOldIconImage = CreateCompareIconImage("OldIcon", compareIconRowRect);
            compareArrowImage = CreateCompareIconImage("ArrowIcon", compareIconRowRect);
            // Turns the arrow a quarter turn clockwise.
            compareArrowImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
            compareNewIconImage = CreateCompareIconImage("NewIcon", compareIconRowRect);
        }

        private static Image CreateCompareIconImage(string objectName, RectTransform parent)
        {
            // Created icons never take raycasts and keep their sprite's aspect ratio inside the
            // square item.
            GameObject imageObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(Image));
            imageObject.transform.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        private void ConfigureCompareIconRow(
            TooltipIconCompareContent iconCompareContent,
            float availableWidth,
            float height,
            float topOffset)
        {
            // Lays the present items out left to right from the left edge of the text area. The
            // row is anchored at the panel's top center, like the text slots.
            if (compareIconRowRect == null)
            {
                return;
            }

            compareIconRowRect.anchorMin = new Vector2(0.5f, 1f);
            compareIconRowRect.anchorMax = new Vector2(0.5f, 1f);
            compareIconRowRect.pivot = new Vector2(0.5f, 1f);
            compareIconRowRect.anchoredPosition = new Vector2(0f, topOffset);
            compareIconRowRect.sizeDelta = new Vector2(availableWidth, height);

            bool hasOldIcon = iconCompareContent.OldIcon != null;
            bool hasNewIcon = iconCompareContent.NewIcon != null;
            bool showArrow = hasOldIcon && hasNewIcon && compareArrowSprite != null;

            SetCompareIcon(compareOldIconImage, iconCompareContent.OldIcon);
            SetCompareIcon(compareNewIconImage, iconCompareContent.NewIcon);
            SetCompareIcon(compareArrowImage, showArrow ? compareArrowSprite : null);

            // With a 248-unit text area and both icons, the old icon's center is at -124 + 42 =
            // -82, the arrow's at -28 + 28 = 0 and the new icon's at 40 + 42 = 82.
            float nextLeft = -availableWidth * 0.5f;
            if (hasOldIcon)
            {
                PlaceCompareItem(compareOldIconImage.rectTransform, nextLeft, CompareIconSize);
                nextLeft += CompareIconSize + CompareIconGap;
            }

            if (showArrow)
            {
                PlaceCompareItem(compareArrowImage.rectTransform, nextLeft, CompareArrowSize);
                nextLeft += CompareArrowSize + CompareIconGap;
            }

            if (hasNewIcon)
            {
                PlaceCompareItem(compareNewIconImage.rectTransform, nextLeft, CompareIconSize);
            }
        }

        private static void SetCompareIcon(Image image, Sprite sprite)
        {
            // A null sprite clears and deactivates the image, so a missing icon leaves no slot.
            if (image == null)
            {
                return;
            }

            image.sprite = sprite;
            image.enabled = sprite != null;
            image.gameObject.SetActive(sprite != null);
        }

        private static void PlaceCompareItem(RectTransform item, float leftX, float size)
        {
            // Placed by its left edge while keeping a centered pivot, so the anchored x is the
            // left edge plus half the size.
            if (item == null)
            {
                return;
            }

            item.anchorMin = new Vector2(0.5f, 0.5f);
            item.anchorMax = new Vector2(0.5f, 0.5f);
            item.pivot = new Vector2(0.5f, 0.5f);
            item.anchoredPosition = new Vector2(leftX + size * 0.5f, 0f);
            item.sizeDelta = new Vector2(size, size);
        }

        private static float GetCompareIconRowWidth(TooltipIconCompareContent iconCompareContent)
        {
            // Width used for sizing the panel: 248 when both icons exist, 84 for one, 0 for none.
            // This count does not check the arrow sprite.
            bool hasOldIcon = iconCompareContent.OldIcon != null;
            bool hasNewIcon = iconCompareContent.NewIcon != null;

            if (hasOldIcon && hasNewIcon)
            {
                return CompareIconSize + CompareIconGap + CompareArrowSize
                    + CompareIconGap + CompareIconSize;
            }

            return hasOldIcon || hasNewIcon ? CompareIconSize : 0f;
        }

        private static bool HasSameIconCompareContent(
            TooltipIconCompareContent left,
            TooltipIconCompareContent right)
        {
            // Sprites are compared by reference.
            return left.HasContent == right.HasContent
                   && left.OldIcon == right.OldIcon
                   && left.NewIcon == right.NewIcon;
        }

        private static float GetPreferredWidth(TMP_Text target, string value)
        {
            // Measures the given string at an effectively unbounded width, which gives its
            // single-line width.
            target.ForceMeshUpdate(true, true);
            return target.GetPreferredValues(
                value,
                UnconstrainedMeasurementWidth,
                UnconstrainedMeasurementHeight).x;
        }

        private static float GetPreferredHeight(TMP_Text target, string value, float availableWidth)
        {
            // Measures the height with wrapping at the given width.
            target.ForceMeshUpdate(true, true);
            return target.GetPreferredValues(
                value,
                availableWidth,
                UnconstrainedMeasurementHeight).y;
        }

        private static void ConfigureTextSlot(
            RectTransform slot,
            RectTransform text,
            float width,
            float height,
            float topOffset)
        {
            // Anchors the slot at the panel's top center, sizes it, and stretches the label to
            // fill it with zero margins.
            if (slot == null || text == null)
            {
                return;
            }

            slot.anchorMin = new Vector2(0.5f, 1f);
            slot.anchorMax = new Vector2(0.5f, 1f);
            slot.pivot = new Vector2(0.5f, 1f);
            slot.anchoredPosition = new Vector2(0f, topOffset);
            slot.sizeDelta = new Vector2(width, height);

            text.anchorMin = Vector2.zero;
            text.anchorMax = Vector2.one;
            text.offsetMin = Vector2.zero;
            text.offsetMax = Vector2.zero;
        }

        private static void SetTextVisible(TMP_Text target, bool visible)
        {
            if (target != null)
            {
                target.gameObject.SetActive(visible);
            }
        }

        private static void SetSlotVisible(RectTransform target, bool visible)
        {
            if (target != null)
            {
                target.gameObject.SetActive(visible);
            }
        }

        private static void SetMaxVisibleCharacters(TMP_Text target, int maxVisibleCharacters)
        {
            if (target != null)
            {
                target.maxVisibleCharacters = maxVisibleCharacters;
            }
        }

        private static void SetText(TMP_Text target, string value)
        {
            // Null is written as an empty string.
            if (target != null)
            {
                target.text = value ?? string.Empty;
            }
        }
    }
}
