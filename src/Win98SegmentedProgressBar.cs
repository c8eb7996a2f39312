/*
 * Draws a segmented progress bar as a row of generated slot Images under a content child, and
 * lights as many slots as the value's share of maxValue. Rebuild does the structure work in order:
 * it resolves or creates the content root and a hidden slot template, sizes the inset, picks a
 * slot count, clones or destroys slots, lays them out, caches their Images and then forces a value
 * apply. SetValue and ApplyValue only toggle Image.enabled and the label text, and they compare
 * against last-applied state so that unchanged values skip work. The structureReady flag links the
 * two halves: it is cleared at the start of every rebuild and on disable, and while it is false a
 * new value is stored but not shown. Generated slots are recognised only by their name prefix, so
 * that prefix decides which children get managed and destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// ExecuteAlways makes OnEnable, OnValidate and OnRectTransformDimensionsChange run in edit
    /// mode too, which is why Rebuild checks executeInEditMode before it touches the hierarchy.
    /// </summary>
    [ExecuteAlways]
    public sealed class Win98SegmentedProgressBar : Win98ProgressBar
    {
        /// <summary>
        /// AutoFindReferences looks this name up anywhere under this object, depth first, when
        /// contentRoot is unassigned.
        /// </summary>
        private const string ContentRootName = "ProgressBarContent";
        /// <summary>
        /// A direct content child whose name starts with this prefix, but not with the generated
        /// prefix, can become the template. CleanupLegacyGeneratedSlots destroys children named
        /// with this prefix plus an underscore that lack "Template".
        /// </summary>
        private const string SlotNamePrefix = "ProgressSlot";
        /// <summary>
        /// This prefix alone marks ownership. CollectManagedSlots treats every content child
        /// starting with it as a managed slot, and EnsureSlotCount renames clones to it plus an
        /// index zero-padded to at least two digits, e.g. ProgressSlot_Generated_07.
        /// </summary>
        private const string GeneratedSlotNamePrefix = "ProgressSlot_Generated_";
        private const string ValueTextName = "ProgressBarValueTXT";

        // Native full-size bar: 132x30 footprint, 128x26 content, 2px inset on every side.
        private const float BaseRootW = 132f;
        private const float BaseRootH = 30f;
        private const float BaseContentInsetX = 2f;
        private const float BaseContentInsetY = 2f;
        private const float BaseContentW = 128f;
        private const float BaseContentH = 26f;
        private const int BaseSlotCount = 10;
        /// <summary>
        /// The baseline row fills the content exactly: 10 × 8.35 + 9 × 4 + 4 + 4.5 = 128, which
        /// matches BaseContentW. The slot height of 18 leaves 4 above and 4 below in the 26-high
        /// content.
        /// </summary>
        private const float BaseSlotW = 8.35f;
        private const float BaseSlotH = 18f;
        private const float BaseSpacing = 4f;
        private const float BaseLeftPadding = 4f;
        private const float BaseRightPadding = 4.5f;

        /// <summary>
        /// BaselineRatio derives every size from the bar's own dimensions. Manual uses the
        /// slotWidth, slotHeight, spacing and padding fields, and shrinks only the width when the
        /// row would overflow.
        /// </summary>
        private enum SlotLayoutMode { BaselineRatio, Manual }
        /// <summary>
        /// AutoFit derives the count from the content width and Fixed uses fixedSlotCount; both are
        /// clamped to minSlots..maxSlots.
        /// </summary>
        private enum SlotCountMode { AutoFit, Fixed }
        /// <summary>
        /// Rounding applied to normalized value × slot count in CalculateFilledSlotCount.
        /// </summary>
        private enum FillRoundingMode { Floor, Round, Ceil }

        [SerializeField, Tooltip("RectTransform child that owns generated ProgressSlot objects. Auto-finds ProgressBarContent when empty.")] private RectTransform contentRoot;
        [SerializeField, Tooltip("First ProgressSlot visual used as the template for generated segments.")] private RectTransform slotTemplate;
        [SerializeField, Tooltip("TextMeshPro value label. Auto-finds ProgressBarValueTXT when empty.")] private TMP_Text valueTextComponent;
        [SerializeField, Tooltip("Maximum progress value used to normalize the current value.")] private float maxValue = 100f;
        [SerializeField, Tooltip("Current progress value shown by this segmented progress bar.")] private float value;
        [SerializeField, Tooltip("Minimum number of generated progress slots.")] private int minSlots = 1;
        [SerializeField, Tooltip("Maximum number of generated progress slots.")] private int maxSlots = 999;
        /// <summary>
        /// Only consulted outside play mode; ForceUpdate passes a flag that bypasses it.
        /// </summary>
        [SerializeField, Tooltip("When enabled, rebuilds this progress bar every frame, including while editing the scene.")] private bool executeInEditMode = true;
        [SerializeField, Tooltip("When enabled, missing references are found from the expected child object names.")] private bool autoFindReferences = true;
        [SerializeField, Tooltip("How generated progress slots are sized and placed.")] private SlotLayoutMode slotLayoutMode = SlotLayoutMode.BaselineRatio;
        [SerializeField, Tooltip("Manual content inset from left/right when Layout Mode is Manual.")] private float contentInsetX = BaseContentInsetX;
        [SerializeField, Tooltip("Manual content inset from top/bottom when Layout Mode is Manual.")] private float contentInsetY = BaseContentInsetY;
        [SerializeField, Tooltip("Manual slot width when Layout Mode is Manual.")] private float slotWidth = BaseSlotW;
        [SerializeField, Tooltip("Manual slot height when Layout Mode is Manual.")] private float slotHeight = BaseSlotH;
        [SerializeField, Tooltip("Manual spacing between slots when Layout Mode is Manual.")] private float slotSpacing = 4f;
        [SerializeField, Tooltip("Manual left padding before the first slot when Layout Mode is Manual.")] private float leftPadding = 4f;
        [SerializeField, Tooltip("Manual right padding after the last slot when Layout Mode is Manual.")] private float rightPadding = BaseRightPadding;
        [SerializeField, Tooltip("Vertical offset applied to generated slots.")] private float verticalOffset;
        [SerializeField, Tooltip("BaselineRatio slot width multiplier.")] private float slotWidthMultiplier = 1f;
        [SerializeField, Tooltip("BaselineRatio slot height multiplier.")] private float slotHeightMultiplier = 1f;
        [SerializeField, Tooltip("BaselineRatio slot spacing multiplier.")] private float spacingMultiplier = 1f;
        [SerializeField, Tooltip("BaselineRatio horizontal padding multiplier.")] private float horizontalPaddingMultiplier = 1f;
        [SerializeField, Tooltip("BaselineRatio content inset multiplier.")] private float contentInsetMultiplier = 1f;
        [SerializeField, Tooltip("How many generated slots should be created.")] private SlotCountMode slotCountMode = SlotCountMode.AutoFit;
        [SerializeField, Tooltip("Generated slot count when Slot Count Mode is Fixed.")] private int fixedSlotCount = BaseSlotCount;
        [SerializeField, Tooltip("How normalized progress maps to a filled slot count.")] private FillRoundingMode fillRoundingMode = FillRoundingMode.Round;
        [SerializeField, Tooltip("When enabled, the value text displays normalized percent instead of raw value.")] private bool valueTextUsesPercent;
        [SerializeField, Tooltip("When disabled, the value text is cleared.")] private bool showValueText = true;
        /// <summary>
        /// Passed to string.Format with a single argument, the already formatted number. A format
        /// that refers to any other index throws, and FormatValueText then shows the bare number.
        /// </summary>
        [SerializeField, Tooltip("Format string for the value text. {0} is the formatted number.")] private string valueTextFormat = "[{0}]";
        [SerializeField, Tooltip("Decimal places shown in the value text number.")] private int valueTextDecimals;
        [SerializeField, Tooltip("When enabled, generated slot Images use Generated Slot Color instead of inherited template color.")] private bool forceGeneratedSlotColor;
        /// <summary>
        /// SetFillColor also sets this. ApplySlotFillMaterial replaces it with white whenever a
        /// fill material resolves.
        /// </summary>
        [SerializeField, Tooltip("Color applied to generated slot Images when Force Generated Slot Color is enabled.")] private Color generatedSlotColor = DefaultSlotColor;
        /// <summary>
        /// Hidden switch: OnValidate turns a false value into Manual layout mode and sets the flag
        /// back to true, so it never stays false after validation.
        /// </summary>
        [SerializeField, HideInInspector] private bool preserveBaselineRatios = true;

        /// <summary>
        /// Fallback slot colour, used by newly created templates, by ResolveSlotFillColor and by
        /// the baseline reset.
        /// </summary>
        private static readonly Color DefaultSlotColor = new Color32(0, 58, 153, 255);
        /// <summary>
        /// Generated slots in sibling order. CollectManagedSlots refills this list from the
        /// hierarchy, and it never holds the template.
        /// </summary>
        private readonly System.Collections.Generic.List<RectTransform> managedSlots = new System.Collections.Generic.List<RectTransform>();
        /// <summary>
        /// Index-aligned with managedSlots as of the last RebuildManagedSlotImageCache, with null
        /// where a slot was missing. ApplyValue reads only this list, so nothing is lit until a
        /// rebuild has filled it.
        /// </summary>
        private readonly System.Collections.Generic.List<Image> managedSlotImages = new System.Collections.Generic.List<Image>();
        /// <summary>
        /// Re-entry guard for Rebuild, reset in its finally block.
        /// </summary>
        private bool isRebuilding;
        /// <summary>
        /// Set only at the end of a full Rebuild pass and cleared by InvalidateStructureCache.
        /// ApplyValue changes nothing visible while it is false.
        /// </summary>
        private bool structureReady;
        private bool hasAppliedValue;
        private float lastAppliedValue;
        /// <summary>
        /// -1 can never equal a real count, which is 0 or more, so the first ApplyValue after
        /// invalidation always refreshes Image states. The null lastValueText likewise always
        /// differs from formatted text.
        /// </summary>
        private int lastFilledSlotCount = -1;
        private string lastValueText;
        /// <summary>
        /// One-shot warning flags. WarnOnce sets them and nothing here clears them, so each message
        /// logs at most once per instance.
        /// </summary>
        private bool warnedMissingContentRoot;
        private bool warnedMissingSlotTemplate;
        private bool warnedMissingValueText;

        /// <summary>
        /// Immutable bundle of resolved slot geometry. The constructor clamps every member to zero
        /// or more, so a negative width from padding subtraction or from inspector values becomes
        /// 0.
        /// </summary>
        private readonly struct SlotLayoutValues
        {
            public readonly float slotWidth;
            public readonly float slotHeight;
            public readonly float spacing;
            public readonly float leftPadding;
            public readonly float rightPadding;

            public SlotLayoutValues(float slotWidth, float slotHeight, float spacing, float leftPadding, float rightPadding)
            {
                this.slotWidth = Mathf.Max(0f, slotWidth);
                this.slotHeight = Mathf.Max(0f, slotHeight);
                this.spacing = Mathf.Max(0f, spacing);
                this.leftPadding = Mathf.Max(0f, leftPadding);
                this.rightPadding = Mathf.Max(0f, rightPadding);
            }
        }

        /// <summary>
        /// Clamps to 0..maxValue first. The early return applies only when a completed rebuild has
        /// already displayed exactly this clamped value, so repeated identical calls cost one
        /// comparison. Otherwise the value is stored and ApplyValue redraws, which shows nothing
        /// while structureReady is false.
        /// </summary>
        public override void SetValue(float newValue)
        {
            float clamped = ClampValue(newValue);
            if (structureReady && hasAppliedValue && lastAppliedValue == clamped)
            {
                value = clamped;
                return;
            }

            value = clamped;
            ApplyValue();
        }

        /// <summary>
        /// Maps 0..1 onto 0..maxValue after clamping the input, e.g. 0.25 with maxValue 200 becomes
        /// 50. With maxValue 0 every input becomes 0.
        /// </summary>
        public override void SetNormalizedValue(float normalized01)
        {
            SetValue(maxValue > 0f ? Mathf.Clamp01(normalized01) * maxValue : 0f);
        }

        /// <summary>
        /// Turns on forced colour and restyles the template and every collected slot. If
        /// ResolveSlotFillMaterial returns a material, the slots still end up white, because the
        /// material branch in ApplySlotFillMaterial runs before the colour branch.
        /// </summary>
        public override void SetFillColor(Color color)
        {
            forceGeneratedSlotColor = true;
            generatedSlotColor = color;
            ApplyProgressFillMaterial();
        }

        /// <summary>
        /// Refreshes references and the managed slot list, then restyles the template and each
        /// slot. The Image cache is rebuilt only when structureReady is set, so a call made before
        /// any rebuild (as from OnValidate) leaves ApplyValue's list empty.
        /// </summary>
        public override void ApplyProgressFillMaterial()
        {
            if (autoFindReferences)
            {
                AutoFindReferences();
            }

            if (contentRoot != null)
            {
                CollectManagedSlots();
                if (structureReady)
                {
                    RebuildManagedSlotImageCache();
                }
            }

            // The template is styled too even though it stays hidden, because clones copy its
            // Image when they are instantiated.
            ApplySlotFillMaterial(slotTemplate);
            for (int i = 0; i < managedSlots.Count; i++)
            {
                ApplySlotFillMaterial(managedSlots[i]);
            }
        }

        [ContextMenu("Force Update")]
        public override void ForceUpdate()
        {
            if (!CanUseSceneContext())
            {
                return;
            }

            Rebuild(true);
            ForceUnityLayoutRefresh();
        }

        [ContextMenu("Force Reload References")]
        private void ForceReloadReferences()
        {
            if (!CanUseSceneContext())
            {
                return;
            }

            ClearInvalidReferences();
            AutoFindReferences();
            ForceUpdate();
        }

        [ContextMenu("Reset Visual Tuning To Baseline")]
        private void ResetVisualTuningToBaseline()
        {
            ApplyBaselineVisualTuning();
            ForceUpdate();
        }

        private void OnEnable()
        {
            InvalidateStructureCache();
            Rebuild();
        }

        // No per-frame polling: Rebuild structure work runs only when the structure
        // actually changed, and is driven by events/explicit calls, so a per-frame
        // hook here would just be pure overhead.
        private void Update()
        {
        }

        private void OnValidate()
        {
            // Consumes the hidden switch before the clamps run, so that the mode change happens in
            // the same validation pass.
            if (!preserveBaselineRatios)
            {
                slotLayoutMode = SlotLayoutMode.Manual;
                preserveBaselineRatios = true;
            }

            // minSlots is raised to 1 before maxSlots is raised to at least minSlots, so
            // CalculateSlotCount's clamps always get a valid range; e.g. 0 and 0 become 1 and 1.
            minSlots = Mathf.Max(1, minSlots);
            maxSlots = Mathf.Max(minSlots, maxSlots);
            maxValue = Mathf.Max(0f, maxValue);
            contentInsetX = Mathf.Max(0f, contentInsetX);
            contentInsetY = Mathf.Max(0f, contentInsetY);
            slotWidth = Mathf.Max(0f, slotWidth);
            slotHeight = Mathf.Max(0f, slotHeight);
            slotSpacing = Mathf.Max(0f, slotSpacing);
            leftPadding = Mathf.Max(0f, leftPadding);
            rightPadding = Mathf.Max(0f, rightPadding);
            // Multipliers have a floor of 0.01 rather than 0, so no multiplier alone can zero a
            // baseline size.
            slotWidthMultiplier = Mathf.Max(0.01f, slotWidthMultiplier);
            slotHeightMultiplier = Mathf.Max(0.01f, slotHeightMultiplier);
            spacingMultiplier = Mathf.Max(0.01f, spacingMultiplier);
            horizontalPaddingMultiplier = Mathf.Max(0.01f, horizontalPaddingMultiplier);
            contentInsetMultiplier = Mathf.Max(0.01f, contentInsetMultiplier);
            fixedSlotCount = Mathf.Max(1, fixedSlotCount);
            valueTextDecimals = Mathf.Max(0, valueTextDecimals);
            if (valueTextFormat == null)
            {
                valueTextFormat = string.Empty;
            }

            // Value is clamped again after maxValue, so lowering maxValue pulls value down with
            // it. Styling runs before the rebuild, and the rebuild then refreshes the Image cache
            // and the display.
            value = ClampValue(value);
            ApplyProgressFillMaterial();
            Rebuild();
        }

        /// <summary>
        /// Restores every tuning field to the native baseline: BaselineRatio, AutoFit, Round, the
        /// "[{0}]" label and no forced colour. References, value, maxValue, min/max slot counts,
        /// executeInEditMode and autoFindReferences are left alone.
        /// </summary>
        private void ApplyBaselineVisualTuning()
        {
            slotLayoutMode = SlotLayoutMode.BaselineRatio;
            contentInsetX = BaseContentInsetX;
            contentInsetY = BaseContentInsetY;
            slotWidth = BaseSlotW;
            slotHeight = BaseSlotH;
            slotSpacing = 4f;
            leftPadding = 4f;
            rightPadding = BaseRightPadding;
            verticalOffset = 0f;
            slotWidthMultiplier = 1f;
            slotHeightMultiplier = 1f;
            spacingMultiplier = 1f;
            horizontalPaddingMultiplier = 1f;
            contentInsetMultiplier = 1f;
            slotCountMode = SlotCountMode.AutoFit;
            fixedSlotCount = BaseSlotCount;
            fillRoundingMode = FillRoundingMode.Round;
            showValueText = true;
            valueTextUsesPercent = false;
            valueTextFormat = "[{0}]";
            valueTextDecimals = 0;
            forceGeneratedSlotColor = false;
            generatedSlotColor = DefaultSlotColor;
            preserveBaselineRatios = true;
        }

        private void OnDisable()
        {
            // Marks the structure stale so that Images cached before the disable are not used; the
            // next OnEnable rebuilds.
            InvalidateStructureCache();
        }

        private void OnRectTransformDimensionsChange()
        {
            // Any size change of this RectTransform reruns the whole structure pass, because slot
            // count and sizes derive from it.
            Rebuild();
        }

        /// <summary>
        /// Full structure pass. Because the caches are dropped first, any early return leaves
        /// structureReady false, and the value stays hidden until a later pass completes.
        /// </summary>
        private void Rebuild(bool forceEditorRebuild = false)
        {
            // Skips when a pass is already running, or in edit mode with executeInEditMode off
            // unless forceEditorRebuild is set (as ForceUpdate does).
            if (isRebuilding || (!Application.isPlaying && !executeInEditMode && !forceEditorRebuild))
            {
                return;
            }

            if (!CanUseSceneContext())
            {
                return;
            }

            isRebuilding = true;
            try
            {
                // Structure (slot count and positions) is about to be recomputed from the
                // current inset + RectTransform dims. Drop the structure/value caches first;
                // they are only re-primed once Rebuild has finished a full successful pass.
                InvalidateStructureCache();

                var root = transform as RectTransform;
                if (root == null)
                {
                    // Only a UI object has a RectTransform. On a plain Transform the pass stops
                    // here, leaving structureReady false.
                    return;
                }

                if (autoFindReferences)
                {
                    AutoFindReferences();
                }

                DisableManagedRaycasts();

                if (HasPersistentReference(contentRoot) || HasPersistentReference(slotTemplate))
                {
                    return;
                }

                EnsureContentRoot(root);
                if (contentRoot == null)
                {
                    WarnOnce(ref warnedMissingContentRoot, "Win98SegmentedProgressBar could not resolve or create ProgressBarContent.", this);
                    return;
                }

                // An enabled HorizontalLayoutGroup would reposition the slots after LayoutSlots
                // runs, so it is turned off and the manual positions stay in charge.
                DisableHorizontalLayoutGroup();
                ConfigureContentRoot(root);

                var rootWidth = GetRectWidth(root);
                var rootHeight = GetRectHeight(root);
                // Despite their names, these hold the insets. E.g. a 264×30 root in BaselineRatio
                // gives insets of 4 and 2, so the inner area is 256×26.
                var contentWidth = GetContentInsetX(rootWidth);
                var contentHeight = GetContentInsetY(rootHeight);
                var innerWidth = Mathf.Max(0f, rootWidth - contentWidth * 2f);
                var innerHeight = Mathf.Max(0f, rootHeight - contentHeight * 2f);
                // For that 256×26 area in AutoFit at multiplier 1: (256 − 4 − 4.5 + 4) / 12.35 ≈
                // 20.36, which floors to 20 slots.
                var slotCount = CalculateSlotCount(innerWidth, innerHeight);

                EnsureSlotTemplate();
                if (slotTemplate == null)
                {
                    WarnOnce(ref warnedMissingSlotTemplate, "Win98SegmentedProgressBar could not resolve or create a ProgressSlot template.", this);
                    return;
                }

                // The template is hidden before cloning, so clones start with disabled Images; the
                // forced ApplyValue at the end enables the filled ones.
                HideSlotTemplateVisual();
                // Old-style slot children are removed before EnsureSlotCount counts and clones, so
                // they never sit beside the generated row.
                CleanupLegacyGeneratedSlots();
                EnsureSlotCount(slotCount);
                LayoutSlots(innerWidth, innerHeight, slotCount);
                RebuildManagedSlotImageCache();

                // Structure pass succeeded end-to-end: flag it ready and primed so the next
                // per-frame driver call (SetValue/SetNormalizedValue) can fast-path unless a
                // later inset/slot-param/rect change forces another rebuild (hot path uses a
                // cheap float compare only, no structure work, no per-frame allocation).
                structureReady = true;
                // A forced apply is needed because new clones and reused Images may not match
                // lastFilledSlotCount or lastValueText.
                InvalidateValueCache();
                ApplyValue(force: true);
            }
            finally
            {
                isRebuilding = false;
            }
        }

        /// <summary>
        /// Flushes pending canvas updates, rebuilds layout immediately for this bar and its content
        /// root, and flushes again so that geometry changed by the layout rebuild is also pushed
        /// out.
        /// </summary>
        private void ForceUnityLayoutRefresh()
        {
            if (!CanUseSceneContext())
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            var selfRect = transform as RectTransform;
            if (selfRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(selfRect);
            }

            if (contentRoot != null && !HasPersistentReference(contentRoot))
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
            }

            Canvas.ForceUpdateCanvases();
        }

        private void ClearInvalidReferences()
        {
            if (!IsValidChildReference(contentRoot))
            {
                contentRoot = null;
            }

            // A template must be a direct child of the content root. This check runs after
            // contentRoot, so clearing the root also clears the template.
            if (slotTemplate != null && (contentRoot == null || slotTemplate.parent != contentRoot))
            {
                slotTemplate = null;
            }

            if (valueTextComponent != null && !IsValidChildReference(valueTextComponent.transform))
            {
                valueTextComponent = null;
            }

            // A generated slot may not act as template, because generated slots are exactly the
            // ones CollectManagedSlots manages and EnsureSlotCount can destroy.
            if (slotTemplate != null && slotTemplate.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal))
            {
                slotTemplate = null;
            }
        }

        /// <summary>
        /// Fills only null references, so assignments made in the inspector win.
        /// </summary>
        private void AutoFindReferences()
        {
            if (contentRoot == null)
            {
                var child = FindChildByName(transform, ContentRootName);
                if (child != null)
                {
                    contentRoot = child as RectTransform;
                }
            }

            // Two passes over direct children. The first prefers a non-generated ProgressSlot
            // child whose name contains "Template" in any case; the second takes the first
            // non-generated ProgressSlot child, such as ProgressSlot1. If the second pass picks a
            // legacy name, cleanup still keeps it because it is the template.
            if (slotTemplate == null && contentRoot != null)
            {
                for (int i = 0; i < contentRoot.childCount; i++)
                {
                    var child = contentRoot.GetChild(i);
                    if (child != null
                        && child.name.StartsWith(SlotNamePrefix, StringComparison.Ordinal)
                        && !child.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal)
                        && child.name.IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        slotTemplate = child as RectTransform;
                        break;
                    }
                }

                if (slotTemplate == null)
                {
                    for (int i = 0; i < contentRoot.childCount; i++)
                    {
                        var child = contentRoot.GetChild(i);
                        if (child != null
                            && child.name.StartsWith(SlotNamePrefix, StringComparison.Ordinal)
                            && !child.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal))
                        {
                            slotTemplate = child as RectTransform;
                            break;
                        }
                    }
                }
            }

            if (valueTextComponent == null)
            {
                var child = FindChildByName(transform, ValueTextName);
                if (child != null)
                {
                    // The reference stays null if the found object has no TMP_Text, and a later
                    // call searches again.
                    valueTextComponent = child.GetComponent<TMP_Text>();
                }
            }
        }

        /// <summary>
        /// Creates an empty child only when no content root exists. With worldPositionStays false,
        /// SetParent keeps the new object's local defaults under root; ConfigureContentRoot sizes
        /// it next.
        /// </summary>
        private void EnsureContentRoot(RectTransform root)
        {
            if (contentRoot != null)
            {
                return;
            }

            if (!CanUseSceneContext() || HasPersistentReference(root))
            {
                return;
            }

            var go = new GameObject(ContentRootName, typeof(RectTransform));
            contentRoot = go.GetComponent<RectTransform>();
            contentRoot.SetParent(root, false);
        }

        private void ConfigureContentRoot(RectTransform root)
        {
            // Stretches the content root across the bar and pulls its edges in by the insets. E.g.
            // a 264×30 bar in BaselineRatio gets offsets (4,2) and (−4,−2), a 256×26 content rect.
            // LayoutSlotsEvenEdgeGaps later reads these offsets back.
            float rootWidth = GetRectWidth(root);
            float rootHeight = GetRectHeight(root);
            float insetX = GetContentInsetX(rootWidth);
            float insetY = GetContentInsetY(rootHeight);

            contentRoot.anchorMin = Vector2.zero;
            contentRoot.anchorMax = Vector2.one;
            contentRoot.pivot = new Vector2(0.5f, 0.5f);
            contentRoot.offsetMin = new Vector2(insetX, insetY);
            contentRoot.offsetMax = new Vector2(-insetX, -insetY);
        }

        private void DisableHorizontalLayoutGroup()
        {
            var layout = contentRoot.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                layout.enabled = false;
            }
        }

        private float GetContentInsetX(float rootWidth)
        {
            // BaselineRatio keeps the inset at 2/132 of the width times contentInsetMultiplier,
            // e.g. 4 for a 264-wide bar. Manual returns contentInsetX unchanged.
            return slotLayoutMode == SlotLayoutMode.BaselineRatio
                ? rootWidth * (BaseContentInsetX / BaseRootW) * contentInsetMultiplier
                : contentInsetX;
        }

        private float GetContentInsetY(float rootHeight)
        {
            // Same rule vertically with 2/30, so a 60-high bar gets 4.
            return slotLayoutMode == SlotLayoutMode.BaselineRatio
                ? rootHeight * (BaseContentInsetY / BaseRootH) * contentInsetMultiplier
                : contentInsetY;
        }

        private SlotLayoutValues GetDesiredLayoutValues(float contentWidth, float contentHeight)
        {
            // Used only for AutoFit counting. Baseline sizes follow content height: height =
            // contentHeight × 18/26 × multiplier and width = height × 8.35/18 × multiplier, and
            // spacing and paddings scale from the width. At 26 high with all multipliers at 1 this
            // gives 18, 8.35, 4, 4 and 4.5.
            if (slotLayoutMode == SlotLayoutMode.Manual)
            {
                // Manual caps slot height at the content height, so slots never stand taller than
                // the content strip.
                return new SlotLayoutValues(slotWidth, Mathf.Min(slotHeight, contentHeight), slotSpacing, leftPadding, rightPadding);
            }

            float baseHeight = contentHeight * (BaseSlotH / BaseContentH) * slotHeightMultiplier;
            float baseWidth = baseHeight * (BaseSlotW / BaseSlotH) * slotWidthMultiplier;
            return new SlotLayoutValues(
                baseWidth,
                baseHeight,
                baseWidth * (BaseSpacing / BaseSlotW) * spacingMultiplier,
                baseWidth * (BaseLeftPadding / BaseSlotW) * horizontalPaddingMultiplier,
                baseWidth * (BaseRightPadding / BaseSlotW) * horizontalPaddingMultiplier);
        }

        /// <summary>
        /// Baseline-ratio layout fit to the FULL content width for this bar's actual slot
        /// count. Slot width, spacing and padding keep their baseline proportions and are
        /// scaled together to span the content width.
        /// </summary>
        private SlotLayoutValues GetFittedBaselineLayoutValues(float contentWidth, float contentHeight, int slotCount)
        {
            // Works in units of one slot width: the row is slotCount widths plus (slotCount − 1)
            // spacings plus both paddings, and scale stretches that to contentWidth. For 20 slots
            // in 256 this is 20 + 19 × 0.479 + 0.479 + 0.539 ≈ 30.12 units, so scale ≈ 8.50, slots
            // are ≈ 8.50 wide and gaps are ≈ 4.07.
            float widthUnit = slotWidthMultiplier;
            float spacingUnit = (BaseSpacing / BaseSlotW) * spacingMultiplier;
            float paddingUnit = (BaseLeftPadding / BaseSlotW) * horizontalPaddingMultiplier;
            float rightUnit = (BaseRightPadding / BaseSlotW) * horizontalPaddingMultiplier;

            float paddedWidth = slotCount * widthUnit + Mathf.Max(0, slotCount - 1) * spacingUnit + paddingUnit + rightUnit;
            float scale = paddedWidth > 0f ? contentWidth / paddedWidth : 0f;
            // Height still follows the content height rather than the scaled width, so the 8.35:18
            // shape holds only when the bar keeps baseline proportions.
            float baseHeight = contentHeight * (BaseSlotH / BaseContentH) * slotHeightMultiplier;

            return new SlotLayoutValues(
                scale * widthUnit,
                Mathf.Min(baseHeight, contentHeight),
                scale * spacingUnit,
                scale * paddingUnit,
                scale * rightUnit);
        }

        /// <summary>
        /// Manual layout: keep slotWidth (expand the bar to show more slots), scale it
        /// down only if slotWidth * slotCount would otherwise exceed the content width.
        /// </summary>
        private SlotLayoutValues GetFittedManualLayoutValues(float contentWidth, float contentHeight, int slotCount)
        {
            float spacing = slotSpacing;
            // E.g. 12 slots in 128 with paddings 4 and 4.5 and spacing 4 leave 75.5. Since 12 ×
            // 8.35 = 100.2 exceeds that, each slot shrinks to ≈ 6.29. Spacing and padding are
            // never reduced, so the width reaches 0 once they alone fill the content.
            float available = contentWidth - leftPadding - rightPadding - Mathf.Max(0, slotCount - 1) * spacing;
            float width = slotWidth;
            if (slotCount > 0 && width * slotCount > available)
            {
                width = Mathf.Max(0f, available / slotCount);
            }

            return new SlotLayoutValues(width, Mathf.Min(slotHeight, contentHeight), spacing, leftPadding, rightPadding);
        }

        private int CalculateSlotCount(float contentWidth, float contentHeight)
        {
            // AutoFit fits as many slots of the desired size as the content width allows.
            if (slotCountMode == SlotCountMode.Fixed)
            {
                return Mathf.Clamp(fixedSlotCount, minSlots, maxSlots);
            }

            var desiredLayout = GetDesiredLayoutValues(contentWidth, contentHeight);
            float slotWidth = desiredLayout.slotWidth;
            float spacing = desiredLayout.spacing;
            float outerLeftPadding = desiredLayout.leftPadding;
            float outerRightPadding = desiredLayout.rightPadding;
            // n slots need n·width + (n−1)·spacing, so adding one spacing to the free width and
            // dividing by the stride gives the count directly. Because baseline sizes follow
            // height, widening the bar adds slots while scaling both dimensions together keeps
            // roughly the same count. A zero stride falls back to minSlots.
            float trailingSpaceAfterLastSlot = contentWidth - outerLeftPadding - outerRightPadding + spacing;
            float fixedStride = slotWidth + spacing;
            return Mathf.Clamp(fixedStride > 0f ? Mathf.FloorToInt(trailingSpaceAfterLastSlot / fixedStride) : minSlots, minSlots, maxSlots);
        }

        private void EnsureSlotTemplate()
        {
            // An existing template only gets an Image if it lacks one and has its raycasts turned
            // off. Otherwise a new ProgressSlot_Template child with the default colour is created
            // under the content root.
            if (slotTemplate != null)
            {
                EnsureSlotImage(slotTemplate);
                DisableGraphicRaycasts(slotTemplate.gameObject);
                return;
            }

            if (!CanUseSceneContext() || HasPersistentReference(contentRoot))
            {
                return;
            }

            var templateGo = new GameObject("ProgressSlot_Template", typeof(RectTransform), typeof(Image));
            slotTemplate = templateGo.GetComponent<RectTransform>();
            slotTemplate.SetParent(contentRoot, false);

            var image = templateGo.GetComponent<Image>();
            image.color = DefaultSlotColor;
            ApplySlotFillMaterial(image);
            image.raycastTarget = false;
        }

        private void HideSlotTemplateVisual()
        {
            // The template stays in the hierarchy as the source for clones, but its own Image is
            // disabled so that it never shows beside the row.
            if (slotTemplate == null)
            {
                return;
            }

            var image = slotTemplate.GetComponent<Image>();
            if (image != null)
            {
                image.enabled = false;
                image.raycastTarget = false;
            }

            DisableGraphicRaycasts(slotTemplate.gameObject);
        }

        private void EnsureSlotCount(int slotCount)
        {
            // Reads the current generated children, clones the template until the target count is
            // reached, then destroys surplus slots from the end so that the remaining slots keep
            // their indices.
            if (!CanUseSceneContext() || slotTemplate == null || HasPersistentReference(contentRoot) || HasPersistentReference(slotTemplate))
            {
                return;
            }

            CollectManagedSlots();

            while (managedSlots.Count < slotCount)
            {
                // Clones come out under their copied name; the renaming loop below gives them the
                // generated prefix, which is what lets CollectManagedSlots find them in later
                // passes.
                var clone = Instantiate(slotTemplate, contentRoot);
                managedSlots.Add(clone);
            }

            for (int i = managedSlots.Count - 1; i >= slotCount; i--)
            {
                var slot = managedSlots[i];
                managedSlots.RemoveAt(i);

                if (slot == slotTemplate || HasPersistentReference(slot))
                {
                    continue;
                }

                DestroySlot(slot);
            }

            // Every kept slot is renamed by index, activated, moved to sibling index i and
            // restyled, which keeps hierarchy order equal to list order for LayoutSlots and
            // ApplyValue. The forced colour is set before ApplySlotFillMaterial, which may still
            // replace it with white when a fill material resolves.
            for (int i = 0; i < managedSlots.Count; i++)
            {
                var slot = managedSlots[i];
                if (slot == null)
                {
                    continue;
                }

                slot.name = GeneratedSlotNamePrefix + i.ToString("00");
                slot.gameObject.SetActive(true);
                slot.SetSiblingIndex(i);

                Image image = EnsureSlotImage(slot);
                if (forceGeneratedSlotColor && image != null)
                {
                    image.color = generatedSlotColor;
                }

                ApplySlotFillMaterial(image);
                DisableGraphicRaycasts(slot.gameObject);
            }

            if (managedSlots.Count > 0 && slotTemplate == null)
            {
                slotTemplate = managedSlots[0];
            }
        }

        private void CollectManagedSlots()
        {
            // The list is rebuilt from the hierarchy on every call rather than reused, so slots
            // added or deleted by hand are picked up. Matching is by generated prefix only, in
            // sibling order, skipping the template and duplicates.
            managedSlots.Clear();
            for (int i = 0; i < contentRoot.childCount; i++)
            {
                var child = contentRoot.GetChild(i);
                if (child == null || !child.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var rect = child as RectTransform;
                if (rect != null && rect != slotTemplate && !managedSlots.Contains(rect))
                {
                    managedSlots.Add(rect);
                }
            }
        }

        private void LayoutSlots(float contentWidth, float contentHeight, int slotCount)
        {
            if (slotCount <= 0)
            {
                return;
            }

            // Fit the slots to the FULL content width — the rule for the whole component:
            // BaselineRatio slots stay at baseline ratio and grow with the bar (configure the
            // bar wider in the Editor to show more slots); Manual slots keep their width and
            // only scale down if they would otherwise not fit.
            var layout = slotLayoutMode == SlotLayoutMode.BaselineRatio
                ? GetFittedBaselineLayoutValues(contentWidth, contentHeight, slotCount)
                : GetFittedManualLayoutValues(contentWidth, contentHeight, slotCount);

            // Each slot is anchored and pivoted at the content root's left middle, so x is
            // measured from the content's left edge and verticalOffset moves the row off the
            // vertical centre. Slot i starts at leftPadding + i × (width + spacing); with the
            // 20-slot fit above, slot 3 starts at ≈ 4.07 + 3 × 12.57 ≈ 41.8.
            for (int i = 0; i < managedSlots.Count; i++)
            {
                var slot = managedSlots[i];
                if (slot == null || slot == slotTemplate || HasPersistentReference(slot))
                {
                    continue;
                }

                // A slot that was moved out of the content root is put back under it, keeping its
                // local values, before it is positioned.
                if (slot.parent != contentRoot)
                {
                    if (HasPersistentReference(contentRoot))
                    {
                        continue;
                    }

                    slot.SetParent(contentRoot, false);
                }

                slot.anchorMin = new Vector2(0f, 0.5f);
                slot.anchorMax = new Vector2(0f, 0.5f);
                slot.pivot = new Vector2(0f, 0.5f);
                slot.sizeDelta = new Vector2(layout.slotWidth, layout.slotHeight);
                slot.anchoredPosition = new Vector2(layout.leftPadding + i * (layout.slotWidth + layout.spacing), verticalOffset);
            }

            // The fit-width layout just written is rescaled at once, so every later rebuild keeps
            // the even-gap behaviour once it is switched on.
            if (evenEdgeGaps)
            {
                LayoutSlotsEvenEdgeGaps();
            }
        }

        /// <summary>
        /// Opt-in alternative layout: after the normal fit-width layout, uniformly rescale
        /// every slot's width and spacing so the gap between the bar edge and the slots is
        /// the same on the left, right, top and bottom. Slot height is left untouched (the
        /// gap is derived from it). Pure layout — no regional text or color. Default off:
        /// existing bars are unaffected. Call only on the BARS widget that should use this
        /// behavior.
        /// </summary>
        private bool evenEdgeGaps;

        public void ApplyEvenEdgeGaps()
        {
            // The flag is set first so that later rebuilds apply the even gaps even when this call
            // returns early. The immediate pass measures width and spacing from the positions the
            // last LayoutSlots wrote.
            evenEdgeGaps = true;
            if (contentRoot == null || !CanUseSceneContext() || HasPersistentReference(contentRoot))
            {
                return;
            }

            CollectManagedSlots();
            LayoutSlotsEvenEdgeGaps();
        }

        private void LayoutSlotsEvenEdgeGaps()
        {
            var root = transform as RectTransform;
            int slotCount = managedSlots.Count;
            // The content root must be fully stretched, because its offsets are read back as
            // insets. Current width comes from the first slot and spacing from the gap between the
            // first two slots; a single slot uses zero spacing.
            if (root == null || contentRoot == null || slotCount == 0
                || contentRoot.anchorMin != Vector2.zero || contentRoot.anchorMax != Vector2.one)
            {
                return;
            }

            var first = managedSlots[0];
            var second = slotCount > 1 ? managedSlots[1] : null;
            if (first == null || (slotCount > 1 && second == null))
            {
                return;
            }

            float currentSlotWidth = first.sizeDelta.x;
            float currentSpacing = second != null
                ? second.anchoredPosition.x - first.anchoredPosition.x - currentSlotWidth
                : 0f;

            float newSlotWidth;
            float newSpacing;
            float firstX;
            float slotY;
            float edgeGap;
            ComputeEvenEdgeLayout(
                GetRectWidth(root), GetRectHeight(root),
                contentRoot.offsetMin.x, contentRoot.offsetMin.y, -contentRoot.offsetMax.y,
                slotCount, currentSlotWidth, currentSpacing, first.sizeDelta.y,
                out newSlotWidth, out newSpacing, out firstX, out slotY, out edgeGap);

            for (int i = 0; i < slotCount; i++)
            {
                var slot = managedSlots[i];
                if (slot == null || HasPersistentReference(slot))
                {
                    continue;
                }

                slot.sizeDelta = new Vector2(newSlotWidth, slot.sizeDelta.y);
                slot.anchoredPosition = new Vector2(firstX + i * (newSlotWidth + newSpacing), slotY);
            }
        }

        /// <summary>
        /// Algorithm for <see cref="ApplyEvenEdgeGaps"/>: uniformly scale every slot's width
        /// and spacing by (barWidth - 2*edgeGap) / (slotCount*slotWidth + (slotCount-1)*spacing),
        /// with edgeGap = max(0, (barHeight - slotHeight) / 2), so the left, right, top and
        /// bottom gaps between the bar edge and EVERY slot are equal. Returns the first
        /// slot's left edge and the vertical center of the contentRoot strip, to be treated
        /// as the inset offset. Slot height is NOT rescaled.
        /// </summary>
        public static void ComputeEvenEdgeLayout(
            float barWidth,
            float barHeight,
            float contentInsetLeft,
            float contentInsetBottom,
            float contentInsetTop,
            int slotCount,
            float currentSlotWidth,
            float currentSpacing,
            float slotHeightValue,
            out float newSlotWidth,
            out float newSpacing,
            out float firstX,
            out float slotY,
            out float edgeGap)
        {
            // Trace for a 132×30 bar with insets of 2 and 10 slots 8.5 wide, 4 apart and 18 high:
            // edgeGap = 6, A = 85 + 36 = 121, B = 132 − 12 = 120, and scale ≈ 0.992, which gives
            // width ≈ 8.43 and spacing ≈ 3.97. A non-positive slotCount counts as 1, and scale
            // stays 1 when A or B is not positive.
            int count = slotCount > 0 ? slotCount : 1;
            edgeGap = (barHeight - slotHeightValue) * 0.5f;
            if (edgeGap < 0f)
            {
                edgeGap = 0f;
            }

            float totalMetrics = count * currentSlotWidth + (count - 1) * currentSpacing;   // A
            float targetMetrics = barWidth - 2f * edgeGap;                                  // B
            float scale = totalMetrics > 0f && targetMetrics > 0f ? targetMetrics / totalMetrics : 1f; // k = B / A

            newSlotWidth = currentSlotWidth * scale;
            newSpacing = currentSpacing * scale;

            // Slots are anchored at the content's left edge, which lies contentInsetLeft inside
            // the bar, so subtracting the inset places the first slot edgeGap from the bar's own
            // edge: 6 − 2 = 4 in the trace above.
            firstX = edgeGap - contentInsetLeft;
            // The content's vertical centre sits (bottom − top)/2 above the bar's centre, so
            // shifting by (top − bottom)/2 centres the slots on the bar. The shift is 0 when the
            // top and bottom insets match.
            slotY = (contentInsetTop - contentInsetBottom) * 0.5f;
        }

        private void ApplyValue(bool force = false)
        {
            // The label and Image.enabled are written only when they differ from the last applied
            // state, unless force is set. lastAppliedValue at the end is what SetValue's fast path
            // compares against.
            value = ClampValue(value);
            if (!structureReady)
            {
                return;
            }

            if (valueTextComponent != null)
            {
                valueTextComponent.raycastTarget = false;
                string text = showValueText ? FormatValueText() : string.Empty;
                if (force || lastValueText != text)
                {
                    valueTextComponent.text = text;
                    lastValueText = text;
                }
            }

            // E.g. value 47 of 100 with 10 cached Images gives normalized 0.47 and raw 4.7, so
            // Round lights slots 0 to 4 from the left (5 slots) and Floor lights 4.
            float normalized = maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f;
            int filledSlots = CalculateFilledSlotCount(normalized, managedSlotImages.Count);
            if (force || filledSlots != lastFilledSlotCount)
            {
                for (int i = 0; i < managedSlotImages.Count; i++)
                {
                    var image = managedSlotImages[i];
                    // Each Image's current enabled state is also compared, so only the slots that
                    // actually change are touched.
                    if (image != null && image.enabled != (i < filledSlots))
                    {
                        image.enabled = i < filledSlots;
                    }
                }

                lastFilledSlotCount = filledSlots;
            }

            lastAppliedValue = value;
            hasAppliedValue = true;
        }

        private void RebuildManagedSlotImageCache()
        {
            // Reused across Rebuilds (Clear keeps capacity) and written with a direct index
            // loop — no LINQ/Select allocations, and the list itself is only refreshed when a
            // structure rebuild actually happens, never during the normal per-frame value path.
            managedSlotImages.Clear();
            for (int i = 0; i < managedSlots.Count; i++)
            {
                var slot = managedSlots[i];
                managedSlotImages.Add(slot != null ? EnsureSlotImage(slot) : null);
            }
        }

        private void InvalidateStructureCache()
        {
            // Clears the Image list along with the value cache; only RebuildManagedSlotImageCache
            // refills it.
            structureReady = false;
            managedSlotImages.Clear();
            InvalidateValueCache();
        }

        private void InvalidateValueCache()
        {
            hasAppliedValue = false;
            lastFilledSlotCount = -1;
            lastValueText = null;
        }

        private string FormatValueText()
        {
            // Percent mode passes normalized × 100 to RegionalFormat.FormatPercent; otherwise the
            // raw value goes to FormatFixed, and both use valueTextDecimals. An empty format
            // becomes "{0}", and a malformed one such as "[{1}]" throws FormatException and falls
            // back to the bare number.
            float normalized = maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f;
            float displayValue = valueTextUsesPercent ? normalized * 100f : value;
            string formattedNumber = valueTextUsesPercent
                ? RegionalFormat.FormatPercent(displayValue, valueTextDecimals, valueTextDecimals)
                : RegionalFormat.FormatFixed(displayValue, valueTextDecimals);
            string format = string.IsNullOrEmpty(valueTextFormat) ? "{0}" : valueTextFormat;
            try
            {
                return string.Format(RegionalFormat.SystemCulture, format, formattedNumber);
            }
            catch (FormatException)
            {
                return formattedNumber;
            }
        }

        private int CalculateFilledSlotCount(float normalized, int slotCount)
        {
            // Mathf.RoundToInt sends halves to the even integer. So with 10 slots, 0.25 gives raw
            // 2.5, which is 2 under Round and under Floor but 3 under Ceil. The final clamp keeps
            // the count within 0..slotCount.
            float raw = Mathf.Clamp01(normalized) * slotCount;
            int count;
            switch (fillRoundingMode)
            {
                case FillRoundingMode.Floor:
                    count = Mathf.FloorToInt(raw);
                    break;
                case FillRoundingMode.Ceil:
                    count = Mathf.CeilToInt(raw);
                    break;
                default:
                    count = Mathf.RoundToInt(raw);
                    break;
            }

            return Mathf.Clamp(count, 0, slotCount);
        }

        private float ClampValue(float newValue)
        {
            // A non-positive maxValue forces every value to 0.
            return maxValue <= 0f ? 0f : Mathf.Clamp(newValue, 0f, maxValue);
        }

        private static Image EnsureSlotImage(RectTransform slot)
        {
            // Ensures a slot has an Image, adding one if needed, and always turns off its raycast
            // target.
            Image image = slot.GetComponent<Image>();
            if (image == null)
            {
                image = slot.gameObject.AddComponent<Image>();
            }

            image.raycastTarget = false;
            return image;
        }

        private void ApplySlotFillMaterial(RectTransform slot)
        {
            if (slot == null)
            {
                return;
            }

            ApplySlotFillMaterial(slot.GetComponent<Image>());
        }

        /// <summary>
        /// Order of precedence: a resolved material (with white colour), then the forced colour,
        /// then, when ShouldClearProgressFillMaterial is set, no material and the template's
        /// colour. If none applies, the Image keeps what it already had.
        /// </summary>
        private void ApplySlotFillMaterial(Image image)
        {
            if (image == null)
            {
                return;
            }

            var fillMaterial = ResolveSlotFillMaterial();
            if (fillMaterial != null)
            {
                image.material = fillMaterial;
                image.color = Color.white;
                return;
            }

            if (forceGeneratedSlotColor)
            {
                image.color = generatedSlotColor;
                return;
            }

            if (ShouldClearProgressFillMaterial)
            {
                image.material = null;
                image.color = ResolveSlotFillColor(image);
            }
        }

        private Material ResolveSlotFillMaterial()
        {
            // Checked in order: ShouldClearProgressFillMaterial yields none, then the base
            // ProgressFillMaterial, then the template Image's material, but only if it differs
            // from its default material.
            if (ShouldClearProgressFillMaterial)
            {
                return null;
            }

            if (ProgressFillMaterial != null)
            {
                return ProgressFillMaterial;
            }

            var templateImage = slotTemplate != null ? slotTemplate.GetComponent<Image>() : null;
            if (templateImage == null)
            {
                return null;
            }

            var material = templateImage.material;
            return material != null && material != templateImage.defaultMaterial ? material : null;
        }

        private Color ResolveSlotFillColor(Image image)
        {
            // Slots take the template's colour. The template's own Image, and any bar without a
            // template Image, gets DefaultSlotColor instead.
            var templateImage = slotTemplate != null ? slotTemplate.GetComponent<Image>() : null;
            return templateImage != null && templateImage != image ? templateImage.color : DefaultSlotColor;
        }

        private void DisableManagedRaycasts()
        {
            // Turns off raycast targets on the template, the label and every template or generated
            // child of the content root, so that these visuals do not catch pointer events.
            if (slotTemplate != null)
            {
                DisableGraphicRaycasts(slotTemplate.gameObject);
            }

            if (valueTextComponent != null)
            {
                valueTextComponent.raycastTarget = false;
            }

            if (contentRoot == null)
            {
                return;
            }

            for (int i = 0; i < contentRoot.childCount; i++)
            {
                var child = contentRoot.GetChild(i);
                if (child != null && (child == slotTemplate || child.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal)))
                {
                    DisableGraphicRaycasts(child.gameObject);
                }
            }
        }

        private void CleanupLegacyGeneratedSlots()
        {
            // Walks the children backwards because DestroyImmediate in edit mode removes a child
            // at once, which would shift later indices. The current template is never destroyed.
            if (contentRoot == null || slotTemplate == null || !CanUseSceneContext() || HasPersistentReference(contentRoot))
            {
                return;
            }

            for (int i = contentRoot.childCount - 1; i >= 0; i--)
            {
                var child = contentRoot.GetChild(i);
                if (child == null || child == slotTemplate || !LooksLikeLegacyGeneratedSlot(child))
                {
                    continue;
                }

                var rect = child as RectTransform;
                if (rect == null || HasPersistentReference(rect))
                {
                    continue;
                }

                DestroySlot(rect);
            }
        }

        private static bool LooksLikeLegacyGeneratedSlot(Transform child)
        {
            // E.g. "ProgressSlot_03" counts as legacy, while "ProgressSlot_Template",
            // "ProgressSlot_Generated_03" and "ProgressSlot1" do not.
            if (child == null || child.name.StartsWith(GeneratedSlotNamePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            return child.name.StartsWith(SlotNamePrefix + "_", StringComparison.Ordinal)
                && child.name.IndexOf("Template", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // Passing true includes inactive children, so Graphics that are hidden at the moment
            // are covered too.
            var graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }

        private static float GetRectWidth(RectTransform rectTransform)
        {
            // Falls back to |sizeDelta.x| when the computed rect width is not positive; for a rect
            // whose anchors coincide, sizeDelta equals its size.
            float width = rectTransform.rect.width;
            return width > 0f ? width : Mathf.Abs(rectTransform.sizeDelta.x);
        }

        private static float GetRectHeight(RectTransform rectTransform)
        {
            float height = rectTransform.rect.height;
            return height > 0f ? height : Mathf.Abs(rectTransform.sizeDelta.y);
        }

        private static Transform FindChildByName(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            // Depth first, checking each child before its descendants, and returns the first
            // exact, case-sensitive match. A match deep inside an earlier child wins over a later
            // sibling.
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name == childName)
                {
                    return child;
                }

                var nested = FindChildByName(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private bool IsValidChildReference(Component target)
        {
            return target != null && IsValidChildReference(target.transform);
        }

        private bool IsValidChildReference(Transform target)
        {
            // True for this transform itself or any descendant of it.
            return target != null && (target == transform || target.IsChildOf(transform));
        }

        private bool CanUseSceneContext()
        {
            // Returns true unconditionally, so every guard that calls it passes.
            return true;
        }

        private static bool HasPersistentReference(Component target)
        {
            // Returns false for every input, so each check built on it lets the operation
            // continue.
            return false;
        }

        private static void WarnOnce(ref bool warned, string message, UnityEngine.Object context)
        {
            if (warned)
            {
                return;
            }

            // The flag is passed by ref so that the caller's own field is set and the same warning
            // is not logged again.
            warned = true;
            Debug.LogWarning(message, context);
        }

        private static void DestroySlot(RectTransform slot)
        {
            if (slot == null)
            {
                return;
            }

            // In play mode Destroy removes the object at the end of the frame; edit mode needs
            // DestroyImmediate because Destroy is not allowed outside play mode.
            if (Application.isPlaying)
            {
                Destroy(slot.gameObject);
            }
            else
            {
                DestroyImmediate(slot.gameObject);
            }
        }
    }
}
