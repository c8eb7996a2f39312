using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One supported-PC row: a disc icon, the title name and its supported/total
    /// count. The icon's label is tinted per title. Selecting a row reports that
    /// title to the owner; the selected row is shown navy.
    /// The row shows its title's details on an attached tooltip.
    /// </summary>
    public sealed class LicenceSummaryRowView : MonoBehaviour
    {
        [Tooltip("Row background. Navy while selected, transparent otherwise.")]
        [SerializeField]
        private Image background;

        [Tooltip("Background colour of the selected row.")]
        [SerializeField]
        private Color selectedBackgroundColor = new Color(0f, 0f, 0.5f, 1f);

        [Tooltip("Label ring of the small disc icon, tinted per title.")]
        [SerializeField]
        private Image discLabelImage;

        [Tooltip("Title name column.")]
        [SerializeField]
        private TMP_Text nameText;

        [Tooltip("Supported / total PCs column.")]
        [SerializeField]
        private TMP_Text pcsText;

        [Tooltip("Text colour of the selected row.")]
        [SerializeField]
        private Color selectedTextColor = Color.white;

        [Tooltip("Text colour of the other rows.")]
        [SerializeField]
        private Color normalTextColor = Color.black;

        [Tooltip("Button that selects this row's title.")]
        [SerializeField]
        private Button button;

        private Action<string> selectCallback;
        private string titleKey;
        private TooltipTriggerView tooltipTrigger;

        // Layout memo of this row: the RectTransform children as built,
        // captured lazily on the first resize.
        private RectTransform[] layoutChildren;
        private Vector2[] layoutChildPositions;
        private float[] layoutChildHeights;
        private float layoutBaseHeight;
        private float layoutHeight;

        /// <summary>
        /// Resizes the row to the given height, scaling its children
        /// proportionally from the geometry captured on the first resize.
        /// Heights above the row's original height are clamped.
        /// </summary>
        public void SetRowHeight(float height)
        {
            RectTransform rowTransform = transform as RectTransform;
            if (rowTransform == null)
            {
                return;
            }

            // Capture the original geometry on this row's first resize.
            if (layoutChildren == null)
            {
                // Later heights are clamped to this base height, so the row can shrink but never
                // grow past its built size.
                layoutBaseHeight = rowTransform.rect.height;
                // Starting at the base height means a first call at full height only captures
                // geometry and changes nothing.
                layoutHeight = layoutBaseHeight;
                int childCount = rowTransform.childCount;
                layoutChildren = new RectTransform[childCount];
                layoutChildPositions = new Vector2[childCount];
                layoutChildHeights = new float[childCount];
                for (int i = 0; i < childCount; i++)
                {
                    // Children without a RectTransform are stored as null and skipped on every
                    // resize.
                    RectTransform child = rowTransform.GetChild(i) as RectTransform;
                    layoutChildren[i] = child;
                    if (child != null)
                    {
                        layoutChildPositions[i] = child.anchoredPosition;
                        layoutChildHeights[i] = child.rect.height;
                    }
                }
            }

            height = Mathf.Min(height, layoutBaseHeight);
            if (Mathf.Approximately(height, layoutHeight))
            {
                return;
            }

            layoutHeight = height;
            rowTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // Example: base 40 and height 30 give a slack of 5. A child of height 40 with pivot y
            // 0 gets scaled height 30 and centre shift 0.5, so it moves up by 0.5*40 + 5 - 0.5*30
            // = 10.
            float heightSlack = (layoutBaseHeight - height) * 0.5f;
            for (int i = 0; i < layoutChildren.Length; i++)
            {
                RectTransform child = layoutChildren[i];
                if (child == null)
                {
                    continue;
                }

                // Scale each child's placement proportionally off the base
                // geometry, keeping it centred in the resized row.
                float baseHeight = layoutChildHeights[i];
                // Children already shorter than the new row height keep their own height and scale
                // 1.
                float scaledHeight = Mathf.Min(baseHeight, height);
                float centerShift = 0.5f - child.pivot.y;
                if (child.GetComponent<TMP_Text>() != null)
                {
                    // Text rects are resized rather than scaled.
                    child.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scaledHeight);
                }
                else
                {
                    // Non-text children are scaled uniformly.
                    float iconScale = baseHeight > 0f ? scaledHeight / baseHeight : 1f;
                    // A zero base height keeps scale 1 instead of dividing by zero. A base of 24
                    // at height 18 gives 0.75.
                    child.localScale = new Vector3(iconScale, iconScale, 1f);
                }

                // Positions are always recomputed from the captured base, so repeated resizes do
                // not accumulate drift.
                child.anchoredPosition = new Vector2(
                    layoutChildPositions[i].x,
                    layoutChildPositions[i].y + (centerShift * baseHeight) + heightSlack - (centerShift * scaledHeight));
            }
        }

        /// <summary>Wires the tooltip trigger and the select callback for this row.</summary>
        public void Initialize(Action<string> onSelected)
        {
            selectCallback = onSelected;
            ResolveTooltip();

            if (button != null)
            {
                // Removing first keeps exactly one listener when Initialize is called more than
                // once.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        /// <summary>Displays the supported-PC summary for a title row.</summary>
        public void Render(string key, string titleName, string pcs, string tooltipBody, Color tint, bool selected)
        {
            // Stored for HandleClicked, which reports nothing until a non-empty key has been
            // rendered.
            titleKey = key;

            if (tooltipTrigger != null)
            {
                tooltipTrigger.SetTooltipContent(titleName, tooltipBody);
            }

            if (background != null)
            {
                background.color = selected ? selectedBackgroundColor : Color.clear;
            }

            if (discLabelImage != null)
            {
                discLabelImage.color = tint;
            }

            Color textColor = selected ? selectedTextColor : normalTextColor;
            if (nameText != null)
            {
                nameText.text = titleName;
                nameText.color = textColor;
            }

            if (pcsText != null)
            {
                pcsText.text = pcs;
                pcsText.color = textColor;
            }
        }

        private void ResolveTooltip()
        {
            if (tooltipTrigger == null)
            {
                tooltipTrigger = GetComponent<TooltipTriggerView>();
            }

            // The trigger is added only in play mode. Outside it, a missing trigger stays null and
            // Render skips the tooltip content.
            if (tooltipTrigger == null && Application.isPlaying)
            {
                tooltipTrigger = gameObject.AddComponent<TooltipTriggerView>();
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }
        }

        private void HandleClicked()
        {
            if (!string.IsNullOrEmpty(titleKey))
            {
                selectCallback?.Invoke(titleKey);
            }
        }
    }
}
