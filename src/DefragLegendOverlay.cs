/*
 * Builds and lays out a legend box pinned to the top-right corner of the parent, with a title, one
 * coloured swatch and label per cell state, and a footer line. Toggle hides an existing box or, on
 * show, builds it once and then calls Refresh. Build makes the objects and Refresh sizes and
 * positions them from measured text, so Refresh only works after Build has run and the box is
 * active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    internal sealed class DefragLegendOverlay
    {
        private const float Padding = 14f;
        private const float RowSpacing = 6f;

        /// <summary>
        /// Array order sets both the order of rows from top to bottom and the index into labels,
        /// which Build and Refresh share.
        /// </summary>
        private static readonly (DefragCellState State, string Key)[] Rows =
        {
            (DefragCellState.Clean, "defrag.legend.clean"),
            (DefragCellState.Junk, "defrag.legend.junk"),
            (DefragCellState.Free, "defrag.legend.free"),
            (DefragCellState.Reading, "defrag.legend.reading"),
            (DefragCellState.Writing, "defrag.legend.writing"),
            (DefragCellState.LostCluster, "defrag.legend.lost")
        };

        private readonly RectTransform parent;
        private readonly TMP_Text style;
        /// <summary>
        /// Picks the swatch style for the Free row only; all other rows use the map palette.
        /// </summary>
        private readonly bool sunkenFreeSlots;
        private static readonly Color SunkenSlotFill = new Color(0.975f, 0.975f, 0.975f, 1f);
        private static readonly Color SunkenSlotShadow = new Color(0.83f, 0.83f, 0.83f, 1f);

        private RectTransform root;
        private TMP_Text title;
        private TMP_Text[] labels;
        private TMP_Text footer;

        public DefragLegendOverlay(RectTransform parent, TMP_Text style, bool sunkenFreeSlots)
        {
            this.parent = parent;
            this.style = style;
            this.sunkenFreeSlots = sunkenFreeSlots;
        }

        /// <summary>
        /// False until the first Build, because root is still null.
        /// </summary>
        public bool IsVisible => root != null && root.gameObject.activeSelf;

        /// <summary>
        /// Hiding only deactivates the box, so showing it again reuses the built objects. Refresh
        /// runs after SetActive(true) because it returns early while the box is hidden.
        /// </summary>
        public void Toggle(string boxSizeText, string lostClusterText)
        {
            if (IsVisible)
            {
                root.gameObject.SetActive(false);
                return;
            }

            Build();
            root.gameObject.SetActive(true);
            Refresh(boxSizeText, lostClusterText);
        }

        public void Refresh(string boxSizeText, string lostClusterText)
        {
            if (!IsVisible)
            {
                return;
            }

            title.text = Loc.Get("defrag.legend.title");
            // Every row uses the height of the "Ag" sample text. For example, a height of 20 gives
            // a swatch of 14 and text starting at x = 22.4.
            var height = labels[0].GetPreferredValues("Ag").y;
            var swatch = Mathf.Round(height * 0.7f);
            var labelX = swatch + swatch * 0.6f;
            var width = title.GetPreferredValues().x;
            for (var i = 0; i < Rows.Length; i++)
            {
                // A non-empty lostClusterText replaces the localized lost-cluster label.
                labels[i].text = Rows[i].State == DefragCellState.LostCluster &&
                                 !string.IsNullOrEmpty(lostClusterText)
                    ? lostClusterText
                    : Loc.Get(Rows[i].Key);
                width = Mathf.Max(width, labelX + labels[i].GetPreferredValues().x);
            }

            footer.text = boxSizeText;
            width = Mathf.Max(width, footer.GetPreferredValues().x);

            // y starts at the top and decreases, because Place pins each child by its top-left
            // corner.
            var y = -Padding;
            Place(title.rectTransform, Padding, y, width, height);
            y -= height + 12f;

            for (var i = 0; i < Rows.Length; i++)
            {
                // Looks up the child named "Swatch" that Build created beside each label.
                var swatchRect = (RectTransform)labels[i].transform.parent.Find("Swatch");
                // Centers the swatch vertically in the row: for height 20 and swatch 14, it moves
                // down by 3.
                Place(swatchRect, Padding, y - (height - swatch) * 0.5f, swatch, swatch);
                Place(labels[i].rectTransform, Padding + labelX, y, width - labelX, height);
                y -= height + RowSpacing;
            }

            y -= 6f;
            Place(footer.rectTransform, Padding, y, width, height);
            y -= height;

            // -y is the content height measured from the top, so one more Padding adds the bottom
            // margin.
            root.sizeDelta = new Vector2(width + Padding * 2f, -y + Padding);
            // With anchor and pivot at (1,1), this keeps the box 12 units in from the parent's
            // top-right corner.
            root.anchoredPosition = new Vector2(-12f, -12f);
        }

        private void Build()
        {
            if (root != null)
            {
                return;
            }

            root = DefragUiFactory.CreateBox(parent, "DefragLegend", DefragUiFactory.WindowFace);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(1f, 1f);
            var face = root.Find("Face");
            title = DefragUiFactory.CreateLabel(face, style, "Title", 1.15f);

            labels = new TMP_Text[Rows.Length];
            for (var i = 0; i < Rows.Length; i++)
            {
                var rowGo = new GameObject("Row_" + i, typeof(RectTransform));
                var row = rowGo.GetComponent<RectTransform>();
                row.SetParent(face, false);
                // The row fills the face, so Place coordinates on its children are measured from
                // the face's top-left corner.
                DefragUiFactory.Stretch(row, 0f, 0f);
                var swatch = DefragUiFactory.CreateImage(row, "Swatch", Color.white);
                // The Free swatch never takes the palette fill. It is either a light sunken slot
                // with a shadow or white with a gray outline.
                if (Rows[i].State == DefragCellState.Free && sunkenFreeSlots)
                {
                    swatch.color = SunkenSlotFill;
                    var swatchShadow = swatch.gameObject.AddComponent<Shadow>();
                    swatchShadow.effectColor = SunkenSlotShadow;
                    swatchShadow.effectDistance = new Vector2(-1f, 1f);
                }
                else
                {
                    DefragMapView.GetPalette((byte)Rows[i].State, out var swatchColor, out _,
                        out var swatchOutline);
                    swatch.color = Rows[i].State == DefragCellState.Free ? Color.white : (Color)swatchColor;
                    var swatchOutlineFx = swatch.gameObject.AddComponent<Outline>();
                    swatchOutlineFx.effectColor = Rows[i].State == DefragCellState.Free ? Color.gray : (Color)swatchOutline;
                    swatchOutlineFx.effectDistance = new Vector2(1f, -1f);
                }

                labels[i] = DefragUiFactory.CreateLabel(row, style, "Label", 1f);
            }

            footer = DefragUiFactory.CreateLabel(face, style, "BoxSize", 0.9f);
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // A top-left anchor and pivot make x and y offsets from the parent's top-left corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
