using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One region tile — a 16:9-ish sunken field with the region name, the
    /// owner's bar and, while the region is locked, a padlock and research
    /// line.
    /// One-frame look swaps read as flicker (P2.0), so hover and the
    /// "selected market is in this region" look are stripe materials routed
    /// through the shared highlight machinery.
    /// </summary>
    public sealed class FranchiseWorldRegionTileView :
        MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] [Tooltip("Button of the tile.")]
        private Button button;

        [SerializeField] [Tooltip("Text colour of an open region.")]
        private Color openTextColor = Color.black;

        [SerializeField] [Tooltip("Text colour of a locked region.")]
        private Color lockedTextColor = new Color32(128, 128, 128, 255);

        [SerializeField] [Tooltip("Value colour of a complete (gold) region.")]
        private Color goldValueColor = new Color32(90, 74, 16, 255);

        [SerializeField] [Tooltip("Region name.")]
        private TMPro.TMP_Text nameText;

        [SerializeField] [Tooltip("Cafes / quota value.")]
        private TMPro.TMP_Text valueText;

        [SerializeField] [Tooltip("The region bar (yours, rivals, language-locked, free).")]
        private FranchiseWorldBlockBarView bar;

        [SerializeField] [Tooltip("Padlock and research line shown while the region is locked.")]
        private GameObject lockRow;

        [SerializeField] [Tooltip("Research name in the lock row.")]
        private TMPro.TMP_Text lockText;

        [SerializeField] [Tooltip("Gold face shown once every seat of the region is yours.")]
        private GameObject goldFace;

        [SerializeField] [Tooltip("Hover look (the owner's HOVER selection stripe materials).")]
        private GameObject hoverVisual;

        [SerializeField] [Tooltip(
            "\"The selected market is in this region\" look (the owner's SELECTED stripe material).")]
        private GameObject selectedVisual;

        [SerializeField] [Tooltip("The owner's locked stripes over a locked region.")]
        private GameObject lockedStripe;

        [SerializeField] [Tooltip("Tooltip over the tile.")]
        private TooltipTriggerView tooltip;

        private System.Action<int> clicked;

        /// <summary>
        /// All three caches start at -1, which no state or count takes, so the first Render always
        /// recolours, toggles and stamps the value.
        /// </summary>
        private int lastOwn = -1;
        private int lastQuota = -1;
        private int lastState = -1;
        private string lastName;
        private string lastValue;
        private string lastLock;

        /// <summary>
        /// Region this tile shows; set by <see cref="Initialize"/>.
        /// </summary>
        public int Region { get; private set; } = -1;

        /// <summary>
        /// Tile's bar.
        /// </summary>
        public FranchiseWorldBlockBarView Bar
        {
            get { return bar; }
        }

        /// <summary>
        /// Tile's button.
        /// </summary>
        public Button Button
        {
            get { return button; }
        }

        /// <summary>
        /// One-time setup when created / stamped from the template — emits
        /// the region on click.
        /// </summary>
        /// <param name="region">Region the tile stands for.</param>
        /// <param name="onClick">Pointer-up callback.</param>
        public void Initialize(int region, System.Action<int> onClick)
        {
            Region = region;
            clicked = onClick;
            if (button != null)
            {
                // Removing before adding keeps one listener when a tile is initialised again after
                // being stamped from the template.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
            // Hover starts hidden whatever state the stamped object carried.
            SetActive(hoverVisual, false);
        }

        /// <summary>
        /// Applies the region state. <paramref name="research"/> is non-null
        /// while the region is locked.
        /// </summary>
        /// <param name="open">Whether the region is open.</param>
        /// <param name="complete">Whether every seat is the player's.</param>
        /// <param name="containsSelection">Whether the selected market is
        /// inside.</param>
        /// <param name="regionName">Display name.</param>
        /// <param name="own">Player cafes.</param>
        /// <param name="rivals">Rival seats.</param>
        /// <param name="locked">All locked-language seats.</param>
        /// <param name="free">Free seats.</param>
        /// <param name="quota">Region quota.</param>
        /// <param name="research">Research name when locked.</param>
        public void Render(
            bool open, bool complete, bool containsSelection, string regionName,
            int own, int rivals, int locked, int free, int quota, string research)
        {
            // 0 = locked, 1 = open, 2 = open and complete; complete counts only for an open
            // region. Colours and visibility are rewritten only when this value changes.
            int state = !open ? 0 : (complete ? 2 : 1);
            SetText(nameText, ref lastName, regionName);
            if (state != lastState)
            {
                lastState = state;
                if (nameText != null)
                {
                    nameText.color = open ? openTextColor : lockedTextColor;
                }
                if (valueText != null)
                {
                    valueText.color = complete ? goldValueColor : openTextColor;
                }
                SetActive(goldFace, complete);
                SetActive(lockedStripe, !open);
                SetActive(lockRow, !open);
                if (bar != null)
                {
                    SetActive(bar.gameObject, open);
                }
                if (valueText != null)
                {
                    SetActive(valueText.gameObject, open);
                }
                // Restamp the value below.
                lastOwn = -1;
            }
            // Applied on every render because the selection moves independently of the region
            // state; a locked region never shows it.
            SetActive(selectedVisual, containsSelection && open);
            if (!open)
            {
                // A null research name leaves the previous lock text in place rather than clearing
                // it.
                if (research != null)
                {
                    SetText(lockText, ref lastLock, research);
                }
                // A locked region skips the value and the bar, so both keep their last content
                // while hidden.
                return;
            }
            // The fraction is re-formatted only when own or quota changes; SetText still skips the
            // label if the formatted string is unchanged.
            if (own != lastOwn || quota != lastQuota)
            {
                lastOwn = own;
                lastQuota = quota;
                SetText(valueText, ref lastValue, FranchiseWorldText.FractionTight(own, quota));
            }
            if (bar != null)
            {
                bar.Render(Region, own, rivals, locked, free);
            }
        }

        /// <summary>
        /// Sets the region's hint on the shared tooltip (P2.4): the owner's
        /// three-line region card — name, cafes, value.
        /// </summary>
        /// <param name="title">Region.</param>
        /// <param name="body">Cafes and value.</param>
        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        /// <summary>
        /// Drops the cached counts so the next render restamps unconditionally
        /// (P2.5 — after the last-known numbers are shown on a scene change,
        /// reopening must not skip on an unchanged count).
        /// </summary>
        public void ForgetText()
        {
            // Clears only the count cache; lastValue stays, so the label is rewritten only when
            // the freshly formatted string differs.
            lastOwn = -1;
            lastQuota = -1;
        }

        /// <summary>
        /// Hover lights the owner's hover stripe materials.
        /// </summary>
        /// <param name="eventData">Pointer data.</param>
        public void OnPointerEnter(PointerEventData eventData)
        {
            SetActive(hoverVisual, true);
        }

        /// <summary>
        /// Hover lifts.
        /// </summary>
        /// <param name="eventData">Pointer data.</param>
        public void OnPointerExit(PointerEventData eventData)
        {
            SetActive(hoverVisual, false);
        }

        private void OnDisable()
        {
            // Hover is dropped on disable so a tile shown again does not keep a lit hover from
            // before.
            SetActive(hoverVisual, false);
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void HandleClicked()
        {
            // Emits -1 if clicked before Initialize; a null callback is ignored.
            clicked?.Invoke(Region);
        }

        private static void SetText(TMPro.TMP_Text label, ref string last, string text)
        {
            // Ordinal compare against the cache; a null cache differs from any non-null text, so
            // the first real text is always written.
            if (label != null && !string.Equals(last, text, System.StringComparison.Ordinal))
            {
                last = text;
                label.text = text;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Touches the object only on a real change of its own active flag.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
