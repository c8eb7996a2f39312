/*
 * Adds an Auto Builder line under a statistics panel's Income rows by cloning the Income label and
 * value texts once the builder is unlocked. Render is called repeatedly with those texts and the
 * game context. While the builder is unlocked, it builds the clones once, shows them, grows the
 * container and writes the localised label and the negated per-second take. While it is locked, it
 * hides the clones and restores the container's original height. The value is only reformatted
 * when the amount changes.
 */
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The Auto Builder tab's own statistics row: the per-second amount the
    // builder takes. It is cloned from the existing Income rows and placed one
    // row (55px) below them; the rows container grows by the same 55px and the
    // parent layout re-flows with it.
    public sealed class AutoBuilderStatisticsRow
    {
        /// <summary>
        /// One row's height in pixels: the clones sit this far below the Income texts, and the
        /// container grows by the same amount.
        /// </summary>
        private const float RowStep = 55f;

        private TMP_Text label;
        private TMP_Text value;
        private RectTransform rows;
        private LayoutElement rowsLayout;
        /// <summary>
        /// Heights captured at build time; SetVisible always adds to these, so showing twice never
        /// grows the container twice.
        /// </summary>
        private float baseHeight;
        /// <summary>
        /// -1 marks a container without a LayoutElement.
        /// </summary>
        private float basePreferredHeight;
        private bool visible;
        private bool valueShown;
        private BigDouble shownTaken;

        public bool IsBuilt { get { return label != null && value != null; } }

        public void Render(TMP_Text incomeLabel, TMP_Text incomeValue, InternetCafeGameContext context)
        {
            AutoBuilderService builder = context != null ? context.AutoBuilder : null;
            bool eligible = builder != null && builder.IsUnlocked;
            // If the clones cannot be built yet, Render returns before touching visibility and
            // tries again on the next call.
            if (eligible && !TryBuild(incomeLabel, incomeValue))
            {
                return;
            }
            SetVisible(eligible);
            if (!eligible)
            {
                return;
            }
            Set(label, Loc.Get("autobuilder.statistics.label"));
            BigDouble shown = builder.TakenPerSecond;
            // valueShown forces the first write; after that, text is only written when
            // TakenPerSecond changes.
            if (!valueShown || shown != shownTaken)
            {
                valueShown = true;
                shownTaken = shown;
                // The amount is negated before formatting, so a take of 5 per second is passed to
                // the signed formatter as -5.
                Set(value, BigDoubleFormatter.FormatSignedMoneyPerSecond(-shown));
            }
        }

        private bool TryBuild(TMP_Text incomeLabel, TMP_Text incomeValue)
        {
            if (IsBuilt)
            {
                return true;
            }
            // Build only once the Income rows exist as a pair under one parent.
            if (incomeLabel == null || incomeValue == null ||
                incomeLabel.transform.parent != incomeValue.transform.parent)
            {
                return false;
            }
            rows = incomeLabel.rectTransform.parent as RectTransform;
            if (rows == null)
            {
                return false;
            }
            label = Clone(incomeLabel, "AutoBuilderStatsLabel");
            value = Clone(incomeValue, "AutoBuilderStatsValue");
            baseHeight = rows.sizeDelta.y;
            rowsLayout = rows.GetComponent<LayoutElement>();
            // A preferred height of zero or less counts as unset and is left alone by SetVisible.
            basePreferredHeight = rowsLayout != null ? rowsLayout.preferredHeight : -1f;
            // The clones start inactive, so visible starts false and the first SetVisible(true) is
            // not skipped.
            visible = false;
            valueShown = false;
            return true;
        }

        private void SetVisible(bool show)
        {
            if (!IsBuilt || show == visible)
            {
                return;
            }
            visible = show;
            label.gameObject.SetActive(show);
            value.gameObject.SetActive(show);
            // With a base height of 110, the container becomes 165 while shown and returns to 110
            // when hidden.
            float offset = show ? RowStep : 0f;
            rows.sizeDelta = new Vector2(rows.sizeDelta.x, baseHeight + offset);
            if (rowsLayout != null && basePreferredHeight > 0f)
            {
                rowsLayout.preferredHeight = basePreferredHeight + offset;
            }
            if (rows.parent is RectTransform parent)
            {
                // Marking the parent for rebuild lets the surrounding layout move its other
                // children by the new height.
                LayoutRebuilder.MarkLayoutForRebuild(parent);
            }
        }

        private static TMP_Text Clone(TMP_Text template, string name)
        {
            TMP_Text clone = Object.Instantiate(template, template.transform.parent, false);
            clone.name = name;
            // Clones stay hidden until SetVisible shows them.
            clone.gameObject.SetActive(false);
            clone.rectTransform.anchoredPosition = template.rectTransform.anchoredPosition + new Vector2(0f, -RowStep);
            // The copied LocalizedTextView is removed; Render sets the clone's text from Loc.Get
            // instead.
            LocalizedTextView view = clone.GetComponent<LocalizedTextView>();
            if (view != null)
            {
                Object.Destroy(view);
            }
            return clone;
        }

        private static void Set(TMP_Text text, string content)
        {
            if (text != null && text.text != content)
            {
                text.text = content;
            }
        }
    }
}
