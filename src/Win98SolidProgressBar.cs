/*
 * Sizes a single solid fill Image inside an inset content rect so its width follows value /
 * maxValue, and writes a formatted number into an optional TextMeshPro label. Rebuild finds or
 * creates the content and fill children and lays them out. It caches the content width and fill
 * height, marks the structure ready, then forces ApplyValue. ApplyValue does nothing until that
 * ready flag is set. SetValue and SetNormalizedValue clamp and push values between rebuilds using
 * the cached sizes, and caches of the last applied value and text skip repeated identical writes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// UI WIN98 Solid Progress Bar COMPONENT
    /// 需求：不使用边框图片，直接提供 ProgressBar 容器（Image）+ Value 文本（TMP），
    /// 用代码按 value / maxValue 自动调整 ProgressBar 宽度，并保持左贴边、垂直居中。
    /// Editor 可视化：ProgressBar 宽度跟随 value 变化；Value 文本角落显示。
    /// </summary>
    [ExecuteAlways]
    public sealed class Win98SolidProgressBar : Win98ProgressBar
    {
        /// <summary>
        /// Names used both to search for existing children and to name the objects created when
        /// none are found. The content and label are searched from this object at any depth; the
        /// fill is searched only under the content root.
        /// </summary>
        private const string ContentRootName = "ProgressBarContent";
        private const string FillName = "ProgressFill";
        private const string ValueTextName = "ProgressBarValueTXT";
        private static readonly Color DefaultFillColor = new Color32(0, 58, 153, 255);

        // -------------
        // SETTINGS
        // -------------
        [Tooltip("Maximum progress value used to normalize the current value.")]
        [SerializeField] private float maxValue = 100f;

        /// <summary>
        /// Read only in Rebuild: outside play mode, false makes every Rebuild return early unless
        /// it is called with forceEditorRebuild, which only ForceUpdate passes.
        /// </summary>
        [Tooltip("When enabled, rebuilds this progress bar every frame, including while editing the scene.")]
        [SerializeField] private bool executeInEditMode = true;

        /// <summary>
        /// Only fills references that are null; a reference already assigned is never replaced by
        /// the name search.
        /// </summary>
        [Tooltip("When enabled, missing references are found from the expected child object names.")]
        [SerializeField] private bool autoFindReferences = true;

        [Header("Solid Progress")]
        [Tooltip("RectTransform child that owns the solid fill image. Auto-finds ProgressBarContent when empty.")]
        [SerializeField] private RectTransform contentRoot;

        [Tooltip("Single Image used as the solid progress fill. Auto-finds ProgressFill when empty.")]
        [SerializeField] private Image fillImage;

        /// <summary>
        /// OnValidate floors both insets at 0.
        /// </summary>
        [Tooltip("Inset from left/right for the solid fill area.")]
        [SerializeField] private float contentInsetX = 2f;

        [Tooltip("Inset from top/bottom for the solid fill area.")]
        [SerializeField] private float contentInsetY = 2f;

        /// <summary>
        /// Multiplies the content root height; OnValidate floors it at 0.01, so the fill height
        /// cannot reach zero or go negative through the inspector.
        /// </summary>
        [Tooltip("Solid fill height as a multiplier of the content height.")]
        [SerializeField] private float fillHeightMultiplier = 1f;

        /// <summary>
        /// Kept within 0..maxValue by ClampValue, and forced to 0 when maxValue is 0 or less.
        /// </summary>
        [Tooltip("Current progress value shown by this progress bar.")]
        [SerializeField] private float value;

        /// <summary>
        /// Becomes the fill's anchoredPosition y, measured from the vertical center of the content
        /// root.
        /// </summary>
        [Tooltip("Vertical offset applied to the solid fill image.")]
        [SerializeField] private float verticalOffset;

        [Tooltip("Color applied to the solid fill Image.")]
        [SerializeField] private Color fillColor = DefaultFillColor;

        [Header("Value Text UI")]
        [Tooltip("TextMeshPro value label. Auto-finds ProgressBarValueTXT when empty.")]
        [SerializeField] private TMP_Text valueTextComponent;

        [Tooltip("When disabled, the value text is cleared.")]
        [SerializeField] private bool showValueText = true;

        [Tooltip("When enabled, the value text displays normalized percent instead of raw value.")]
        [SerializeField] private bool valueTextUsesPercent;

        [Tooltip("Decimal places shown in the value text number.")]
        [SerializeField] private int valueTextDecimals = 0;

        /// <summary>
        /// A null or empty format falls back to "{0}", and a malformed one makes FormatValueText
        /// show the bare number instead of throwing.
        /// </summary>
        [Tooltip("Format string for the value text. {0} is the formatted number.")]
        [SerializeField] private string valueTextFormat = "[{0}]";

        // -------------
        // STATE
        // -------------
        private bool isRebuilding;
        /// <summary>
        /// Set true only at the end of a successful Rebuild; while false, ApplyValue only clamps
        /// and stores the value without touching the fill or label.
        /// </summary>
        private bool structureReady;
        /// <summary>
        /// Together with lastAppliedValue, lets SetValue skip ApplyValue when the clamped value
        /// equals the one last drawn.
        /// </summary>
        private bool hasAppliedValue;
        private float lastAppliedValue;
        /// <summary>
        /// Measured in ConfigureFillLayout and reused by ApplyValue, so they change only on the
        /// next Rebuild.
        /// </summary>
        private float cachedContentWidth;
        private float cachedFillHeight;
        /// <summary>
        /// Reset to null on invalidation so the next comparison always differs and the label is
        /// rewritten.
        /// </summary>
        private string lastValueText;
        /// <summary>
        /// These flags are never cleared, so each missing-child warning logs at most once per
        /// component instance.
        /// </summary>
        private bool warnedMissingContentRoot;
        private bool warnedMissingFillImage;

        /// <summary>
        /// Clamps before comparing, so with maxValue 100, SetValue(150) after an earlier 100 stores
        /// 100 and skips ApplyValue. The skip needs a ready structure and a prior apply; otherwise
        /// ApplyValue runs and returns early itself if the structure is not ready.
        /// </summary>
        public override void SetValue(float newValue)
        {
            float clampedValue = ClampValue(newValue);
            if (structureReady && hasAppliedValue && lastAppliedValue == clampedValue)
            {
                value = clampedValue;
                return;
            }

            value = clampedValue;
            ApplyValue();
        }

        public override void SetNormalizedValue(float normalized01)
        {
            float clampedNormalized = Mathf.Clamp01(normalized01);
            // Maps 0..1 onto 0..maxValue, e.g. 0.25 with maxValue 80 gives 20; a maxValue of 0 or
            // less always yields 0.
            SetValue(maxValue > 0f ? clampedNormalized * maxValue : 0f);
        }

        public override void SetFillColor(Color color)
        {
            // The stored color reaches the Image only when no ProgressFillMaterial is configured;
            // otherwise it waits for the next Rebuild, which sets the color directly.
            fillColor = color;
            ApplyProgressFillMaterial();
        }

        /// <summary>
        /// Resolves references first so it can run from OnValidate before any Rebuild. It hands the
        /// fill to the base class's ApplyConfiguredFillMaterial and tints with fillColor only when
        /// ProgressFillMaterial is null.
        /// </summary>
        public override void ApplyProgressFillMaterial()
        {
            if (autoFindReferences)
            {
                AutoFindReferences();
            }

            ApplyConfiguredFillMaterial(fillImage);
            if (fillImage != null && ProgressFillMaterial == null)
            {
                fillImage.color = fillColor;
            }
        }

        [ContextMenu("Force Update")]
        public override void ForceUpdate()
        {
            if (!CanUseSceneContext())
            {
                return;
            }

            // Passing true rebuilds even when executeInEditMode is off, then forces canvas and
            // layout passes so the result shows at once.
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

            // Drops references that point outside this object's hierarchy first;
            // AutoFindReferences only fills nulls, so it would otherwise keep them.
            ClearInvalidReferences();
            AutoFindReferences();
            ForceUpdate();
        }

        // -------------
        // UNITY
        // -------------
        private void OnEnable()
        {
            // Clears cached sizes so the following Rebuild measures the current layout.
            InvalidateStructureCache();
            Rebuild();
        }

        private void Update()
        {
            // 需求：脚本运行时不要每帧自动执行；只在 OnEnable()、
            // OnValidate()、Force Update 手动按钮和布局尺寸改变时更新。
        }

        private void OnDisable()
        {
            // Marks the structure not ready, so SetValue while disabled only stores the clamped
            // value until OnEnable rebuilds.
            InvalidateStructureCache();
        }

        private void OnValidate()
        {
            // maxValue is clamped before value, so lowering maxValue also pulls value down. For
            // example, maxValue -5 becomes 0 and value then becomes 0.
            maxValue = Mathf.Max(0f, maxValue);
            contentInsetX = Mathf.Max(0f, contentInsetX);
            contentInsetY = Mathf.Max(0f, contentInsetY);
            fillHeightMultiplier = Mathf.Max(0.01f, fillHeightMultiplier);
            valueTextDecimals = Mathf.Max(0, valueTextDecimals);
            if (valueTextFormat == null)
            {
                valueTextFormat = string.Empty;
            }

            value = ClampValue(value);
            ApplyProgressFillMaterial();
            Rebuild();
        }

        private void OnRectTransformDimensionsChange()
        {
            // Rebuild re-measures the content root, so the cached width follows the new size.
            Rebuild();
        }

        // -------------
        // CORE LOGIC
        // -------------
        private void Rebuild()
        {
            Rebuild(false);
        }

        private void Rebuild(bool forceEditorRebuild)
        {
            // isRebuilding blocks nested Rebuild calls while one is running; the finally block
            // clears it on every exit, early returns included.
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
                // Invalidating first means any early return below leaves structureReady false, so
                // ApplyValue stays inert.
                InvalidateStructureCache();
                // Only a UI object with a RectTransform can host the bar; otherwise nothing is
                // built.
                RectTransform root = transform as RectTransform;
                if (root == null)
                {
                    return;
                }

                if (autoFindReferences)
                {
                    AutoFindReferences();
                }

                EnsureContentRoot(root);
                if (contentRoot == null)
                {
                    WarnOnce(ref warnedMissingContentRoot, "Win98SolidProgressBar could not resolve or create ProgressBarContent.", this);
                    return;
                }

                ConfigureContentRoot(root);
                EnsureFillImage();
                if (fillImage == null)
                {
                    WarnOnce(ref warnedMissingFillImage, "Win98SolidProgressBar could not resolve or create ProgressFill.", this);
                    return;
                }

                // Layout must run before ApplyValue, because it fills cachedContentWidth and
                // cachedFillHeight, which ApplyValue multiplies.
                ConfigureFillLayout();
                fillImage.color = fillColor;
                ApplyProgressFillMaterial();
                fillImage.raycastTarget = false;
                structureReady = true;

                // Clearing the value cache and forcing writes the fill size, enabled state and
                // label even when they look unchanged.
                InvalidateValueCache();
                ApplyValue(true);
            }
            finally
            {
                isRebuilding = false;
            }
        }

        private void ForceUnityLayoutRefresh()
        {
            if (!CanUseSceneContext())
            {
                return;
            }

            // The first pass settles pending canvas updates before the forced layout rebuild, and
            // the second pushes the rebuilt layout back into the canvas.
            Canvas.ForceUpdateCanvases();

            if (transform is RectTransform root)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
            }

            if (contentRoot != null)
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

            if (fillImage != null && !IsValidChildReference(fillImage.transform))
            {
                fillImage = null;
            }

            if (valueTextComponent != null && !IsValidChildReference(valueTextComponent.transform))
            {
                valueTextComponent = null;
            }
        }

        /// <summary>
        /// Search order matters: the fill is looked up under contentRoot, so it can only be found
        /// once the content root is resolved. In each search, the first match in depth-first child
        /// order wins.
        /// </summary>
        private void AutoFindReferences()
        {
            if (contentRoot == null)
            {
                Transform contentTransform = FindChildByName(transform, ContentRootName);
                if (contentTransform != null)
                {
                    // A named child without a RectTransform leaves contentRoot null, which makes
                    // Rebuild try to create one.
                    contentRoot = contentTransform as RectTransform;
                }
            }

            if (fillImage == null && contentRoot != null)
            {
                Transform fillTransform = FindChildByName(contentRoot, FillName);
                if (fillTransform != null)
                {
                    fillImage = fillTransform.GetComponent<Image>();
                }
            }

            if (valueTextComponent == null)
            {
                Transform valueTransform = FindChildByName(transform, ValueTextName);
                if (valueTransform != null)
                {
                    valueTextComponent = valueTransform.GetComponent<TMP_Text>();
                }
            }
        }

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

            var contentObject = new GameObject(ContentRootName, typeof(RectTransform));
            contentRoot = contentObject.GetComponent<RectTransform>();
            // worldPositionStays false keeps the new child's local layout values instead of
            // preserving its world position.
            contentRoot.SetParent(root, false);
        }

        /// <summary>
        /// Stretch anchors plus inset offsets size the content to the parent minus the insets; a
        /// 100x20 parent with insets 2 and 2 gives a 96x16 content rect.
        /// </summary>
        private void ConfigureContentRoot(RectTransform root)
        {
            contentRoot.anchorMin = Vector2.zero;
            contentRoot.anchorMax = Vector2.one;
            contentRoot.pivot = new Vector2(0.5f, 0.5f);
            contentRoot.offsetMin = new Vector2(contentInsetX, contentInsetY);
            contentRoot.offsetMax = new Vector2(-contentInsetX, -contentInsetY);
        }

        private void EnsureFillImage()
        {
            if (fillImage != null)
            {
                // Disabling raycastTarget keeps the fill from catching UI pointer raycasts.
                fillImage.raycastTarget = false;
                return;
            }
            if (!CanUseSceneContext() || contentRoot == null || HasPersistentReference(contentRoot))
            {
                return;
            }

            GameObject imageObject = new GameObject(FillName, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(contentRoot, false);
            fillImage = imageObject.GetComponent<Image>();
            fillImage.raycastTarget = false;
        }

        /// <summary>
        /// Anchors and pivot sit at the left middle, so growing sizeDelta.x extends the fill
        /// rightward from the left edge while it stays vertically centered. Because the anchors
        /// form a single point, sizeDelta is the fill's actual size.
        /// </summary>
        private void ConfigureFillLayout()
        {
            RectTransform fillRect = fillImage.rectTransform;
            cachedContentWidth = GetRectWidth(contentRoot);
            cachedFillHeight = GetRectHeight(contentRoot) * fillHeightMultiplier;
            fillRect.anchorMin = new Vector2(0f, 0.5f);
            fillRect.anchorMax = new Vector2(0f, 0.5f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = new Vector2(0f, verticalOffset);
        }

        /// <summary>
        /// With maxValue 100, value 40, content 96x16 and multiplier 1, normalized is 0.4 and
        /// sizeDelta becomes (38.4, 16). At 0 the Image is disabled rather than drawn with zero
        /// width. Without force, each write happens only when its target differs.
        /// </summary>
        private void ApplyValue(bool force = false)
        {
            value = ClampValue(value);
            if (!structureReady)
            {
                return;
            }

            if (valueTextComponent != null)
            {
                valueTextComponent.raycastTarget = false;
                // When showValueText is off, an empty string is written, which clears the label.
                string nextValueText = showValueText ? FormatValueText() : string.Empty;
                if (force || lastValueText != nextValueText)
                {
                    valueTextComponent.text = nextValueText;
                    lastValueText = nextValueText;
                }
            }

            float normalized = maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f;
            RectTransform fillRect = fillImage.rectTransform;
            Vector2 nextSizeDelta = new Vector2(cachedContentWidth * normalized, cachedFillHeight);
            if (force || fillRect.sizeDelta != nextSizeDelta)
            {
                fillRect.sizeDelta = nextSizeDelta;
            }

            bool shouldEnableFill = normalized > 0f;
            if (force || fillImage.enabled != shouldEnableFill)
            {
                fillImage.enabled = shouldEnableFill;
            }

            lastAppliedValue = value;
            hasAppliedValue = true;
        }

        private void InvalidateStructureCache()
        {
            structureReady = false;
            cachedContentWidth = 0f;
            cachedFillHeight = 0f;
            InvalidateValueCache();
        }

        private void InvalidateValueCache()
        {
            hasAppliedValue = false;
            lastValueText = null;
        }

        // -------------
        // TEXT
        // -------------
        private string FormatValueText()
        {
            // In percent mode with maxValue 200 and value 50, normalized is 0.25, so 25 goes to
            // FormatPercent; raw mode passes 50 to FormatFixed. The number text then fills {0}, so
            // "[{0}]" wraps it in brackets.
            float normalized = maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f;
            float displayValue = valueTextUsesPercent ? normalized * 100f : value;
            string numberText = valueTextUsesPercent
                ? RegionalFormat.FormatPercent(displayValue, valueTextDecimals, valueTextDecimals, null)
                : RegionalFormat.FormatFixed(displayValue, valueTextDecimals, false, null, null);

            string format = string.IsNullOrEmpty(valueTextFormat) ? "{0}" : valueTextFormat;
            try
            {
                return string.Format(RegionalFormat.SystemCulture, format, numberText);
            }
            catch (System.FormatException)
            {
                return numberText;
            }
        }

        // -------------
        // SIZE
        // -------------
        private float ClampValue(float newValue)
        {
            // A non-positive maxValue collapses every value to 0, so a bar with no range always
            // shows empty.
            if (maxValue <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp(newValue, 0f, maxValue);
        }

        private static float GetRectWidth(RectTransform rectTransform)
        {
            float width = rectTransform.rect.width;
            // Falls back to the absolute sizeDelta when the rect width is not positive.
            return width > 0f ? width : Mathf.Abs(rectTransform.sizeDelta.x);
        }

        private static float GetRectHeight(RectTransform rectTransform)
        {
            float height = rectTransform.rect.height;
            return height > 0f ? height : Mathf.Abs(rectTransform.sizeDelta.y);
        }

        /// <summary>
        /// Searches depth-first, checking each child before descending into it. A deep match under
        /// an earlier sibling is therefore returned before a direct child that comes later.
        /// </summary>
        private static Transform FindChildByName(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            for (int childIndex = 0; childIndex < parent.childCount; childIndex++)
            {
                Transform child = parent.GetChild(childIndex);
                if (child.name == childName)
                {
                    return child;
                }

                Transform nested = FindChildByName(child, childName);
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
            // Accepts this object itself as well as any descendant at any depth.
            return target != null && (target == transform || target.IsChildOf(transform));
        }

        private bool CanUseSceneContext()
        {
            return true;
        }

        private static bool HasPersistentReference(Component target)
        {
            return false;
        }

        private static void WarnOnce(ref bool warned, string message, Object context)
        {
            if (warned)
            {
                return;
            }

            // The flag is set through ref before logging, so the caller's field records that the
            // warning was issued.
            warned = true;
            Debug.LogWarning(message, context);
        }
    }
}
