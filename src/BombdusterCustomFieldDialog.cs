/*
 * Builds a small number form once, then reuses it by showing and hiding its root. Show fills the
 * three fields from the current board, stores the callback, brings the dialog to the front and
 * pushes the box back on screen. OK, or Enter in the mine field, reads the fields, clamps them
 * through BombdusterService, hides the dialog and hands the result to the stored callback, while
 * Cancel only hides. RefreshTexts localises every label and runs on each Show.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Windows-styled modal that collects a custom Bombduster board's height,
    /// width and mine count. Built entirely from code with the
    /// <c>Win98WindowChrome</c> message-box chrome and the Solitaire theme's
    /// assets. OK clamps the entered values into a board configuration and
    /// passes it on; Cancel just hides the dialog.
    /// </summary>
    internal sealed class BombdusterCustomFieldDialog
    {
        private const string TitleKey = "bombduster.custom.title";
        private const string HeightKey = "bombduster.custom.height";
        private const string WidthKey = "bombduster.custom.width";
        private const string MinesKey = "bombduster.custom.mines";
        private const string OkKey = "bombduster.custom.ok";
        private const string CancelKey = "bombduster.custom.cancel";

        private const float DialogWidth = 760f;
        private const float DialogHeight = 560f;
        private const float RowHeight = 72f;
        private const float RowGap = 20f;

        private readonly GameObject root;
        private readonly RectTransform box;
        private readonly TextMeshProUGUI titleLabel;
        private readonly TextMeshProUGUI heightLabel;
        private readonly TextMeshProUGUI widthLabel;
        private readonly TextMeshProUGUI minesLabel;
        private readonly TextMeshProUGUI okLabel;
        private readonly TextMeshProUGUI cancelLabel;
        private readonly TMP_InputField heightField;
        private readonly TMP_InputField widthField;
        private readonly TMP_InputField minesField;
        /// <summary>
        /// Callback from the latest Show; Hide and Cancel leave it set.
        /// </summary>
        private Action<BombdusterBoardConfig> confirmed;

        private BombdusterCustomFieldDialog(SolitaireTheme theme, RectTransform parent)
        {
            root = Win98WindowChrome.CreateMessageBox(theme, "BombdusterCustomFieldDialog", parent, new Vector2(DialogWidth, DialogHeight), out box, out titleLabel);
            // Ignored by any layout group on the parent, so the dialog keeps its own placement.
            root.AddComponent<LayoutElement>().ignoreLayout = true;

            const float dialogInset = 56f;
            const float fieldX = 400f;

            // Rows start 128 units from the top and step by 92 (72-unit row plus 20 gap): 128, 220
            // and 312.
            float y = 128f;
            heightLabel = CreateLabel(theme, box, "HeightLabel", dialogInset, y);
            heightField = Win98WindowChrome.CreateNumberField(theme, "HeightField", box, fieldX, y, 220f, RowHeight, 2);
            y += RowHeight + RowGap;
            widthLabel = CreateLabel(theme, box, "WidthLabel", dialogInset, y);
            widthField = Win98WindowChrome.CreateNumberField(theme, "WidthField", box, fieldX, y, 220f, RowHeight, 2);
            y += RowHeight + RowGap;
            minesLabel = CreateLabel(theme, box, "MinesLabel", dialogInset, y);
            minesField = Win98WindowChrome.CreateNumberField(theme, "MinesField", box, fieldX, y, 220f, RowHeight, 3);
            // Enter in the last field confirms like OK.
            minesField.onSubmit.AddListener(_ => Confirm());

            const float buttonWidth = 220f;
            const float buttonGap = 16f;
            float buttonY = DialogHeight - 100f;
            float center = DialogWidth * 0.5f;
            // The buttons sit symmetric around the centre at 380: OK spans 144 to 364 and Cancel
            // 396 to 616, leaving a 32-unit gap.
            Button ok = Win98WindowChrome.CreatePushButton(theme, "OkButton", box, center - buttonWidth - buttonGap, buttonY, buttonWidth, 64f, out okLabel);
            ok.onClick.AddListener(Confirm);
            Button cancel = Win98WindowChrome.CreatePushButton(theme, "CancelButton", box, center + buttonGap, buttonY, buttonWidth, 64f, out cancelLabel);
            cancel.onClick.AddListener(Hide);
        }

        public bool IsVisible
        {
            get { return root != null && root.activeSelf; }
        }

        /// <summary>
        /// Builds the dialog under <paramref name="parent"/>. Returns null and logs
        /// a warning when the parent or the Solitaire theme's assets are missing.
        /// </summary>
        public static BombdusterCustomFieldDialog Create(RectTransform parent)
        {
            SolitaireTheme theme = SolitaireTheme.Load();
            // A missing parent, a missing theme or missing theme assets all end here with no
            // dialog.
            if (parent == null || theme == null || !theme.HasRequiredAssets(out string missingTheme))
            {
                Debug.LogWarning("Bombduster Custom Field needs the Solitaire theme at Resources/InternetCafeIdle/SolitaireTheme for its dialog chrome.");
                return null;
            }

            return new BombdusterCustomFieldDialog(theme, parent);
        }

        private void KeepBoxOnScreen()
        {
            // Expects root under an overlay whose parent is the screen rect; otherwise the box
            // just stays centred.
            Transform overlay = root.transform.parent;
            RectTransform screen = overlay != null ? overlay.parent as RectTransform : null;
            // Starts from the centred position, so pushes from earlier Shows do not add up.
            box.anchoredPosition = Vector2.zero;
            if (screen == null)
            {
                return;
            }

            Rect screenRect = screen.rect;
            Vector2 boxCenter = screen.InverseTransformPoint(box.position);
            Vector2 halfSize = box.rect.size * 0.5f;
            Vector2 push = Vector2.zero;
            // Positive when the left edge sticks out past the screen's left, negative when the
            // right edge sticks out past the right. For example screen xMin -960, box centre -700,
            // half width 380: left edge -1080, push 120 to the right.
            push.x = Mathf.Max(0f, screenRect.xMin - (boxCenter.x - halfSize.x)) -
                     Mathf.Max(0f, boxCenter.x + halfSize.x - screenRect.xMax);
            push.y = Mathf.Max(0f, screenRect.yMin - (boxCenter.y - halfSize.y)) -
                     Mathf.Max(0f, boxCenter.y + halfSize.y - screenRect.yMax);

            box.anchoredPosition = new Vector2(Mathf.Round(push.x), Mathf.Round(push.y));
        }

        /// <summary>
        /// Shows the dialog above its siblings with the current field filled in; OK hands the
        /// clamped field to <paramref name="onConfirmed"/>.
        /// </summary>
        public void Show(BombdusterBoardConfig current, Action<BombdusterBoardConfig> onConfirmed)
        {
            confirmed = onConfirmed;
            // Invariant culture keeps the fields as plain digits regardless of the player's
            // regional settings.
            heightField.text = current.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            widthField.text = current.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            minesField.text = current.MineCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            RefreshTexts();
            root.SetActive(true);
            // Last sibling, so it draws over its siblings and gets clicks before them.
            root.transform.SetAsLastSibling();
            // Runs after activation, when the box's rect and position can be measured.
            KeepBoxOnScreen();
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        public void RefreshTexts()
        {
            // Without a game root or localization the labels keep their current text.
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return;
            }

            SyveTraUi.SetText(titleLabel, Loc.Get(TitleKey));
            SyveTraUi.SetText(heightLabel, Loc.Get(HeightKey));
            SyveTraUi.SetText(widthLabel, Loc.Get(WidthKey));
            SyveTraUi.SetText(minesLabel, Loc.Get(MinesKey));
            SyveTraUi.SetText(okLabel, Loc.Get(OkKey));
            SyveTraUi.SetText(cancelLabel, Loc.Get(CancelKey));
        }

        private void Confirm()
        {
            // Ignores confirmation unless the dialog is showing.
            if (!IsVisible)
            {
                return;
            }

            // Width is read first, then height, then mines; 9, 9 and 10 are the values passed to
            // ReadInt alongside each field.
            BombdusterBoardConfig config = BombdusterService.ClampCustomField(
                Win98WindowChrome.ReadInt(widthField, 9),
                Win98WindowChrome.ReadInt(heightField, 9),
                Win98WindowChrome.ReadInt(minesField, 10));
            // Hidden before the callback runs, so the callback can show the dialog again and it
            // stays visible.
            Hide();
            confirmed?.Invoke(config);
        }

        private static TextMeshProUGUI CreateLabel(SolitaireTheme theme, RectTransform box, string name, float x, float y)
        {
            TextMeshProUGUI label = SyveTraUi.CreateText(name, box, theme.WindowFont, null, 36f, Win98WindowChrome.TextBlack, TextAlignmentOptions.MidlineLeft);
            SyveTraUi.PlaceTopLeft(label.rectTransform, x, y, 320f, RowHeight);
            return label;
        }
    }
}
