/*
 * Wires and refreshes the Headquarters page. Bind gives each region block and language tile its
 * index and registers their buttons with the owning panel. Render fetches the panel's Source on
 * each call and passes it to every block and tile, then lays out the blocks and updates the
 * languages caption. Render does nothing until Bind has supplied a panel with a Source. ForgetText
 * clears the children's text and the cached caption count, so the next Render writes everything
 * again.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The Headquarters page: the regions block (hire + depot), the languages block and its caption.
    /// Region blocks stack top-down from a fixed top, with the Languages group under the last one;
    /// the layout is redone only when the block heights change.
    /// </summary>
    public sealed class FranchiseWorldHqPageView : MonoBehaviour, IFranchiseWorldPage
    {
        [SerializeField, Tooltip("Region blocks (Europe, Americas, Asia, Rest of World).")]
        private FranchiseWorldRegionBlockView[] regionBlocks = System.Array.Empty<FranchiseWorldRegionBlockView>();

        [SerializeField, Tooltip("The Languages group box (placed under the last region block).")]
        private RectTransform languagesGroup;

        [SerializeField, Tooltip("Caption of the Languages group: the same count as the Statistics window (English + translated / all).")]
        private TMP_Text languagesCaption;

        [SerializeField, Tooltip("Language manuals in catalog order.")]
        private FranchiseWorldLanguageTileView[] languageTiles = System.Array.Empty<FranchiseWorldLanguageTileView>();

        [SerializeField, Tooltip("Top of the first region block (under the page header).")]
        private float contentTop;

        [SerializeField, Tooltip("Gap between two region blocks.")]
        private float blockGap = 12f;

        [SerializeField, Tooltip("Gap between the last region block and the Languages group (room for its caption).")]
        private float languagesGap = 36f;

        private FranchiseWorldPanelView panel;
        /// <summary>
        /// Owned count last written to the caption; -1 forces a rewrite.
        /// </summary>
        private int languagesShown = -1;
        /// <summary>
        /// Height signature from the last layout; it starts at -1, so it normally differs on the
        /// first Stack.
        /// </summary>
        private float layoutKey = -1f;

        public void Bind(FranchiseWorldPanelView owner)
        {
            panel = owner;
            // Each block's index is its slot in the array, so a null entry still uses up its
            // index.
            for (int index = 0; index < regionBlocks.Length; index++)
            {
                if (regionBlocks[index] == null)
                {
                    continue;
                }
                regionBlocks[index].Initialize(index);
                panel.RegisterActionButton(regionBlocks[index].HireButton);
                panel.RegisterActionButton(regionBlocks[index].DepotButton);
            }
            for (int index = 0; index < languageTiles.Length; index++)
            {
                if (languageTiles[index] == null)
                {
                    continue;
                }
                languageTiles[index].Initialize(index);
                panel.RegisterActionButton(languageTiles[index].BuyButton);
            }
        }

        public void ForgetText()
        {
            for (int index = 0; index < regionBlocks.Length; index++)
            {
                regionBlocks[index]?.ForgetText();
            }
            for (int index = 0; index < languageTiles.Length; index++)
            {
                languageTiles[index]?.ForgetText();
            }
            languagesShown = -1;
        }

        public void Render(bool full)
        {
            // The source is fetched on every Render rather than cached.
            FranchiseWorldPanelSource source = panel != null ? panel.Source : null;
            if (source == null)
            {
                return;
            }
            for (int index = 0; index < regionBlocks.Length; index++)
            {
                regionBlocks[index]?.Render(source, full);
            }
            for (int index = 0; index < languageTiles.Length; index++)
            {
                languageTiles[index]?.Render(source, full);
            }
            // The blocks are laid out after they render, from the heights they report at that
            // point.
            Stack();

            bool[] owned = source.Sim.State.Languages;
            // Starts at 1 for English, which is not in the Languages array, and the total also
            // adds 1. With 3 of 5 entries owned, the caption shows 4 of 6.
            int bought = 1;
            for (int index = 0; index < owned.Length; index++)
            {
                if (owned[index])
                {
                    bought += 1;
                }
            }
            if (languagesCaption != null && bought != languagesShown)
            {
                languagesShown = bought;
                languagesCaption.text = Loc.Format("franchiseworld.hq.languages.caption",
                    FranchiseWorldText.Integer(bought), FranchiseWorldText.Integer(owned.Length + 1));
            }
        }

        // Re-stacks the blocks only when their heights change.
        private void Stack()
        {
            float signature = 0f;
            for (int index = 0; index < regionBlocks.Length; index++)
            {
                // Folds the heights into one number in base 7, so a change in any block's height
                // normally changes the key. Heights 100 and 80 give 100 × 7 + 80 = 780.
                signature = signature * 7f + (regionBlocks[index] != null ? regionBlocks[index].Height : 0f);
            }
            if (Mathf.Approximately(signature, layoutKey))
            {
                return;
            }
            layoutKey = signature;
            float top = contentTop;
            for (int index = 0; index < regionBlocks.Length; index++)
            {
                // A null block, or one without a RectTransform, takes no place and adds no height.
                if (regionBlocks[index] == null || regionBlocks[index].transform is not RectTransform rect)
                {
                    continue;
                }
                // The running top becomes a negative anchored y, so each block sits that far below
                // its anchor.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -top);
                top += regionBlocks[index].Height + blockGap;
            }
            if (languagesGroup != null)
            {
                // The last block has already added blockGap, so this swaps it for languagesGap.
                // With contentTop 0, one block 100 high and the default gaps, the group sits at y
                // = −136.
                top += languagesGap - blockGap;
                languagesGroup.anchoredPosition = new Vector2(languagesGroup.anchoredPosition.x, -top);
            }
        }
    }
}
