using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The world panel's speech card: a small dialog with the speaker's picture, a line of text and an OK button.
    // It holds no content of its own — whoever shows it brings the picture and the text, so the same card
    // serves the specialist statistics and every franchise hint.
    // Placement is set by whoever shows the card: near a point, at the globe screen's bottom-left or
    // bottom-right corner, or back at its default place.
    public sealed class FranchiseWorldHintCardView : MonoBehaviour
    {
        [SerializeField, Min(100f), Tooltip("Smallest window width, canvas units.")]
        private float minWidth = 760f;

        [SerializeField, Min(0f), Tooltip("Width of everything in the window except the line (border, icon, gaps).")]
        private float chromeWidth = 196f;

        [SerializeField, Min(0f), Tooltip("Gap between a corner-placed card and the globe screen's left and bottom edges, canvas units.")]
        private float cornerMargin = 24f;

        [SerializeField, Min(0f), Tooltip("Gap between a card in the bottom-right corner and the screen's right edge (leaves the zoom buttons free).")]
        private float cornerRightClearance = 140f;

        [Space]
        [SerializeField, Tooltip("The dialog window (its width follows the line). Bottom-centre pivot.")]
        private RectTransform window;

        [SerializeField, Tooltip("Title bar text.")]
        private TMP_Text titleText;

        [SerializeField, Tooltip("Icon left of the line.")]
        private Image icon;

        [SerializeField, Tooltip("The hint line (at most 8 words).")]
        private TMP_Text bodyText;

        [Space]
        [SerializeField, Tooltip("OK button.")]
        private Button okButton;

        [SerializeField, Tooltip("OK button label.")]
        private TMP_Text okLabel;

        private bool iconBoxKnown;
        private Vector2 iconBox;
        private Vector2 iconCentre;

        private bool homeKnown;
        private Vector2 home;

        public event Action OkPressed;

        public bool IsShown => window != null && window.gameObject.activeSelf;

        public Button OkButton => okButton;

        private void Awake()
        {
            if (okButton != null)
            {
                // The OK listener is added once here and removed in OnDestroy.
                okButton.onClick.AddListener(HandleOk);
            }
        }

        private void OnDestroy()
        {
            if (okButton != null)
            {
                okButton.onClick.RemoveListener(HandleOk);
            }
        }

        public void Show(Sprite sprite, string text)
        {
            if (window == null)
            {
                return;
            }
            if (titleText != null)
            {
                // Title and OK label are read again on every Show, so a language change applies at
                // the next card.
                titleText.text = Loc.Get("franchiseworld.hint.title");
            }
            if (okLabel != null)
            {
                okLabel.text = Loc.Get("franchiseworld.common.ok");
            }
            if (icon != null)
            {
                icon.sprite = sprite;
                // A null sprite hides the icon, and FitIcon still puts the original box back.
                icon.enabled = sprite != null;
                FitIcon(sprite);
            }

            float textWidth = 0f;
            if (bodyText != null)
            {
                bodyText.text = text;
                // Unbounded width and height give the width of the text as a single line.
                textWidth = bodyText.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;
            }
            // Width follows the line on an even pixel step (the window sits on half-pixel canvas steps).
            float width = Mathf.Max(minWidth, Mathf.Ceil((chromeWidth + textWidth) / 2f) * 2f);
            window.sizeDelta = new Vector2(width, window.sizeDelta.y);
            window.gameObject.SetActive(true);
        }

        // The picture is scaled by a whole factor and kept centred in the original box:
        // a fractional scale tears the pixels apart. A picture larger than the box keeps its own size.
        private void FitIcon(Sprite sprite)
        {
            RectTransform rect = icon.rectTransform;
            // The box and its centre are taken once, from the authored layout, never from a size
            // this method has set.
            if (!iconBoxKnown)
            {
                iconBoxKnown = true;
                iconBox = rect.sizeDelta;
                iconCentre = rect.anchoredPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - rect.pivot, rect.sizeDelta);
            }
            Vector2 box = iconBox;
            if (sprite != null && sprite.rect.width > 0f && sprite.rect.height > 0f)
            {
                // Box 96×96, sprite 40×30: min(2.4, 3.2) floors to 2, giving 80×60; a 120-wide
                // sprite floors to 0 and is held at 1.
                float scale = Mathf.Max(1f, Mathf.Floor(Mathf.Min(iconBox.x / sprite.rect.width, iconBox.y / sprite.rect.height)));
                box = new Vector2(sprite.rect.width * scale, sprite.rect.height * scale);
            }
            rect.sizeDelta = box;
            rect.anchoredPosition = iconCentre - Vector2.Scale(new Vector2(0.5f, 0.5f) - rect.pivot, box);
        }

        public void PlaceNear(Vector3 worldPoint, float gap)
        {
            if (window == null || window.parent is not RectTransform parent)
            {
                return;
            }
            // Home is captured before the first move, so PlaceDefault can return to the authored
            // spot.
            RememberHome();
            // The card sits right of the point by the gap, or left of it when it would leave the area;
            // it is centred on the point vertically and kept 16 units inside the area.
            Vector2 local = parent.InverseTransformPoint(worldPoint);
            Rect area = parent.rect;
            Vector2 size = window.sizeDelta;
            float left = local.x + gap;
            if (left + size.x > area.xMax - 16f)
            {
                left = local.x - gap - size.x;
            }
            // After the flip, the card is still clamped to stay 16 units inside both side edges.
            left = Mathf.Clamp(left, area.xMin + 16f, area.xMax - 16f - size.x);
            float bottom = Mathf.Clamp(local.y - size.y * 0.5f, area.yMin + 16f, area.yMax - 16f - size.y);

            // The window's bottom centre relative to the parent's horizontal centre and bottom edge,
            // rounded to an even step (the window sits on a half-pixel canvas grid).
            Vector2 centred = new Vector2(left + size.x * 0.5f - area.center.x, bottom - area.yMin);
            window.anchoredPosition = new Vector2(Mathf.Round(centred.x / 2f) * 2f, Mathf.Round(centred.y / 2f) * 2f);
        }

        // A card in the screen's bottom-left (right false) or bottom-right (right true) corner,
        // independent of the speaker's place and kept clear of the globe screen's corner buttons.
        public void PlaceCorner(bool right)
        {
            if (window == null || window.parent is not RectTransform parent)
            {
                return;
            }
            RememberHome();
            Rect area = parent.rect;
            float halfWidth = window.sizeDelta.x * 0.5f;

            // Area 1920 wide, window 760: right gives 960 − 140 − 380 = 440; left gives −960 + 24
            // + 380 = −556.
            float centreX = right
                ? area.width * 0.5f - cornerRightClearance - halfWidth
                : -area.width * 0.5f + cornerMargin + halfWidth;
            window.anchoredPosition = new Vector2(Mathf.Round(centreX / 2f) * 2f, cornerMargin);
        }

        // Back to the card's original place.
        public void PlaceDefault()
        {
            // If this is the first placement call, the current position becomes home and is kept.
            RememberHome();
            if (window != null)
            {
                window.anchoredPosition = home;
            }
        }

        private void RememberHome()
        {
            if (!homeKnown && window != null)
            {
                homeKnown = true;
                home = window.anchoredPosition;
            }
        }

        public void Hide()
        {
            if (window != null && window.gameObject.activeSelf)
            {
                window.gameObject.SetActive(false);
            }
        }

        private void HandleOk()
        {
            // Hiding first lets an OkPressed handler show the card again at once.
            Hide();
            OkPressed?.Invoke();
        }
    }
}
