using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// "Auto builder" button in the store page's tab row. It is created at runtime from the auto builder
    /// window prefab as a sibling of the store's tab buttons, pinned to the right of the rightmost active
    /// tab, and hidden until the auto builder is unlocked. Left click toggles the auto builder window.
    /// </summary>
    public sealed class AutoBuilderStoreButtonView : MonoBehaviour, ITooltipProvider
    {
        [SerializeField,
            Tooltip("Canvas units between the button's edges and its content (gear + text), the same on both sides.")]
        private float contentPad = 34f;

        [SerializeField,
            Tooltip("Canvas units between the gear and the text.")]
        private float iconGap = 14f;

        [SerializeField,
            Tooltip("Smallest gap to the last visible tab when the tab row is too narrow.")]
        private float tabGap = 14.4f;

        [SerializeField, Tooltip("The button.")] private Button button;

        [SerializeField,
            Tooltip("His pressed button face, shown while the window is open.")]
        private GameObject pressedVisual;

        [SerializeField,
            Tooltip("The gear icon (centred pivot); turns in 45-degree steps while a job runs, dimmed while paused or idle.")]
        private Image icon;

        [SerializeField,
            Tooltip("The button text (single line, left-aligned box); the button is sized to fit it and the gear in every language.")]
        private TMP_Text label;

        [SerializeField, Tooltip("Hides the button while the builder is locked; the object stays active to hear the unlock.")]
        private CanvasGroup visibility;

        [SerializeField,
            Tooltip("Tooltip trigger reading this view as its dynamic provider.")]
        private TooltipTriggerView tooltip;

        [SerializeField,
            Tooltip("Canvas units between the button's right edge and the right edge of the tab row (the page content below ends this far in).")]
        private float rightInset;

        private Button[] tabs;
        private AutoBuilderUiBinding binding;
        /// <summary>
        /// -1 means "never placed", so the first Place always lays the button out; SetShown resets
        /// it to force a new layout.
        /// </summary>
        private int placedTabMask = -1;
        private Rect placedParentRect;
        /// <summary>
        /// -1 also stands for "no label", so only the tab mask or parent rect can trigger a move
        /// then.
        /// </summary>
        private float placedLabelWidth = -1f;
        private bool shown;
        private bool installing;
        private bool pressedShown;

        /// <summary>
        /// Returns the existing instance, or instantiates the store button template of the auto builder
        /// window prefab under the anchor tab's parent, gives it the tab's height and makes it the last
        /// child. Null when the anchor tab, the prefab or its template is missing.
        /// </summary>
        public static AutoBuilderStoreButtonView Ensure(AutoBuilderStoreButtonView existing, Button anchorTab, params Button[] tabs)
        {
            // Repeated calls return the same button, so callers can call this every time without
            // creating duplicates.
            if (existing != null) return existing;

            // The anchor selects the panel that holds the tab buttons.
            Transform panel = anchorTab != null ? anchorTab.transform.parent : null;
            AutoBuilderWindowView windowInstance = panel != null ? AutoBuilderWindowView.LoadPrefab() : null;
            AutoBuilderStoreButtonView template = windowInstance != null ? windowInstance.StoreButtonTemplate : null;
            if (template == null) return null;

            AutoBuilderStoreButtonView view = Object.Instantiate(template, panel, false);
            view.name = "AutoBuilderButton";
            view.tabs = tabs;
            // A tab's height; the width is fitted to the content when placed.
            RectTransform rt = (RectTransform)view.transform;
            RectTransform anchorRt = (RectTransform)anchorTab.transform;
            // Only the height comes from the tab; the width is replaced by FitContent on the first
            // Place.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, anchorRt.rect.height);
            view.transform.SetAsLastSibling();
            view.gameObject.SetActive(true);

            return view;
        }

        private void Awake()
        {
            // No job-finished handler: the store button has no finish blink, only the state
            // refresh.
            binding = new AutoBuilderUiBinding(
                () => Refresh(),
                null);

            if (button != null)
            {
                // Removing first keeps the handler registered once, even if the prefab already
                // wired it.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }

            SetShown(false);
        }

        public string GetTooltipTitle()
        {
            return shown
                ? Loc.Get("autobuilder.window.title")
                : string.Empty;
        }

        public string GetTooltipBody()
        {
            return shown
                ? AutoBuilderUiText.TooltipBody(binding != null ? binding.Service : null, IsWindowOpen())
                : string.Empty;
        }

        private void OnEnable()
        {
            binding?.Enable();
        }

        private void OnDisable()
        {
            binding?.Disable();
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(HandleClicked);
        }

        private void LateUpdate()
        {
            // Runs before the shown check, so a hidden button still keeps its binding and can
            // appear on unlock.
            binding.EnsureAttached();

            if (!shown) return;

            Place();

            bool open = IsWindowOpen();
            // The pressed face is only touched when the window state flips, not every frame.
            if (open != pressedShown)
            {
                pressedShown = open;
                if (pressedVisual != null) pressedVisual.SetActive(open);
            }

            // A job can finish after the last service event; settle to idle once no job is active.
            if (installing && binding.Service != null && binding.Service.ActiveJobs.Count == 0)
                Refresh();

            // Every frame while working, so the gear turns without a service event.
            if (installing && icon != null) SetIconAngle(AutoBuilderUiText.GearAngle());
        }

        private void Refresh()
        {
            AutoBuilderService service = binding.Service;
            bool unlocked = service != null && service.IsUnlocked;
            SetShown(unlocked);

            installing = unlocked && AutoBuilderUiText.IsWorking(service);

            if (icon != null)
            {
                icon.color = AutoBuilderUiText.IsDimmed(service) ? AutoBuilderUiText.DimmedTint : Color.white;
                if (!installing) SetIconAngle(0f);
            }
        }

        private void SetIconAngle(float angle)
        {
            RectTransform rt = icon.rectTransform;
            // localEulerAngles reads back in 0..360, so the target is wrapped before comparing:
            // -45 reads back as 315. The transform is only written when the angle actually
            // changes.
            if (!Mathf.Approximately(rt.localEulerAngles.z, Mathf.Repeat(angle, 360f)))
                rt.localEulerAngles = new Vector3(0f, 0f, angle);
        }

        private void SetShown(bool value)
        {
            shown = value;
            if (visibility != null)
            {
                visibility.alpha = value ? 1f : 0f;
                visibility.blocksRaycasts = value;
                visibility.interactable = value;
            }

            if (value)
            {
                placedTabMask = -1; // force a reposition the frame the button appears
                Place();
            }
        }

        /// <summary>
        /// Fits the content (the gear, when there is one, then the text) between the button's edges, then
        /// pins the button right of the rightmost active tab (at least tabGap away) or at the row's right
        /// inset, whichever is further right, vertically centred on the first active tab. Without an active
        /// tab it centres on the parent. Only moves when the tab layout, the parent rect or the content
        /// width changed.
        /// </summary>
        private void Place()
        {
            RectTransform self = (RectTransform)transform;
            RectTransform parent = self.parent as RectTransform;
            if (parent == null) return;

            int mask = 0;
            // Bit i is set when tab i is active (activeSelf), so a tab shown or hidden changes the
            // mask and forces a re-place.
            for (int i = 0; tabs != null && i < tabs.Length; i++)
                if (tabs[i] != null && tabs[i].gameObject.activeSelf) mask |= 1 << i;

            Rect parentRect = parent.rect;
            float labelWidth = label != null ? label.preferredWidth : -1f;
            if (mask == placedTabMask && parentRect == placedParentRect && labelWidth == placedLabelWidth) return;
            placedTabMask = mask;
            placedParentRect = parentRect;
            placedLabelWidth = labelWidth;

            // Fitted before self.rect is read below, so the position uses the new width.
            if (label != null) FitContent(self, labelWidth);

            float tabsMaxX = float.NegativeInfinity;
            float tabCenterY = 0f;
            bool haveTab = false;
            for (int i = 0; tabs != null && i < tabs.Length; i++)
            {
                if ((mask & (1 << i)) == 0) continue;

                RectTransform tabRt = (RectTransform)tabs[i].transform;
                Rect tabRect = tabRt.rect;
                // The tab's rect is relative to its pivot, so localPosition.x + xMax is its right
                // edge in the parent's space.
                tabsMaxX = Mathf.Max(tabsMaxX, tabRt.localPosition.x + tabRect.xMax + tabGap);
                if (!haveTab)
                {
                    haveTab = true;
                    tabCenterY = tabRt.localPosition.y + tabRect.center.y;
                }
            }

            Rect selfRect = self.rect;
            // The inset slot wins unless the tabs reach further right. For example, a parent xMax
            // of 800, rightInset 20 and width 200 give 580, but tabs ending at 590 with a 14.4 gap
            // push the button to 604.4. With no tab, tabsMaxX is -infinity, so the inset always
            // wins.
            float localX = Mathf.Max(parentRect.xMax - rightInset - selfRect.width, tabsMaxX);
            if (!haveTab) tabCenterY = parentRect.center.y;

            // Rounded to whole canvas units.
            float localY = Mathf.Round(tabCenterY - selfRect.height * 0.5f);
            // Subtracting xMin turns the wanted left and bottom edges into a pivot position. For
            // example, with a centred pivot and width 200, xMin is -100, so a left edge of 580
            // needs x = 680.
            self.localPosition = new Vector3(
                Mathf.Round(localX) - selfRect.xMin,
                localY - selfRect.yMin,
                0f);
        }

        /// <summary>
        /// Sizes the content to fit: the icon (only when there is one) at contentPad, the text field after
        /// it, and the button to pad + icon + gap + text + pad, all in whole canvas units. The icon and the
        /// text keep their vertical placement.
        /// </summary>
        private void FitContent(RectTransform self, float labelWidth)
        {
            float iconWidth = icon != null ? Mathf.Round(icon.rectTransform.rect.width) : 0f;
            float gap = icon != null ? Mathf.Round(iconGap) : 0f;
            // Rounded up so the single-line text always fits: a preferred width of 101.2 becomes
            // 102.
            float textWidth = Mathf.Ceil(labelWidth);
            float pad = Mathf.Round(contentPad);

            // For example, pad 34, icon 40, gap 14 and text 102 give a width of 224. With no icon,
            // both the icon and the gap count as 0.
            self.sizeDelta = new Vector2(pad + iconWidth + gap + textWidth + pad, self.sizeDelta.y);

            if (icon != null) SetLeft(icon.rectTransform, pad, iconWidth);
            RectTransform labelRt = label.rectTransform;
            labelRt.sizeDelta = new Vector2(textWidth, labelRt.sizeDelta.y);
            SetLeft(labelRt, pad + iconWidth + gap, textWidth);
        }

        // anchoredPosition is the pivot point; offset by the pivot to place the left edge.
        private static void SetLeft(RectTransform rt, float left, float width)
        {
            // For example, a left edge of 34 with width 40 and pivot x 0.5 gives
            // anchoredPosition.x = 54.
            rt.anchoredPosition = new Vector2(left + rt.pivot.x * width, rt.anchoredPosition.y);
        }

        private void HandleClicked()
        {
            InternetCafeUiRoot root = InternetCafeUiRoot.Instance;
            if (root != null && root.Taskbar != null) root.Taskbar.ToggleAutoBuilderWindow();

            // Clicking clears the tooltip so its old text does not stay on screen while the pointer hovers.
            if (tooltip != null) tooltip.SetTooltipContent(string.Empty, string.Empty);
        }

        // Whether the auto builder window is open.
        private static bool IsWindowOpen()
        {
            InternetCafeUiRoot root = InternetCafeUiRoot.Instance;
            return root != null && root.Taskbar != null && root.Taskbar.IsAutoBuilderWindowVisible;
        }
    }
}
