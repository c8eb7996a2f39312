/*
 * Decides where the intro tutorial's tooltip and highlight go for each tutorial step, and shows or
 * hides that highlight. Each step has a list of variants in priority order, and `TryResolve`
 * returns the first variant whose UI is currently usable. The caller then passes the result to
 * `ShowIndicator`. An indicator is either a GameObject set up in the Inspector or one shared
 * pulse-border overlay. That overlay is created lazily from a prefab and is re-fitted every
 * `LateUpdate` to the bounds of a generated UI target. The view tracks at most one active
 * Inspector indicator and one runtime target at a time, and showing one kind hides the other.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// One candidate placement for a step. It is usable only when its optional roots are active in
    /// the hierarchy and it supplies at least one of an anchor, an indicator or a runtime target.
    /// </summary>
    [System.Serializable]
    public sealed class IntroTutorialPresentationVariant
    {
        [SerializeField, Tooltip("Optional UI root that must be active for this variant to be considered. Variants are checked from top to bottom.")]
        private GameObject contextRoot;

        [SerializeField, Tooltip("Optional exact UI position for the center of the tutorial tooltip's bottom edge. Leave empty to keep the step's automatic tooltip placement.")]
        private RectTransform tooltipAnchor;

        [SerializeField, Tooltip("Optional dedicated visual root shown with this variant. Use an arrow, frame, hand, or other non-interactive indicator.")]
        private GameObject indicatorRoot;

        [SerializeField, Tooltip("Optional runtime-created UI target followed by the shared runtime indicator. Leave None for a regular Inspector indicator.")]
        private IntroTutorialRuntimeTargetId runtimeIndicatorTarget;

        public GameObject ContextRoot => contextRoot;
        public RectTransform TooltipAnchor => tooltipAnchor;
        public GameObject IndicatorRoot => indicatorRoot;
        public IntroTutorialRuntimeTargetId RuntimeIndicatorTarget => runtimeIndicatorTarget;

        /// <summary>
        /// A variant with nothing assigned is never available, even with no context root. A variant
        /// whose context root is inactive is skipped even if its anchor is active. For example, an
        /// anchor-only variant passes when the anchor's object is active in the hierarchy.
        /// </summary>
        public bool IsAvailable =>
            (contextRoot == null || contextRoot.activeInHierarchy)
            && (tooltipAnchor == null || tooltipAnchor.gameObject.activeInHierarchy)
            && (tooltipAnchor != null || indicatorRoot != null || runtimeIndicatorTarget != IntroTutorialRuntimeTargetId.None);
    }

    /// <summary>
    /// Pairs a step with its ordered variants. Several entries may share a step, and `TryResolve`
    /// searches them in list order.
    /// </summary>
    [System.Serializable]
    public sealed class IntroTutorialStepPresentation
    {
        [SerializeField, Tooltip("Tutorial progression step controlled by these presentation variants.")]
        private IntroTutorialStepId step;

        [SerializeField, Tooltip("Presentation variants in priority order. Put panel-specific variants before always-visible taskbar variants.")]
        private List<IntroTutorialPresentationVariant> variants = new List<IntroTutorialPresentationVariant>();

        public IntroTutorialStepId Step => step;
        public IReadOnlyList<IntroTutorialPresentationVariant> Variants => variants;

        /// <summary>
        /// Used by the default list built in `Reset`. The new entry's variant list starts empty.
        /// </summary>
        internal static IntroTutorialStepPresentation Create(IntroTutorialStepId step)
        {
            return new IntroTutorialStepPresentation { step = step };
        }
    }

    /// <summary>
    /// Lookup and display controller for tutorial highlights. It keeps no per-step state, so the
    /// caller re-resolves whenever the step or the visible UI changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IntroTutorialPresentationView : MonoBehaviour
    {
        [SerializeField, Tooltip("Manual tooltip anchors and optional visual indicators for each tutorial step.")]
        private List<IntroTutorialStepPresentation> stepPresentations = new List<IntroTutorialStepPresentation>();

        [SerializeField, Tooltip("Reusable pulse-border prefab instantiated at runtime to follow generated tutorial targets such as the Starter PC card and its purchase button.")]
        private TutorialPulseBorderView runtimeIndicatorPrefab;

        /// <summary>
        /// Reused buffer for `GetWorldCorners`, so that positioning every frame does not allocate.
        /// </summary>
        private readonly Vector3[] runtimeTargetWorldCorners = new Vector3[4];
        /// <summary>
        /// Inspector indicator currently shown by `ShowIndicator`. It is cleared when hidden.
        /// </summary>
        private GameObject activeIndicatorRoot;
        /// <summary>
        /// Generated target that `LateUpdate` keeps the overlay fitted to. It is null whenever the
        /// overlay is hidden.
        /// </summary>
        private RectTransform activeRuntimeIndicatorTarget;
        /// <summary>
        /// Lazily created child frame and the prefab instance inside it. The frame is sized to the
        /// target, and both are created together once.
        /// </summary>
        private RectTransform runtimeIndicatorFrame;
        private GameObject runtimeIndicatorRoot;

        internal TutorialPulseBorderView RuntimeIndicatorPrefab => runtimeIndicatorPrefab;

        /// <summary>
        /// Starts with every indicator off, so indicators left active in the scene don't show
        /// before a step is resolved.
        /// </summary>
        private void Awake()
        {
            HideAllIndicators();
        }

        private void LateUpdate()
        {
            // Layout can settle after the tutorial target enters active play. Keep the runtime overlay locked to its generated UI target.
            if (activeRuntimeIndicatorTarget != null && !PositionRuntimeIndicator(activeRuntimeIndicatorTarget))
                HideRuntimeIndicator();
        }

        private void OnDisable()
        {
            HideAllIndicators();
        }

        /// <summary>
        /// Unity calls this in the editor when the component is added or reset. It seeds one empty
        /// entry per known step for the designer to fill in.
        /// </summary>
        private void Reset()
        {
            stepPresentations = CreateDefaultStepPresentations();
        }

        /// <summary>
        /// Passes no runtime target provider, so any variant that needs a runtime target is skipped
        /// and resolution falls through to later variants.
        /// </summary>
        public bool TryResolve(
            IntroTutorialStepId step,
            out RectTransform tooltipAnchor,
            out GameObject indicatorRoot)
        {
            return TryResolve(step, null, out tooltipAnchor, out indicatorRoot, out _);
        }

        /// <summary>
        /// Returns true with the first available variant of the first matching entry that yields
        /// one. The tooltip anchor may still be null, meaning automatic placement. The indicator
        /// root is withheld when a runtime target is used or when toggling it would hide its own
        /// context or anchor.
        /// </summary>
        public bool TryResolve(
            IntroTutorialStepId step,
            IIntroTutorialRuntimeTargetProvider runtimeTargetProvider,
            out RectTransform tooltipAnchor,
            out GameObject indicatorRoot,
            out RectTransform runtimeIndicatorTarget)
        {
            tooltipAnchor = null;
            indicatorRoot = null;
            runtimeIndicatorTarget = null;
            // A disabled view resolves nothing, so callers fall back to default tooltip placement.
            if (!isActiveAndEnabled || step == IntroTutorialStepId.None || stepPresentations == null)
                return false;

            for (int stepIndex = 0; stepIndex < stepPresentations.Count; stepIndex++)
            {
                IntroTutorialStepPresentation presentation = stepPresentations[stepIndex];
                if (presentation == null || presentation.Step != step)
                    continue;

                IReadOnlyList<IntroTutorialPresentationVariant> variants = presentation.Variants;
                for (int variantIndex = 0; variants != null && variantIndex < variants.Count; variantIndex++)
                {
                    IntroTutorialPresentationVariant variant = variants[variantIndex];
                    if (variant == null || !variant.IsAvailable)
                        continue;

                    IntroTutorialRuntimeTargetId runtimeTargetId = variant.RuntimeIndicatorTarget;
                    // A variant tied to a runtime target is usable only if the provider exists,
                    // returns a non-null target and that target is active in the hierarchy.
                    // Otherwise the next variant is tried.
                    if (runtimeTargetId != IntroTutorialRuntimeTargetId.None
                        && (runtimeTargetProvider == null
                            || !runtimeTargetProvider.TryGetIntroTutorialRuntimeTarget(runtimeTargetId, out runtimeIndicatorTarget)
                            || runtimeIndicatorTarget == null
                            || !runtimeIndicatorTarget.gameObject.activeInHierarchy))
                    {
                        // The provider call may have written a value before the check failed.
                        // Clearing it stops a stale target from leaking into a later variant's
                        // result.
                        runtimeIndicatorTarget = null;
                        continue;
                    }

                    tooltipAnchor = variant.TooltipAnchor;
                    indicatorRoot = runtimeIndicatorTarget == null && CanToggleIndicatorSafely(variant)
                        ? variant.IndicatorRoot
                        : null;
                    return true;
                }
            }

            return false;
        }

        public void ShowIndicator(GameObject indicatorRoot)
        {
            ShowIndicator(indicatorRoot, null);
        }

        /// <summary>
        /// A runtime target takes precedence over the Inspector indicator, and only one of the two
        /// is visible at a time. Passing both as null hides everything this view showed.
        /// </summary>
        public void ShowIndicator(GameObject indicatorRoot, RectTransform runtimeIndicatorTarget)
        {
            if (runtimeIndicatorTarget != null)
            {
                HideActiveIndicator();
                ShowRuntimeIndicator(runtimeIndicatorTarget);
                return;
            }

            HideRuntimeIndicator();
            // Re-showing the same root re-applies the non-interactive setup and reactivates it.
            // This covers the case where something else deactivated it.
            if (activeIndicatorRoot == indicatorRoot)
            {
                if (activeIndicatorRoot != null)
                {
                    PrepareIndicator(activeIndicatorRoot);
                    activeIndicatorRoot.SetActive(true);
                }
                return;
            }

            HideActiveIndicator();
            activeIndicatorRoot = indicatorRoot;
            if (activeIndicatorRoot == null)
                return;

            PrepareIndicator(activeIndicatorRoot);
            activeIndicatorRoot.SetActive(true);
        }

        /// <summary>
        /// Also deactivates every configured indicator root, not only the tracked one. Roots that
        /// contain their own context root or anchor are left alone, because deactivating them would
        /// make their variant unavailable.
        /// </summary>
        public void HideAllIndicators()
        {
            HideActiveIndicator();
            HideRuntimeIndicator();
            if (stepPresentations == null)
                return;

            for (int stepIndex = 0; stepIndex < stepPresentations.Count; stepIndex++)
            {
                IntroTutorialStepPresentation presentation = stepPresentations[stepIndex];
                IReadOnlyList<IntroTutorialPresentationVariant> variants = presentation != null ? presentation.Variants : null;
                for (int variantIndex = 0; variants != null && variantIndex < variants.Count; variantIndex++)
                {
                    IntroTutorialPresentationVariant variant = variants[variantIndex];
                    if (variant != null && variant.IndicatorRoot != null && CanToggleIndicatorSafely(variant))
                        variant.IndicatorRoot.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Any failure hides the overlay instead of leaving it at an old position. Failures include
        /// an inactive target, no prefab, the view not being a RectTransform, or a projection that
        /// can't be made.
        /// </summary>
        private void ShowRuntimeIndicator(RectTransform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy || !EnsureRuntimeIndicator() || !PositionRuntimeIndicator(target))
            {
                HideRuntimeIndicator();
                return;
            }

            activeRuntimeIndicatorTarget = target;
            // Moved to the last sibling so that it draws above the other children of this view.
            runtimeIndicatorFrame.SetAsLastSibling();
            runtimeIndicatorFrame.gameObject.SetActive(true);
            PrepareIndicator(runtimeIndicatorFrame.gameObject);
            PrepareIndicator(runtimeIndicatorRoot);
            runtimeIndicatorRoot.SetActive(true);
        }

        private void HideRuntimeIndicator()
        {
            activeRuntimeIndicatorTarget = null;
            if (runtimeIndicatorRoot != null)
                runtimeIndicatorRoot.SetActive(false);
            if (runtimeIndicatorFrame != null)
                runtimeIndicatorFrame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Built once and reused for every runtime target. It returns false without creating
        /// anything if there is no prefab or this object has no RectTransform to parent a UI frame
        /// under.
        /// </summary>
        private bool EnsureRuntimeIndicator()
        {
            if (runtimeIndicatorFrame != null && runtimeIndicatorRoot != null)
                return true;

            if (runtimeIndicatorPrefab == null || !(transform is RectTransform))
                return false;

            // The frame's anchors and pivot are centered, so its local position is its center and
            // `sizeDelta` equals its size.
            GameObject frameObject = new GameObject(
                "IntroTutorialRuntimeIndicatorFrame",
                typeof(RectTransform),
                typeof(CanvasGroup));
            frameObject.layer = gameObject.layer;
            runtimeIndicatorFrame = frameObject.GetComponent<RectTransform>();
            runtimeIndicatorFrame.SetParent(transform, false);
            runtimeIndicatorFrame.anchorMin = new Vector2(0.5f, 0.5f);
            runtimeIndicatorFrame.anchorMax = new Vector2(0.5f, 0.5f);
            runtimeIndicatorFrame.pivot = new Vector2(0.5f, 0.5f);
            runtimeIndicatorFrame.localScale = Vector3.one;
            // Kept inactive until `ShowRuntimeIndicator` has positioned it, so it never appears at
            // the origin.
            frameObject.SetActive(false);

            TutorialPulseBorderView view = Object.Instantiate(runtimeIndicatorPrefab, runtimeIndicatorFrame);
            runtimeIndicatorRoot = view.gameObject;
            runtimeIndicatorRoot.name = runtimeIndicatorPrefab.gameObject.name + " (Runtime)";
            runtimeIndicatorRoot.SetActive(false);
            return true;
        }

        /// <summary>
        /// Fits the frame to the screen-space bounding box of the target, even when the target sits
        /// on another canvas. It returns false when a canvas is missing, a corner can't be mapped
        /// or the box has no area, and `LateUpdate` then hides the overlay.
        /// </summary>
        private bool PositionRuntimeIndicator(RectTransform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy || runtimeIndicatorFrame == null
                || !(runtimeIndicatorFrame.parent is RectTransform indicatorParent))
                return false;

            Canvas targetCanvas = target.GetComponentInParent<Canvas>();
            Canvas indicatorCanvas = runtimeIndicatorFrame.GetComponentInParent<Canvas>();
            if (targetCanvas == null || indicatorCanvas == null)
                return false;

            // Screen-space overlay canvases take a null camera in `RectTransformUtility`, while
            // other render modes use the canvas's world camera.
            Camera targetCamera = targetCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : targetCanvas.worldCamera;
            Camera indicatorCamera = indicatorCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : indicatorCanvas.worldCamera;
            // Each corner is projected to the screen with the target's camera, then brought into
            // the parent's local space with the indicator's camera. The min and max of the results
            // give an axis-aligned box, so a rotated target gets the box around it.
            target.GetWorldCorners(runtimeTargetWorldCorners);

            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            for (int cornerIndex = 0; cornerIndex < runtimeTargetWorldCorners.Length; cornerIndex++)
            {
                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(targetCamera, runtimeTargetWorldCorners[cornerIndex]);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(indicatorParent, screenPoint, indicatorCamera, out Vector2 localPoint))
                    return false;

                minX = Mathf.Min(minX, localPoint.x);
                minY = Mathf.Min(minY, localPoint.y);
                maxX = Mathf.Max(maxX, localPoint.x);
                maxY = Mathf.Max(maxY, localPoint.y);
            }

            float width = maxX - minX;
            float height = maxY - minY;
            // Example: local corners spanning (-50,-20) to (150,80) give a 200×100 frame centered
            // at (50,30). A target collapsed to a line or a point is rejected.
            if (width <= 0f || height <= 0f)
                return false;

            // Rotation and scale are reset so that the sizes in local units match the computed
            // box.
            runtimeIndicatorFrame.localRotation = Quaternion.identity;
            runtimeIndicatorFrame.localScale = Vector3.one;
            runtimeIndicatorFrame.localPosition = new Vector3(
                (minX + maxX) * 0.5f,
                (minY + maxY) * 0.5f,
                runtimeIndicatorFrame.localPosition.z);
            runtimeIndicatorFrame.sizeDelta = new Vector2(width, height);
            return true;
        }

        private void HideActiveIndicator()
        {
            if (activeIndicatorRoot != null)
            {
                activeIndicatorRoot.SetActive(false);
                activeIndicatorRoot = null;
            }
        }

        /// <summary>
        /// Adds a CanvasGroup if there isn't one and makes the indicator non-interactive and
        /// transparent to raycasts. Clicks then reach the highlighted UI underneath.
        /// </summary>
        private static void PrepareIndicator(GameObject indicatorRoot)
        {
            CanvasGroup canvasGroup = indicatorRoot.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = indicatorRoot.AddComponent<CanvasGroup>();

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// `IsChildOf` also returns true for the indicator itself. An indicator that is the context
        /// root or anchor, or an ancestor of either, is therefore never toggled, since deactivating
        /// it would also deactivate them.
        /// </summary>
        private static bool CanToggleIndicatorSafely(IntroTutorialPresentationVariant variant)
        {
            GameObject indicatorRoot = variant != null ? variant.IndicatorRoot : null;
            if (indicatorRoot == null)
                return true;

            Transform indicatorTransform = indicatorRoot.transform;
            bool containsContext = variant.ContextRoot != null && variant.ContextRoot.transform.IsChildOf(indicatorTransform);
            bool containsAnchor = variant.TooltipAnchor != null && variant.TooltipAnchor.IsChildOf(indicatorTransform);
            return !containsContext && !containsAnchor;
        }

        /// <summary>
        /// One entry for each listed step, in tutorial order, each with no variants yet.
        /// </summary>
        private static List<IntroTutorialStepPresentation> CreateDefaultStepPresentations()
        {
            return new List<IntroTutorialStepPresentation>
            {
                CreateStepPresentation(IntroTutorialStepId.IntroOverview),
                CreateStepPresentation(IntroTutorialStepId.BuyStarterPc),
                CreateStepPresentation(IntroTutorialStepId.ClickStarterPc),
                CreateStepPresentation(IntroTutorialStepId.FirstMoneyGoal),
                CreateStepPresentation(IntroTutorialStepId.UpgradeProcessor),
                CreateStepPresentation(IntroTutorialStepId.CafeViewUnlocked),
                CreateStepPresentation(IntroTutorialStepId.CafeOpeningFunds),
                CreateStepPresentation(IntroTutorialStepId.OpeningReady),
                CreateStepPresentation(IntroTutorialStepId.GrandOpeningComplete),
                CreateStepPresentation(IntroTutorialStepId.MiniGames),
            };
        }

        private static IntroTutorialStepPresentation CreateStepPresentation(IntroTutorialStepId step)
        {
            return IntroTutorialStepPresentation.Create(step);
        }
    }
}
