using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The level-up report — the game's own inner window exactly: back
    /// panel, raised title bar with the title text, a hairline under it,
    /// the hint's icon and text flush left, then up to three setup-row
    /// strips (label left, value right-aligned) grown straight underneath,
    /// and a right cluster of one button under the first row. OK only.
    /// Driven by <see cref="FranchiseWorldSceneController"/>.
    /// </summary>
    public sealed class FranchiseWorldReportDialogView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The dialog window (shown / hidden).")]
        private RectTransform window;

        [SerializeField]
        [Tooltip("Title bar text.")]
        private TMPro.TMP_Text titleText;

        [SerializeField]
        [Tooltip("Icon left of the line.")]
        private Image icon;

        [SerializeField]
        [Tooltip("The line above the rows.")]
        private TMPro.TMP_Text lineText;

        [SerializeField]
        [Tooltip("Row roots, top to bottom (hidden when not used).")]
        private GameObject[] rows = new GameObject[0];

        [SerializeField]
        [Tooltip("Row labels (\"Cafes gained:\"), same order as the rows.")]
        private TMPro.TMP_Text[] rowLabels = new TMPro.TMP_Text[0];

        [SerializeField]
        [Tooltip("Row values, right-aligned, same order as the rows.")]
        private TMPro.TMP_Text[] rowValues = new TMPro.TMP_Text[0];

        [SerializeField]
        [Tooltip("Window height without rows, canvas units.")]
        private float baseHeight = 300f;

        [SerializeField]
        [Tooltip("Height of one row, canvas units.")]
        private float rowHeight = 52f;

        [SerializeField]
        [Tooltip("OK button.")]
        private Button okButton;

        [SerializeField]
        [Tooltip("OK button label.")]
        private TMPro.TMP_Text okLabel;

        /// <summary>
        /// Rows filled since the last Begin; Show uses it for row visibility and window height.
        /// </summary>
        private int usedRows;

        public event System.Action OkPressed;

        /// <summary>
        /// Whether the dialog is visible.
        /// </summary>
        public bool IsShown
        {
            get { return window != null && window.gameObject.activeSelf; }
        }

        /// <summary>
        /// OK button (focus target on open).
        /// </summary>
        public Button OkButton
        {
            get { return okButton; }
        }

        private void Awake()
        {
            if (okButton != null)
            {
                // Added once in Awake and removed in OnDestroy, so the listener is paired one to
                // one.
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

        /// <summary>
        /// Fills the header: icon (null and the icon is hidden) and the
        /// line.
        /// </summary>
        /// <param name="sprite">Hint art.</param>
        /// <param name="line">Line above the rows.</param>
        public void Begin(Sprite sprite, string line)
        {
            // Every report starts with no rows; rows from the previous report must be added again.
            usedRows = 0;
            if (titleText != null)
            {
                titleText.text = Loc.Get("franchiseworld.hint.title");
            }
            if (okLabel != null)
            {
                okLabel.text = Loc.Get("franchiseworld.common.ok");
            }
            if (icon != null)
            {
                icon.sprite = sprite;
                // A null sprite hides the icon instead of drawing an empty image.
                icon.enabled = sprite != null;
            }
            if (lineText != null)
            {
                lineText.text = line;
            }
        }

        /// <summary>
        /// One setup-row pair in display order.
        /// </summary>
        /// <param name="label">Trailing-colon label.</param>
        /// <param name="value">Value text (tabulating digits already).</param>
        public void AddRow(string label, string value)
        {
            // Rows past the row roots are dropped. A row still counts when its label or value slot
            // is missing or null.
            if (usedRows >= rows.Length)
            {
                return;
            }
            if (usedRows < rowLabels.Length && rowLabels[usedRows] != null)
            {
                rowLabels[usedRows].text = label;
            }
            if (usedRows < rowValues.Length && rowValues[usedRows] != null)
            {
                rowValues[usedRows].text = value;
            }
            usedRows++;
        }

        /// <summary>
        /// Sizes the window to the used rows and shows it.
        /// </summary>
        public void Show()
        {
            if (window == null)
            {
                return;
            }
            for (int index = 0; index < rows.Length; index++)
            {
                // Rows past usedRows are hidden, so leftovers from a longer previous report
                // disappear.
                if (rows[index] != null && rows[index].activeSelf != index < usedRows)
                {
                    rows[index].SetActive(index < usedRows);
                }
            }
            // Height grows per used row: base 300 and row 52 with three rows give 456 canvas
            // units.
            window.sizeDelta = new Vector2(window.sizeDelta.x, baseHeight + usedRows * rowHeight);
            window.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides the dialog.
        /// </summary>
        public void Hide()
        {
            if (window != null && window.gameObject.activeSelf)
            {
                window.gameObject.SetActive(false);
            }
        }

        private void HandleOk()
        {
            // Hidden before the event fires, so a handler sees IsShown false and may open the next
            // report at once.
            Hide();
            OkPressed?.Invoke();
        }
    }
}
