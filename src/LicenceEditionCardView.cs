/*
 * Draws one edition card in the state given by the Details page and forwards price-button clicks
 * to a buy action. Initialize sets that action and stretches the price button across the card.
 * Render then sets sprites, colours, the owned group, the price button's state and the tooltip on
 * each call. A lock icon is built from Resources the first time the card is shown locked, and is
 * reused after that.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One edition card on the Details page. Renders one of three looks: owned (Owned
    /// group), the next purchasable one (price button), and locked (disabled look with no
    /// price).
    /// </summary>
    public sealed class LicenceEditionCardView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Edition this card shows.")]
        private LicenceEdition edition = LicenceEdition.Shareware;

        [SerializeField]
        [Tooltip("Card background image.")]
        private Image cardImage;

        [Header("Look")]
        [SerializeField]
        [Tooltip("Card sprite while owned (pressed Win98 button).")]
        private Sprite ownedCardSprite;

        [SerializeField]
        [Tooltip("Card sprite while not owned.")]
        private Sprite normalCardSprite;

        [SerializeField]
        [Tooltip("Edition icon.")]
        private Image iconImage;

        [SerializeField]
        [Tooltip("Price button sprite for the next purchasable edition.")]
        private Sprite priceButtonSprite;

        [SerializeField]
        [Tooltip("Price button sprite for locked editions.")]
        private Sprite lockedButtonSprite;

        [SerializeField]
        [Tooltip("Text colour of available cards.")]
        private Color normalTextColor = Color.black;

        /// <summary>
        /// Used both for locked card text and for any price the player cannot buy right now.
        /// </summary>
        [SerializeField]
        [Tooltip("Text colour of locked cards and unaffordable prices.")]
        private Color disabledTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        [SerializeField]
        [Tooltip("Icon alpha on locked cards.")]
        [Range(0f, 1f)]
        private float lockedIconAlpha = 0.45f;

        [SerializeField]
        [Tooltip("Edition name label.")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("Edition bonus label.")]
        private TMP_Text bonusText;

        [SerializeField]
        [Tooltip("Check + Owned group, visible while the edition is owned.")]
        private GameObject ownedRoot;

        [SerializeField]
        [Tooltip("Price button, visible while the edition is not owned.")]
        private Button priceButton;

        [SerializeField]
        [Tooltip("Price button background image.")]
        private Image priceButtonImage;

        [SerializeField]
        [Tooltip("Price label on the price button.")]
        private TMP_Text priceText;

        [SerializeField]
        [Tooltip("Tooltip trigger on the card.")]
        private TooltipTriggerView tooltip;

        private const string LockIconResourcePath = "InternetCafeIdle/Licences/LicenceEditionLock";
        /// <summary>
        /// Scales the lock sprite's pixel size into UI units. For example, a 10 by 12 sprite
        /// becomes 30 by 36.
        /// </summary>
        private const float LockIconUnitsPerArtPixel = 3f;

        private Action buyCallback;
        private Image lockIcon;
        /// <summary>
        /// Set to true on the first attempt to build the icon, even if that attempt fails, so
        /// Resources.Load runs at most once per card.
        /// </summary>
        private bool lockIconResolved;

        public int Edition => (int)edition;

        public void Initialize(Action onBuy)
        {
            buyCallback = onBuy;
            if (priceButton != null)
            {
                // Removing before adding keeps a repeated Initialize from registering the buy
                // handler twice.
                priceButton.onClick.RemoveListener(HandleBuyClicked);
                priceButton.onClick.AddListener(HandleBuyClicked);
            }

            StretchPriceButton();
        }

        /// <summary>
        /// Stretches a top-left-anchored price button across the card, keeping the same
        /// margin on both sides as below it, and widens its price label to match.
        /// </summary>
        private void StretchPriceButton()
        {
            RectTransform card = transform as RectTransform;
            RectTransform buy = priceButton != null
                ? priceButton.transform as RectTransform : null;
            // Only a direct child anchored and pivoted at the top-left point is adjusted. Any
            // other layout is left untouched.
            if (card == null || buy == null || buy.parent != card || !IsTopLeftPoint(buy))
            {
                return;
            }

            // The margin is the gap between the button's bottom and the card's bottom, and it is
            // reused as the side margin. Example: a card 160 by 100 with a button at y -60 that is
            // 30 tall has its bottom at 90, so the margin is 10. The button then moves to x 10
            // with a width of 140.
            float margin = Mathf.Max(
                0f,
                card.rect.height - (-buy.anchoredPosition.y + buy.sizeDelta.y));
            float width = Mathf.Max(0f, card.rect.width - (2f * margin));
            // A button that touches the card's bottom edge, or a card too narrow for two margins,
            // leaves the layout unchanged.
            if (width <= 0f || margin <= 0f)
            {
                return;
            }

            buy.anchoredPosition = new Vector2(margin, buy.anchoredPosition.y);
            buy.sizeDelta = new Vector2(width, buy.sizeDelta.y);
            RectTransform priceRect = priceText != null ? priceText.rectTransform : null;
            // The price label is widened only when it is a top-left point child of the button, so
            // it spans the new width.
            if (priceRect != null && priceRect.parent == buy && IsTopLeftPoint(priceRect))
            {
                priceRect.sizeDelta = new Vector2(width, priceRect.sizeDelta.y);
            }
        }

        private static bool IsTopLeftPoint(RectTransform rect)
        {
            return rect.anchorMin == new Vector2(0f, 1f)
                && rect.anchorMax == new Vector2(0f, 1f)
                && rect.pivot == new Vector2(0f, 1f);
        }

        public void Render(
            LicenceEditionCardState state,
            string editionName,
            string bonus,
            string price,
            bool affordable,
            string tooltipBody)
        {
            bool owned = state == LicenceEditionCardState.Owned;
            bool locked = state == LicenceEditionCardState.Locked;
            // Owned and Next cards use the normal text colour, and only Locked cards are greyed.
            Color textColor = locked ? disabledTextColor : normalTextColor;

            SetSprite(cardImage, owned ? ownedCardSprite : normalCardSprite);
            if (iconImage != null)
            {
                Color iconColor = iconImage.color;
                // Only the icon's alpha changes, and its RGB tint is kept.
                iconColor.a = locked ? lockedIconAlpha : 1f;
                iconImage.color = iconColor;
            }

            SetText(titleText, editionName, textColor);
            SetText(bonusText, bonus, textColor);

            if (ownedRoot != null && ownedRoot.activeSelf != owned)
            {
                ownedRoot.SetActive(owned);
            }

            if (priceButton != null)
            {
                // The button should be active exactly when the edition is not owned. Equality here
                // means the two are out of step, so the active state is flipped.
                if (priceButton.gameObject.activeSelf == owned)
                {
                    priceButton.gameObject.SetActive(!owned);
                }

                priceButton.interactable = state == LicenceEditionCardState.Next && affordable;
            }

            SetSprite(priceButtonImage, locked ? lockedButtonSprite : priceButtonSprite);
            // Locked cards show no price. A visible price uses the normal colour only when it
            // belongs to the Next card and is affordable.
            SetText(
                priceText,
                locked ? string.Empty : price,
                state == LicenceEditionCardState.Next && affordable
                    ? normalTextColor : disabledTextColor);
            SetLockIconVisible(locked);

            if (tooltip != null)
            {
                tooltip.SetTooltipContent(editionName, tooltipBody);
            }
        }

        private void SetLockIconVisible(bool visible)
        {
            // Before the icon exists, hiding is a no-op because there is nothing to hide. The
            // first request to show it builds the icon.
            if (!lockIconResolved)
            {
                if (!visible)
                {
                    return;
                }

                lockIconResolved = true;
                lockIcon = CreateLockIcon();
            }

            if (lockIcon != null && lockIcon.gameObject.activeSelf != visible)
            {
                lockIcon.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Builds the lock icon at runtime, centred on the price button.
        /// </summary>
        private Image CreateLockIcon()
        {
            // A missing sprite or price button returns null, and since the attempt is marked as
            // resolved, this card never shows a lock icon.
            Sprite sprite = Resources.Load<Sprite>(LockIconResourcePath);
            RectTransform buttonRect = priceButton != null
                ? priceButton.transform as RectTransform : null;
            if (sprite == null || buttonRect == null)
            {
                return null;
            }

            GameObject lockObject = new GameObject(
                "LockIcon", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)lockObject.transform;
            // With worldPositionStays false, the local anchors, position and size set below are
            // taken relative to the price button.
            rect.SetParent(buttonRect, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = sprite.rect.size * LockIconUnitsPerArtPixel;

            Image icon = lockObject.GetComponent<Image>();
            icon.sprite = sprite;
            // The icon is excluded from pointer raycasts.
            icon.raycastTarget = false;
            return icon;
        }

        private void OnDestroy()
        {
            if (priceButton != null)
            {
                priceButton.onClick.RemoveListener(HandleBuyClicked);
            }
        }

        private void HandleBuyClicked()
        {
            buyCallback?.Invoke();
        }

        private static void SetSprite(Image image, Sprite sprite)
        {
            // A null sprite leaves the image's current sprite in place. Otherwise the sprite is
            // assigned only when it differs.
            if (image != null && sprite != null && image.sprite != sprite)
            {
                image.sprite = sprite;
            }
        }

        private static void SetText(TMP_Text text, string value, Color color)
        {
            // Unassigned labels are skipped. Otherwise both the text and the colour are set on
            // every call.
            if (text == null)
            {
                return;
            }

            text.text = value;
            text.color = color;
        }
    }
}
