/*
 * Builds Windows 98 styled UGUI pieces from a SolitaireTheme's sprites and font, using SyveTraUi
 * helpers: framed windows with an optional close button, push buttons, hidden message boxes, and
 * integer input fields. Each builder returns its root component and hands back inner parts such as
 * the title text, the label or the box rect through out parameters, so the caller can fill them
 * in. ReadInt reads a number back out of a field made by CreateNumberField.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    internal static class Win98WindowChrome
    {
        public const float WindowFramePixelsPerUnitMultiplier = 0.66f;
        public const float ChromePixelsPerUnitMultiplier = 0.5208333f;
        public const float TitleBarHeight = 92f;
        public const float ButtonHeight = 64f;
        public const float SidePadding = 24f;
        public static readonly Color TextBlack = new(0f, 0f, 0f, 1f);

        /// <summary>
        /// The window is centred on its parent and moved vertically by offsetY. A null onClose
        /// gives a window with a title bar but no close button.
        /// </summary>
        public static Image CreateWindow(SolitaireTheme theme, string name, Transform parent, Vector2 size, float offsetY, UnityAction onClose, out TextMeshProUGUI title)
        {
            var window = SyveTraUi.CreateSliced(name, parent, theme.WindowFrameSprite, WindowFramePixelsPerUnitMultiplier);
            var rect = window.rectTransform;
            rect.anchorMin = new Vector2(.5f, .5f);
            rect.anchorMax = new Vector2(.5f, .5f);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(0f, offsetY);
            rect.sizeDelta = size;

            title = SyveTraUi.CreateText("TitleTXT", rect, theme.WindowFont, null, 48f, Color.white, TextAlignmentOptions.MidlineLeft);
            var titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(.5f, 1f);
            // The title stretches across the top, so its width is the window width minus 116, and
            // it is 74 tall. The centred pivot plus the -30 x offset makes the left inset 58-30=28
            // and the right inset 58+30=88. That right gap leaves room for the 64-wide close
            // button set 12 in from the right edge, which needs 76.
            titleRect.sizeDelta = new Vector2(-116f, 74f);
            titleRect.anchoredPosition = new Vector2(-30f, -6f);

            if (onClose != null)
            {
                var close = SyveTraUi.CreateSliced("CloseButton", rect, theme.WindowButtonSprite, ChromePixelsPerUnitMultiplier);
                var closeRect = close.rectTransform;
                closeRect.anchorMin = new Vector2(1f, 1f);
                closeRect.anchorMax = new Vector2(1f, 1f);
                closeRect.pivot = new Vector2(1f, 1f);
                closeRect.sizeDelta = new Vector2(ButtonHeight, ButtonHeight);
                closeRect.anchoredPosition = new Vector2(-12f, -12f);
                // The close icon fills the whole button face.
                SyveTraUi.Stretch(SyveTraUi.CreateImage("Icon", closeRect, theme.WindowCloseIconSprite, Color.white, false).rectTransform);
                var button = SyveTraUi.AddButton(close);
                button.onClick.AddListener(onClose);
                ButtonClickSfx.Ensure(button);
            }

            return window;
        }

        public static Button CreatePushButton(SolitaireTheme theme, string name, Transform parent, float x, float y, float width, float height, out TextMeshProUGUI label)
        {
            var image = SyveTraUi.CreateSliced(name, parent, theme.PushButtonSprite, ChromePixelsPerUnitMultiplier);
            SyveTraUi.PlaceTopLeft(image.rectTransform, x, y, width, height);
            var button = SyveTraUi.AddButton(image);
            // The sprite swap for the pressed state is set up only when the theme has a pressed
            // sprite. Otherwise the button keeps the transition that AddButton gave it.
            if (theme.PushButtonPressedSprite != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                var state = button.spriteState;
                state.pressedSprite = theme.PushButtonPressedSprite;
                button.spriteState = state;
            }
            ButtonClickSfx.Ensure(button);
            label = SyveTraUi.CreateText("Label", image.rectTransform, theme.WindowFont, null, 34f, TextBlack, TextAlignmentOptions.Center);
            SyveTraUi.Stretch(label.rectTransform);
            return button;
        }

        public static GameObject CreateMessageBox(SolitaireTheme theme, string name, RectTransform parent, Vector2 size, out RectTransform box, out TextMeshProUGUI title)
        {
            // The overlay is fully transparent and stretched over the parent, and the frame is
            // centred on it.
            var overlay = SyveTraUi.CreateImage(name, parent, null, new Color(0f, 0f, 0f, 0f));
            SyveTraUi.Stretch(overlay.rectTransform);
            var frame = SyveTraUi.CreateSliced("MessageBox", overlay.rectTransform, theme.WindowFrameSprite, WindowFramePixelsPerUnitMultiplier);
            box = frame.rectTransform;
            box.anchorMin = new Vector2(.5f, .5f);
            box.anchorMax = new Vector2(.5f, .5f);
            box.pivot = new Vector2(.5f, .5f);
            box.anchoredPosition = Vector2.zero;
            box.sizeDelta = size;
            title = SyveTraUi.CreateText("TitleTXT", box, theme.WindowFont, null, 44f, Color.white, TextAlignmentOptions.MidlineLeft);
            var titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(.5f, 1f);
            // The title is 60 narrower than the box and centred, which leaves a 30 inset on each
            // side.
            titleRect.sizeDelta = new Vector2(-60f, 74f);
            titleRect.anchoredPosition = new Vector2(0f, -6f);
            // The message box is returned inactive, so the caller must activate the returned
            // object to show it.
            overlay.gameObject.SetActive(false);
            return overlay.gameObject;
        }

        public static TMP_InputField CreateNumberField(SolitaireTheme theme, string name, Transform parent, float x, float y, float width, float height, int characterLimit)
        {
            var image = SyveTraUi.CreateSliced(name, parent, theme.InnerFrameSprite, ChromePixelsPerUnitMultiplier);
            SyveTraUi.PlaceTopLeft(image.rectTransform, x, y, width, height);
            var field = image.gameObject;
            // The object stays inactive while the TMP_InputField is added and wired. Its
            // enable-time setup then runs only after the viewport, text component and font are
            // assigned, when it is reactivated at the end.
            field.SetActive(false);

            var textArea = SyveTraUi.CreateRect("TextArea", image.rectTransform);
            SyveTraUi.Stretch(textArea);
            // These offsets pad the text 14 units from the left and right edges and 6 from the top
            // and bottom.
            textArea.offsetMin = new Vector2(14f, 6f);
            textArea.offsetMax = new Vector2(-14f, -6f);
            // The mask clips text that scrolls past the padded area.
            textArea.gameObject.AddComponent<RectMask2D>();

            var text = SyveTraUi.CreateText("Text", textArea, theme.WindowFont, null, 34f, TextBlack, TextAlignmentOptions.MidlineLeft);
            SyveTraUi.Stretch(text.rectTransform);
            var input = field.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textViewport = textArea;
            input.textComponent = text;
            input.fontAsset = theme.WindowFont;
            input.pointSize = 34f;
            // IntegerNumber limits typing to digits and a leading minus sign, but the field can
            // still be empty or only "-".
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = characterLimit;
            input.caretColor = TextBlack;
            input.customCaretColor = true;
            input.selectionColor = new Color32(0, 0, 128, 160);
            field.SetActive(true);
            return input;
        }

        public static int ReadInt(TMP_InputField field, int fallback)
        {
            // A null field, empty or partial text, or a value outside the int range all make
            // TryParse fail and return the fallback. For example, "42" gives 42, and "" or "-"
            // gives the fallback. The invariant culture keeps parsing the same whatever the device
            // locale.
            return field != null && int.TryParse(field.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }
    }
}
