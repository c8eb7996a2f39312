/*
 * Renders one franchise-world panel button and reports pointer events back to the panel that owns
 * it. The panel calls Initialize once with its click, hover and blocked-click call-backs, then
 * SetAction to say what the button does. On each refresh it calls Render or RenderPrice with a
 * state and a label. The view caches the last text, price, fix name and icon, so repeated
 * refreshes only touch what changed. Enabled clicks go through the UGUI Button to HandleClicked,
 * while clicks on a cash-short or locked button arrive through OnPointerClick and the blocked
 * call-back. Tooltip text is pulled through GetTooltipTitle and GetTooltipBody, and the body can
 * append a live cash line.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// One panel button. The view only renders; the panel says what the button does
    /// (<see cref="SetAction"/>) and decides whether it is available — the client never
    /// decides an outcome.
    /// </summary>
    public sealed class FranchiseWorldActionButtonView : MonoBehaviour, IPointerEnterHandler,
        IPointerExitHandler, IPointerClickHandler, ITooltipProvider
    {
        [SerializeField, Tooltip("Hovering shows what the purchase would change (bar ghost, pulsing markets on the globe).")] private bool showsGhost = true;
        [SerializeField, Tooltip("Optional text key for a price label with words, {0} = the price (e.g. \"Hire {0}\"). Empty: the price alone.")] private string priceFormatKey = string.Empty;
        [SerializeField, Tooltip("The UGUI button.")] private Button button;
        [SerializeField, Tooltip("Price or action label.")] private TMP_Text label;
        [Header("Label colours")]
        [SerializeField, Tooltip("Label colour of an enabled button.")] private Color normalColor = Color.black;
        [SerializeField, Tooltip("Label colour when only money is missing.")] private Color cashShortColor = new Color32(176, 0, 0, 255);
        [SerializeField, Tooltip("Label colour of a locked button.")] private Color lockedColor = new Color32(128, 128, 128, 255);
        [SerializeField, Tooltip("Optional icon left of the label (flag, Trial CD, storefront).")] private Image icon;
        [SerializeField, Tooltip("Padlock shown while a requirement other than money is missing.")] private Image lockIcon;
        [SerializeField, Min(0f), Tooltip("Gap between the icon and the label of an icon button.")] private float iconGap = 12f;
        [SerializeField, Tooltip("The owner's UpgradeAvailable glow, shown while the action can be done.")] private GameObject affordableGlow;
        [SerializeField, Tooltip("Pressed look of an action that is on (Focus here).")] private GameObject pressedVisual;
        [SerializeField, Tooltip("His pressed face, held for one short step after a click (P2.2: the click re-renders the button at once).")] private FranchiseWorldFlash pressFlash;
        [SerializeField, Tooltip("Tooltip trigger on the button.")] private TooltipTriggerView tooltip;
        [SerializeField, Tooltip("Click sound of the button (purchase buttons use the SpendMoney clips).")] private ButtonClickSfx clickSfx;
        [SerializeField, Tooltip("Icon button: the icon (or the padlock in its place) and the label are centred in the button as one group.")] private bool centreIconGroup;

        /// <summary>
        /// Call-backs from Initialize; each is null-checked before use, so a button that was never
        /// initialized still renders but ignores input.
        /// </summary>
        private Action<FranchiseWorldActionButtonView> clicked;
        private Action<FranchiseWorldActionButtonView, bool> hovered;
        private Action<FranchiseWorldActionButtonView, PointerEventData> blockedClicked;
        /// <summary>
        /// Last key CentreGroup laid out with; int.MinValue so the first call does the layout.
        /// </summary>
        private int groupKey = int.MinValue;
        /// <summary>
        /// Label text last written; Render skips the label when the same text comes again, and
        /// RenderPrice reuses it when nothing moved.
        /// </summary>
        private string lastText;
        private BigDouble lastPrice;
        /// <summary>
        /// True while the label holds the price in lastPrice; Render clears it whenever the text
        /// changes and ForgetText clears it on demand, forcing the next RenderPrice to reformat.
        /// </summary>
        private bool priceShown;
        /// <summary>
        /// Fix name of the last fix-and-price label, compared so a new fix at the same price still
        /// rewrites the label.
        /// </summary>
        private string lastFixName;
        /// <summary>
        /// Sprite last assigned to the icon, so icon.sprite is only set when it changes.
        /// </summary>
        private Sprite lastIcon;
        /// <summary>
        /// Pointer-over flag; cleared when the button hides or is disabled so the panel is not left
        /// with a hover on an invisible button.
        /// </summary>
        private bool hovering;
        private string tipTitle = string.Empty;
        private string tipBody = string.Empty;
        /// <summary>
        /// Supplies the current cash each time the tooltip body is read; null means no cash row.
        /// </summary>
        private Func<BigDouble> cashSource;

        public FranchiseWorldActionKind Kind { get; private set; }
        /// <summary>
        /// -1 until SetAction gives the button a target.
        /// </summary>
        public int Target { get; private set; } = -1;
        public FranchiseWorldButtonState State { get; private set; }
        /// <summary>Hovering shows a ghost and pulses markets — never for Focus or Promotion.</summary>
        public bool ShowsGhost { get { return showsGhost; } }
        public bool IsHovered { get { return hovering; } }
        public Button Button { get { return button; } }

        public void Initialize(Action<FranchiseWorldActionButtonView> onClick, Action<FranchiseWorldActionButtonView, bool> onHover,
            Action<FranchiseWorldActionButtonView, PointerEventData> onBlockedClick)
        {
            clicked = onClick;
            hovered = onHover;
            blockedClicked = onBlockedClick;
            if (button != null)
            {
                // Removing before adding keeps HandleClicked registered once, even when Initialize
                // runs again.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        /// <summary>What the button does, set by the panel that adds it.</summary>
        public void SetAction(FranchiseWorldActionKind kind, int target)
        {
            Kind = kind;
            Target = target;
        }

        public void Render(FranchiseWorldButtonState state, string text)
        {
            Render(state, text, null);
        }

        /// <summary>
        /// Label and state. <see cref="FranchiseWorldButtonState.CashShort"/> is not
        /// interactable, but a click on it still reaches the panel through the blocked
        /// call-back, which answers with the missing money (P2.2); the view only paints
        /// it in the other colour.
        /// </summary>
        public void Render(FranchiseWorldButtonState state, string text, Sprite iconSprite)
        {
            // The state is stored even for Hidden, so OnPointerClick and GetTooltipBody always see
            // the latest one.
            State = state;
            bool shown = state != FranchiseWorldButtonState.Hidden;
            // Hidden deactivates the whole object, which fires OnDisable and reports the end of a
            // hover; the early return leaves the other visuals as they were for the next showing.
            if (gameObject.activeSelf != shown) gameObject.SetActive(shown);
            if (!shown)
            {
                // Clearing again covers an object that was already inactive, where
                // SetActive(false) does not run OnDisable.
                hovering = false;
                return;
            }
            // Only Ready, Plain and On let the UGUI Button fire; CashShort and Locked stay visible
            // but send their clicks through OnPointerClick instead.
            bool interactable = state == FranchiseWorldButtonState.Ready ||
                state == FranchiseWorldButtonState.Plain ||
                state == FranchiseWorldButtonState.On;
            if (button != null && button.interactable != interactable) button.interactable = interactable;
            // Glow for Ready only, pressed look for On only, padlock for Locked only.
            SetActive(affordableGlow, state == FranchiseWorldButtonState.Ready);
            SetActive(pressedVisual, state == FranchiseWorldButtonState.On);
            if (lockIcon != null) SetActive(lockIcon.gameObject, state == FranchiseWorldButtonState.Locked);
            if (icon != null)
            {
                if (iconSprite != lastIcon)
                {
                    lastIcon = iconSprite;
                    icon.sprite = iconSprite;
                }
                // A locked button hides its icon because the padlock takes its place; a null
                // sprite hides it too.
                SetActive(icon.gameObject, iconSprite != null && state != FranchiseWorldButtonState.Locked);
            }
            if (label != null)
            {
                // A null text keeps the current label, which is how state-only refreshes reuse the
                // cached text; new text resets priceShown because the label no longer holds the
                // cached price.
                if (text != null && !string.Equals(lastText, text, StringComparison.Ordinal))
                {
                    lastText = text;
                    label.text = text;
                    priceShown = false;
                }
                // Locked wins over CashShort; every other state uses the normal colour.
                Color want = state == FranchiseWorldButtonState.Locked
                    ? lockedColor
                    : state == FranchiseWorldButtonState.CashShort ? cashShortColor : normalColor;
                if (label.color != want) label.color = want;
                // Bold marks the On state; the style can change the label width, which is why
                // CentreGroup's key includes it.
                FontStyles bold = state == FranchiseWorldButtonState.On ? FontStyles.Bold : FontStyles.Normal;
                if (label.fontStyle != bold) label.fontStyle = bold;
            }
            // Runs last because CentreGroup reads the final active state of the icon and padlock
            // and the label's text and style.
            if (centreIconGroup) CentreGroup();
        }

        private void CentreGroup()
        {
            // The padlock is the tile while it is visible, else the icon if shown, else no tile is
            // passed.
            bool locked = lockIcon != null && lockIcon.gameObject.activeSelf;
            Image tile = locked ? lockIcon : (icon != null && icon.gameObject.activeSelf ? icon : null);
            // The key mixes the text hash, the tile kind (0 none, 1 padlock, 2 icon) and boldness;
            // for example, a bold label with a visible icon gives hash*31 + 14 + 1. The layout is
            // redone only when this key changes.
            int key = (lastText != null ? lastText.GetHashCode() : 0) * 31 + (tile == null ? 0 : locked ? 1 : 2) * 7 +
                (label != null && label.fontStyle == FontStyles.Bold ? 1 : 0);
            // Without a label or a RectTransform the key is not stored, so the layout is tried
            // again on the next render.
            if (key == groupKey || label == null) return;
            RectTransform rt = transform as RectTransform;
            if (rt == null) return;
            groupKey = key;
            // The button's current width is the space the icon, gap and label are centred in.
            FranchiseWorldMetrics.CentreIconLabel(tile != null ? tile.rectTransform : null, label, rt.rect.width, iconGap);
        }

        /// <summary>Label with the formatted price, re-rendered only when the price moves.</summary>
        public void RenderPrice(FranchiseWorldButtonState state, BigDouble price)
        {
            // A hidden button keeps its cached label, so it reappears with the same text.
            if (state == FranchiseWorldButtonState.Hidden)
            {
                Render(state, lastText);
                return;
            }
            // The price is formatted only on the first call, after a text change or ForgetText, or
            // when the price differs; otherwise only the state is refreshed with the cached text.
            if (!priceShown || price != lastPrice)
            {
                string money = FranchiseWorldText.Money(price);
                Render(state, string.IsNullOrEmpty(priceFormatKey) ? money : Loc.Format(priceFormatKey, money));
                // Set after Render, because Render's text change has just cleared priceShown.
                priceShown = true;
                lastPrice = price;
            }
            else Render(state, lastText);
        }

        /// <summary>
        /// Label with the formatted fix and its price, re-rendered only when one moves
        /// (B2.2: one button per kind, the repair that costs, named on it).
        /// </summary>
        public void RenderPrice(FranchiseWorldButtonState state, BigDouble price, string fixName)
        {
            // Without a fix name this is the plain price label; Hidden also defers to it so the
            // cached text is kept.
            if (state == FranchiseWorldButtonState.Hidden || string.IsNullOrEmpty(fixName))
            {
                RenderPrice(state, price);
                return;
            }
            // A changed price, a changed fix name or a forgotten label each force the combined
            // fix-and-price label to be rebuilt.
            if (!priceShown || price != lastPrice || !string.Equals(lastFixName, fixName, StringComparison.Ordinal))
            {
                Render(state, Loc.Format("franchiseworld.format.fix_price", fixName, FranchiseWorldText.Money(price)));
                priceShown = true;
                lastPrice = price;
                lastFixName = fixName;
            }
            else Render(state, lastText);
        }

        /// <summary>Tints the button icon (B2.2: a repair button shows the fix's coloured icon).</summary>
        public void SetIconTint(Color tint)
        {
            if (icon != null && icon.color != tint) icon.color = tint;
        }

        public void ForgetText()
        {
            // Only the price cache is dropped; lastText stays, and the next RenderPrice reformats
            // the price even if it is unchanged.
            priceShown = false;
        }

        /// <summary>Tooltip content from the catalog texts (L01.6 keys), filled by the panel.</summary>
        public void SetTooltip(string title, string body)
        {
            // Null is stored as empty for the getters, while the trigger receives the values as
            // given.
            tipTitle = title ?? string.Empty;
            tipBody = body ?? string.Empty;
            if (tooltip != null) tooltip.SetTooltipContent(title, body);
        }

        /// <summary>Lets a priced button add the live cash row while it is enabled.</summary>
        public void SetCashSource(Func<BigDouble> source)
        {
            cashSource = source;
        }

        public string GetTooltipTitle()
        {
            return tipTitle;
        }

        public string GetTooltipBody()
        {
            // The cash line appears only when a price label is showing, a cash source is set and
            // the state is Ready or CashShort; every other state shows the plain body.
            bool live = priceShown && cashSource != null &&
                (State == FranchiseWorldButtonState.Ready || State == FranchiseWorldButtonState.CashShort);
            if (!live) return tipBody;
            // Cash is read on each call, not cached.
            string line = FranchiseWorldText.PriceLine(lastPrice, cashSource());
            // An empty body leaves the price line on its own; otherwise the price line goes on a
            // new line below the body.
            return string.IsNullOrEmpty(tipBody) ? line : tipBody + "\n" + line;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovering = true;
            if (hovered != null) hovered(this, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovering = false;
            if (hovered != null) hovered(this, false);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only left clicks count; enabled states are ignored here because the Button's onClick
            // already handles them through HandleClicked.
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left) return;
            if (State == FranchiseWorldButtonState.CashShort || State == FranchiseWorldButtonState.Locked)
            {
                if (blockedClicked != null) blockedClicked(this, eventData);
            }
        }

        private void OnDisable()
        {
            // Disabling while hovered, as when Render hides the button, tells the panel the hover
            // ended so its hover preview does not linger.
            if (!hovering) return;
            hovering = false;
            if (hovered != null) hovered(this, false);
        }

        private void OnDestroy()
        {
            // Unhooks the listener that Initialize added.
            if (button != null) button.onClick.RemoveListener(HandleClicked);
        }

        private void HandleClicked()
        {
            // The sound plays before the call-back, which may change the button's state, and the
            // flash starts before the panel re-renders the button.
            if (clickSfx != null) clickSfx.PlayClickSfxBeforeStateChanges();
            if (pressFlash != null) pressFlash.Play();
            if (clicked != null) clicked(this);
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Null-safe, and only calls SetActive when the state really changes.
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }
    }
}
