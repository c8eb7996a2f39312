using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One rival tile — raised chain card with the nine-square colour
    /// swatch, the chain name, its holdings and growth arrow, and the
    /// buy-out. Same layout and state art as the franchise row, same
    /// sunken look once the rival is gone.
    /// </summary>
    public sealed class FranchiseWorldRivalTileView : MonoBehaviour
    {
        [SerializeField] [Tooltip("Tile background: raised while the rival holds seats, sunken once it is gone.")]
        private Image background;

        [SerializeField] [Tooltip("Sprite of the tile while the rival holds seats (raised).")]
        private Sprite raisedSprite;

        [SerializeField] [Tooltip("Sprite of the tile once the rival is gone (sunken).")]
        private Sprite sunkenSprite;

        [SerializeField] [Tooltip("The nine squares of the swatch (every second one is drawn lighter).")]
        private Image[] swatchSquares = new Image[0];

        [SerializeField] [Tooltip("Colour strip on the tile's left edge.")]
        private Image colourStrip;

        [Header("Look")]
        [SerializeField] [Tooltip("Arrow colour while the rival grows.")]
        private Color growColor = new Color32(176, 0, 0, 255);

        [SerializeField] [Tooltip("Arrow colour while the rival is squeezed.")]
        private Color squeezeColor = new Color32(10, 122, 10, 255);

        [SerializeField] [Range(0f, 1f)] [Tooltip("Opacity of every second swatch square.")]
        private float alternateSquareAlpha = 0.65f;

        [SerializeField] [Tooltip("Pale green face shown once the rival is gone.")]
        private GameObject yoursFace;

        [SerializeField] [Tooltip("Chain name.")]
        private TMPro.TMP_Text nameText;

        [SerializeField] [Tooltip("\"holds N\" line.")]
        private TMPro.TMP_Text holdsText;

        [SerializeField] [Tooltip("Arrow after \"holds N\": up while the rival grows, down while it is squeezed.")]
        private Image arrowImage;

        [SerializeField] [Tooltip("Arrow sprite while the rival grows (white, tinted).")]
        private Sprite growSprite;

        [SerializeField] [Tooltip("Arrow sprite while the rival is squeezed (white, tinted).")]
        private Sprite squeezeSprite;

        [SerializeField] [Tooltip("\"Yours\" line with its check, shown once the rival is gone.")]
        private GameObject yoursLine;

        [SerializeField] [Tooltip("Label of the \"Yours\" line.")]
        private TMPro.TMP_Text yoursText;

        [SerializeField] [Tooltip("Buy-out button.")]
        private FranchiseWorldActionButtonView buyOutButton;

        [SerializeField] [Tooltip("Tooltip over the tile.")]
        private TooltipTriggerView tooltip;

        [SerializeField]
        [Tooltip("Short state flash when the rival is bought out or squeezed out (P2.2).")]
        private FranchiseWorldFlash stateFlash;

        /// <summary>
        /// int.MinValue matches no arrow value (±1 or 0), so the first render always sets sprite,
        /// colour and visibility. It is reset to that value when the arrow is hidden for a gone
        /// rival, which forces the same restamp on return.
        /// </summary>
        private int lastArrow = int.MinValue;
        private string lastName;
        private string lastHolds;

        /// <summary>
        /// Buy-out button.
        /// </summary>
        public FranchiseWorldActionButtonView BuyOutButton
        {
            get { return buyOutButton; }
        }

        /// <summary>
        /// Short state flash; called when the rival is bought out or
        /// squeezed out.
        /// </summary>
        public void Flash()
        {
            if (stateFlash != null)
            {
                stateFlash.Play();
            }
        }

        /// <summary>
        /// Applies one tick of state — raised or sunken per <paramref name="gone"/>,
        /// the chain drawn in its colour with its holdings and growth
        /// arrow, or the pale-green "yours" face once it is gone.
        /// </summary>
        /// <param name="chainColour">Chain colour.</param>
        /// <param name="chainName">Chain name.</param>
        /// <param name="gone">Whether the rival holds no seats.</param>
        /// <param name="holds">"holds N" text.</param>
        /// <param name="arrow">Growth arrow: ±1 or 0.</param>
        /// <param name="yours">"Yours" text once the rival is gone.</param>
        public void Render(
            Color32 chainColour, string chainName, bool gone, string holds, int arrow, string yours)
        {
            if (background != null)
            {
                Sprite wanted = gone ? sunkenSprite : raisedSprite;
                // A missing sprite leaves the current one in place.
                if (wanted != null && background.sprite != wanted)
                {
                    background.sprite = wanted;
                }
            }
            Color fill = chainColour;
            if (colourStrip != null && colourStrip.color != fill)
            {
                colourStrip.color = fill;
            }
            for (int index = 0; index < swatchSquares.Length; index++)
            {
                if (swatchSquares[index] == null)
                {
                    continue;
                }
                Color square = chainColour;
                // Odd indices (1, 3, 5, 7 of nine) take alternateSquareAlpha in place of the chain
                // colour's own alpha; even ones keep it.
                if ((index & 1) == 1)
                {
                    square.a = alternateSquareAlpha;
                }
                // Colours are written only when they differ.
                if (swatchSquares[index].color != square)
                {
                    swatchSquares[index].color = square;
                }
            }
            SetActive(yoursFace, gone);
            SetActive(yoursLine, gone);
            if (holdsText != null)
            {
                SetActive(holdsText.gameObject, !gone);
            }
            SetText(nameText, ref lastName, chainName);
            if (gone)
            {
                // The arrow must be hidden here because the arrow branch below is never reached
                // for a gone rival.
                if (arrowImage != null && arrowImage.gameObject.activeSelf)
                {
                    arrowImage.gameObject.SetActive(false);
                    lastArrow = int.MinValue;
                }
                // Compared against the label itself rather than a cache.
                if (yoursText != null && yoursText.text != yours)
                {
                    yoursText.text = yours;
                }
                // holdsText keeps its last text while hidden, so lastHolds stays in step with the
                // label.
                return;
            }
            SetText(holdsText, ref lastHolds, holds);
            if (arrowImage != null)
            {
                if (arrow != lastArrow)
                {
                    lastArrow = arrow;
                    // The up and down arrows are separate white sprites so
                    // the direction survives any colour render.
                    arrowImage.sprite = arrow > 0 ? growSprite : squeezeSprite;
                    arrowImage.color = arrow > 0 ? growColor : squeezeColor;
                    arrowImage.gameObject.SetActive(arrow != 0);
                }
                // Keep the arrow just after the text; move it only when the
                // measured text width changed.
                if (arrow != 0 && holdsText != null)
                {
                    RectTransform arrowTransform = arrowImage.rectTransform;
                    // Text at x 40 with width 88 puts the arrow at 140. The 0.5-unit tolerance
                    // keeps an unchanged width from re-setting the position every tick.
                    float wanted = holdsText.rectTransform.anchoredPosition.x
                        + holdsText.preferredWidth + 12f;
                    if (Mathf.Abs(arrowTransform.anchoredPosition.x - wanted) > 0.5f)
                    {
                        arrowTransform.anchoredPosition = new Vector2(
                            wanted, arrowTransform.anchoredPosition.y);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the rival's hint on the shared tooltip (P2.4): the owner's
        /// three-line rival card — name, ownership, rules.
        /// </summary>
        /// <param name="title">Chain name.</param>
        /// <param name="body">Ownership, share cap and the chain's footprint.</param>
        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        private static void SetText(TMPro.TMP_Text label, ref string last, string text)
        {
            if (label != null && !string.Equals(last, text, System.StringComparison.Ordinal))
            {
                last = text;
                label.text = text;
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
