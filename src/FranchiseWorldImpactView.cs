using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The impact panel in the shop scroll content. Each row shows a label, the current
    /// value and the value after the hovered purchase, in green. An empty model shows
    /// the idle line. After a purchase the last rows stay for a short time. The view
    /// owns no data: the controller formats every string and hands in a model
    /// (FranchiseWorldImpactRows). This view only stores and shows the strings.
    /// </summary>
    public sealed class FranchiseWorldImpactView : MonoBehaviour
    {
        /// <summary>Rows the panel can show.</summary>
        private const int RowCount = 4;

        [SerializeField]
        [Tooltip("Row roots, top to bottom.")]
        private RectTransform[] rows = new RectTransform[RowCount];

        [SerializeField]
        [Tooltip("Label of each row (\"Price:\", \"Cafes:\", ...), written by the view.")]
        private TMP_Text[] labelTexts = new TMP_Text[RowCount];

        [SerializeField]
        [Tooltip("Current value of each row (right-aligned).")]
        private TMP_Text[] currentTexts = new TMP_Text[RowCount];

        [SerializeField]
        [Tooltip("Value after the hovered purchase (green), same order; the price row shows your cash here.")]
        private TMP_Text[] newTexts = new TMP_Text[RowCount];

        [SerializeField]
        [Tooltip("His green up arrow between the current and the new value, same order (hidden on the price row).")]
        private Image[] arrows = new Image[RowCount];

        [SerializeField]
        [Tooltip("Grey line shown while no purchase is hovered.")]
        private TMP_Text idleText;

        [SerializeField]
        [Tooltip("Row flash after a purchase changed the row, same order.")]
        private FranchiseWorldFlash[] rowFlashes = new FranchiseWorldFlash[RowCount];

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds the last rows stay after a purchase when nothing is hovered (unscaled).")]
        private float afterPurchaseSeconds = 1.6f;

        [SerializeField]
        [Tooltip("Top of the first row inside the box (below the caption).")]
        private float rowsTop = 40f;

        [SerializeField]
        [Tooltip("Distance between two rows.")]
        private float rowStep = 32f;

        [SerializeField]
        [Tooltip("Space under the last row.")]
        private float bottomPad = 16f;

        [Header("Colours")]
        [SerializeField]
        [Tooltip("Text colour of labels, current values and the cash.")]
        private Color textColor = Color.black;

        [SerializeField]
        [Tooltip("Value after the purchase (his PC Store compare green).")]
        private Color newColor = new Color32(35, 131, 75, 255);

        [SerializeField]
        [Tooltip("The price when it is more than your cash (the price buttons' red).")]
        private Color shortColor = new Color32(176, 0, 0, 255);

        // ---- private state ----
        private readonly FranchiseWorldImpactRows held = new FranchiseWorldImpactRows();
        /// <summary>
        /// The last string written to each row. Null means unknown and forces the next write.
        /// </summary>
        private readonly string[] shownLabel = new string[RowCount];
        private readonly string[] shownNow = new string[RowCount];
        private readonly string[] shownAfter = new string[RowCount];
        /// <summary>
        /// -1 means no hold.
        /// </summary>
        private float holdUntil = -1f;
        private bool armed;
        private float pinnedHeight = -1f;

        /// <summary>Preview height: caption through the last row.</summary>
        public float FullHeight => rowsTop + (RowCount * rowStep) + bottomPad;

        /// <summary>Idle height: caption plus one line.</summary>
        public float IdleHeight => rowsTop + rowStep + bottomPad;

        /// <summary>
        /// The idle height when one row fits into the available space, otherwise 0
        /// (no panel).
        /// </summary>
        public float Fit(float available)
        {
            // At least one row step must fit between the top and the bottom padding. With rowsTop
            // 40, bottomPad 16 and rowStep 32, an available 88 returns IdleHeight 88, and 87
            // returns 0.
            return available - rowsTop - bottomPad >= rowStep ? IdleHeight : 0f;
        }

        /// <summary>
        /// Shows or hides the panel. While it is shown, its height is pinned to the
        /// full height.
        /// </summary>
        public void PinHeight(bool purchases)
        {
            if (gameObject.activeSelf != purchases)
            {
                gameObject.SetActive(purchases);
            }

            // The -1 start value forces the first pin. After that, sizeDelta is only written when
            // FullHeight changes, for example with a new rowStep (4 rows: 40 + 128 + 16 = 184).
            if (!purchases || Mathf.Approximately(pinnedHeight, FullHeight))
            {
                return;
            }

            pinnedHeight = FullHeight;
            if (transform is RectTransform self)
            {
                self.sizeDelta = new Vector2(self.sizeDelta.x, pinnedHeight);
            }
        }

        /// <summary>The current settings, nothing selected. Releases a purchase hold at once.</summary>
        public void ShowIdle()
        {
            // Clearing the hold first makes Show(null) take the idle branch and drop the held
            // rows.
            holdUntil = -1f;
            Show(null);
        }

        /// <summary>Arms the row flash of the next shown model and holds its rows for a short time.</summary>
        public void ArmFlash()
        {
            armed = true;
            // Unscaled time keeps the hold the same length whatever Time.timeScale is. The hold
            // starts when the flash is armed, not at the next Show.
            holdUntil = Time.unscaledTime + afterPurchaseSeconds;
        }

        /// <summary>
        /// Drops the text caches so the next Show rewrites every text.
        /// </summary>
        public void ForgetText()
        {
            for (int k = 0; k < RowCount; k++)
            {
                shownLabel[k] = null;
                shownNow[k] = null;
                shownAfter[k] = null;
            }
        }

        /// <summary>
        /// Shows a model: its rows with the green after values. With an empty model
        /// the held rows stay while the hold lasts; otherwise the grey idle line shows.
        /// </summary>
        public void Show(FranchiseWorldImpactRows model)
        {
            // held keeps the rows of the last non-empty model, so an empty Show during the hold
            // can show them again.
            if (model != null && model.Count > 0)
            {
                held.CopyFrom(model);
            }
            else if (holdUntil >= 0f && Time.unscaledTime < holdUntil && held.Count > 0)
            {
                model = held;
            }
            else
            {
                // An expired or unset hold is cleared here, so old rows cannot come back on a
                // later empty Show.
                holdUntil = -1f;
                held.Clear();
                model = null;
            }

            int rows = model != null ? model.Count : 0;
            bool shortMoney = model != null && model.PriceShort;
            for (int k = 0; k < RowCount; k++)
            {
                bool used = k < rows;
                // this.rows is the row array field; the local rows is the number of rows in use.
                if (this.rows[k] != null && this.rows[k].gameObject.activeSelf != used)
                {
                    this.rows[k].gameObject.SetActive(used);
                }

                if (!used)
                {
                    continue;
                }

                bool price = model.IsPrice[k];
                Write(labelTexts[k], model.Labels[k], ref shownLabel[k]);
                Write(currentTexts[k], model.Now[k], ref shownNow[k]);
                Write(newTexts[k], model.After[k], ref shownAfter[k]);
                if (newTexts[k] != null && !newTexts[k].gameObject.activeSelf)
                {
                    newTexts[k].gameObject.SetActive(true);
                }

                // The price row: red when the money is short and no arrow; every other
                // row: the value after in green next to the up arrow.
                SetColor(currentTexts[k], price && shortMoney ? shortColor : textColor);
                // The price row's after column holds the cash, so it keeps the plain text colour.
                SetColor(newTexts[k], price ? textColor : newColor);
                // The arrow must be active exactly when the row is not the price row. SetActive is
                // called only when that differs.
                if (arrows[k] != null && arrows[k].gameObject.activeSelf == price)
                {
                    arrows[k].gameObject.SetActive(!price);
                }
            }

            if (idleText != null && idleText.gameObject.activeSelf != (rows == 0))
            {
                idleText.gameObject.SetActive(rows == 0);
            }

            // After a purchase the shown rows flash, except the price row; an empty
            // model flashes nothing.
            if (armed && rows > 0)
            {
                armed = false;
                for (int k = 0; k < rows; k++)
                {
                    if (!model.IsPrice[k] && rowFlashes[k] != null)
                    {
                        rowFlashes[k].Play();
                    }
                }
            }
        }

        private static void Write(TMP_Text text, string value, ref string shown)
        {
            // Ordinal equality with the cached string skips rewriting an unchanged TMP text. A
            // missing text field leaves the cache untouched.
            if (text == null || string.Equals(value, shown, System.StringComparison.Ordinal))
            {
                return;
            }

            shown = value;
            // A null value is cached as null but written as an empty string.
            text.text = value ?? string.Empty;
        }

        private static void SetColor(TMP_Text text, Color color)
        {
            if (text != null && text.color != color)
            {
                text.color = color;
            }
        }
    }
}
