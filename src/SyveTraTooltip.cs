/*
 * Builds one reusable tooltip panel inside a bounds rectangle and lays it out again on each Show
 * call. Show stacks the title, an optional divider and body, and an optional divider and cost row
 * from the top with a running y offset. It then sizes the panel to the total height, and Position
 * places it beside the hovered target, inside bounds. Children are created once in the constructor
 * and afterwards only toggled, re-texted and moved; Hide just deactivates the root.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InternetCafeIdle
{
    /// <summary>
    /// Hover tooltip with a title, body text and a cost row with an icon and a colored number.
    /// </summary>
    internal sealed class SyveTraTooltip
    {
        public enum Placement
        {
            Left,
            Above,
            Below
        }

        /// <summary>
        /// Panel width in canvas units; text and dividers span Width minus Padding on both sides,
        /// which is 376 units.
        /// </summary>
        private const float Width = 400f;
        private const float LineSpacing = 22f;
        private const float Padding = 12f;
        private const float Gap = 8f;
        private const float CostIconSize = 48f;

        private readonly RectTransform bounds;
        private readonly RectTransform root;
        private readonly TextMeshProUGUI titleLabel;
        private readonly Image titleDivider;
        private readonly TextMeshProUGUI bodyLabel;
        private readonly Image costDivider;
        private readonly Image costIcon;
        private readonly TextMeshProUGUI costLabel;

        /// <summary>
        /// The root is parented to bounds and anchored and pivoted at its top-left corner, which
        /// Position relies on when it writes a downward offset as a negative y. The panel starts
        /// hidden.
        /// </summary>
        public SyveTraTooltip(RectTransform bounds, SyveTraTheme theme, Material outlinedMaterial)
        {
            this.bounds = bounds;
            root = SyveTraUi.CreateSliced("Tooltip", bounds, theme.TooltipSprite).rectTransform;
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);

            TMP_FontAsset font = theme.GameFont;
            titleLabel = SyveTraUi.CreateText("Title", root, font, outlinedMaterial, 32f, SyveTraUi.TextWhite, TextAlignmentOptions.Top);
            titleLabel.textWrappingMode = TextWrappingModes.Normal;
            titleLabel.lineSpacing = LineSpacing;
            titleDivider = SyveTraUi.CreateImage("TitleDivider", root, theme.WhiteSprite, SyveTraUi.DividerColor);
            // Passing null keeps the font's own material, so the body is drawn without the outline
            // used by the title and cost.
            bodyLabel = SyveTraUi.CreateText("Body", root, font, null, 26f, SyveTraUi.TextSoft, TextAlignmentOptions.Top);
            bodyLabel.textWrappingMode = TextWrappingModes.Normal;
            bodyLabel.lineSpacing = LineSpacing;
            costDivider = SyveTraUi.CreateImage("CostDivider", root, theme.WhiteSprite, SyveTraUi.DividerColor);
            costIcon = SyveTraUi.CreateImage("CostIcon", root, theme.OxygenIconSprite, Color.white);
            costLabel = SyveTraUi.CreateText("Cost", root, font, outlinedMaterial, 28f, SyveTraUi.MoneyGreen, TextAlignmentOptions.MidlineLeft);
            root.gameObject.SetActive(false);
        }

        public bool IsVisible { get { return root.gameObject.activeSelf; } }

        /// <summary>
        /// Sections with empty text are deactivated and take no space. Example with a 40-unit title
        /// and a body: the title sits at y 12, the next offset is 12 + 40 + 4 = 56, the divider
        /// goes at 60, and the body starts at 56 + 12 = 68.
        /// </summary>
        public void Show(RectTransform target, Placement placement, string title, string body, Sprite icon, string cost, Color costColor)
        {
            // A null target hides the tooltip rather than showing it with no anchor.
            if (target == null)
            {
                Hide();
                return;
            }
            float textWidth = Width - 2f * Padding;
            float y = Padding;
            y = LayoutText(titleLabel, title, textWidth, y);
            bool hasBody = !string.IsNullOrEmpty(body);
            SyveTraUi.SetActive(titleDivider, hasBody);
            if (hasBody)
            {
                SyveTraUi.PlaceTopLeft(titleDivider.rectTransform, Padding, y + 4f, textWidth, 2f);
                y += Padding;
            }
            y = LayoutText(bodyLabel, body, textWidth, y);
            bool hasCost = !string.IsNullOrEmpty(cost);
            SyveTraUi.SetActive(costDivider, hasCost);
            SyveTraUi.SetActive(costLabel, hasCost);
            SyveTraUi.SetActive(costIcon, hasCost && icon != null);
            if (hasCost)
            {
                SyveTraUi.PlaceTopLeft(costDivider.rectTransform, Padding, y + 4f, textWidth, 2f);
                y += Padding;
                float costX = Padding;
                if (icon != null)
                {
                    costIcon.sprite = icon;
                    SyveTraUi.PlaceTopLeft(costIcon.rectTransform, Padding, y, CostIconSize, CostIconSize);
                    costX += CostIconSize + 8f;
                }
                SyveTraUi.SetText(costLabel, cost);
                SyveTraUi.SetColor(costLabel, costColor);
                // The width shrinks by the icon shift, so the label's right edge stays at the text
                // column's edge. With an icon the label starts at 68 and is 320 wide.
                SyveTraUi.PlaceTopLeft(costLabel.rectTransform, costX, y, textWidth - (costX - Padding), CostIconSize);
                y += CostIconSize;
            }
            float height = y + Padding;
            root.sizeDelta = new Vector2(Width, height);
            root.gameObject.SetActive(true);
            // Moving to the last sibling draws the tooltip over the other children of bounds.
            root.SetAsLastSibling();
            // Runs after the size is set because it needs the final height to keep the panel
            // inside bounds.
            Position(target, placement, height);
        }

        public void Hide()
        {
            if (root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
            }
        }

        private static float LayoutText(TextMeshProUGUI label, string value, float width, float y)
        {
            bool visible = !string.IsNullOrEmpty(value);
            SyveTraUi.SetActive(label, visible);
            if (!visible)
            {
                return y;
            }
            SyveTraUi.SetText(label, value);
            // Preferred height at the wrap width, rounded up to whole units. The returned offset
            // adds LineSpacing - 18, a 4-unit gap below the text.
            float height = Mathf.Ceil(label.GetPreferredValues(value, width, 0f).y);
            SyveTraUi.PlaceTopLeft(label.rectTransform, Padding, y, width, height);
            return y + height + LineSpacing - 18f;
        }

        /// <summary>
        /// Converts the target's world corners into bounds space and measures from the top-left of
        /// bounds. Left and right run rightward; bottom is the downward distance to the target's
        /// upper edge, and top is the distance to its lower edge.
        /// </summary>
        private void Position(RectTransform target, Placement placement, float height)
        {
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector2 localBL = bounds.InverseTransformPoint(corners[0]);
            Vector2 localTR = bounds.InverseTransformPoint(corners[2]);
            Rect rect = bounds.rect;
            float left = localBL.x - rect.xMin;
            float right = localTR.x - rect.xMin;
            float bottom = rect.yMax - localTR.y;
            float top = rect.yMax - localBL.y;
            float x;
            float y;
            switch (placement)
            {
                // Centered above the target with a Gap; if that would cross the top margin of
                // bounds, the panel flips to just below the target.
                case Placement.Above:
                    x = (left + right) * 0.5f - Width * 0.5f;
                    y = bottom - height - Gap;
                    if (y < Gap)
                    {
                        y = top + Gap;
                    }
                    break;
                case Placement.Below:
                    x = (left + right) * 0.5f - Width * 0.5f;
                    y = top + Gap;
                    if (y + height > rect.height - Gap)
                    {
                        y = bottom - height - Gap;
                    }
                    break;
                // Left, and any other value, puts the panel a Gap to the target's left, with its
                // top aligned to the target's upper edge.
                default:
                    x = left - Width - Gap;
                    y = bottom;
                    break;
            }
            // Keeps a Gap margin inside bounds. Mathf.Max stops the vertical upper limit from
            // falling below Gap when the panel is taller than bounds. The position is rounded to
            // whole units, and y is negated for the top-left anchor.
            x = Mathf.Clamp(x, Gap, rect.width - Width - Gap);
            y = Mathf.Clamp(y, Gap, Mathf.Max(Gap, rect.height - height - Gap));
            root.anchoredPosition = new Vector2(Mathf.Round(x), -Mathf.Round(y));
        }
    }
}
