/*
 * Drives the Dashboard grid of PC desk buttons and the floating money tags that rise from them.
 * Render maps slot view models onto prebuilt button views by array position, binds the visible
 * ones to the owning panel, and clones extra buttons when network capacity needs more than were
 * authored. Earnings arrive through the feedback methods and are merged per slot in pending
 * entries. Each entry releases one tag per spawn interval, either at once or on a later Update
 * flush. Tags come from a fixed pool created in Awake, sit in a customer layer or a manual layer
 * in front of it, and are ticked on unscaled time until they expire.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Dashboard-only renderer for the native PC desk grid. It syncs pre-authored button
    /// views and does not sort or arrange them at runtime.
    /// </summary>
    public sealed class DashboardPcGridView : MonoBehaviour
    {
        /// <summary>
        /// Parent searched for button views when the serialized array is short, and the parent the
        /// money-tag root is moved under. Without it, the pool is never built and no money tags
        /// appear.
        /// </summary>
        [SerializeField]
        [Tooltip("Content root that owns the Dashboard PC slot buttons.")]
        private RectTransform contentRoot;

        [SerializeField]
        [Tooltip("Non-clickable network card displayed before PC slots.")]
        private DashboardNetworkCardView networkCardView;

        [SerializeField]
        [Tooltip("Shows the non-clickable network card in the grid.")]
        private bool includeNetworkCard = true;

        /// <summary>
        /// The array position is used as the slot-model index in Render. The array is replaced at
        /// runtime when auto-discovery finds more views than it holds.
        /// </summary>
        [SerializeField]
        [Tooltip("Prebuilt Dashboard PC button views, one per physical desk slot.")]
        private DashboardPcButtonView[] pcButtonViews;

        /// <summary>
        /// Re-parented under contentRoot at init. If left unassigned, a stretched root is created
        /// in code.
        /// </summary>
        [Header("Money Tag Feedback")]
        [SerializeField]
        [Tooltip("Optional overlay root for pooled money tags. Assign a RectMask2D root to clip tags to the grid area. An unclipped root is created when unassigned.")]
        private RectTransform floatingMoneyRoot;

        /// <summary>
        /// Read once in InitializeFloatingMoneyPool and raised to at least 1 there. Later changes
        /// do not resize the pool.
        /// </summary>
        [SerializeField]
        [Min(1)]
        [Tooltip("Number of money tag objects created when the grid initializes.")]
        private int floatingMoneyPoolSize = 16;

        /// <summary>
        /// Clamped to the range 1..floatingMoneyPoolSize at init. With a pool of 16 and a cap of
        /// 12, the 13th tag reuses the oldest active one even though 4 are idle.
        /// </summary>
        [SerializeField]
        [Min(1)]
        [Tooltip("Maximum simultaneous money tags. The oldest active item is reused when this cap is reached.")]
        private int maxActiveFloatingMoneyTexts = 12;

        [SerializeField]
        [Tooltip("Optional pixel TextMeshPro font for money tags. Uses the TMP default font when unassigned.")]
        private TMP_FontAsset floatingMoneyFont;

        [SerializeField]
        [Tooltip("Optional TMP material preset for money tag text readability. Uses the TMP default material when unassigned.")]
        private Material floatingMoneyTextMaterial;

        [SerializeField]
        [Tooltip("Small random local spawn offset around the clicked PC button.")]
        private Vector2 moneyTagSpawnOffset = new Vector2(18f, 8f);

        [SerializeField]
        [Tooltip("Fixed local offset from the clicked PC center before random spawn scatter is applied.")]
        private Vector2 moneyTagBaseOffset = new Vector2(0f, 34f);

        [SerializeField]
        [Tooltip("Small horizontal drift speed range in UI units per second.")]
        private Vector2 moneyTagHorizontalSpeed = new Vector2(-18f, 18f);

        [SerializeField]
        [Tooltip("Small upward drift speed range in UI units per second.")]
        private Vector2 moneyTagUpwardSpeed = new Vector2(40f, 66f);

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds each money tag remains visible before returning to the pool.")]
        private float moneyTagLifetimeSeconds = 0.85f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade duration at the end of the money tag lifetime.")]
        private float moneyTagFadeSeconds = 0.28f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Scale used at the start of the short money tag pop.")]
        private float moneyTagPopScale = 1.24f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the money tag to settle from its pop scale.")]
        private float moneyTagPopSeconds = 0.1f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Slight squeeze scale used after the initial money tag pop before returning to normal.")]
        private float moneyTagSettleScale = 0.96f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the money tag to return from settle scale to normal scale.")]
        private float moneyTagSettleSeconds = 0.08f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra upward arc height added over the tag drift path.")]
        private float moneyTagArcHeight = 22f;

        [SerializeField]
        [Tooltip("Random start rotation range in degrees. The tag settles back to zero rotation.")]
        private Vector2 moneyTagRotationDegrees = new Vector2(-3f, 3f);

        /// <summary>
        /// Also floored at 0.01 in code, so a value set from script cannot make every earning spawn
        /// its own tag.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Minimum interval between money tags for the same PC. Earnings received during the interval are aggregated.")]
        private float moneyTagSpawnIntervalSeconds = 0.14f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Font size used by pooled money tags.")]
        private float moneyTagFontSize = 30f;

        [SerializeField]
        [Tooltip("Font style used by pooled money tags.")]
        private FontStyles moneyTagFontStyle = FontStyles.Bold;

        [SerializeField]
        [Tooltip("Win98 arcade money tag background color.")]
        private Color moneyTagBackgroundColor = new Color32(255, 246, 170, 255);

        [SerializeField]
        [Tooltip("One-pixel money tag border color.")]
        private Color moneyTagBorderColor = Color.black;

        [SerializeField]
        [Tooltip("Money tag text color.")]
        private Color moneyTagTextColor = new Color32(35, 131, 75, 255);

        [SerializeField]
        [Tooltip("Offset applied to the money tag text shadow.")]
        private Vector2 moneyTagTextShadowOffset = new Vector2(2f, -2f);

        [SerializeField]
        [Tooltip("Money tag text shadow color.")]
        private Color moneyTagTextShadowColor = new Color32(19, 55, 28, 160);

        [SerializeField]
        [Tooltip("Drop shadow color behind the money tag panel.")]
        private Color moneyTagPanelShadowColor = new Color32(0, 0, 0, 110);

        [SerializeField]
        [Tooltip("Small top-left Win98 highlight line color for the money tag panel.")]
        private Color moneyTagHighlightColor = new Color32(255, 255, 255, 180);

        [SerializeField]
        [Tooltip("RectTransform size used by each compact money tag.")]
        private Vector2 moneyTagSize = new Vector2(164f, 38f);

        [Header("Manual Money Tag")]
        [SerializeField]
        [Tooltip("When enabled, manual-use clicks (player taps) emit a larger, more emphatic money tag than customer/idle income.")]
        private bool useManualMoneyTag = true;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Pop scale used by manual-use money tags.")]
        private float manualMoneyTagPopScale = 1.5f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the manual money tag to settle from its pop scale.")]
        private float manualMoneyTagPopSeconds = 0.11f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Settle scale used by the manual money tag after the initial pop.")]
        private float manualMoneyTagSettleScale = 0.98f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the manual money tag to return from settle scale to normal.")]
        private float manualMoneyTagSettleSeconds = 0.09f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Lifetime in seconds for a manual-use money tag.")]
        private float manualMoneyTagLifetimeSeconds = 1.25f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade duration at the end of the manual money tag lifetime.")]
        private float manualMoneyTagFadeSeconds = 0.4f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra upward arc height for the manual money tag drift path.")]
        private float manualMoneyTagArcHeight = 14f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Font size used by manual-use money tags.")]
        private float manualMoneyTagFontSize = 36f;

        [SerializeField]
        [Tooltip("RectTransform size used by each manual-use money tag.")]
        private Vector2 manualMoneyTagSize = new Vector2(180f, 46f);

        [SerializeField]
        [Tooltip("Fixed local offset from the clicked PC center before manual money tag scatter is applied.")]
        private Vector2 manualMoneyTagBaseOffset = new Vector2(0f, 46f);

        [SerializeField]
        [Tooltip("Manual money tag text color.")]
        private Color manualMoneyTagTextColor = new Color32(40, 110, 60, 255);

        [SerializeField]
        [Tooltip("Manual money tag text shadow color.")]
        private Color manualMoneyTagTextShadowColor = new Color32(20, 60, 30, 170);

        [SerializeField]
        [Tooltip("Manual money tag background color.")]
        private Color manualMoneyTagBackgroundColor = new Color32(255, 250, 200, 255);

        [SerializeField]
        [Tooltip("Manual money tag border color.")]
        private Color manualMoneyTagBorderColor = new Color32(35, 100, 55, 255);

        [SerializeField]
        [Tooltip("Small horizontal drift speed range for manual-use money tags, in UI units per second.")]
        private Vector2 manualMoneyTagHorizontalSpeed = new Vector2(-18f, 18f);

        [SerializeField]
        [Tooltip("Small upward drift speed range for manual-use money tags, in UI units per second.")]
        private Vector2 manualMoneyTagUpwardSpeed = new Vector2(40f, 66f);

        /// <summary>
        /// Filled only by InitializeFloatingMoneyPool. Its entries are reused and never destroyed
        /// or added to afterwards.
        /// </summary>
        private readonly List<DashboardFloatingMoneyText> floatingMoneyPool = new List<DashboardFloatingMoneyText>();
        /// <summary>
        /// Holds at most one entry per slot index, created on that slot's first earning. Entries
        /// are removed only by the clear in OnDisable.
        /// </summary>
        private readonly List<PendingMoneyTag> pendingMoneyTags = new List<PendingMoneyTag>();
        /// <summary>
        /// Both layers are children of floatingMoneyRoot. The manual layer is created second, so it
        /// draws in front of the customer layer.
        /// </summary>
        private RectTransform customerMoneyTagLayer;
        private RectTransform manualMoneyTagLayer;
        /// <summary>
        /// Increases on every spawn and is passed to the tag, so GetAvailableFloatingMoneyText can
        /// find the oldest active tag.
        /// </summary>
        private int floatingMoneySpawnSequence;
        /// <summary>
        /// Lets Update skip the tick loop once every tag has expired. SpawnMoneyTag sets it again.
        /// </summary>
        private bool hasActiveFloatingMoneyTexts;
        private bool warnedMissingContentRoot;

        /// <summary>
        /// Uses a visible count of 0, so discovery runs only when no button views are serialized.
        /// Raycast disabling then covers whichever views the array holds at this point, and the
        /// pool is built last.
        /// </summary>
        private void Awake()
        {
            RefreshButtonViewCache(0);
            DisableDecorativeRaycasts();
            InitializeFloatingMoneyPool();
        }

        /// <summary>
        /// Pending amounts are discarded along with the active tags, so income earned while
        /// disabled never shows on return.
        /// </summary>
        private void OnDisable()
        {
            DeactivateFloatingMoneyTexts();
        }

        /// <summary>
        /// Unscaled time keeps tags moving and pending entries draining even when Time.timeScale is
        /// 0.
        /// </summary>
        private void Update()
        {
            if (!hasActiveFloatingMoneyTexts
                || floatingMoneyPool.Count == 0
                || floatingMoneyRoot == null)
            {
                // Flushing still runs on this early path, because pending entries can be due while
                // no tag is active.
                FlushPendingMoneyTags();
                return;
            }

            float deltaSeconds = Time.unscaledDeltaTime;
            bool hasActive = false;
            for (int index = 0; index < floatingMoneyPool.Count; index++)
            {
                DashboardFloatingMoneyText moneyText = floatingMoneyPool[index];
                if (moneyText == null || !moneyText.IsActive)
                    continue;

                moneyText.Tick(deltaSeconds);
                // A tag can expire inside its own Tick, so the flag is taken after ticking. The
                // loop stops running once nothing reports active.
                hasActive |= moneyText.IsActive;
            }

            hasActiveFloatingMoneyTexts = hasActive;
            FlushPendingMoneyTags();
        }

        /// <summary>
        /// Null models with index -1 render every button as empty and select none. The network card
        /// is still shown and refreshed.
        /// </summary>
        public void Unbind()
        {
            Render(null, -1, null);
        }

        public void Render(
            IReadOnlyList<DashboardPcSlotViewModel> slotModels,
            int selectedSlotIndex,
            DashboardPanelView owner)
        {
            if (networkCardView != null)
            {
                networkCardView.SetVisible(includeNetworkCard);
                networkCardView.Refresh();
            }

            // Counted before any button is touched, so missing views can be cloned from a template
            // before the loop below runs.
            int visibleSlotCount = CountVisibleSlots(slotModels);
            RefreshButtonViewCache(visibleSlotCount);
            WarnIfMissingButtonViews(visibleSlotCount);

            if (pcButtonViews == null || pcButtonViews.Length == 0)
                return;

            // Every button is updated each render so selection state is
            // always derived from the latest selectedSlotIndex.
            for (int index = 0; index < pcButtonViews.Length; index++)
            {
                DashboardPcButtonView buttonView = pcButtonViews[index];
                if (buttonView == null)
                    continue;

                // The model list is indexed by array position, but the selection check and Bind
                // use the model's own SlotIndex.
                DashboardPcSlotViewModel model = GetModel(slotModels, index);
                bool isVisible = model != null && model.IsVisibleByNetworkCapacity;
                if (!isVisible)
                {
                    buttonView.Render(null, false);
                }
                else
                {
                    // Activation is needed because runtime clones are created inactive in
                    // EnsureButtonViewCount.
                    buttonView.gameObject.SetActive(true);
                    buttonView.Bind(model.SlotIndex, owner);
                    buttonView.Render(model, model.SlotIndex == selectedSlotIndex);
                }
            }
        }

        /// <summary>
        /// Plays the button's click feedback and queues a tag that is manual only when
        /// useManualMoneyTag is on. It does nothing if no view reports this slot index.
        /// </summary>
        public void PlayManualFeedback(int slotIndex, BigDouble earnedAmount)
        {
            DashboardPcButtonView buttonView = FindButtonView(slotIndex);
            if (buttonView == null)
                return;

            buttonView.PlayManualFeedback();
            QueueMoneyTag(slotIndex, buttonView.FeedbackOrigin, earnedAmount, useManualMoneyTag);
        }

        /// <summary>
        /// Animates the button only and queues no money tag.
        /// </summary>
        public void PlayManualFeedback(int slotIndex)
        {
            DashboardPcButtonView buttonView = FindButtonView(slotIndex);
            if (buttonView != null)
                buttonView.PlayManualFeedback();
        }

        /// <summary>
        /// Returns early when this component is inactive or disabled, so idle income queues nothing
        /// while the grid is hidden. The amount is queued as customer income.
        /// </summary>
        public void PlayCustomerFeedback(int slotIndex, BigDouble earnedAmount)
        {
            DashboardPcButtonView buttonView = FindButtonView(slotIndex);
            if (buttonView == null || !isActiveAndEnabled)
                return;

            buttonView.PlayUsePulse();
            buttonView.PlayManualFeedback();
            QueueMoneyTag(slotIndex, buttonView.FeedbackOrigin, earnedAmount);
        }

        /// <summary>
        /// Returns false when either the button or its FeedbackOrigin is inactive in the hierarchy.
        /// In that case target may still hold the inactive origin rather than null.
        /// </summary>
        public bool TryGetPcSlotTarget(int slotIndex, out RectTransform target)
        {
            target = null;
            DashboardPcButtonView buttonView = FindButtonView(slotIndex);
            if (buttonView == null || !buttonView.gameObject.activeInHierarchy)
                return false;

            target = buttonView.FeedbackOrigin;
            return target != null && target.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Tries the array slot equal to slotIndex first, then scans all views for one whose
        /// SlotIndex matches. This finds a view even when the array order does not follow slot
        /// order, and returns null for negative indices.
        /// </summary>
        private DashboardPcButtonView FindButtonView(int slotIndex)
        {
            if (pcButtonViews == null || slotIndex < 0)
                return null;

            if (slotIndex < pcButtonViews.Length
                && pcButtonViews[slotIndex] != null
                && pcButtonViews[slotIndex].SlotIndex == slotIndex)
            {
                return pcButtonViews[slotIndex];
            }

            for (int index = 0; index < pcButtonViews.Length; index++)
            {
                DashboardPcButtonView buttonView = pcButtonViews[index];
                if (buttonView != null && buttonView.SlotIndex == slotIndex)
                    return buttonView;
            }

            return null;
        }

        private void InitializeFloatingMoneyPool()
        {
            // Without a content root, the pool stays empty and SpawnMoneyTag always returns early.
            if (contentRoot == null)
                return;

            if (floatingMoneyRoot == null)
            {
                // The new root is first stretched over this object.
                // AttachFloatingMoneyRootToContent then moves it under contentRoot, because its
                // parent is not contentRoot yet.
                GameObject rootObject = new GameObject(
                    "DashboardFloatingMoneyRoot",
                    typeof(RectTransform));
                floatingMoneyRoot = rootObject.GetComponent<RectTransform>();
                floatingMoneyRoot.SetParent(transform, false);
                floatingMoneyRoot.anchorMin = Vector2.zero;
                floatingMoneyRoot.anchorMax = Vector2.one;
                floatingMoneyRoot.offsetMin = Vector2.zero;
                floatingMoneyRoot.offsetMax = Vector2.zero;
            }

            AttachFloatingMoneyRootToContent();
            // As the last child of contentRoot, the tag root draws over every button view already
            // there.
            floatingMoneyRoot.SetAsLastSibling();

            // Order customer tags behind manual tags per-grid (one shared pair of
            // layers, NOT per-slot — so slot count changes never disturb them).
            InitializeMoneyTagLayers();

            // Clamping must happen before the loop, because the pool size and the customer tag
            // settings used by CreateFloatingMoneyText are read here.
            ClampFloatingMoneySettings();
            floatingMoneyPool.Clear();
            for (int index = 0; index < floatingMoneyPoolSize; index++)
                floatingMoneyPool.Add(CreateFloatingMoneyText(index));
        }

        /// <summary>
        /// Sets nothing when the root is already under contentRoot. That includes keeping any
        /// RectMask2D on an already-attached root enabled.
        /// </summary>
        private void AttachFloatingMoneyRootToContent()
        {
            if (floatingMoneyRoot.parent == contentRoot)
                return;

            floatingMoneyRoot.SetParent(contentRoot, false);
            floatingMoneyRoot.anchorMin = Vector2.zero;
            floatingMoneyRoot.anchorMax = Vector2.one;
            floatingMoneyRoot.offsetMin = Vector2.zero;
            floatingMoneyRoot.offsetMax = Vector2.zero;

            LayoutElement layoutElement = floatingMoneyRoot.GetComponent<LayoutElement>();
            if (layoutElement == null)
                layoutElement = floatingMoneyRoot.gameObject.AddComponent<LayoutElement>();
            // Makes any layout group on contentRoot skip the overlay, so it is not placed as an
            // extra grid cell.
            layoutElement.ignoreLayout = true;

            RectMask2D rootMask = floatingMoneyRoot.GetComponent<RectMask2D>();
            // A RectMask2D on the root is disabled only when this method moves the root under
            // contentRoot.
            if (rootMask != null)
                rootMask.enabled = false;
        }

        /// <summary>
        /// Two grid-level layers: customer tags in the back, manual tags in the
        /// front. Created once at pool init and never torn down/rebuilt even if
        /// the PC button layout changes.
        /// </summary>
        private void InitializeMoneyTagLayers()
        {
            customerMoneyTagLayer = CreateMoneyTagLayer("CustomerMoneyTags");
            manualMoneyTagLayer = CreateMoneyTagLayer("ManualMoneyTags");
        }

        /// <summary>
        /// Stretches the layer over floatingMoneyRoot with zero offsets, so a layer shares the
        /// root's rect. A tag moved between layers keeps the same coordinate space.
        /// </summary>
        private RectTransform CreateMoneyTagLayer(string layerName)
        {
            GameObject layerObject = new GameObject(layerName, typeof(RectTransform));
            RectTransform layerRect = layerObject.GetComponent<RectTransform>();
            layerRect.SetParent(floatingMoneyRoot, false);
            layerRect.anchorMin = Vector2.zero;
            layerRect.anchorMax = Vector2.one;
            layerRect.offsetMin = Vector2.zero;
            layerRect.offsetMax = Vector2.zero;
            layerRect.SetAsLastSibling();
            return layerRect;
        }

        /// <summary>
        /// Builds one pooled tag, parented first to the customer layer. The hierarchy order sets
        /// drawing: panel shadow, then border, then inner background and highlights, then the text
        /// shadow under the text. The pool starts with the customer settings, and SpawnMoneyTag
        /// reapplies the manual or customer settings on every use.
        /// </summary>
        private DashboardFloatingMoneyText CreateFloatingMoneyText(int index)
        {
            GameObject rootObject = new GameObject(
                "MoneyTag_" + index,
                typeof(RectTransform),
                typeof(CanvasGroup));

            RectTransform moneyTextRect = rootObject.GetComponent<RectTransform>();
            moneyTextRect.SetParent(customerMoneyTagLayer, false);
            moneyTextRect.anchorMin = new Vector2(0.5f, 0.5f);
            moneyTextRect.anchorMax = new Vector2(0.5f, 0.5f);
            moneyTextRect.pivot = new Vector2(0.5f, 0.5f);
            moneyTextRect.sizeDelta = moneyTagSize;

            // Both corners are offset by (3,-3), so the shadow is a copy of the tag's rect moved 3
            // units right and 3 down, drawn first and so behind the panel.
            CreateStretchImage(moneyTextRect, "PanelShadow", moneyTagPanelShadowColor, new Vector2(3f, -3f), new Vector2(3f, -3f));
            RectTransform borderRect = CreateStretchImage(moneyTextRect, "Border", moneyTagBorderColor, Vector2.zero, Vector2.zero);
            // Offsets of (1,1) and (-1,-1) inset the background by one unit on each side, leaving
            // the border image visible as a one-unit frame.
            RectTransform backgroundRect = CreateStretchImage(borderRect, "Background", moneyTagBackgroundColor, Vector2.one, -Vector2.one);

            RectTransform topHighlight = CreateImageRect(borderRect, "TopHighlight", moneyTagHighlightColor);
            topHighlight.anchorMin = new Vector2(0f, 1f);
            topHighlight.anchorMax = new Vector2(1f, 1f);
            topHighlight.pivot = new Vector2(0.5f, 1f);
            topHighlight.anchoredPosition = new Vector2(0f, -2f);
            topHighlight.sizeDelta = new Vector2(-4f, 2f);

            RectTransform leftHighlight = CreateImageRect(borderRect, "LeftHighlight", moneyTagHighlightColor);
            leftHighlight.anchorMin = Vector2.zero;
            leftHighlight.anchorMax = new Vector2(0f, 1f);
            leftHighlight.pivot = new Vector2(0f, 0.5f);
            leftHighlight.anchoredPosition = new Vector2(2f, 0f);
            leftHighlight.sizeDelta = new Vector2(2f, -4f);

            // The shadow label is created before the real label, so it draws underneath. Its
            // offset shifts both edges, making it a moved copy of the amount text.
            TextMeshProUGUI shadow = CreateMoneyTagLabel(borderRect, "AmountShadow", moneyTagTextShadowColor, moneyTagTextShadowOffset);
            TextMeshProUGUI label = CreateMoneyTagLabel(borderRect, "Amount", moneyTagTextColor, Vector2.zero);

            Image backgroundImage = backgroundRect != null ? backgroundRect.GetComponent<Image>() : null;
            Image borderImage = borderRect != null ? borderRect.GetComponent<Image>() : null;
            DashboardFloatingMoneyText moneyText = rootObject.AddComponent<DashboardFloatingMoneyText>();
            moneyText.Initialize(
                label,
                shadow,
                rootObject.GetComponent<CanvasGroup>(),
                moneyTagPopScale,
                moneyTagPopSeconds,
                moneyTagSettleScale,
                moneyTagSettleSeconds,
                moneyTagLifetimeSeconds,
                moneyTagFadeSeconds,
                moneyTagArcHeight);
            moneyText.BindBackgroundImages(backgroundImage, borderImage);
            return moneyText;
        }

        private TextMeshProUGUI CreateMoneyTagLabel(Transform parent, string objectName, Color textColor, Vector2 offset)
        {
            GameObject textObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Pads the text 8 units from the left and right edges and 2 from the top and bottom.
            // Adding the same offset to both corners moves the rect without resizing it.
            rect.offsetMin = new Vector2(8f, 2f) + offset;
            rect.offsetMax = new Vector2(-8f, -2f) + offset;

            TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Midline;
            label.fontSize = moneyTagFontSize;
            label.fontSizeMax = moneyTagFontSize;
            // Auto-sizing may shrink long amounts from the full size down to 55% of it, but never
            // below 10. For size 30 the floor is 16.5, and for size 12 it is 10.
            label.fontSizeMin = Mathf.Max(10f, moneyTagFontSize * 0.55f);
            label.enableAutoSizing = true;
            label.fontStyle = moneyTagFontStyle;
            label.color = textColor;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.maskable = true;

            if (floatingMoneyFont != null)
                label.font = floatingMoneyFont;

            if (floatingMoneyTextMaterial != null)
                label.fontMaterial = Instantiate(floatingMoneyTextMaterial);

            return label;
        }

        /// <summary>
        /// Stretches the image to its parent, then applies the given edge offsets in parent units.
        /// </summary>
        private static RectTransform CreateStretchImage(Transform parent, string objectName, Color color, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rect = CreateImageRect(parent, objectName, color);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        private static RectTransform CreateImageRect(Transform parent, string objectName, Color color)
        {
            GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            // Keeps decorative images from catching clicks meant for the PC buttons underneath.
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Customer overload, which never marks the pending entry as manual.
        /// </summary>
        private void QueueMoneyTag(int slotIndex, RectTransform source, BigDouble earnedAmount)
        {
            QueueMoneyTag(slotIndex, source, earnedAmount, false);
        }

        private void QueueMoneyTag(int slotIndex, RectTransform source, BigDouble earnedAmount, bool isManual)
        {
            // Zero and negative earnings are ignored and create no pending entry.
            if (earnedAmount <= BigDouble.Zero)
                return;

            // Manual and customer tags live on the same pending entry so merged
            // bursts can spawn once. If either path triggered, treat the merged
            // burst as a single (manual-style) tag — manual clicks dominate
            // visually and yield to the higher-tier presentation.
            PendingMoneyTag pending = FindPendingMoneyTag(slotIndex);
            float now = Time.unscaledTime;
            if (pending == null)
            {
                pending = new PendingMoneyTag(slotIndex);
                pendingMoneyTags.Add(pending);
            }

            // The latest source wins. The amount accumulates across calls, and once any call in a
            // burst is manual, the merged tag is manual.
            pending.Source = source;
            pending.Amount += earnedAmount;
            if (isManual)
                pending.IsManual = true;

            // A new entry's NextSpawnTime is 0, so a slot's first earning spawns at once. With a
            // 0.14 s interval, a spawn at t=1.00 holds earnings of 5 at 1.05 and 3 at 1.10. Update
            // then flushes a single tag of 8 once time reaches 1.14.
            if (now >= pending.NextSpawnTime)
            {
                SpawnMoneyTag(pending.Source, pending.Amount, pending.IsManual);
                // Resetting happens even when SpawnMoneyTag returns early, such as with no root or
                // pool, so that amount is dropped rather than kept.
                pending.Amount = BigDouble.Zero;
                pending.IsManual = false;
                pending.NextSpawnTime = now + moneyTagSpawnIntervalSeconds;
            }
        }

        /// <summary>
        /// Releases each entry whose interval has passed and which still holds a positive amount.
        /// Entries with nothing pending stay in the list untouched.
        /// </summary>
        private void FlushPendingMoneyTags()
        {
            float now = Time.unscaledTime;
            for (int index = 0; index < pendingMoneyTags.Count; index++)
            {
                PendingMoneyTag pending = pendingMoneyTags[index];
                if (pending.Amount <= BigDouble.Zero || now < pending.NextSpawnTime)
                    continue;

                SpawnMoneyTag(pending.Source, pending.Amount, pending.IsManual);
                pending.Amount = BigDouble.Zero;
                pending.IsManual = false;
                pending.NextSpawnTime = now + moneyTagSpawnIntervalSeconds;
            }
        }

        /// <summary>
        /// A linear search, which is enough because the list holds at most one entry per slot that
        /// has earned.
        /// </summary>
        private PendingMoneyTag FindPendingMoneyTag(int slotIndex)
        {
            for (int index = 0; index < pendingMoneyTags.Count; index++)
            {
                if (pendingMoneyTags[index].SlotIndex == slotIndex)
                    return pendingMoneyTags[index];
            }

            return null;
        }

        private void SpawnMoneyTag(RectTransform source, BigDouble earnedAmount, bool isManual)
        {
            if (source == null || floatingMoneyRoot == null || floatingMoneyPool.Count == 0)
                return;

            // May return a tag that is still active, namely the oldest one when the active cap is
            // reached. That tag is then restarted from here.
            DashboardFloatingMoneyText moneyText = GetAvailableFloatingMoneyText();
            if (moneyText == null)
                return;

            // Manual taps live in a dedicated layer above customer/idle tags so
            // taps always read as the primary cause, and parent is only touched
            // when changing layers instead of every spawn.
            RectTransform targetLayer = isManual ? manualMoneyTagLayer : customerMoneyTagLayer;
            // The parent is changed only when the tag moves between layers. Consecutive tags of
            // the same kind keep their parent.
            if (targetLayer != null && moneyText.transform.parent != targetLayer)
                moneyText.transform.SetParent(targetLayer, false);

            if (isManual)
            {
                moneyText.ApplyConfig(
                    manualMoneyTagPopScale,
                    manualMoneyTagPopSeconds,
                    manualMoneyTagSettleScale,
                    manualMoneyTagSettleSeconds,
                    manualMoneyTagLifetimeSeconds,
                    manualMoneyTagFadeSeconds,
                    manualMoneyTagArcHeight,
                    manualMoneyTagSize);
                moneyText.ApplyColors(
                    manualMoneyTagTextColor,
                    manualMoneyTagTextShadowColor,
                    manualMoneyTagBackgroundColor,
                    manualMoneyTagBorderColor);
                moneyText.ApplyFontSize(manualMoneyTagFontSize);
            }
            else
            {
                moneyText.ApplyConfig(
                    moneyTagPopScale,
                    moneyTagPopSeconds,
                    moneyTagSettleScale,
                    moneyTagSettleSeconds,
                    moneyTagLifetimeSeconds,
                    moneyTagFadeSeconds,
                    moneyTagArcHeight,
                    moneyTagSize);
                moneyText.ApplyColors(
                    moneyTagTextColor,
                    moneyTagTextShadowColor,
                    moneyTagBackgroundColor,
                    moneyTagBorderColor);
                moneyText.ApplyFontSize(moneyTagFontSize);
            }

            // The centre of the source rect goes through world space into the root's local space.
            // This works even when the button and the tag root have different parents.
            Vector3 sourceWorldCenter = source.TransformPoint(source.rect.center);
            Vector3 localPoint = floatingMoneyRoot.InverseTransformPoint(sourceWorldCenter);
            Vector2 baseOffset = isManual ? manualMoneyTagBaseOffset : moneyTagBaseOffset;
            Vector2 anchoredPosition = new Vector2(localPoint.x, localPoint.y) + baseOffset;
            // Scatter is the same for both kinds. With a centre at (100,-50), base offset (0,34)
            // and spawn offset (18,8), the tag lands with x in 82..118 and y in -24..-8.
            anchoredPosition.x += UnityEngine.Random.Range(-moneyTagSpawnOffset.x, moneyTagSpawnOffset.x);
            anchoredPosition.y += UnityEngine.Random.Range(-moneyTagSpawnOffset.y, moneyTagSpawnOffset.y);

            Vector2 horizontalRange = isManual ? manualMoneyTagHorizontalSpeed : moneyTagHorizontalSpeed;
            Vector2 upwardRange = isManual ? manualMoneyTagUpwardSpeed : moneyTagUpwardSpeed;

            Vector2 velocity = new Vector2(
                UnityEngine.Random.Range(horizontalRange.x, horizontalRange.y),
                UnityEngine.Random.Range(upwardRange.x, upwardRange.y));
            // The rotation range is shared by manual and customer tags.
            float startRotation = UnityEngine.Random.Range(moneyTagRotationDegrees.x, moneyTagRotationDegrees.y);
            floatingMoneySpawnSequence++;
            moneyText.Activate(
                BigDoubleFormatter.FormatSignedMoney(earnedAmount),
                anchoredPosition,
                velocity,
                startRotation,
                floatingMoneySpawnSequence);
            // The most recent tag draws on top of others in the same layer.
            moneyText.transform.SetAsLastSibling();
            // Ensures Update resumes ticking after a quiet period in which it had stopped.
            hasActiveFloatingMoneyTexts |= moneyText.IsActive;
        }

        /// <summary>
        /// Returns the first idle tag while fewer than the cap are active. At the cap it returns
        /// the active tag with the lowest spawn sequence. Null entries are skipped, so the result
        /// can be null when no usable tag exists.
        /// </summary>
        private DashboardFloatingMoneyText GetAvailableFloatingMoneyText()
        {
            DashboardFloatingMoneyText inactive = null;
            DashboardFloatingMoneyText oldestActive = null;
            int activeCount = 0;

            for (int index = 0; index < floatingMoneyPool.Count; index++)
            {
                DashboardFloatingMoneyText moneyText = floatingMoneyPool[index];
                if (moneyText == null)
                    continue;

                if (!moneyText.IsActive)
                {
                    if (inactive == null)
                        inactive = moneyText;
                    continue;
                }

                activeCount++;
                if (oldestActive == null || moneyText.SpawnSequence < oldestActive.SpawnSequence)
                    oldestActive = moneyText;
            }

            return activeCount < maxActiveFloatingMoneyTexts
                ? inactive
                : oldestActive;
        }

        /// <summary>
        /// Clears the flag and pending list before deactivating tags, so the next Update neither
        /// ticks nor flushes leftovers.
        /// </summary>
        private void DeactivateFloatingMoneyTexts()
        {
            hasActiveFloatingMoneyTexts = false;
            pendingMoneyTags.Clear();
            for (int index = 0; index < floatingMoneyPool.Count; index++)
            {
                if (floatingMoneyPool[index] != null)
                    floatingMoneyPool[index].Deactivate();
            }
        }

        /// <summary>
        /// Rewrites the serialized fields in place, because Min attributes only constrain Inspector
        /// input. Customer pop, settle and fade times are capped at the lifetime. The manual pop
        /// and settle times are only floored at 0.
        /// </summary>
        private void ClampFloatingMoneySettings()
        {
            floatingMoneyPoolSize = Mathf.Max(1, floatingMoneyPoolSize);
            // The cap can never exceed the pool, so at the cap there is always an active tag to
            // reuse.
            maxActiveFloatingMoneyTexts = Mathf.Clamp(maxActiveFloatingMoneyTexts, 1, floatingMoneyPoolSize);
            moneyTagSpawnOffset.x = Mathf.Max(0f, moneyTagSpawnOffset.x);
            moneyTagSpawnOffset.y = Mathf.Max(0f, moneyTagSpawnOffset.y);
            SortRange(ref moneyTagHorizontalSpeed);
            SortRange(ref moneyTagUpwardSpeed);
            SortRange(ref moneyTagRotationDegrees);
            // Applied after sorting, so a range like (-10,5) becomes (0,5) and tags never drift
            // downward. The next line keeps the max at or above the new min.
            moneyTagUpwardSpeed.x = Mathf.Max(0f, moneyTagUpwardSpeed.x);
            moneyTagUpwardSpeed.y = Mathf.Max(moneyTagUpwardSpeed.x, moneyTagUpwardSpeed.y);
            moneyTagLifetimeSeconds = Mathf.Max(0.05f, moneyTagLifetimeSeconds);
            moneyTagFadeSeconds = Mathf.Clamp(moneyTagFadeSeconds, 0f, moneyTagLifetimeSeconds);
            moneyTagPopScale = Mathf.Max(1f, moneyTagPopScale);
            moneyTagPopSeconds = Mathf.Clamp(moneyTagPopSeconds, 0f, moneyTagLifetimeSeconds);
            moneyTagSettleScale = Mathf.Max(0.01f, moneyTagSettleScale);
            moneyTagSettleSeconds = Mathf.Clamp(moneyTagSettleSeconds, 0f, moneyTagLifetimeSeconds);
            moneyTagArcHeight = Mathf.Max(0f, moneyTagArcHeight);
            moneyTagSpawnIntervalSeconds = Mathf.Max(0.01f, moneyTagSpawnIntervalSeconds);
            moneyTagFontSize = Mathf.Max(1f, moneyTagFontSize);
            moneyTagSize.x = Mathf.Max(1f, moneyTagSize.x);
            moneyTagSize.y = Mathf.Max(1f, moneyTagSize.y);

            manualMoneyTagPopScale = Mathf.Max(1f, manualMoneyTagPopScale);
            manualMoneyTagPopSeconds = Mathf.Max(0f, manualMoneyTagPopSeconds);
            manualMoneyTagSettleScale = Mathf.Max(0.01f, manualMoneyTagSettleScale);
            manualMoneyTagSettleSeconds = Mathf.Max(0f, manualMoneyTagSettleSeconds);
            manualMoneyTagLifetimeSeconds = Mathf.Max(0.05f, manualMoneyTagLifetimeSeconds);
            manualMoneyTagFadeSeconds = Mathf.Clamp(manualMoneyTagFadeSeconds, 0f, manualMoneyTagLifetimeSeconds);
            manualMoneyTagArcHeight = Mathf.Max(0f, manualMoneyTagArcHeight);
            manualMoneyTagFontSize = Mathf.Max(1f, manualMoneyTagFontSize);
            manualMoneyTagSize.x = Mathf.Max(1f, manualMoneyTagSize.x);
            manualMoneyTagSize.y = Mathf.Max(1f, manualMoneyTagSize.y);
            SortRange(ref manualMoneyTagHorizontalSpeed);
            SortRange(ref manualMoneyTagUpwardSpeed);
            manualMoneyTagUpwardSpeed.x = Mathf.Max(0f, manualMoneyTagUpwardSpeed.x);
            manualMoneyTagUpwardSpeed.y = Mathf.Max(manualMoneyTagUpwardSpeed.x, manualMoneyTagUpwardSpeed.y);
        }

        /// <summary>
        /// Swaps reversed bounds so Random.Range receives min first, for example turning (66,40)
        /// into (40,66).
        /// </summary>
        private static void SortRange(ref Vector2 range)
        {
            if (range.x <= range.y)
                return;

            float min = range.y;
            range.y = range.x;
            range.x = min;
        }

        /// <summary>
        /// Skips discovery while the array is non-empty and at least as long as the visible count.
        /// Otherwise it walks contentRoot, or this object as a fallback, clones more views as
        /// needed, and keeps the result only if it is longer than the current array.
        /// </summary>
        private void RefreshButtonViewCache(int visibleSlotCount)
        {
            int currentCount = pcButtonViews != null ? pcButtonViews.Length : 0;
            if (currentCount >= visibleSlotCount && currentCount > 0)
                return;

            RectTransform root = contentRoot != null ? contentRoot : transform as RectTransform;
            if (root == null)
            {
                if (!warnedMissingContentRoot)
                {
                    warnedMissingContentRoot = true;
                    // Logged once per component instance, since Render calls this on every
                    // refresh.
                    Debug.LogWarning("DashboardPcGridView has no content root and cannot auto-find PC button views.", this);
                }
                return;
            }

            List<DashboardPcButtonView> discoveredViews = new List<DashboardPcButtonView>();
            CollectButtonViews(root, discoveredViews);
            EnsureButtonViewCount(discoveredViews, visibleSlotCount);

            // A shorter discovery never replaces a longer serialized array, so authored views are
            // not lost when the hierarchy holds fewer.
            if (discoveredViews.Count > currentCount)
                pcButtonViews = discoveredViews.ToArray();

            // New clones are appended after the tag root under the same parent. Moving the root
            // last again keeps tags drawn above them.
            if (floatingMoneyRoot != null && floatingMoneyRoot.parent == contentRoot)
                floatingMoneyRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Clones the last discovered view into its parent until the list reaches the visible
        /// count, for example from 6 to 8 with two clones. Each clone is named after the template
        /// plus its list index and starts inactive until Render shows it. Nothing is cloned when no
        /// view was found or the template has no parent.
        /// </summary>
        private static void EnsureButtonViewCount(List<DashboardPcButtonView> buttonViews, int visibleSlotCount)
        {
            if (buttonViews == null || buttonViews.Count == 0)
                return;

            DashboardPcButtonView template = buttonViews[buttonViews.Count - 1];
            Transform parent = template.transform.parent;
            if (parent == null)
                return;

            while (buttonViews.Count < visibleSlotCount)
            {
                DashboardPcButtonView clone = Instantiate(template, parent);
                clone.name = template.name + "_" + buttonViews.Count;
                clone.PrepareRuntimeClone();
                clone.gameObject.SetActive(false);
                buttonViews.Add(clone);
            }
        }

        /// <summary>
        /// A depth-first pre-order walk, so views are listed in hierarchy order, including a view
        /// on the root itself.
        /// </summary>
        private static void CollectButtonViews(Transform root, List<DashboardPcButtonView> target)
        {
            if (root == null || target == null)
                return;

            DashboardPcButtonView buttonView = root.GetComponent<DashboardPcButtonView>();
            if (buttonView != null)
                target.Add(buttonView);

            for (int index = 0; index < root.childCount; index++)
                CollectButtonViews(root.GetChild(index), target);
        }

        /// <summary>
        /// Returns null for indices beyond the list, and Render shows those buttons as empty.
        /// </summary>
        private static DashboardPcSlotViewModel GetModel(IReadOnlyList<DashboardPcSlotViewModel> slotModels, int slotIndex)
        {
            if (slotModels == null || slotIndex < 0 || slotIndex >= slotModels.Count)
                return null;

            return slotModels[slotIndex];
        }

        /// <summary>
        /// Null entries and models hidden by network capacity are not counted.
        /// </summary>
        private static int CountVisibleSlots(IReadOnlyList<DashboardPcSlotViewModel> slotModels)
        {
            if (slotModels == null)
                return 0;

            int visibleSlotCount = 0;
            for (int index = 0; index < slotModels.Count; index++)
            {
                DashboardPcSlotViewModel model = slotModels[index];
                if (model != null && model.IsVisibleByNetworkCapacity)
                    visibleSlotCount++;
            }

            return visibleSlotCount;
        }

        /// <summary>
        /// Warns only when the array is still short after discovery and cloning. It repeats only
        /// when the required count changes, for example once at 10 and again at 12, but not on
        /// every render at 10.
        /// </summary>
        private void WarnIfMissingButtonViews(int visibleSlotCount)
        {
            int currentCount = pcButtonViews != null ? pcButtonViews.Length : 0;
            if (currentCount >= visibleSlotCount || visibleSlotCount == lastWarnedVisibleSlotCount)
                return;

            lastWarnedVisibleSlotCount = visibleSlotCount;
            Debug.LogWarning(
                "DashboardPcGridView has " + currentCount + " PC button views but needs " + visibleSlotCount + " visible slots for current network capacity.",
                this);
        }

        private void DisableDecorativeRaycasts()
        {
            if (pcButtonViews == null)
                return;

            for (int index = 0; index < pcButtonViews.Length; index++)
            {
                if (pcButtonViews[index] != null)
                    pcButtonViews[index].DisableDecorativeRaycasts();
            }
        }

        /// <summary>
        /// Starts at -1 so the first shortfall always logs.
        /// </summary>
        private int lastWarnedVisibleSlotCount = -1;

        /// <summary>
        /// Accumulates earnings for one slot between spawns. It records the button to spawn from,
        /// whether any merged earning was manual, and the earliest unscaled time for the next tag.
        /// </summary>
        private sealed class PendingMoneyTag
        {
            public PendingMoneyTag(int slotIndex)
            {
                SlotIndex = slotIndex;
                Amount = BigDouble.Zero;
            }

            public int SlotIndex { get; }
            public RectTransform Source { get; set; }
            public BigDouble Amount { get; set; }
            public float NextSpawnTime { get; set; }
            public bool IsManual { get; set; }
        }
    }
}
