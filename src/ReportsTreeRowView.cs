/*
 * Lays out a single tree row by hand from the depth and flags passed to Render. Every part is
 * placed in pixels, measured rightward and downward from its anchor. Each depth has a column where
 * the connector lines and the +/- box are centred, and a slot to its right holds the icon and
 * label. Dotted lines are plain images that are switched on or off and sized on each render.
 * Initialize stores the select and toggle callbacks, and the button handlers report the entry
 * index from the latest Render, so rows can be reused purely by index.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One node of the registry tree: a +/- box for collapsing, a folder icon, the label on a navy
    /// selection highlight, and dotted connector lines drawn like regedit's tree view.
    /// </summary>
    public sealed class ReportsTreeRowView : MonoBehaviour
    {
        [Header("Parts")]
        [SerializeField, Tooltip("Button on the +/- box. Toggles the node's expansion.")]
        private Button expandButton = null;
        [SerializeField, Tooltip("Image of the +/- box.")]
        private Image expandImage = null;
        [SerializeField, Tooltip("Button over the icon and label. Selects the node.")]
        private Button selectButton = null;
        [SerializeField, Tooltip("Folder or computer icon.")]
        private Image iconImage = null;
        [SerializeField, Tooltip("Navy highlight behind the label of the selected node.")]
        private Image selectionImage = null;
        [SerializeField, Tooltip("Node label.")]
        private TMP_Text labelText = null;

        [Header("Connector lines (dotted, tiled)")]
        [SerializeField, Tooltip("Full-height pass-through lines for ancestor columns whose node still has siblings below. One per supported depth.")]
        private Image[] guideLineImages = Array.Empty<Image>();
        [SerializeField, Tooltip("Vertical line in this node's own column: full height, or top half for the last sibling.")]
        private Image elbowVerticalImage = null;
        [SerializeField, Tooltip("Horizontal line from this node's column to its icon.")]
        private Image elbowHorizontalImage = null;
        [SerializeField, Tooltip("Vertical line from below the icon of an expanded node down to its first child.")]
        private Image childStemImage = null;

        [Header("Layout")]
        [SerializeField, Min(1f), Tooltip("Horizontal distance between tree levels.")]
        private float indentWidth = 38f;
        [SerializeField, Tooltip("Left padding before the first level.")]
        private float leftPadding = 8f;
        [SerializeField, Tooltip("Offset of a level's line column from the level's left edge (centre of the +/- box).")]
        private float columnOffset = 16f;
        [SerializeField, Min(1f), Tooltip("Size of the folder icon.")]
        private float iconSize = 32f;
        [SerializeField, Min(1f), Tooltip("Size of the +/- box.")]
        private float boxSize = 18f;
        [SerializeField, Tooltip("Gap between the icon and the selection highlight.")]
        private float labelGap = 4f;
        [SerializeField, Tooltip("Horizontal padding of the label inside the selection highlight.")]
        private float labelPadding = 4f;
        [SerializeField, Min(1f), Tooltip("Thickness of the dotted lines.")]
        private float lineThickness = 2f;

        [Header("Colours")]
        [SerializeField, Tooltip("Label colour of the selected node.")]
        private Color selectedTextColor = Color.white;
        [SerializeField, Tooltip("Label colour of the other nodes.")]
        private Color normalTextColor = Color.black;

        [Header("Sprites")]
        [SerializeField, Tooltip("Collapsed (+) box sprite.")]
        private Sprite plusSprite = null;
        [SerializeField, Tooltip("Expanded (-) box sprite.")]
        private Sprite minusSprite = null;

        private Action<int> selectCallback;
        private Action<int> toggleCallback;
        /// <summary>
        /// Stays -1 until the first Render, so clicks before that are ignored.
        /// </summary>
        private int entryIndex = -1;
        /// <summary>
        /// Last text pushed to labelText, used to skip redundant assignments.
        /// </summary>
        private string lastLabel;

        /// <summary>
        /// Removing before adding keeps exactly one listener per button even if Initialize runs
        /// more than once.
        /// </summary>
        public void Initialize(Action<int> onSelected, Action<int> onToggled)
        {
            selectCallback = onSelected;
            toggleCallback = onToggled;

            if (selectButton != null)
            {
                selectButton.onClick.RemoveListener(HandleSelectClicked);
                selectButton.onClick.AddListener(HandleSelectClicked);
            }

            if (expandButton != null)
            {
                expandButton.onClick.RemoveListener(HandleToggleClicked);
                expandButton.onClick.AddListener(HandleToggleClicked);
            }
        }

        public void Render(int index, int depth, bool hasChildren, bool expanded, bool isLastSibling, int continuingColumns, Sprite icon, string label, bool selected)
        {
            entryIndex = index;

            float rowHeight = GetRowHeight();
            float center = rowHeight * 0.5f;
            // column is the x of this depth's line column, and slotRight is the left edge of the
            // next level, where the icon starts. With the defaults at depth 2: column = 8 + 2·38 +
            // 16 = 100 and slotRight = 8 + 3·38 = 122, so the horizontal elbow spans 22 pixels.
            float column = leftPadding + depth * indentWidth + columnOffset;
            float slotRight = leftPadding + (depth + 1) * indentWidth;

            for (int ancestor = 0; ancestor < guideLineImages.Length; ancestor++)
            {
                // A guide line is drawn for a column from 1 to depth - 1 whose bit is set; the
                // row's own column is drawn by the elbow instead.
                bool visible = ancestor >= 1 && ancestor < depth && (continuingColumns & (1 << ancestor)) != 0;
                SetActive(guideLineImages[ancestor], visible);
                if (visible)
                {
                    Place(guideLineImages[ancestor], leftPadding + ancestor * indentWidth + columnOffset - lineThickness * 0.5f, 0f, lineThickness, rowHeight);
                }
            }

            // Depth 0 has no parent line, but its horizontal stub still shows when it has
            // children, leading from its box to its icon.
            bool hasElbow = depth > 0;
            SetActive(elbowVerticalImage, hasElbow);
            SetActive(elbowHorizontalImage, hasElbow || hasChildren);
            if (hasElbow)
            {
                // The last sibling's vertical stops at the row centre, forming the closing corner;
                // the others run the full height to reach the next sibling.
                Place(elbowVerticalImage, column - lineThickness * 0.5f, 0f, lineThickness, isLastSibling ? center : rowHeight);
            }

            Place(elbowHorizontalImage, column, center - lineThickness * 0.5f, slotRight - column, lineThickness);

            // The stem runs from below the icon to the row bottom at slotRight + columnOffset,
            // which equals the child level's column (138 at depth 2 with the defaults). There it
            // meets the children's vertical lines. With a 48 high row and a 32 icon it covers y 40
            // to 48.
            bool showStem = hasChildren && expanded;
            SetActive(childStemImage, showStem);
            if (showStem)
            {
                float stemX = slotRight + columnOffset - lineThickness * 0.5f;
                float stemTop = center + iconSize * 0.5f;
                Place(childStemImage, stemX, stemTop, lineThickness, rowHeight - stemTop);
            }

            if (expandButton != null)
            {
                SetActive(expandButton.gameObject, hasChildren);
                if (hasChildren)
                {
                    Place(expandButton.transform as RectTransform, column - boxSize * 0.5f, center - boxSize * 0.5f, boxSize, boxSize);
                }
            }

            // The box sprite is updated only while the box is shown.
            if (expandImage != null && hasChildren)
            {
                expandImage.sprite = expanded ? minusSprite : plusSprite;
            }

            if (iconImage != null)
            {
                iconImage.sprite = icon;
                Place(iconImage, slotRight, center - iconSize * 0.5f, iconSize, iconSize);
            }

            // The highlight width is the measured label width rounded up plus padding on both
            // sides, and the label sits inside that padding.
            float contentX = slotRight + iconSize + labelGap;
            float contentWidth = labelPadding * 2f;
            if (labelText != null)
            {
                if (!string.Equals(lastLabel, label, StringComparison.Ordinal))
                {
                    lastLabel = label;
                    labelText.text = label;
                }

                labelText.color = selected ? selectedTextColor : normalTextColor;
                contentWidth += Mathf.Ceil(labelText.GetPreferredValues(label).x);
                Place(labelText.rectTransform, contentX + labelPadding, 0f, contentWidth - labelPadding * 2f, rowHeight);
            }

            if (selectionImage != null)
            {
                selectionImage.enabled = selected;
                // The highlight is centred vertically and takes 80 percent of the row height.
                Place(selectionImage, contentX, center - rowHeight * 0.4f, contentWidth, rowHeight * 0.8f);
            }

            if (selectButton != null)
            {
                // The select button spans the icon and the label, so a click on either selects the
                // row; it doesn't cover the +/- box.
                Place(selectButton.transform as RectTransform, slotRight, 0f, contentX + contentWidth - slotRight, rowHeight);
            }
        }

        private float GetRowHeight()
        {
            // Falls back to 48 when the row has no RectTransform.
            return transform is RectTransform rect ? rect.rect.height : 48f;
        }

        private static void Place(Graphic graphic, float x, float y, float width, float height)
        {
            if (graphic != null)
            {
                Place(graphic.rectTransform, x, y, width, height);
            }
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            if (rect == null)
            {
                return;
            }

            // y counts downward, so it is negated; negative sizes are clamped to zero.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(Mathf.Max(0f, width), Mathf.Max(0f, height));
        }

        private static void SetActive(Component component, bool active)
        {
            if (component != null)
            {
                SetActive(component.gameObject, active);
            }
        }

        /// <summary>
        /// activeSelf is changed only on a real change of state.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Detaches the listeners so the buttons keep no reference to this destroyed row.
        /// </summary>
        private void OnDestroy()
        {
            if (selectButton != null)
            {
                selectButton.onClick.RemoveListener(HandleSelectClicked);
            }

            if (expandButton != null)
            {
                expandButton.onClick.RemoveListener(HandleToggleClicked);
            }
        }

        private void HandleSelectClicked()
        {
            // The index is the one from the latest Render, which matches the panel's current
            // treeEntries.
            if (entryIndex >= 0)
            {
                selectCallback?.Invoke(entryIndex);
            }
        }

        private void HandleToggleClicked()
        {
            if (entryIndex >= 0)
            {
                toggleCallback?.Invoke(entryIndex);
            }
        }
    }
}
