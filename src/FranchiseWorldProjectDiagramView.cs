/*
 * Switches the projects diagram between its built and unbuilt art and fills its localized factor,
 * night-bonus and hour-tick labels. Render swaps the art only when the built flag changes, and
 * writes the labels on the first call and again only when forced.
 */
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The projects page's diagram, shown either built or unbuilt, with its
    /// spread factor, night bonus and hour tick labels filled in once (or
    /// again when forced).
    /// </summary>
    public sealed class FranchiseWorldProjectDiagramView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The diagram as it looks once the project is built (navy, solid lines).")]
        private GameObject builtArt;

        [SerializeField]
        [Tooltip("The same diagram before it is built (disabled grey, dashed lines).")]
        private GameObject unbuiltArt;

        [SerializeField]
        [Tooltip("Labels that show the cable's spread factor (\"x1.5\"), in both copies.")]
        private TMP_Text[] factorTexts = new TMP_Text[0];

        [SerializeField]
        [Tooltip("Labels that show the night bonus (\"Night: earn x2\"), in both copies.")]
        private TMP_Text[] nightTexts = new TMP_Text[0];

        [SerializeField]
        [Tooltip("Hour tick labels, 0 6 12 18 24 per copy (copies one after another).")]
        private TMP_Text[] tickTexts = new TMP_Text[0];

        /// <summary>
        /// -1 means no art applied yet, so the first Render always sets both copies.
        /// </summary>
        private int shown = -1;
        /// <summary>
        /// Once true, label text is rewritten only when force is passed.
        /// </summary>
        private bool written;

        public void Render(bool built, bool force)
        {
            int next = built ? 1 : 0;
            // With force, the art is re-applied even if the built flag matches what is shown.
            if (next != shown || force)
            {
                shown = next;
                SetActive(builtArt, built);
                SetActive(unbuiltArt, !built);
            }

            if (written && !force)
            {
                return;
            }

            // Set before writing, so the next unforced call returns early.
            written = true;

            string factor = Loc.Format("franchiseworld.country.speed.body", FranchiseWorldText.Factor(1.5));
            for (int i = 0; i < factorTexts.Length; i++)
            {
                SetText(factorTexts[i], factor);
            }

            string night = Loc.Format(
                "franchiseworld.projects.diagram.night",
                Loc.Format("franchiseworld.country.speed.body", FranchiseWorldText.Factor(2.0)));
            for (int i = 0; i < nightTexts.Length; i++)
            {
                SetText(nightTexts[i], night);
            }

            for (int i = 0; i < tickTexts.Length; i++)
            {
                // Each group of five labels counts 0, 6, 12, 18, 24 and then restarts for the next
                // copy; for example index 7 gives 7 % 5 = 2, times 6, so 12.
                SetText(tickTexts[i], FranchiseWorldText.Integer(i % 5 * 6));
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // Skips the assignment when the text already matches, so a forced rerender leaves
            // unchanged labels alone.
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
